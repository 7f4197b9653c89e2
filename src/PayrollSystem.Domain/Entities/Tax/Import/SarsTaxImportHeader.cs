/*
 * Stages an uploaded PAYE bracket table as a header naming the tax year and the importer, plus
 * bracket rows shaped like SarsTaxBracket, with IsApplied as a flag on the header.
 */
namespace PayrollSystem.Domain.Entities.Tax.Import;

/// <summary>Staged SARS PAYE table upload.</summary>
public sealed class SarsTaxImportHeader
{
    public Guid Id { get; set; }
    public string TaxYearName { get; set; } = string.Empty;
    public DateTime ImportedUtc { get; set; } = DateTime.UtcNow;
    public string ImportedBy { get; set; } = string.Empty;
    public bool IsApplied { get; set; }
    public List<SarsTaxImportRow> Rows { get; set; } = [];
}

public sealed class SarsTaxImportRow
{
    public Guid Id { get; set; }
    public Guid ImportHeaderId { get; set; }
    public decimal AnnualIncomeFrom { get; set; }
    /// <summary>
    /// Nullable like SarsTaxBracket.AnnualIncomeTo, where null marks the top bracket.
    /// </summary>
    public decimal? AnnualIncomeTo { get; set; }
    public decimal BaseTaxAmount { get; set; }
    public decimal Percentage { get; set; }
    public decimal AmountAbove { get; set; }
    public int SortOrder { get; set; }
}
