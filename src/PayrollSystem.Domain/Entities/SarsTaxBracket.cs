namespace PayrollSystem.Domain.Entities;

/// <summary>
/// A single income tax bracket for a particular SARS tax year.
/// The formula: Tax_due = BaseTaxAmount + (TaxableIncome − AmountAbove) × Percentage
/// </summary>
public sealed class SarsTaxBracket
{
    public Guid Id { get; set; }
    public Guid SarsTaxYearId { get; set; }
    public decimal AnnualIncomeFrom { get; set; }
    public decimal? AnnualIncomeTo { get; set; }   // null = infinity (top bracket)
    /// <summary>
    /// Example: base 1,000, AmountAbove 10,000, a 20% rate and income 15,000 give 1,000 + 5,000 ×
    /// 20% = 2,000.
    /// </summary>
    public decimal BaseTaxAmount { get; set; }
    public decimal Percentage { get; set; }
    public decimal AmountAbove { get; set; }        // threshold deducted before applying %
    public int SortOrder { get; set; }

    public SarsTaxYear? SarsTaxYear { get; set; }
}
