/*
 * Lets the user choose an open pay period, run its payroll through PayrollRunProcessor and see
 * each employee's totals. The processor's validation runs first and can block the run. A
 * confirmation follows when the period already has a run that would be replaced. A successful run
 * is written to the audit trail.
 */
using Microsoft.EntityFrameworkCore;
using PayrollSystem.Application.Dtos.Reports;
using PayrollSystem.Domain.Entities;
using PayrollSystem.Infrastructure.Persistence;
using PayrollSystem.Infrastructure.Services;
using System.Windows;

namespace PayrollSystem.Presentation.Views;

public partial class PayrollRunWindow : Window
{
    private readonly PayrollDbContext _db;
    private readonly PayrollRunProcessor _processor;

    public PayrollRunWindow(PayrollDbContext db, PayrollRunProcessor processor)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _processor = processor ?? throw new ArgumentNullException(nameof(processor));
        InitializeComponent();
        Loaded += (_, _) => LoadPeriods();
    }

    private void LoadPeriods()
    {
        // Only open periods are offered, oldest first, and the earliest is preselected; Display
        // shows the year and a two-digit month, so a Month of 3 appears as 03.
        var periods = _db.PayPeriods.AsNoTracking()
            .Where(p => !p.IsClosed)
            .OrderBy(p => p.Year).ThenBy(p => p.Month)
            .ToList()
            .Select(p => new PeriodItem(p.Id, $"{p.Year}-{p.Month:00}"))
            .ToList();

        CmbPeriod.ItemsSource = periods;
        CmbPeriod.SelectedIndex = periods.Count > 0 ? 0 : -1;
        TxtStatus.Text = periods.Count == 0
            ? "No open pay periods. Create or open one in Payroll → Manage Pay Periods."
            : "Select an open pay period and click Run Payroll.";
    }

    private void BtnRun_Click(object sender, RoutedEventArgs e)
    {
        if (CmbPeriod.SelectedItem is not PeriodItem period)
        {
            MessageBox.Show("Please select a pay period.", "Payroll Run", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Validation reads untracked data and happens before anything is written.
        var report = _processor.Validate();
        if (!report.CanRunPayroll)
        {
            // Only Error issues are listed, each prefixed with the employee name when the issue
            // has one.
            var errors = report.Issues
                .Where(i => i.Severity == ValidationSeverity.Error)
                .Select(i => "• " + (string.IsNullOrEmpty(i.EmployeeName) ? "" : i.EmployeeName + ": ") + i.Message);
            MessageBox.Show(
                "Payroll cannot run until these errors are corrected:\n\n" + string.Join("\n", errors) +
                "\n\nOpen Payroll → Payroll Validation for the suggested actions.",
                "Payroll Run", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // An existing run for the period would be replaced, so the user must answer Yes; any other
        // answer leaves the period unchanged.
        if (_db.PayrollRuns.Any(r => r.PayPeriodId == period.Id) &&
            MessageBox.Show($"Payroll for {period.Display} has already been run.\n\nReplace it with a new run?",
                "Payroll Run", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        // The button is disabled during the run so a second click cannot start another; finally
        // re-enables it even after a failure.
        BtnRun.IsEnabled = false;
        try
        {
            // The literal "Payroll Run" is passed to the processor as runByUsername.
            var run = _processor.Run(period.Id, "Payroll Run");
            ShowRun(run);
            // The audit entry is written only after a successful run, and its detail gives the
            // employee count and total net pay.
            AuditTrailWindow.Log(_db, "Payroll", "Run Payroll", "Payroll Run",
                $"Payroll run for {period.Display} — {run.Items.Count} employee(s), net R {run.Items.Sum(i => i.NetPay):N2}");
            TxtStatus.Text = $"Payroll for {period.Display} saved. View payslips and exports in Payroll Results.";
        }
        catch (Exception ex)
        {
            MessageBox.Show("Payroll run failed.\n\n" + ex.Message, "Payroll Run", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            BtnRun.IsEnabled = true;
        }
    }

    private void ShowRun(PayrollRun run)
    {
        // All employees are loaded untracked into a lookup; an item whose employee is missing
        // shows as Unknown with an empty number.
        var employees = _db.Employees.AsNoTracking().ToDictionary(x => x.Id);
        // Rows are sorted by employee number as text, so "E10" comes before "E2".
        var rows = run.Items.Select(i =>
        {
            employees.TryGetValue(i.EmployeeId, out var emp);
            return new RunItemRow(emp?.EmployeeNumber ?? string.Empty,
                emp is null ? "Unknown" : $"{emp.FirstName} {emp.LastName}", i.GrossPay, i.TotalDeductions, i.NetPay);
        }).OrderBy(r => r.EmployeeNumber).ToList();

        DgItems.ItemsSource = rows;
        // The totals are summed from the displayed rows, so they match the grid.
        TxtTotals.Text = $"{rows.Count} employee(s)   Gross R {rows.Sum(r => r.GrossPay):N2}   " +
                         $"Deductions R {rows.Sum(r => r.TotalDeductions):N2}   Net R {rows.Sum(r => r.NetPay):N2}";
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    private sealed record PeriodItem(Guid Id, string Display);

    private sealed record RunItemRow(string EmployeeNumber, string EmployeeName, decimal GrossPay, decimal TotalDeductions, decimal NetPay);
}
