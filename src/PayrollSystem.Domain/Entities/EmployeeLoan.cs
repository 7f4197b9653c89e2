namespace PayrollSystem.Domain.Entities;

public sealed class EmployeeLoan
{
    public Guid Id { get; set; }
    public Guid EmployeeId { get; set; }
    /// <summary>
    /// The loan holds no paid-to-date total; the only balance tracking here is TotalAmountOwing and
    /// AmountPaidToDate on EmployeeDeduction.
    /// </summary>
    public decimal PrincipalAmount { get; set; }
    public decimal MonthlyInstalment { get; set; }
    public DateTime IssueDate { get; set; }
    public string? Reference { get; set; }
    public string? Notes { get; set; }
    /// <summary>When set, links to the payroll deduction line created for this loan (recurring staff deduction).</summary>
    public Guid? RepaymentDeductionId { get; set; }
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}
