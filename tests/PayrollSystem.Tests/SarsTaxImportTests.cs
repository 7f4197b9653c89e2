/*
 * Tests for the SARS tax CSV import. One loads the bundled 2025/26 file through
 * TestDatabase.LoadTaxYear and checks the tax year and its brackets. The other writes throwaway
 * CSVs and checks the failure messages for a wrong header and an unparsable row.
 */
using PayrollSystem.Application.Services;

namespace PayrollSystem.Tests;

public class SarsTaxImportTests
{
    /// <summary>
    /// Each call writes a new, uniquely named file in the temp folder, and the file is not deleted
    /// afterwards.
    /// </summary>
    private static string WriteCsv(params string[] lines)
    {
        var path = Path.Combine(Path.GetTempPath(), $"sars-{Guid.NewGuid():N}.csv");
        File.WriteAllLines(path, lines);
        return path;
    }

    [Fact]
    public void A_good_eleven_column_file_gives_a_tax_year_with_its_brackets()
    {
        var taxYear = TestDatabase.LoadTaxYear();

        Assert.Equal(2025, taxYear.StartYear);
        Assert.Equal(2026, taxYear.EndYear);
        Assert.Equal(17_235m, taxYear.PrimaryRebate);
        Assert.Equal(7, taxYear.Brackets.Count);
        // The top bracket has no upper limit, so its AnnualIncomeTo is null.
        Assert.Null(taxYear.Brackets[^1].AnnualIncomeTo);
        Assert.All(taxYear.Brackets, b => Assert.Equal(taxYear.Id, b.SarsTaxYearId));
    }

    [Fact]
    public void A_bad_header_and_a_bad_row_each_give_their_message()
    {
        var header = "StartYear,EndYear,EffectiveFrom,EffectiveTo,LowerLimit,UpperLimit,BaseTax,RatePercent,PrimaryRebate,SecondaryRebate,TertiaryRebate";
        var row = "2025,2026,2025-03-01,2026-02-28,0,237100,0,18,17235,9444,3145";
        var service = new SarsTaxCsvImportService();

        // Header columns are counted from 1, so BaseTax, the seventh name, is reported as column
        // 7.
        var badHeader = service.ImportFromFile(WriteCsv(header.Replace("BaseTax", "Base"), row));
        Assert.False(badHeader.IsSuccess);
        Assert.Equal("Invalid CSV header. Column 7 must be BaseTax.", badHeader.Message);

        // Rows are counted with the header as row 1, so the second data row, the one with "abc" as
        // BaseTax, is row 3.
        var badRow = service.ImportFromFile(WriteCsv(header, row, row.Replace("237100,0,18", "237100,abc,18")));
        Assert.False(badRow.IsSuccess);
        Assert.Equal("Invalid BaseTax on row 3.", badRow.Message);
    }
}
