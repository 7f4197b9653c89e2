/*
 * Shows one payroll run item as a payslip in a WPF window. When the window loads, it reads the
 * company settings, the run item, its employee, run, pay period, payslip lines and leave balances
 * without change tracking, fills the named controls and caches the text and totals in fields.
 * Printing scales the print area to fit the printable page and then removes the scaling. PDF
 * export rebuilds the payslip from those cached fields as fixed-width text lines, queries the
 * leave balances again and passes the lines to SimplePdfWriter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using PayrollSystem.Domain.Entities;
using PayrollSystem.Infrastructure.Persistence;
using PayrollSystem.Presentation.Services;

namespace PayrollSystem.Presentation.Views;

public partial class PayslipWindow : Window
{
    /// <summary>
    /// The window reads through this context but never disposes it.
    /// </summary>
    private readonly PayrollDbContext _db;
    private readonly Guid _payrollItemId;

    /// <summary>
    /// Only LoadPayslip sets these, and BuildPdfLines, BuildFileName and the print job name reuse
    /// them, so the exported text matches the screen. The generated timestamp is not cached, so the
    /// PDF shows the time of export.
    /// </summary>
    private string _companyName = string.Empty;
    private string _companyPaye = string.Empty;
    private string _companyUif = string.Empty;
    private string _companySdl = string.Empty;
    private string _employeeName = string.Empty;
    private string _employeeNumber = string.Empty;
    private string _idNumber = string.Empty;
    private string _taxNumber = string.Empty;
    private string _periodText = string.Empty;
    private decimal _grossPay;
    private decimal _totalDeductions;
    private decimal _netPay;
    private List<PayslipLine> _loadedLines = new();
    /// <summary>
    /// Stays Guid.Empty until LoadPayslip copies it from the run item, so LoadLeaveBalances must
    /// run after that assignment.
    /// </summary>
    private Guid _employeeId;

    public PayslipWindow(PayrollDbContext db, Guid payrollItemId)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _payrollItemId = payrollItemId;

        InitializeComponent();

        // Loading waits for the Loaded event, which comes after InitializeComponent has created
        // the named controls it writes to.
        Loaded += (_, _) => LoadPayslip();
    }

    private void LoadPayslip()
    {
        // ── Load company settings ──
        var settings = _db.CompanySettings
            .AsNoTracking()
            .OrderByDescending(c => c.CreatedUtc)
            .FirstOrDefault();

        // The newest settings row by CreatedUtc wins. With no row, the name falls back to "Your
        // Company" and each reference line is empty. A PAYE reference of "123" gives "PAYE Ref:
        // 123", while a blank or whitespace reference gives an empty line.
        _companyName = settings?.CompanyName ?? "Your Company";
        _companyPaye = !string.IsNullOrWhiteSpace(settings?.PAYEReferenceNumber) ? "PAYE Ref: " + settings.PAYEReferenceNumber : string.Empty;
        _companyUif = !string.IsNullOrWhiteSpace(settings?.UIFReferenceNumber) ? "UIF Ref: " + settings.UIFReferenceNumber : string.Empty;
        _companySdl = !string.IsNullOrWhiteSpace(settings?.SDLReferenceNumber) ? "SDL Ref: " + settings.SDLReferenceNumber : string.Empty;

        txtCompanyName.Text = _companyName;
        txtCompanyPaye.Text = _companyPaye;
        txtCompanyUif.Text = _companyUif;
        txtCompanySdl.Text = _companySdl;

        // ── Load payroll item and employee ──
        var item = _db.PayrollRunItems
            .AsNoTracking()
            .FirstOrDefault(i => i.Id == _payrollItemId);

        // When the item is missing, the window warns, closes and returns before any employee,
        // total or line field is set, so those fields keep their defaults.
        if (item is null)
        {
            MessageBox.Show("Payslip not found.", "Payslip",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            Close();
            return;
        }

        _employeeId = item.EmployeeId;

        var employee = _db.Employees
            .AsNoTracking()
            .FirstOrDefault(e => e.Id == item.EmployeeId);

        var run = _db.PayrollRuns
            .AsNoTracking()
            .FirstOrDefault(r => r.Id == item.PayrollRunId);

        // The heading stays "Payslip" when the run or its period is missing. Otherwise the month
        // is zero-padded, so month 3 shows as "-03".
        string period = "Payslip";

        if (run != null)
        {
            var periodEntity = _db.PayPeriods
                .AsNoTracking()
                .FirstOrDefault(p => p.Id == run.PayPeriodId);

            if (periodEntity != null)
            {
                period =
                    $"Pay Period: {periodEntity.Year}-{periodEntity.Month:00}";
            }
        }

        // Sorting by descending bool puts earnings first, then non-deductions ahead of deductions,
        // then orders by description. Each list below filters on its own flag, so within a list
        // the order is by description, and a line with several flags appears in every matching
        // list.
        var lines = _db.PayslipLines
            .AsNoTracking()
            .Where(l => l.PayrollRunItemId == item.Id)
            .OrderByDescending(l => l.IsEarning)
            .ThenBy(l => l.IsDeduction)
            .ThenBy(l => l.Description)
            .ToList();

        // With no employee row, the name shows "Unknown" and the identifiers are empty.
        _employeeName = employee == null
            ? "Unknown"
            : employee.FirstName + " " + employee.LastName;

        _employeeNumber = employee?.EmployeeNumber ?? string.Empty;
        _idNumber = employee?.IdNumber ?? string.Empty;
        _taxNumber = employee?.TaxNumber ?? string.Empty;

        _periodText = period;

        // The totals are taken as stored on the run item and are not recomputed from the loaded
        // lines.
        _grossPay = item.GrossPay;
        _totalDeductions = item.TotalDeductions;
        _netPay = item.NetPay;
        _loadedLines = lines;

        txtEmployeeName.Text = _employeeName;
        txtEmployeeNumber.Text = _employeeNumber;
        txtIdNumber.Text = _idNumber;
        txtTaxNumber.Text = _taxNumber;

        txtPeriod.Text = _periodText;

        txtGeneratedDate.Text =
            $"Generated: {DateTime.Now:yyyy-MM-dd HH:mm}";

        // N2 uses the current culture, so 12345.5 shows as "R 12,345.50" where the culture groups
        // with commas.
        txtGrossTotal.Text = $"R {_grossPay:N2}";
        txtDeductionsTotal.Text = $"R {_totalDeductions:N2}";
        txtNet.Text = $"R {_netPay:N2}";

        lstEarnings.ItemsSource =
            lines
                .Where(l => l.IsEarning)
                .ToList();

        lstDeductions.ItemsSource =
            lines
                .Where(l => l.IsDeduction)
                .ToList();

        lstEmployer.ItemsSource =
            lines
                .Where(l => l.IsEmployerContribution)
                .ToList();

        LoadLeaveBalances();
    }

    /// <summary>
    /// Loads the employee's leave balances for display on the payslip.
    /// </summary>
    private void LoadLeaveBalances()
    {
        var balances = _db.EmployeeLeaveBalances
            .AsNoTracking()
            .Include(b => b.LeaveType)
            .Where(b => b.EmployeeId == _employeeId)
            .OrderBy(b => b.LeaveType.Description)
            .ToList();

        // Flattens each balance into a binding row; the "Unknown" fallback covers a balance whose
        // LeaveType did not load.
        var rows = balances.Select(b => new LeaveBalanceRow
        {
            LeaveTypeName = b.LeaveType?.Description ?? "Unknown",
            Accrued = b.AccruedDays,
            Taken = b.TakenDays,
            Pending = b.PendingDays,
            Balance = b.ClosingBalance
        }).ToList();

        lstLeaveBalances.ItemsSource = rows;
    }

    private void BtnPrint_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new PrintDialog();
        if (dlg.ShowDialog() != true) return;

        // Page size and orientation are set only after the user accepts the dialog, so cancelling
        // leaves the ticket untouched.
        dlg.PrintTicket.PageMediaSize = new System.Printing.PageMediaSize(
            System.Printing.PageMediaSizeName.ISOA4);
        dlg.PrintTicket.PageOrientation = System.Printing.PageOrientation.Portrait;

        double w = dlg.PrintableAreaWidth;
        double h = dlg.PrintableAreaHeight;

        // Layout is measured at the printable size first so ActualWidth and ActualHeight are
        // current. The smaller of the two ratios keeps the aspect and fits both sides; for
        // example, an 800-wide area on a 700-wide page scales by 0.875. A smaller area is
        // enlarged.
        printArea.Measure(new System.Windows.Size(w, h));
        printArea.Arrange(new Rect(new System.Windows.Size(w, h)));
        double scale = Math.Min(w / printArea.ActualWidth, h / printArea.ActualHeight);
        printArea.LayoutTransform = new System.Windows.Media.ScaleTransform(scale, scale);
        printArea.UpdateLayout();

        dlg.PrintVisual(printArea, "Payslip — " + _employeeName + " — " + _periodText);

        // Removing the transform returns the on-screen layout to its unscaled size.
        printArea.LayoutTransform = System.Windows.Media.Transform.Identity;
        printArea.UpdateLayout();
    }

    private void BtnExportPdf_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SaveFileDialog
        {
            Title = "Export Payslip PDF",
            Filter = "PDF files (*.pdf)|*.pdf",
            FileName = BuildFileName()
        };

        // Cancelling returns without building or writing anything.
        if (dlg.ShowDialog(this) != true)
        {
            return;
        }

        // Any exception from building the lines or writing the file is shown in a message box
        // instead of propagating.
        try
        {
            ExportPayslipPdf(dlg.FileName);
            MessageBox.Show("Payslip PDF exported successfully.", "Payslip", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Export failed.\n\n" + ex.Message, "Payslip", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ExportPayslipPdf(string filePath)
    {
        var lines = BuildPdfLines();
        SimplePdfWriter.Write(filePath, lines);
    }

    /// <summary>
    /// Rules are 60 characters wide. Each amount row is two spaces, a 36-wide left-aligned
    /// description and a 14-wide amount, 52 in all. Descriptions are cut to 34 characters, so at
    /// least two spaces separate them from the amount. Empty reference strings still produce blank
    /// lines.
    /// </summary>
    private IReadOnlyList<string> BuildPdfLines()
    {
        var lines = new List<string>
        {
            _companyName,
            _companyPaye,
            _companyUif,
            _companySdl,
            "",
            "PAYSLIP",
            new string('=', 60),
            "Employee Name   : " + _employeeName,
            "Employee No     : " + _employeeNumber,
            "ID Number       : " + _idNumber,
            "Tax Number      : " + _taxNumber,
            _periodText ?? "",
            $"Generated       : {DateTime.Now:yyyy-MM-dd HH:mm}",
            ""
        };

        lines.Add(new string('-', 60));
        lines.Add("EARNINGS / ALLOWANCES");
        lines.Add(new string('-', 60));

        foreach (var line in _loadedLines.Where(l => l.IsEarning))
        {
            lines.Add($"  {TrimDesc(line.Description),-36}{PdfTextFormat.Money(line.Amount, 14)}");
        }

        lines.Add(new string('-', 60));
        lines.Add($"  {"GROSS PAY",-36}{PdfTextFormat.Money(_grossPay, 14)}");
        lines.Add("");

        lines.Add(new string('-', 60));
        lines.Add("EMPLOYEE DEDUCTIONS");
        lines.Add(new string('-', 60));

        foreach (var line in _loadedLines.Where(l => l.IsDeduction))
        {
            lines.Add($"  {TrimDesc(line.Description),-36}{PdfTextFormat.Money(line.Amount, 14)}");
        }

        lines.Add(new string('-', 60));
        lines.Add($"  {"TOTAL DEDUCTIONS",-36}{PdfTextFormat.Money(_totalDeductions, 14)}");
        lines.Add("");

        lines.Add(new string('-', 60));
        lines.Add("EMPLOYER CONTRIBUTIONS (for information only)");
        lines.Add(new string('-', 60));

        foreach (var line in _loadedLines.Where(l => l.IsEmployerContribution))
        {
            lines.Add($"  {TrimDesc(line.Description),-36}{PdfTextFormat.Money(line.Amount, 14)}");
        }

        lines.Add("");
        lines.Add(new string('=', 60));
        lines.Add($"  {"NET PAY",-36}{PdfTextFormat.Money(_netPay, 14)}");
        lines.Add(new string('=', 60));
        lines.Add("");

        // The balances are queried again here instead of reused from the on-screen list, so the
        // PDF reflects the database at export time.
        var balances = _db.EmployeeLeaveBalances
            .AsNoTracking()
            .Include(b => b.LeaveType)
            .Where(b => b.EmployeeId == _employeeId)
            .OrderBy(b => b.LeaveType.Description)
            .ToList();

        // The whole leave section is omitted when the employee has no balances.
        if (balances.Count > 0)
        {
            lines.Add(new string('-', 60));
            lines.Add("LEAVE BALANCES");
            lines.Add(new string('-', 60));
            // The column widths add up to 2 + 24 + 8 + 8 + 8 + 10 = 60, matching the rules.
            lines.Add($"  {"Leave Type",-24}{"Accrued",8}{"Taken",8}{"Pending",8}{"Balance",10}");
            lines.Add(new string('-', 60));

            foreach (var b in balances)
            {
                // N1 shows one decimal in the current culture, so 1.04 days prints as "1.0".
                lines.Add($"  {TrimDesc(b.LeaveType?.Description ?? "Unknown"),-24}{b.AccruedDays,8:N1}{b.TakenDays,8:N1}{b.PendingDays,8:N1}{b.ClosingBalance,10:N1}");
            }

            lines.Add(new string('-', 60));
            lines.Add("");
        }

        lines.Add("This payslip is computer generated and does not require a signature.");

        return lines;
    }

    /// <summary>
    /// Null or whitespace becomes empty, and anything longer than 34 characters is cut to its first
    /// 34.
    /// </summary>
    private static string TrimDesc(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return value.Length > 34 ? value[..34] : value;
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Falls back to "Employee" when there is no employee number, and replaces each character the
    /// platform rejects in file names with '_'. On Windows, number "A/7" becomes "Payslip_A_7_"
    /// followed by today's date as yyyyMMdd and ".pdf".
    /// </summary>
    private string BuildFileName()
    {
        var name = string.IsNullOrWhiteSpace(_employeeNumber) ? "Employee" : _employeeNumber;
        foreach (var ch in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(ch, '_');
        }

        return $"Payslip_{name}_{DateTime.Today:yyyyMMdd}.pdf";
    }

    /// <summary>
    /// Binding row for the leave list. Its init-only properties are set once in LoadLeaveBalances.
    /// </summary>
    private sealed class LeaveBalanceRow
    {
        public string LeaveTypeName { get; init; } = string.Empty;
        public decimal Accrued { get; init; }
        public decimal Taken { get; init; }
        public decimal Pending { get; init; }
        public decimal Balance { get; init; }
    }
}
