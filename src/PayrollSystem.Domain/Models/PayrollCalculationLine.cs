namespace PayrollSystem.Domain.Models;

/// <summary>One calculated payslip line before it is saved as a PayslipLine.</summary>
public sealed class PayrollCalculationLine
{
    /// <summary>
    /// PayslipLines has no Code column, so the code is not kept once the line is saved.
    /// </summary>
    public string Code { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public bool IsEarning { get; set; }
    public bool IsDeduction { get; set; }
    public bool IsEmployerContribution { get; set; }
    public bool IsStatutory { get; set; }
    public Guid? EmployeeDeductionId { get; set; }
}
