/*
 * Turns payroll run totals into a balanced journal and exports it as CSV. SummariseRun derives
 * gross and net from run items and the statutory totals from payslip lines. The caller passes
 * those totals to BuildPayrollJournal, which builds debit and credit entries through BuildEntries
 * and then renders them in generic, Sage or Xero layout. Zero lines are dropped, and the result
 * carries either the file content and a suggested name or a failure message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PayrollSystem.Domain.Entities;

namespace PayrollSystem.Application.Services;

/// <summary>
/// Outcome of an export. After Fail, FileContent and SuggestedFileName stay as empty strings.
/// </summary>
public sealed class JournalExportResult
{
    public bool IsSuccess { get; init; }
    public string Message { get; init; } = string.Empty;
    public string FileContent { get; init; } = string.Empty;
    public string SuggestedFileName { get; init; } = string.Empty;

    public static JournalExportResult Ok(string content, string fileName, string message) => new()
    {
        IsSuccess = true,
        FileContent = content,
        SuggestedFileName = fileName,
        Message = message
    };

    public static JournalExportResult Fail(string message) => new() { IsSuccess = false, Message = message };
}

public sealed class JournalExportService
{
    public JournalExportResult BuildPayrollJournal(
        JournalExportFormat format,
        CompanyPayrollSettings company,
        DateTime journalDate,
        string periodLabel,
        decimal totalGross,
        decimal totalPaye,
        decimal totalUifEmployee,
        decimal totalUifEmployer,
        decimal totalSdl,
        decimal totalNetPay)
    {
        // A non-positive gross stops the export before any entries are built; the other totals are
        // not checked.
        if (totalGross <= 0)
        {
            return JournalExportResult.Fail("No payroll amounts to journal.");
        }

        var entries = BuildEntries(
            company,
            journalDate,
            periodLabel,
            totalGross,
            totalPaye,
            totalUifEmployee,
            totalUifEmployer,
            totalSdl,
            totalNetPay);

        // Any format value other than Sage or Xero falls through to the generic layout.
        var content = format switch
        {
            JournalExportFormat.Sage => BuildSageCsv(entries),
            JournalExportFormat.Xero => BuildXeroCsv(entries),
            _ => BuildGenericCsv(entries)
        };

        var label = format == JournalExportFormat.Sage ? "Journal_Sage"
            : format == JournalExportFormat.Xero ? "Journal_Xero"
            : "Journal_Payroll";

        // Slashes in the period label are replaced to keep the file name valid. For example, label
        // "P3/1" with Xero gives "Journal_Xero_P3-1.csv".
        return JournalExportResult.Ok(
            content,
            $"{label}_{periodLabel.Replace("/", "-")}.csv",
            $"Payroll journal for {periodLabel} — {entries.Count} line(s).");
    }

    /// <summary>
    /// Debits the expense accounts (gross, employer UIF, SDL) and credits the liabilities, with a
    /// final bank credit for the remainder so the two sides balance. With gross 10000, PAYE 1000,
    /// employee UIF 100, employer UIF 100, SDL 100 and net 8000, the remainder is 900. Debits total
    /// 10200 and credits total 1000 + 200 + 100 + 8000 + 900 = 10200.
    /// </summary>
    private static List<JournalEntry> BuildEntries(
        CompanyPayrollSettings company,
        DateTime journalDate,
        string periodLabel,
        decimal gross,
        decimal paye,
        decimal uifEmp,
        decimal uifEr,
        decimal sdl,
        decimal netPay)
    {
        var entries = new List<JournalEntry>();
        var reference = $"Payroll {periodLabel}";

        // Captures entries, journalDate and reference. It drops a line only when both sides are
        // exactly zero, so negative amounts are still written.
        void AddLine(string account, string description, decimal debit, decimal credit)
        {
            if (debit == 0 && credit == 0)
            {
                return;
            }

            entries.Add(new JournalEntry
            {
                Date = journalDate,
                AccountCode = account,
                Description = description,
                Debit = debit,
                Credit = credit,
                Reference = reference
            });
        }

        AddLine(company.JournalSalariesAccount, "Gross salaries", gross, 0);
        AddLine(company.JournalEmployerUifAccount, "Employer UIF expense", uifEr, 0);
        AddLine(company.JournalEmployerSdlAccount, "SDL expense", sdl, 0);

        AddLine(company.JournalPayeAccount, "PAYE payable", 0, paye);
        // Employee and employer UIF shares go into a single credit on the UIF account.
        AddLine(company.JournalUifAccount, "UIF payable", 0, uifEmp + uifEr);
        AddLine(company.JournalSdlAccount, "SDL payable", 0, sdl);
        AddLine(company.JournalBankAccount, "Net salaries — bank", 0, netPay);
        // Other deductions (pension, medical aid, loans, unpaid leave) withheld from gross: what gross less PAYE, UIF and net leaves
        AddLine(company.JournalBankAccount, "Other deductions — bank", 0, gross - paye - uifEmp - netPay);

        return entries;
    }

    /// <summary>
    /// Gross and net come from the run items. The statutory amounts are summed from lines flagged
    /// as deduction or employer contribution whose description equals the calculator's description
    /// constant, compared case-insensitively. A line with any other wording is not counted.
    /// </summary>
    public static (decimal Gross, decimal Paye, decimal UifEmp, decimal UifEr, decimal Sdl, decimal Net) SummariseRun(
        IReadOnlyList<PayrollRunItem> items,
        IReadOnlyList<PayslipLine> lines)
    {
        var gross = items.Sum(i => i.GrossPay);
        var net = items.Sum(i => i.NetPay);

        decimal SumLine(string description) =>
            lines.Where(l => (l.IsDeduction || l.IsEmployerContribution) &&
                             string.Equals(l.Description, description, StringComparison.OrdinalIgnoreCase))
                .Sum(l => l.Amount);

        var paye = SumLine(PayrollCalculator.DESC_PAYE);
        var uifEmp = SumLine(PayrollCalculator.DESC_UIF_EMPLOYEE);
        var uifEr = SumLine(PayrollCalculator.DESC_UIF_EMPLOYER);
        var sdl = SumLine(PayrollCalculator.DESC_SDL_EMPLOYER);

        return (gross, paye, uifEmp, uifEr, sdl, net);
    }

    /// <summary>
    /// Dates are written as ISO year-month-day, and amounts use two decimals in invariant culture,
    /// so the decimal separator is a dot whatever the machine locale.
    /// </summary>
    private static string BuildGenericCsv(IReadOnlyList<JournalEntry> entries)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Date,AccountCode,Description,Debit,Credit,Reference");
        foreach (var e in entries)
        {
            sb.AppendLine(string.Join(",",
                e.Date.ToString("yyyy-MM-dd"),
                Csv(e.AccountCode),
                Csv(e.Description),
                e.Debit.ToString("F2", System.Globalization.CultureInfo.InvariantCulture),
                e.Credit.ToString("F2", System.Globalization.CultureInfo.InvariantCulture),
                Csv(e.Reference)));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Same columns as the generic layout, plus a fixed TaxType of "No VAT" on every row.
    /// </summary>
    private static string BuildSageCsv(IReadOnlyList<JournalEntry> entries)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Date,Account,Description,Debit,Credit,Reference,TaxType");
        foreach (var e in entries)
        {
            sb.AppendLine(string.Join(",",
                e.Date.ToString("yyyy-MM-dd"),
                Csv(e.AccountCode),
                Csv(e.Description),
                e.Debit.ToString("F2", System.Globalization.CultureInfo.InvariantCulture),
                e.Credit.ToString("F2", System.Globalization.CultureInfo.InvariantCulture),
                Csv(e.Reference),
                "No VAT"));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Xero takes one signed amount per row: debits are positive and credits negative, so a 1000
    /// credit becomes "-1000.00". Dates are written day/month/year.
    /// </summary>
    private static string BuildXeroCsv(IReadOnlyList<JournalEntry> entries)
    {
        var sb = new StringBuilder();
        sb.AppendLine("*Date,*Amount,*AccountCode,Description,Reference,TaxType");
        foreach (var e in entries)
        {
            var amount = e.Debit > 0 ? e.Debit : -e.Credit;
            sb.AppendLine(string.Join(",",
                e.Date.ToString("dd/MM/yyyy"),
                amount.ToString("F2", System.Globalization.CultureInfo.InvariantCulture),
                Csv(e.AccountCode),
                Csv(e.Description),
                Csv(e.Reference),
                "No VAT"));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Quotes a field only when it contains a comma or a double quote, doubling any inner quotes:
    /// a"b,c becomes "a""b,c".
    /// </summary>
    private static string Csv(string value)
    {
        if (value.Contains(',') || value.Contains('"'))
        {
            return $"\"{value.Replace("\"", "\"\"")}\"";
        }

        return value;
    }

    /// <summary>
    /// In-memory journal row, built by BuildEntries and read by the three CSV writers.
    /// </summary>
    private sealed class JournalEntry
    {
        public DateTime Date { get; init; }
        public string AccountCode { get; init; } = string.Empty;
        public string Description { get; init; } = string.Empty;
        public decimal Debit { get; init; }
        public decimal Credit { get; init; }
        public string Reference { get; init; } = string.Empty;
    }
}
