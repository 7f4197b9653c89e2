/*
 * Shows one employee's deductions and lets the user add or delete them, calling SaveChanges on the
 * shared PayrollDbContext after each change. LoadData runs when the window loads and fills the
 * type picker, then calls LoadDeductions. LoadDeductions rebuilds the grid from no-tracking
 * queries into DeductionDisplayRow copies. Add and delete both save and then call LoadDeductions
 * again, so the grid is re-read from the database after each change.
 */
using System.Globalization;
using System.Windows;
using PayrollSystem.Application.Services;
using PayrollSystem.Domain.Entities;
using PayrollSystem.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace PayrollSystem.Presentation.Views;

public partial class EmployeeDeductionsWindow : Window
{
    private readonly PayrollDbContext _db;
    private readonly Guid _employeeId;
    private List<DeductionType> _deductionTypes = [];

    /// <param name="db">Shared database context</param>
    /// <param name="employeeId">The employee whose deductions are shown</param>
    /// <param name="employeeName">Display name for the title bar</param>
    public EmployeeDeductionsWindow(PayrollDbContext db, Guid employeeId, string employeeName)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _employeeId = employeeId;
        InitializeComponent();
        txtEmployeeName.Text = employeeName;
        // Loading waits for the Loaded event, so the queries run when the window is shown rather
        // than inside the constructor.
        Loaded += (_, _) => LoadData();
    }

    private void LoadData()
    {
        // IsEmployerOnly is filtered in the database. AsEnumerable ends the query there, so the
        // IsAutoCalculated check and the ordering by description run in memory on the fetched
        // rows.
        _deductionTypes = _db.DeductionTypes.AsNoTracking()
            .Where(d => !d.IsEmployerOnly)
            .AsEnumerable()
            .Where(d => !DeductionTypeCodes.IsAutoCalculated(d.Code))
            .OrderBy(d => d.Description)
            .ToList();

        cmbDeductionType.ItemsSource = _deductionTypes;
        // With no addable types the picker has no selection, and BtnAdd then warns instead of
        // adding.
        cmbDeductionType.SelectedIndex = _deductionTypes.Count > 0 ? 0 : -1;

        LoadDeductions();
    }

    private void LoadDeductions()
    {
        var deductions = _db.EmployeeDeductions.AsNoTracking()
            .Where(d => d.EmployeeId == _employeeId).ToList();

        // The lookup holds every deduction type, including those left out of the picker, so
        // existing deductions of those types still show a description. An id with no match shows
        // 'Unknown'.
        var typeMap = _db.DeductionTypes.AsNoTracking()
            .ToDictionary(t => t.Id);

        var rows = deductions.Select(d =>
        {
            typeMap.TryGetValue(d.DeductionTypeId, out var t);
            // The reference column shows the court case number, blank when none is stored.
            return new DeductionDisplayRow
            {
                Id = d.Id,
                TypeDescription = t?.Description ?? "Unknown",
                Amount = d.Amount,
                TotalAmountOwing = d.TotalAmountOwing,
                AmountPaidToDate = d.AmountPaidToDate,
                BalanceRemaining = d.BalanceRemaining,
                Reference = d.CourtCaseNumber ?? string.Empty,
                EndDate = d.EndDate,
                IsActive = d.IsActive
            };
        }).OrderBy(r => r.TypeDescription).ToList();

        dgDeductions.ItemsSource = rows;
        txtStatus.Text = rows.Count == 0
            ? "No deductions set up. Add loans, SARS IT88 appointments, garnishees, or other recurring deductions."
            : $"{rows.Count} deduction(s). Tracked balances update automatically when payroll is run.";
    }

    private void BtnAdd_Click(object sender, RoutedEventArgs e)
    {
        if (cmbDeductionType.SelectedItem is not DeductionType dt)
        {
            ShowWarning("Please select a deduction type."); return;
        }

        // NumberStyles.Number with the current culture accepts thousands separators. Zero and
        // negatives are rejected.
        if (!decimal.TryParse(txtAmount.Text.Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out var amount)
            || amount <= 0)
        {
            ShowWarning("Please enter a valid monthly amount greater than zero."); return;
        }

        // A null total owing marks an open-ended deduction, and the confirmation message below
        // differs between the two cases.
        decimal? totalOwing = null;
        if (!string.IsNullOrWhiteSpace(txtTotalOwing.Text))
        {
            if (!decimal.TryParse(txtTotalOwing.Text.Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out var owing) || owing <= 0)
            {
                ShowWarning("Total owing must be a positive amount, or leave blank for open-ended deductions.");
                return;
            }

            // AwayFromZero sends a midpoint to the larger magnitude. For example, 1234.565 becomes
            // 1234.57, where the default banker's rounding gives 1234.56.
            totalOwing = Math.Round(owing, 2, MidpointRounding.AwayFromZero);
        }

        // Blank or whitespace-only input is stored as null rather than an empty string.
        var reference = string.IsNullOrWhiteSpace(txtReference.Text) ? null : txtReference.Text.Trim();

        // A new deduction starts with nothing paid to date, and the monthly amount is rounded the
        // same way as the total owing.
        _db.EmployeeDeductions.Add(new EmployeeDeduction
        {
            Id = Guid.NewGuid(),
            EmployeeId = _employeeId,
            DeductionTypeId = dt.Id,
            Amount = Math.Round(amount, 2, MidpointRounding.AwayFromZero),
            IsRecurring = chkRecurring.IsChecked == true,
            TotalAmountOwing = totalOwing,
            EndDate = dpEndDate.SelectedDate,
            CourtCaseNumber = reference,
            AmountPaidToDate = 0m,
            CreatedUtc = DateTime.UtcNow
        });
        _db.SaveChanges();

        // Inputs are cleared only after the save returns. The chosen type and the recurring box
        // keep their values for the next entry.
        txtAmount.Clear();
        txtTotalOwing.Clear();
        txtReference.Clear();
        dpEndDate.SelectedDate = null;
        LoadDeductions();

        MessageBox.Show(
            totalOwing is null
                ? dt.Description + " added successfully."
                : dt.Description + " added. Deduction will stop automatically when the balance reaches zero.",
            "Deductions", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void BtnDelete_Click(object sender, RoutedEventArgs e)
    {
        if (dgDeductions.SelectedItem is not DeductionDisplayRow selected)
        { ShowWarning("Please select a deduction to delete."); return; }

        if (MessageBox.Show(
                $"Delete '{selected.TypeDescription}' (R {selected.Amount:N2})?",
                "Delete Deduction", MessageBoxButton.YesNo, MessageBoxImage.Warning)
            != MessageBoxResult.Yes) return;

        // Grid rows are detached copies, so the entity is fetched again by id for the context to
        // track and remove. If it no longer exists, the grid is simply refreshed.
        var entity = _db.EmployeeDeductions.FirstOrDefault(d => d.Id == selected.Id);
        if (entity is null) { LoadDeductions(); return; }

        _db.EmployeeDeductions.Remove(entity);
        _db.SaveChanges();
        LoadDeductions();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    private static void ShowWarning(string msg) =>
        MessageBox.Show(msg, "Deductions", MessageBoxButton.OK, MessageBoxImage.Warning);

    /// <summary>
    /// Flattened grid row. The display properties show a dash for a missing total, balance or end
    /// date, and Status turns IsActive into Active or Stopped.
    /// </summary>
    private sealed class DeductionDisplayRow
    {
        public Guid Id { get; set; }
        public string TypeDescription { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public decimal? TotalAmountOwing { get; set; }
        public decimal AmountPaidToDate { get; set; }
        public decimal? BalanceRemaining { get; set; }
        public string Reference { get; set; } = string.Empty;
        public DateTime? EndDate { get; set; }
        public bool IsActive { get; set; }
        public string TotalOwingDisplay => TotalAmountOwing.HasValue ? TotalAmountOwing.Value.ToString("N2") : "—";
        public string BalanceDisplay => BalanceRemaining.HasValue ? BalanceRemaining.Value.ToString("N2") : "—";
        public string EndDateDisplay => EndDate.HasValue ? EndDate.Value.ToString("yyyy-MM-dd") : "—";
        public string Status => IsActive ? "Active" : "Stopped";
    }
}
