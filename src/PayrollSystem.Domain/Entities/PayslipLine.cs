namespace PayrollSystem.Domain.Entities;

public sealed class PayslipLine
{
    public Guid Id { get; set; }
    public Guid PayrollRunItemId { get; set; }
    public string Description { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    /// <summary>
    /// These flags are independent booleans; nothing here stops a line from carrying more than one
    /// of them.
    /// </summary>
    public bool IsEarning { get; set; }
    public bool IsDeduction { get; set; }
    public bool IsEmployerContribution { get; set; }
    public bool IsStatutory { get; set; }

    /// <summary>Links to the employee deduction that produced this line (e.g. loan repayment row).</summary>
    public Guid? EmployeeDeductionId { get; set; }
}
