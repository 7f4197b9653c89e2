/*
 * Reads a tax-bracket CSV into an inactive SarsTaxYear with ordered brackets, or returns a failure
 * result whose message names the first problem found. The file needs an 11-column header in a
 * fixed order and at least one data row. Each row is parsed with the invariant culture, and the
 * year range, effective dates and rebates must repeat identically on every row, because they are
 * lifted once onto the tax year. Parsing stops at the first bad row, so no partial table is ever
 * returned. SarsTaxImportResult carries either the built year or the failure message.
 */
using System.Globalization;
using PayrollSystem.Domain.Entities;

namespace PayrollSystem.Application.Services;

public sealed class SarsTaxCsvImportService
{
    /// <summary>
    /// Every header and data row must split into exactly this many comma-separated fields.
    /// </summary>
    private const int ExpectedColumnCount = 11;

    public SarsTaxImportResult ImportFromFile(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return SarsTaxImportResult.Fail("No CSV file was selected.");
        }

        if (!File.Exists(filePath))
        {
            return SarsTaxImportResult.Fail("The selected CSV file does not exist.");
        }

        var lines = File.ReadAllLines(filePath);
        // Fewer than two lines means no row follows the header; an empty file fails here too.
        if (lines.Length < 2)
        {
            return SarsTaxImportResult.Fail("The CSV file does not contain any tax bracket rows.");
        }

        // The count check must come before ValidateHeader, which indexes all 11 positions and
        // assumes they exist.
        var headerColumns = SplitCsvLine(lines[0]);
        if (headerColumns.Length != ExpectedColumnCount)
        {
            return SarsTaxImportResult.Fail("Invalid CSV header. Expected 11 columns.");
        }

        if (!ValidateHeader(headerColumns, out var headerError))
        {
            return SarsTaxImportResult.Fail(headerError);
        }

        // These capture the values from the first parsed data row; every later row is compared
        // against them.
        int? expectedStartYear = null;
        int? expectedEndYear = null;
        DateTime? expectedEffectiveFrom = null;
        DateTime? expectedEffectiveTo = null;
        decimal? expectedPrimaryRebate = null;
        decimal? expectedSecondaryRebate = null;
        decimal? expectedTertiaryRebate = null;

        var brackets = new List<SarsTaxBracket>();

        // Messages report i + 1, the 1-based file line, so the first data row appears as row 2.
        for (var i = 1; i < lines.Length; i++)
        {
            var line = lines[i];
            // Blank or whitespace-only lines are skipped and take no SortOrder.
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            var columns = SplitCsvLine(line);
            if (columns.Length != ExpectedColumnCount)
            {
                return SarsTaxImportResult.Fail($"Invalid column count on row {i + 1}. Expected 11 columns.");
            }

            if (!int.TryParse(columns[0], out var startYear))
            {
                return SarsTaxImportResult.Fail($"Invalid StartYear on row {i + 1}.");
            }

            if (!int.TryParse(columns[1], out var endYear))
            {
                return SarsTaxImportResult.Fail($"Invalid EndYear on row {i + 1}.");
            }

            // The invariant culture reads slash dates month first, so 03/01/2024 parses as 1
            // March.
            if (!DateTime.TryParse(columns[2], CultureInfo.InvariantCulture, DateTimeStyles.None, out var rowEffectiveFrom))
            {
                return SarsTaxImportResult.Fail($"Invalid EffectiveFrom on row {i + 1}.");
            }

            if (!DateTime.TryParse(columns[3], CultureInfo.InvariantCulture, DateTimeStyles.None, out var rowEffectiveTo))
            {
                return SarsTaxImportResult.Fail($"Invalid EffectiveTo on row {i + 1}.");
            }

            // NumberStyles.Number accepts signs, a decimal point and surrounding whitespace; a
            // thousands comma never reaches this point, because the comma split breaks such a row
            // into extra fields and it fails the column count.
            if (!decimal.TryParse(columns[4], NumberStyles.Number, CultureInfo.InvariantCulture, out var lowerLimit))
            {
                return SarsTaxImportResult.Fail($"Invalid LowerLimit on row {i + 1}.");
            }

            // An empty UpperLimit is stored as null, leaving the bracket open-ended; any non-blank
            // text must parse.
            decimal? upperLimit = null;
            if (!string.IsNullOrWhiteSpace(columns[5]))
            {
                if (!decimal.TryParse(columns[5], NumberStyles.Number, CultureInfo.InvariantCulture, out var parsedUpperLimit))
                {
                    return SarsTaxImportResult.Fail($"Invalid UpperLimit on row {i + 1}.");
                }

                upperLimit = parsedUpperLimit;
            }

            if (!decimal.TryParse(columns[6], NumberStyles.Number, CultureInfo.InvariantCulture, out var baseTax))
            {
                return SarsTaxImportResult.Fail($"Invalid BaseTax on row {i + 1}.");
            }

            if (!decimal.TryParse(columns[7], NumberStyles.Number, CultureInfo.InvariantCulture, out var ratePercent))
            {
                return SarsTaxImportResult.Fail($"Invalid RatePercent on row {i + 1}.");
            }

            if (!decimal.TryParse(columns[8], NumberStyles.Number, CultureInfo.InvariantCulture, out var primaryRebate))
            {
                return SarsTaxImportResult.Fail($"Invalid PrimaryRebate on row {i + 1}.");
            }

            if (!decimal.TryParse(columns[9], NumberStyles.Number, CultureInfo.InvariantCulture, out var secondaryRebate))
            {
                return SarsTaxImportResult.Fail($"Invalid SecondaryRebate on row {i + 1}.");
            }

            if (!decimal.TryParse(columns[10], NumberStyles.Number, CultureInfo.InvariantCulture, out var tertiaryRebate))
            {
                return SarsTaxImportResult.Fail($"Invalid TertiaryRebate on row {i + 1}.");
            }

            // ??= assigns only on the first parsed row, so the first row always passes the checks
            // below and later rows must equal it.
            expectedStartYear ??= startYear;
            expectedEndYear ??= endYear;
            expectedEffectiveFrom ??= rowEffectiveFrom;
            expectedEffectiveTo ??= rowEffectiveTo;
            expectedPrimaryRebate ??= primaryRebate;
            expectedSecondaryRebate ??= secondaryRebate;
            expectedTertiaryRebate ??= tertiaryRebate;

            if (expectedStartYear.Value != startYear || expectedEndYear.Value != endYear)
            {
                return SarsTaxImportResult.Fail($"All rows must use the same StartYear and EndYear. Error on row {i + 1}.");
            }

            // Only the calendar dates are compared, so rows that differ only in time of day are
            // accepted, and the first row's full value is kept.
            if (expectedEffectiveFrom.Value.Date != rowEffectiveFrom.Date || expectedEffectiveTo.Value.Date != rowEffectiveTo.Date)
            {
                return SarsTaxImportResult.Fail($"All rows must use the same EffectiveFrom and EffectiveTo. Error on row {i + 1}.");
            }

            if (primaryRebate != expectedPrimaryRebate.Value ||
                secondaryRebate != expectedSecondaryRebate.Value ||
                tertiaryRebate != expectedTertiaryRebate.Value)
            {
                return SarsTaxImportResult.Fail($"All rows must use the same rebate values. Error on row {i + 1}.");
            }

            // AmountAbove copies LowerLimit, and SortOrder follows file order starting at 1; the
            // limits are neither sorted nor checked for gaps or overlaps.
            brackets.Add(new SarsTaxBracket
            {
                Id = Guid.NewGuid(),
                AnnualIncomeFrom = lowerLimit,
                AnnualIncomeTo = upperLimit,
                BaseTaxAmount = baseTax,
                Percentage = ratePercent,
                AmountAbove = lowerLimit,
                SortOrder = brackets.Count + 1
            });
        }

