/*
 * Turns payroll run results into a CSV file of salary payments for bank upload.
 * BuildLinesFromPayroll maps each payroll item with positive net pay to a BankPaymentLine, taking
 * bank details from the employee lookup. BuildExport then drops lines that cannot be paid and
 * picks the ACB-style or generic layout. It wraps the text, suggested file name, count, total and
 * warnings in a BankPaymentExportResult. Both layouts quote fields through the shared Csv helper
 * and format amounts with two decimals in the invariant culture, so the decimal separator is
 * always a dot.
 */
using PayrollSystem.Domain.Entities;

namespace PayrollSystem.Application.Services;

public sealed class BankPaymentLine
{
    public string EmployeeNumber { get; init; } = string.Empty;
    public string EmployeeName { get; init; } = string.Empty;
    public string? BankName { get; init; }
    public string? BranchCode { get; init; }
    public string? AccountNumber { get; init; }
    public string AccountType { get; init; } = "Cheque";
    public decimal Amount { get; init; }
    public string Reference { get; init; } = string.Empty;
}

public sealed class BankPaymentExportResult
{
    public bool IsSuccess { get; init; }
    public string Message { get; init; } = string.Empty;
    public string FileContent { get; init; } = string.Empty;
    public string SuggestedFileName { get; init; } = string.Empty;
    public int PaymentCount { get; init; }
    public decimal TotalAmount { get; init; }
    public List<string> Warnings { get; init; } = [];

    /// <summary>
    /// The Message shows the total with N2 under the current culture, while amounts inside the file
    /// content use invariant formatting.
    /// </summary>
    public static BankPaymentExportResult Ok(string content, string fileName, int count, decimal total, List<string>? warnings = null) =>
        new() { IsSuccess = true, Message = $"{count} payment(s) exported — total R {total:N2}.", FileContent = content, SuggestedFileName = fileName, PaymentCount = count, TotalAmount = total, Warnings = warnings ?? [] };

    public static BankPaymentExportResult Fail(string message) => new() { IsSuccess = false, Message = message };
}

public sealed class BankPaymentExportService
{
    public BankPaymentExportResult BuildExport(
        BankExportFormat format,
        CompanyPayrollSettings company,
        IReadOnlyList<BankPaymentLine> lines,
        DateTime paymentDate,
        string periodLabel)
    {
        // An empty input fails here, while a non-empty input whose lines are all filtered out
        // fails further down with a different message.
        if (lines.Count == 0)
        {
            return BankPaymentExportResult.Fail("No salary payments to export.");
        }

        var warnings = new List<string>();
        var valid = new List<BankPaymentLine>();
        foreach (var line in lines)
        {
            // Zero or negative amounts are dropped without a warning; only missing account or
            // branch details are reported.
            if (line.Amount <= 0) continue;
            if (string.IsNullOrWhiteSpace(line.AccountNumber) || string.IsNullOrWhiteSpace(line.BranchCode))
            {
                warnings.Add($"{line.EmployeeName} ({line.EmployeeNumber}) — missing bank details; skipped.");
                continue;
            }

            valid.Add(line);
        }

        if (valid.Count == 0)
        {
            return BankPaymentExportResult.Fail("No employees with valid bank account and branch code for EFT export.");
        }

        // The total covers only the kept lines, so skipped rows never reach the count, the total
        // or the file.
        var total = valid.Sum(l => l.Amount);
        // Slashes in the period label become hyphens so the label can sit in a file name, e.g. a
        // label "A/B" gives ACB_Payroll_A-B.csv.
        var safePeriod = periodLabel.Replace("/", "-");
        var fileName = format == BankExportFormat.AcbCsv
            ? $"ACB_Payroll_{safePeriod}.csv"
            : $"BankPayments_{safePeriod}.csv";

        // Any format other than AcbCsv falls through to the generic layout.
        var content = format == BankExportFormat.AcbCsv
            ? BuildAcbCsv(company, valid, paymentDate, periodLabel)
            : BuildGenericCsv(valid);

        return BankPaymentExportResult.Ok(content, fileName, valid.Count, total, warnings);
    }

