/*
 * Carries one employee's tax-year certificate data: company reference numbers, employee identity,
 * annual totals, and itemised earnings and deduction lines that each have an optional source code.
 * The list totals and the unmapped-code flag are computed on read from the Earnings and Deductions
 * lists, so they stay in step with any edits to those lists.
 */
using PayrollSystem.Application.Services;

namespace PayrollSystem.Application.Dtos.Reports;

public sealed class Irp5CertificateDto
{
    public string TaxYearLabel { get; set; } = string.Empty;

    public DateTime TaxYearStartDate { get; set; }

    public DateTime TaxYearEndDate { get; set; }

    public string CompanyName { get; set; } = string.Empty;

    public string? CompanyPayeReferenceNumber { get; set; }

    public string? CompanyUifReferenceNumber { get; set; }

    public string? CompanySdlReferenceNumber { get; set; }

    public string EmployeeNumber { get; set; } = string.Empty;

    public string EmployeeFirstName { get; set; } = string.Empty;

    public string EmployeeLastName { get; set; } = string.Empty;

    /// <summary>
    /// Trim removes the joining space when either name is empty, so a missing last name gives just
    /// the first name with no trailing space.
    /// </summary>
    public string EmployeeFullName => $"{EmployeeFirstName} {EmployeeLastName}".Trim();

    public string? EmployeeIdNumber { get; set; }

    public string? EmployeeTaxNumber { get; set; }

    /// <summary>
    /// Set independently of EmployeeTaxNumber; nothing in this class keeps the two consistent.
    /// </summary>
    public bool HasMissingTaxNumber { get; set; }

    public DateTime EmployeeStartDate { get; set; }

    public DateTime? EmployeeEndDate { get; set; }

    public decimal GrossEarnings { get; set; }

    public decimal PayeTotal { get; set; }

    public decimal UifEmployeeTotal { get; set; }

    public decimal UifEmployerTotal { get; set; }

    public decimal SdlTotal { get; set; }

    public decimal NetPayTotal { get; set; }

    public List<Irp5AmountLineDto> Earnings { get; set; } = [];

    public List<Irp5AmountLineDto> Deductions { get; set; } = [];

    public decimal EarningsTotal => Earnings.Sum(x => x.Amount);

    public decimal DeductionsTotal => Deductions.Sum(x => x.Amount);

    /// <summary>
    /// Each line becomes a tuple whose last element is true for earnings and false for deductions,
    /// so the resolver can tell the two kinds apart; the flag is re-evaluated on every read.
    /// </summary>
    public bool HasUnmappedSourceCodes => Irp5SourceCodeResolver.HasUnmappedReportableLines(
        Earnings.Select(x => (x.Description, x.SourceCode, x.Amount, true))
            .Concat(Deductions.Select(x => (x.Description, x.SourceCode, x.Amount, false))));
}

public sealed class Irp5AmountLineDto
{
    public string Description { get; set; } = string.Empty;

    public string? SourceCode { get; set; }

    public decimal Amount { get; set; }
}
