/*
 * Shows leave records in a WPF window, lets the user add and delete them, and shows one employee's
 * annual and sick leave balances. When the window has loaded, it reads the active employees into
 * the combo box and every leave record into an in-memory cache. The grid and the balance summary
 * are both built from that cache. Each add or delete is saved through the injected context at
 * once. The cache is then reloaded and the summary is recomputed, in that order. Export writes the
 * rows the grid is currently showing.
 */
using PayrollSystem.Domain.Entities;
using PayrollSystem.Infrastructure.Persistence;
using PayrollSystem.Presentation.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;

namespace PayrollSystem.Presentation.Views;

public partial class LeaveAccrualWindow : Window
{
    private readonly PayrollDbContext _db;
    private readonly ExcelExportService _excel;
    /// <summary>
    /// Holds leave records for all employees, newest start date first. These are read without
    /// tracking, so deletes must fetch the entity again by Id.
    /// </summary>
    private List<LeaveRecord> _allRecords = new();
    private List<EmployeeItem> _employees = new();

    /// <summary>
    /// Days of annual leave earned per year of service. UpdateSummary prorates it by exact service
    /// days.
    /// </summary>
    private static readonly decimal AnnualLeavePerYear   = 15m;
    /// <summary>
    /// A flat sick leave allowance for each three-year cycle. It is not prorated.
    /// </summary>
    private static readonly decimal SickLeaveEntitlement = 30m;
    private static readonly decimal FamilyLeavePerYear   = 3m;

    public LeaveAccrualWindow(PayrollDbContext db)
    {
        _db    = db ?? throw new ArgumentNullException(nameof(db));
        _excel = new ExcelExportService();
        InitializeComponent();
        dpStartDate.SelectedDate = DateTime.Today;
        // The queries wait for Loaded, so the named controls exist before any data is bound to
        // them.
        Loaded += (_, _) => LoadWindow();
    }

    private void LoadWindow()
    {
        // Only active employees are loaded. Records that belong to anyone else show "Unknown" in
        // the grid.
        _employees = _db.Employees.AsNoTracking()
            .Where(e => e.IsActive)
            .OrderBy(e => e.LastName).ThenBy(e => e.FirstName)
            .Select(e => new EmployeeItem
            {
                Id          = e.Id,
                DisplayName = $"{e.LastName}, {e.FirstName} ({e.EmployeeNumber})",
                StartDate   = e.StartDate
            })
            .ToList();

        cmbEmployee.ItemsSource  = _employees;
        cmbEmployee.DisplayMemberPath = "DisplayName";

        LoadAllRecords();
    }

    private void LoadAllRecords()
    {
        _allRecords = _db.LeaveRecords.AsNoTracking()
            .OrderByDescending(l => l.StartDate)
            .ToList();

        RefreshGrid();
        txtStatus.Text = _allRecords.Count + " legacy leave record(s) loaded. " +
                         "Monthly leave accrual runs automatically when you execute payroll.";
    }

    private void RefreshGrid()
    {
        // ToDictionary throws if two listed employees share an Id.
        var empMap = _employees.ToDictionary(e => e.Id, e => e.DisplayName);
        // The grid gets a concrete List of LeaveRow. The export handler relies on this when it
        // casts ItemsSource back to IReadOnlyList.
        dgLeave.ItemsSource = _allRecords.Select(r => new LeaveRow
        {
            Id           = r.Id,
            EmployeeName = empMap.TryGetValue(r.EmployeeId, out var n) ? n : "Unknown",
            LeaveType    = r.LeaveType,
            Days         = r.Days,
            StartDate    = r.StartDate,
            EndDate      = r.EndDate,
            Status       = r.Status,
            Note         = r.Note ?? string.Empty
        }).ToList();
    }

