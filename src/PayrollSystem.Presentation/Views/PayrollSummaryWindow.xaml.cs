/*
 * Shows one summary row per saved payroll run, newest first, and saves those rows to an Excel
 * workbook. After the window loads, LoadSummary reads all pay periods and runs with their items
 * and payslip lines, without change tracking. It totals each run into a PayrollSummaryRow and
 * keeps the list in _rows. The grid and the export both use that list, so an export reflects what
 * was read at load time.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using PayrollSystem.Application.Services;
using PayrollSystem.Infrastructure.Persistence;
using PayrollSystem.Presentation.Services;
using System.Windows;

namespace PayrollSystem.Presentation.Views;

public partial class PayrollSummaryWindow : Window
{
    private readonly PayrollDbContext _db;
    /// <summary>
    /// Starts empty rather than null, so the export guard works even before the load has run.
    /// </summary>
    private List<PayrollSummaryRow> _rows = [];

    public PayrollSummaryWindow(PayrollDbContext db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        InitializeComponent();
        Loaded += (_, _) => LoadSummary();
    }

    private void LoadSummary()
    {
        // Periods are keyed by Id, so each run's label is a dictionary lookup; a run whose period
        // is not found is labelled Unknown.
        var periods = _db.PayPeriods.AsNoTracking().ToDictionary(p => p.Id);
        var runs = _db.PayrollRuns.AsNoTracking()
            .Include(r => r.Items).ThenInclude(i => i.Lines)
            .OrderByDescending(r => r.RunDateUtc)
            .ToList();

        _rows = runs.Select(r =>
        {
            var lines = r.Items.SelectMany(i => i.Lines).ToList();
            // Totals lines by exact description text, so each statutory column counts only lines
            // whose Description equals the calculator's constant; e.g. two PAYE lines of 4 783.08
            // and 1 000 give a PayeTotal of 5 783.08. Gross and net come from the item fields
            // instead.
            decimal Sum(string description) => lines.Where(l => l.Description == description).Sum(l => l.Amount);

            // The period label pads the month to two digits: Year 2026, Month 1 gives 2026-01.
            return new PayrollSummaryRow
            {
                RunDateUtc = r.RunDateUtc,
                Period = periods.TryGetValue(r.PayPeriodId, out var p) ? $"{p.Year}-{p.Month:00}" : "Unknown",
                EmployeeCount = r.Items.Count,
                GrossTotal = r.Items.Sum(i => i.GrossPay),
                PayeTotal = Sum(PayrollCalculator.DESC_PAYE),
                UifEmployeeTotal = Sum(PayrollCalculator.DESC_UIF_EMPLOYEE),
                UifEmployerTotal = Sum(PayrollCalculator.DESC_UIF_EMPLOYER),
                SdlTotal = Sum(PayrollCalculator.DESC_SDL_EMPLOYER),
                NetTotal = r.Items.Sum(i => i.NetPay)
            };
        }).ToList();

        DgSummary.ItemsSource = _rows;
        TxtStatus.Text = _rows.Count == 0 ? "No payroll runs found." : $"{_rows.Count} payroll run(s).";
    }

    private void BtnExport_Click(object sender, RoutedEventArgs e)
    {
        if (_rows.Count == 0)
        {
            MessageBox.Show("No payroll runs to export.", "Payroll Summary", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = "Export payroll summary",
            FileName = $"PayrollSummary_{DateTime.Today:yyyyMMdd}.xlsx",
            Filter = "Excel workbook (*.xlsx)|*.xlsx"
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            // The newest company settings row by CreatedUtc names the workbook; with no row the
            // product name is used.
            var company = _db.CompanySettings.AsNoTracking().OrderByDescending(c => c.CreatedUtc).FirstOrDefault();
            new ExcelExportService().ExportPayrollSummary(dialog.FileName, company?.CompanyName ?? AppInfo.ProductName, _rows);
            TxtStatus.Text = $"Exported to {dialog.FileName}";
        }
        catch (Exception ex)
        {
            MessageBox.Show("Export failed.\n\n" + ex.Message, "Payroll Summary", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}
