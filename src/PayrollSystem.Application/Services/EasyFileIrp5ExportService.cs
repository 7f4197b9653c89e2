/*
 * Produces a CSV for SARS easyFile IRP5 import, with one row per certificate. A first pass
 * collects every source code seen on earnings and deduction lines into an ordinal-sorted set
 * seeded with the core codes. It also gathers warnings for unmapped non-zero lines and missing tax
 * numbers. A second pass sums the amounts per code for each certificate and writes fixed columns
 * followed by one Code_ column per collected code, so every row has the same columns. The content
 * starts with a U+FEFF byte order mark character.
 */
using System.Globalization;
using System.Text;
using PayrollSystem.Application.Dtos.Reports;

namespace PayrollSystem.Application.Services;

public sealed class EasyFileIrp5ExportService
{
    /// <summary>SARS easyFile core / reconciliation codes — extra codes are merged in ordinal order.</summary>
    private static readonly string[] CoreCodes =
    [
        "3601", "3605", "3606", "3607", "3608", "3701", "3713", "3714",
        "4001", "4003", "4005", "4006", "4102", "4141", "4142"
    ];

    public EasyFileExportResult BuildCsv(
        IReadOnlyList<Irp5CertificateDto> certificates,
        string taxYearLabel)
    {
        if (certificates.Count == 0)
        {
            return EasyFileExportResult.Fail("No IRP5 certificates to export.");
        }

        var warnings = new List<string>();
        // The SortedSet drops duplicate codes and orders them by ordinal string comparison.
        var dynamicCodes = new SortedSet<string>(CoreCodes, StringComparer.Ordinal);

        foreach (var cert in certificates)
        {
            foreach (var line in cert.Earnings.Concat(cert.Deductions))
            {
                if (!string.IsNullOrWhiteSpace(line.SourceCode))
                {
                    dynamicCodes.Add(line.SourceCode!);
                }
                else if (line.Amount != 0)
                {
                    warnings.Add($"{cert.EmployeeFullName}: unmapped line '{line.Description}' (R {line.Amount:N2}).");
                }
            }

            // A missing tax number only adds a warning; the row is still written, with an empty
            // TaxNumber.
            if (cert.HasMissingTaxNumber)
            {
                warnings.Add($"{cert.EmployeeFullName}: missing SARS tax number.");
            }
        }

        var sb = new StringBuilder();
        var header = new List<string>
        {
            "TaxYear",
            "PAYERef",
            "EmployeeNumber",
            "TaxNumber",
            "IDNumber",
            "Surname",
            "FirstName",
            "StartDate",
            "EndDate",
            "GrossRemuneration",
            "PAYE_4102",
            "UIF_4141",
            "SDL_4142",
            "NetPay"
        };
        // The dynamic columns follow the fixed ones in the set's order, and the per-row loop below
        // walks the same set, so the values line up with the headers.
        header.AddRange(dynamicCodes.Select(c => "Code_" + c));
        sb.AppendLine(string.Join(",", header));

        foreach (var cert in certificates)
        {
            // These are per-certificate totals, and lines sharing a code add up, e.g. two 3601
            // lines of 100 and 50 give 150.00.
            var codeTotals = new Dictionary<string, decimal>(StringComparer.Ordinal);
            foreach (var line in cert.Earnings.Concat(cert.Deductions))
            {
                if (string.IsNullOrWhiteSpace(line.SourceCode)) continue;
                codeTotals.TryGetValue(line.SourceCode!, out var existing);
                codeTotals[line.SourceCode!] = existing + line.Amount;
            }

            // The statutory codes are overwritten with the certificate totals instead of line
            // sums. 4141 combines employee and employer UIF, the same value as the fixed UIF_4141
            // column.
            codeTotals["4102"] = cert.PayeTotal;
            codeTotals["4141"] = cert.UifEmployeeTotal + cert.UifEmployerTotal;
            codeTotals["4142"] = cert.SdlTotal;

            // Dates use yyyy-MM-dd, an absent end date leaves its column empty, and text fields
            // pass through Csv.
            var row = new List<string>
            {
                Csv(taxYearLabel),
                Csv(cert.CompanyPayeReferenceNumber ?? ""),
                Csv(cert.EmployeeNumber),
                Csv(cert.EmployeeTaxNumber ?? ""),
                Csv(cert.EmployeeIdNumber ?? ""),
                Csv(cert.EmployeeLastName),
                Csv(cert.EmployeeFirstName),
                cert.EmployeeStartDate.ToString("yyyy-MM-dd"),
                cert.EmployeeEndDate?.ToString("yyyy-MM-dd") ?? "",
                cert.GrossEarnings.ToString("F2", CultureInfo.InvariantCulture),
                cert.PayeTotal.ToString("F2", CultureInfo.InvariantCulture),
                (cert.UifEmployeeTotal + cert.UifEmployerTotal).ToString("F2", CultureInfo.InvariantCulture),
                cert.SdlTotal.ToString("F2", CultureInfo.InvariantCulture),
                cert.NetPayTotal.ToString("F2", CultureInfo.InvariantCulture)
            };

            foreach (var code in dynamicCodes)
            {
                // Codes the certificate does not use are written as 0.00, keeping every row as
                // wide as the header.
                var amount = codeTotals.TryGetValue(code, out var v) ? v : 0m;
                row.Add(amount.ToString("F2", CultureInfo.InvariantCulture));
            }

            sb.AppendLine(string.Join(",", row));
        }

        // Slashes in the label become underscores, so a label "A/B" gives IRP5_easyFile_A_B.csv.
        var fileName = $"IRP5_easyFile_{taxYearLabel.Replace("/", "_")}.csv";
        // The count is every certificate, since each gets a row, including those that produced
        // warnings.
        return EasyFileExportResult.Ok("\uFEFF" + sb, fileName, certificates.Count, warnings);
    }

    private static string Csv(string value) =>
        value.Contains(',') || value.Contains('"') ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;
}

public sealed class EasyFileExportResult
{
    public bool IsSuccess { get; init; }
    public string Message { get; init; } = string.Empty;
    public string FileContent { get; init; } = string.Empty;
    public string SuggestedFileName { get; init; } = string.Empty;
    public int CertificateCount { get; init; }
    public List<string> Warnings { get; init; } = [];

    public static EasyFileExportResult Ok(string content, string fileName, int count, List<string>? warnings = null) =>
        new()
        {
            IsSuccess = true,
            Message = $"{count} IRP5 certificate row(s) exported.",
            FileContent = content,
            SuggestedFileName = fileName,
            CertificateCount = count,
            Warnings = warnings ?? []
        };

    public static EasyFileExportResult Fail(string message) => new() { IsSuccess = false, Message = message };
}
