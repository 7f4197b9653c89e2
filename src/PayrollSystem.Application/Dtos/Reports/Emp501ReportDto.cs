/*
 * Holds a tax-year summary built from monthly lines. Each report total is recomputed on every read
 * by summing the matching field over Lines, so the totals follow any change to the list and are
 * zero when it is empty.
 */
namespace PayrollSystem.Application.Dtos.Reports;

public sealed class Emp501ReportDto
{
    public string TaxYearLabel { get; set; } = string.Empty;

    public DateTime StartDate { get; set; }

    public DateTime EndDate { get; set; }

    public List<Emp501MonthlyLineDto> Lines { get; set; } = new();

    public decimal TotalPaye => Lines.Sum(x => x.PayeTotal);

    public decimal TotalUifEmployee => Lines.Sum(x => x.UifEmployeeTotal);

    public decimal TotalUifEmployer => Lines.Sum(x => x.UifEmployerTotal);

    /// <summary>
    /// Sums each line's own UifTotal rather than adding the employee and employer totals, so it
    /// agrees with them only when every line sets UifTotal to the sum of its two parts.
    /// </summary>
    public decimal TotalUif => Lines.Sum(x => x.UifTotal);

    public decimal TotalSdl => Lines.Sum(x => x.SdlTotal);

    public decimal TotalEmp201 => Lines.Sum(x => x.Emp201Total);
}

public sealed class Emp501MonthlyLineDto
{
    public int Year { get; set; }

    public int Month { get; set; }

    public string Period { get; set; } = string.Empty;

    public decimal PayeTotal { get; set; }

    public decimal UifEmployeeTotal { get; set; }

    public decimal UifEmployerTotal { get; set; }

    public decimal UifTotal { get; set; }

    public decimal SdlTotal { get; set; }

    public decimal Emp201Total { get; set; }
}