        // This catches a file whose data lines were all blank, which passes the line-count check
        // above but adds no brackets.
        if (!expectedStartYear.HasValue ||
            !expectedEndYear.HasValue ||
            !expectedEffectiveFrom.HasValue ||
            !expectedEffectiveTo.HasValue ||
            !expectedPrimaryRebate.HasValue ||
            !expectedSecondaryRebate.HasValue ||
            !expectedTertiaryRebate.HasValue ||
            brackets.Count == 0)
        {
            return SarsTaxImportResult.Fail("The CSV file did not contain valid tax bracket rows.");
        }

        // IsActive is false, so turning the imported year on is left to the caller.
        var taxYear = new SarsTaxYear
        {
            Id = Guid.NewGuid(),
            StartYear = expectedStartYear.Value,
            EndYear = expectedEndYear.Value,
            EffectiveFrom = expectedEffectiveFrom.Value,
            EffectiveTo = expectedEffectiveTo.Value,
            IsActive = false,
            PrimaryRebate = expectedPrimaryRebate.Value,
            SecondaryRebate = expectedSecondaryRebate.Value,
            TertiaryRebate = expectedTertiaryRebate.Value,
            Brackets = brackets
        };

        // The parent id exists only once the year is built, so the brackets are linked to it after
        // construction.
        foreach (var bracket in brackets)
        {
            bracket.SarsTaxYearId = taxYear.Id;
        }

        return SarsTaxImportResult.Ok(taxYear);
    }

    private static bool ValidateHeader(string[] header, out string message)
    {
        var expected = new[]
        {
            "StartYear",
            "EndYear",
            "EffectiveFrom",
            "EffectiveTo",
            "LowerLimit",
            "UpperLimit",
            "BaseTax",
            "RatePercent",
            "PrimaryRebate",
            "SecondaryRebate",
            "TertiaryRebate"
        };

        for (var i = 0; i < expected.Length; i++)
        {
            // Names match case-insensitively after trimming, so " startyear " passes, but a name
            // wrapped in quotes fails.
            if (!string.Equals(header[i].Trim(), expected[i], StringComparison.OrdinalIgnoreCase))
            {
                message = $"Invalid CSV header. Column {i + 1} must be {expected[i]}.";
                return false;
            }
        }

        message = string.Empty;
        return true;
    }

    /// <summary>
    /// Plain comma split with no quote handling, so a quoted value that contains a comma shifts the
    /// columns and fails the count check.
    /// </summary>
    private static string[] SplitCsvLine(string line)
    {
        return line.Split(',');
    }
}

public sealed class SarsTaxImportResult
{
    /// <summary>
    /// Private, so results come only from Ok or Fail; success is always paired with a tax year and
    /// failure with null.
    /// </summary>
    private SarsTaxImportResult(bool isSuccess, string message, SarsTaxYear? taxYear)
    {
        IsSuccess = isSuccess;
        Message = message;
        TaxYear = taxYear;
    }

    public bool IsSuccess { get; }

    public string Message { get; }

    public SarsTaxYear? TaxYear { get; }

    public static SarsTaxImportResult Ok(SarsTaxYear taxYear)
    {
        return new SarsTaxImportResult(true, "SARS tax table imported successfully.", taxYear);
    }

    public static SarsTaxImportResult Fail(string message)
    {
        return new SarsTaxImportResult(false, message, null);
    }
}