    public static List<BankPaymentLine> BuildLinesFromPayroll(
        IReadOnlyList<PayrollRunItem> items,
        IReadOnlyDictionary<Guid, Employee> employees,
        CompanyPayrollSettings company,
        string periodLabel)
    {
        // A blank prefix falls back to SAL, and a non-blank one is trimmed before use.
        var prefix = string.IsNullOrWhiteSpace(company.PaymentReferencePrefix) ? "SAL" : company.PaymentReferencePrefix.Trim();
        return items.Where(i => i.NetPay > 0).Select(i =>
        {
            // A missing employee leaves emp null, giving the name Unknown, an empty number and
            // null bank details, so BuildExport later skips that line with a missing-details
            // warning.
            employees.TryGetValue(i.EmployeeId, out var emp);
            // Trim removes the stray space when one of the name parts is empty.
            var name = emp == null ? "Unknown" : $"{emp.FirstName} {emp.LastName}".Trim();
            // Every line of a run gets the same reference: the prefix followed by the period label
            // with hyphens removed, e.g. prefix SAL and label "A-B" give "SALAB". The account type
            // defaults to Cheque when the employee has none.
            return new BankPaymentLine
            {
                EmployeeNumber = emp?.EmployeeNumber ?? string.Empty,
                EmployeeName = name,
                BankName = emp?.BankName,
                BranchCode = emp?.BankBranchCode,
                AccountNumber = emp?.BankAccountNumber,
                AccountType = string.IsNullOrWhiteSpace(emp?.BankAccountType) ? "Cheque" : emp!.BankAccountType!,
                Amount = i.NetPay,
                Reference = $"{prefix}{periodLabel.Replace("-", "")}"
            };
        }).ToList();
    }

    private static string BuildGenericCsv(IReadOnlyList<BankPaymentLine> lines)
    {
        var sb = new System.Text.StringBuilder();
        // The header order must match the field order in the Join below.
        sb.AppendLine("EmployeeNumber,EmployeeName,BankName,BranchCode,AccountNumber,AccountType,Amount,Reference");
        foreach (var l in lines)
        {
            sb.AppendLine(string.Join(",",
                Csv(l.EmployeeNumber), Csv(l.EmployeeName), Csv(l.BankName ?? ""), Csv(l.BranchCode ?? ""),
                Csv(l.AccountNumber ?? ""), Csv(l.AccountType), l.Amount.ToString("F2", System.Globalization.CultureInfo.InvariantCulture), Csv(l.Reference)));
        }

        return sb.ToString();
    }

    /// <summary>ACB-style CSV: one header row followed by one detail row per payment.</summary>
    private static string BuildAcbCsv(
        CompanyPayrollSettings company,
        IReadOnlyList<BankPaymentLine> lines,
        DateTime paymentDate,
        string periodLabel)
    {
        var sb = new System.Text.StringBuilder();
        // The header total and count come from the same list as the detail rows, so they reconcile
        // with the D rows.
        var total = lines.Sum(l => l.Amount);
        // The H row holds the company name, the payment date as yyyyMMdd, the company account,
        // branch, user code, total, row count and a Payroll description; null company bank fields
        // become empty columns.
        sb.AppendLine(string.Join(",",
            "H",
            Csv(company.CompanyName),
            paymentDate.ToString("yyyyMMdd"),
            Csv(company.BankAccountNumber ?? ""),
            Csv(company.BankBranchCode ?? ""),
            Csv(company.BankUserCode ?? ""),
            total.ToString("F2", System.Globalization.CultureInfo.InvariantCulture),
            lines.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Csv($"Payroll {periodLabel}")));

        foreach (var l in lines)
        {
            // There is one D row per payment, and here the employee number goes last, unlike in
            // the generic layout.
            sb.AppendLine(string.Join(",",
                "D",
                Csv(l.EmployeeName),
                Csv(l.AccountNumber ?? ""),
                Csv(l.BranchCode ?? ""),
                Csv(l.AccountType),
                l.Amount.ToString("F2", System.Globalization.CultureInfo.InvariantCulture),
                Csv(l.Reference),
                Csv(l.EmployeeNumber)));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Quotes a field only when it holds a comma or a double quote, doubling inner quotes, so a"b
    /// becomes "a""b".
    /// </summary>
    private static string Csv(string value) =>
        value.Contains(',') || value.Contains('"') ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;
}