    private void CmbEmployee_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (cmbEmployee.SelectedItem is not EmployeeItem emp) return;
        UpdateSummary(emp);
    }

    private void UpdateSummary(EmployeeItem emp)
    {
        // For example, 730.5 days of service is 2 years times 15, so 30.00 days accrued. Annual
        // leave taken is summed over all time. The balance is clamped at zero, so over-taken leave
        // shows as 0.00.
        var records = _allRecords.Where(r => r.EmployeeId == emp.Id).ToList();

        // Accrued = servicedays / 365.25 × 15
        decimal annualEarned  = Math.Round((decimal)((DateTime.Today - emp.StartDate).TotalDays / 365.25)
                                           * AnnualLeavePerYear, 2, MidpointRounding.AwayFromZero);
        // LeaveType is matched by exact text, so it must equal the leave type combo item's
        // content.
        decimal annualTaken   = records.Where(r => r.LeaveType == "Annual Leave").Sum(r => r.Days);
        // Sick leave entitlement runs in three-year cycles from the start date
        var sickCycleStart = emp.StartDate;
        while (sickCycleStart.AddYears(3) <= DateTime.Today) sickCycleStart = sickCycleStart.AddYears(3);
        // With seven years of service, the loop moves the cycle start forward twice, to six years
        // after the start date. Only sick leave starting on or after that point is counted.
        decimal sickTaken     = records.Where(r => r.LeaveType == "Sick Leave" && r.StartDate >= sickCycleStart).Sum(r => r.Days);

        txtAnnualAccrued.Text   = $"{annualEarned:0.00}";
        txtAnnualTaken.Text     = $"{annualTaken:0.00}";
        txtAnnualBalance.Text   = $"{Math.Max(0m, annualEarned - annualTaken):0.00}";

        txtSickEntitlement.Text = $"{SickLeaveEntitlement:0}";
        txtSickTaken.Text       = $"{sickTaken:0.00}";
        txtSickBalance.Text     = $"{Math.Max(0m, SickLeaveEntitlement - sickTaken):0.00}";
    }

    private void BtnAddLeave_Click(object sender, RoutedEventArgs e)
    {
        if (cmbEmployee.SelectedItem is not EmployeeItem emp) { ShowWarn("Please select an employee."); return; }
        if (cmbLeaveType.SelectedItem is not ComboBoxItem leaveTypeItem) { ShowWarn("Please select a leave type."); return; }
        // Days may be fractional, such as 0.5. Parsing uses the current culture's decimal
        // separator.
        if (!decimal.TryParse(txtDays.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var days) || days <= 0m)
        {
            ShowWarn("Please enter valid number of days greater than zero."); return;
        }
        if (dpStartDate.SelectedDate == null) { ShowWarn("Please select a start date."); return; }

        // If the selected item has no content, the record falls back to annual leave.
        var leaveType = leaveTypeItem.Content?.ToString() ?? "Annual Leave";
        var startDate = dpStartDate.SelectedDate.Value;
        // Calendar days, rounded up. For 2.5 days the end is the start plus 2 days, and for 1 day
        // it is the same day.
        var endDate   = startDate.AddDays(Math.Ceiling((double)days) - 1);

        var rec = new LeaveRecord
        {
            Id          = Guid.NewGuid(),
            EmployeeId  = emp.Id,
            LeaveType   = leaveType,
            Days        = days,
            StartDate   = startDate,
            EndDate     = endDate,
            Status      = "Approved",
            Note        = string.IsNullOrWhiteSpace(txtNote.Text) ? null : txtNote.Text.Trim(),
            CreatedUtc  = DateTime.UtcNow
        };

        _db.LeaveRecords.Add(rec);
        _db.SaveChanges();
        txtDays.Clear(); txtNote.Clear();
        // The cache must be reloaded before UpdateSummary, or the new record would be left out of
        // the balances.
        LoadAllRecords();
        UpdateSummary(emp);
        txtStatus.Text = $"Leave added for {emp.DisplayName}.";
    }

    private void BtnDeleteLeave_Click(object sender, RoutedEventArgs e)
    {
        if (dgLeave.SelectedItem is not LeaveRow selected) return;
        var confirm = MessageBox.Show(
            $"Delete this leave record?\n\n{selected.EmployeeName} — {selected.LeaveType} — {selected.Days} days",
            "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes) return;

        // This is a tracked lookup so Remove can act on it. If another session already removed the
        // row, only the grid is refreshed.
        var rec = _db.LeaveRecords.FirstOrDefault(r => r.Id == selected.Id);
        if (rec == null) { LoadAllRecords(); return; }

        _db.LeaveRecords.Remove(rec);
        _db.SaveChanges();
        LoadAllRecords();
        // The summary is refreshed for whichever employee is selected, which need not own the
        // deleted record.
        if (cmbEmployee.SelectedItem is EmployeeItem emp) UpdateSummary(emp);
        txtStatus.Text = "Leave record deleted.";
    }

    private void BtnRefresh_Click(object sender, RoutedEventArgs e)
    {
        LoadAllRecords();
        if (cmbEmployee.SelectedItem is EmployeeItem emp) UpdateSummary(emp);
    }

    private void BtnExportExcel_Click(object sender, RoutedEventArgs e)
    {
        if (_allRecords.Count == 0) { ShowWarn("No leave records to export."); return; }

        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title      = "Export Leave Records to Excel",
            Filter     = "Excel Files (*.xlsx)|*.xlsx",
            FileName   = $"LeaveRecords_{DateTime.Today:yyyyMMdd}.xlsx",
            DefaultExt = "xlsx"
        };
        if (dlg.ShowDialog(this) != true) return;

        try
        {
            // Uses the newest company settings row, or the product name when none exists.
            var company = _db.CompanySettings.AsNoTracking()
                .OrderByDescending(c => c.CreatedUtc)
                .FirstOrDefault()?.CompanyName ?? AppInfo.ProductName;

            // Exports every cached record with the names the grid resolved, not just the selected
            // employee's records.
            _excel.ExportLeaveRecords(dlg.FileName, company,
                (dgLeave.ItemsSource as IReadOnlyList<LeaveRow>) ?? new List<LeaveRow>());

            MessageBox.Show("Excel export complete.\n\nSaved to:\n" + dlg.FileName, "Export",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Export failed.\n\n" + ex.Message, "Export",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    private static void ShowWarn(string msg) =>
        MessageBox.Show(msg, "Leave Management", MessageBoxButton.OK, MessageBoxImage.Warning);

    /// <summary>
    /// A combo box entry. StartDate is the anchor for both the annual accrual and the sick leave
    /// cycles.
    /// </summary>
    private sealed class EmployeeItem
    {
        public Guid Id { get; set; }
        public string DisplayName { get; set; } = string.Empty;
        public DateTime StartDate { get; set; }
    }

    /// <summary>
    /// Public because these rows are handed to the export service as well as bound to the grid.
    /// </summary>
    public sealed class LeaveRow
    {
        public Guid Id { get; set; }
        public string EmployeeName { get; set; } = string.Empty;
        public string LeaveType { get; set; } = string.Empty;
        public decimal Days { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public string Status { get; set; } = string.Empty;
        public string Note { get; set; } = string.Empty;
    }
}
