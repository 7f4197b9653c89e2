/*
 * Lists the monthly pay periods of a chosen tax year, which runs from March to February, and lets
 * the user create missing months and open or close periods. LoadData fills the tax-year combo with
 * the _isLoading flag set, so the combo's selection change does not reload the grid, and then
 * loads the periods once. Each button handler writes through the shared PayrollDbContext, saves,
 * and then rebuilds the grid from untracked queries, so rows always reflect what is stored. Grid
 * rows and combo items are plain view classes built by projection and never saved.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PayrollSystem.Domain.Entities;
using PayrollSystem.Infrastructure.Persistence;
using System;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;

namespace PayrollSystem.Presentation.Views;

public partial class ManagePayPeriodsWindow : Window
{
    /// <summary>
    /// Context given by the caller and used for every query and save in this window; a null one is
    /// rejected in the constructor.
    /// </summary>
    private readonly PayrollDbContext _db;
    /// <summary>
    /// Set while the combo's ItemsSource and selection are replaced, which raises SelectionChanged;
    /// the handler checks it so the grid is not reloaded mid-refresh.
    /// </summary>
    private bool _isLoading;

    public ManagePayPeriodsWindow(PayrollDbContext db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        InitializeComponent();
        // Data loads on Loaded, after InitializeComponent has created the combo and grid that the
        // load methods fill.
        Loaded += (_, _) => LoadData();
    }

    // ── Load ──────────────────────────────────────────────────────────────────

    private void LoadData()
    {
        _isLoading = true;
        // The finally clears the flag even if the tax-year query throws, so later combo changes
        // still reload the grid.
        try { LoadTaxYears(); }
        finally { _isLoading = false; }
        LoadPayPeriods();
    }

    private void LoadTaxYears()
    {
        var years = _db.SarsTaxYears
            .AsNoTracking()
            .OrderByDescending(t => t.StartYear)
            .Select(t => new TaxYearItem
            {
                Id          = t.Id,
                StartYear   = t.StartYear,
                EndYear     = t.EndYear,
                DisplayText = $"{t.StartYear}/{t.EndYear}"
            })
            .ToList();

        // New items are new objects, so the previous choice is matched by Id; if it is gone or
        // none was chosen, the first item is used, which is the newest year because of the
        // descending sort.
        var prev = (cmbTaxYear.SelectedItem as TaxYearItem)?.Id;
        cmbTaxYear.ItemsSource   = years;
        cmbTaxYear.SelectedItem  = prev.HasValue ? years.FirstOrDefault(t => t.Id == prev.Value) : null;
        if (cmbTaxYear.SelectedItem is null && years.Count > 0)
            cmbTaxYear.SelectedItem = years[0];
    }

    private void LoadPayPeriods()
    {
        // Fetch the ids of all periods that have a payroll run
        var allRuns = _db.PayrollRuns
            .AsNoTracking()
            .Select(r => r.PayPeriodId)
            .ToHashSet();

        // Rows are read only for display; the open and close handlers fetch a tracked entity by Id
        // before changing it.
        var query = _db.PayPeriods.AsNoTracking();

        // Filter by selected tax year (Mar YYYY → Feb YYYY+1)
        var ty = cmbTaxYear.SelectedItem as TaxYearItem;
        if (ty is not null)
        {
            // Example: tax year 2024/2025 gives 1 Mar 2024 to 29 Feb 2025, because DaysInMonth
            // returns 29 for the leap year; only periods lying wholly inside that range pass the
            // filter.
            var start = new DateTime(ty.StartYear, 3, 1);
            var end   = new DateTime(ty.EndYear, 2, DateTime.DaysInMonth(ty.EndYear, 2));
            query = query.Where(p => p.StartDate >= start && p.EndDate <= end);
        }

        // With no tax year selected the filter is skipped and every period is listed.
        var raw  = query.OrderBy(p => p.Year).ThenBy(p => p.Month).ToList();

        var rows = raw.Select(p => new PayPeriodRow
        {
            Id            = p.Id,
            Year          = p.Year,
            Month         = p.Month,
            MonthName     = CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(p.Month),
            PeriodDisplay = $"{p.Year}-{p.Month:00}",
            StartDate     = p.StartDate,
            EndDate       = p.EndDate,
            IsClosed      = p.IsClosed,
            StatusDisplay = p.IsClosed ? "🔒 Closed" : "🔓 Open",
            HasPayrollRun = allRuns.Contains(p.Id)
        }).ToList();

        dgPayPeriods.ItemsSource = rows;

        var openCount   = rows.Count(r => !r.IsClosed);
        var closedCount = rows.Count(r =>  r.IsClosed);
        txtStatus.Text  = rows.Count == 0
            ? "No pay periods found."
            : $"{rows.Count} period(s) — {openCount} open, {closedCount} closed.";
    }

    // ── Create Missing ────────────────────────────────────────────────────────

    private void BtnCreateMissing_Click(object sender, RoutedEventArgs e)
    {
        var ty = cmbTaxYear.SelectedItem as TaxYearItem;
        if (ty is null)
        {
            MessageBox.Show("Please select a tax year first.", "Pay Periods",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        int created = 0;
        // m from 0 to 11 covers March to February: m = 0 gives March of StartYear, m = 9 gives
        // December of StartYear, and m = 10 and 11 give January and February of EndYear (months 1
        // and 2).
        for (int m = 0; m < 12; m++)
        {
            var year  = m < 10 ? ty.StartYear : ty.EndYear;
            var month = m < 10 ? m + 3 : m - 9;

            // A period counts as present if any row has the same Year and Month, whatever its
            // dates. Months in the loop are distinct, so unsaved additions cannot duplicate each
            // other.
            if (!_db.PayPeriods.Any(p => p.Year == year && p.Month == month))
            {
                var days = DateTime.DaysInMonth(year, month);
                _db.PayPeriods.Add(new PayPeriod
                {
                    Id        = Guid.NewGuid(),
                    Year      = year,
                    Month     = month,
                    StartDate = new DateTime(year, month, 1),
                    EndDate   = new DateTime(year, month, days),
                    IsClosed  = false
                });
                created++;
            }
        }

        // A single SaveChanges commits all added periods together; it runs even when nothing was
        // added.
        _db.SaveChanges();
        MessageBox.Show(
            created == 0
                ? $"All 12 periods already exist for {ty.StartYear}/{ty.EndYear}."
                : $"Created {created} missing period(s) for {ty.StartYear}/{ty.EndYear}.",
            "Pay Periods", MessageBoxButton.OK, MessageBoxImage.Information);

        LoadPayPeriods();
    }

    // ── Open period ───────────────────────────────────────────────────────────

    private void BtnOpenPeriod_Click(object sender, RoutedEventArgs e)
    {
        // The pattern match also fails when no row is selected, so selected is non-null past this
        // check.
        if (dgPayPeriods.SelectedItem is not PayPeriodRow selected)
        {
            MessageBox.Show("Please select a pay period first.", "Pay Periods",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!selected.IsClosed)
        {
            MessageBox.Show($"Period {selected.PeriodDisplay} is already open.",
                "Pay Periods", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // If the period has a payroll run, warn before opening it
        if (selected.HasPayrollRun)
        {
            var result = MessageBox.Show(
                $"Period {selected.PeriodDisplay} has a completed payroll run.\n\n" +
                "Opening it will allow the payroll to be re-run.\n\n" +
                "Are you sure you want to open this period?",
                "Confirm Open Period",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            // Closing the dialog or answering No leaves the period closed.
            if (result != MessageBoxResult.Yes) return;
        }

        // Grid rows are detached copies, so the tracked entity is fetched by Id; if it has been
        // removed since the grid loaded, the grid is refreshed instead.
        var period = _db.PayPeriods.FirstOrDefault(p => p.Id == selected.Id);
        if (period is null) { LoadPayPeriods(); return; }

        period.IsClosed = false;
        _db.SaveChanges();

        MessageBox.Show($"Period {selected.PeriodDisplay} is now open.",
            "Pay Periods", MessageBoxButton.OK, MessageBoxImage.Information);
        LoadPayPeriods();
    }

    // ── Close period ──────────────────────────────────────────────────────────

    private void BtnClosePeriod_Click(object sender, RoutedEventArgs e)
    {
        if (dgPayPeriods.SelectedItem is not PayPeriodRow selected)
        {
            MessageBox.Show("Please select a pay period first.", "Pay Periods",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (selected.IsClosed)
        {
            MessageBox.Show($"Period {selected.PeriodDisplay} is already closed.",
                "Pay Periods", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Closing a period that has a payroll run needs no confirmation; only a period without a
        // run asks first.
        if (!selected.HasPayrollRun)
        {
            var result = MessageBox.Show(
                $"Period {selected.PeriodDisplay} has no payroll run yet.\n\n" +
                "Are you sure you want to close it without running payroll?",
                "Confirm Close Period",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes) return;
        }

        var period = _db.PayPeriods.FirstOrDefault(p => p.Id == selected.Id);
        // As in opening, a period that no longer exists only triggers a refresh.
        if (period is null) { LoadPayPeriods(); return; }

        period.IsClosed = true;
        _db.SaveChanges();

        MessageBox.Show($"Period {selected.PeriodDisplay} is now closed.",
            "Pay Periods", MessageBoxButton.OK, MessageBoxImage.Information);
        LoadPayPeriods();
    }

    // ── Tax year filter ───────────────────────────────────────────────────────

    private void CmbTaxYear_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores the selection changes that LoadTaxYears causes; LoadData loads the periods
        // itself afterwards.
        if (!_isLoading) LoadPayPeriods();
    }

    /// <summary>
    /// Refresh reloads tax years as well, keeping the current tax year if it still exists.
    /// </summary>
    private void BtnRefresh_Click(object sender, RoutedEventArgs e) => LoadData();

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    // ── Row ViewModel ─────────────────────────────────────────────────────────

    private sealed class PayPeriodRow
    {
        public Guid     Id            { get; set; }
        public int      Year          { get; set; }
        public int      Month         { get; set; }
        public DateTime StartDate     { get; set; }
        public DateTime EndDate       { get; set; }
        public bool     IsClosed      { get; set; }
        /// <summary>
        /// True when any payroll run refers to this period's Id. It decides which of the open and
        /// close actions asks for confirmation.
        /// </summary>
        public bool     HasPayrollRun { get; set; }
        public string   MonthName     { get; set; } = string.Empty;
        public string   PeriodDisplay { get; set; } = string.Empty;
        public string   StatusDisplay { get; set; } = string.Empty;
    }

    /// <summary>
    /// Combo entry for one tax year; the selection is matched and filtered by Id, StartYear and
    /// EndYear, and DisplayText is what the list shows.
    /// </summary>
    private sealed class TaxYearItem
    {
        public Guid   Id          { get; set; }
        public int    StartYear   { get; set; }
        public int    EndYear     { get; set; }
        public string DisplayText { get; set; } = string.Empty;
    }
}
