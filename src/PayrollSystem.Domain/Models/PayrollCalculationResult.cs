/*
 * Carries one employee's computed payroll figures, with UIF split into employee and employer
 * shares, plus the calculation lines.
 */
namespace PayrollSystem.Domain.Models;

public sealed class PayrollCalculationResult
{
    public decimal GrossPay { get; set; }
    public decimal TaxableIncome { get; set; }
    public decimal Paye { get; set; }
    public decimal UifEmployee { get; set; }
    public decimal UifEmployer { get; set; }
    public decimal SdlEmployer { get; set; }
    public decimal EtiAmount { get; set; }
    public decimal OtherDeductions { get; set; }
    public decimal TotalDeductions { get; set; }
    public decimal NetPay { get; set; }
    /// <summary>
    /// Getter-only list, so callers add lines to it rather than replace it.
    /// </summary>
    public List<PayrollCalculationLine> Lines { get; } = [];
}
