/*
 * Code-behind for a dialog that either creates a new employee or edits an existing one, depending
 * on whether LoadEmployeeForEdit ran after construction and set _editingEmployeeId. The
 * constructor loads the newest active statutory settings and fills in defaults, and change
 * handlers keep a read-only hourly-rate preview in step with salary, weekly hours and pay
 * frequency. On save, the inputs are validated and checked for duplicate employee numbers, then
 * minimum-wage and ETI confirmations can cancel the save. Finally the entity is added or updated,
 * an audit entry is written, sizing guidance may be shown, and the dialog closes with DialogResult
 * true.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using PayrollSystem.Domain.Entities;
using PayrollSystem.Domain.Enums;
using PayrollSystem.Infrastructure.Persistence;
using PayrollSystem.Application.Services;

namespace PayrollSystem.Presentation.Views;

public partial class AddEmployeeWindow : Window
{
    /// <summary>
    /// Context used for every read and write; the edited employee is changed through it and saved
    /// with SaveChanges.
    /// </summary>
    private readonly PayrollDbContext _db;
    /// <summary>
    /// Null means add mode; a value means BtnSave_Click updates that employee instead of inserting
    /// a new one.
    /// </summary>
    private Guid? _editingEmployeeId;
    /// <summary>
    /// Newest active settings row at construction time, or null when none is active; used only for
    /// the minimum-wage rates.
    /// </summary>
    private readonly StatutorySettings? _settings;
    /// <summary>
    /// True while LoadEmployeeForEdit fills the form, so CmbShiftType_SelectionChanged does not
    /// apply shift default hours partway through the load.
    /// </summary>
    private bool _isLoadingEmployee;

    /// <summary>
    /// Rejects a null context up front because the constructor queries it right away.
    /// </summary>
    public AddEmployeeWindow(PayrollDbContext db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));

        InitializeComponent();

        // "Newest" is chosen by EffectiveFrom among rows with IsActive set, so an active row with
        // a future EffectiveFrom would still win.
        _settings = _db.StatutorySettings
            .Where(s => s.IsActive)
            .OrderByDescending(s => s.EffectiveFrom)
            .FirstOrDefault();

        // Defaults for add mode; LoadEmployeeForEdit overwrites them when editing.
        dpStartDate.SelectedDate = DateTime.Today;
        cmbShiftType.SelectedIndex = 0; // General
        cmbFrequency.SelectedIndex = 0;
        cmbNmwSector.SelectedIndex = 0; // None

        // Preview is computed once explicitly because the change handlers below are not attached
        // yet.
        UpdateDefaultHours(ShiftType.Standard);
        UpdateHourlyRate();

        // Any change to salary, weekly hours or frequency recomputes the preview, since
        // PeriodHourlyRate depends on all three.
        txtBasicSalary.TextChanged += (_, _) => UpdateHourlyRate();
        txtHoursPerWeek.TextChanged += (_, _) => UpdateHourlyRate();
        cmbFrequency.SelectionChanged += (_, _) => UpdateHourlyRate();
    }

    public void LoadEmployeeForEdit(Guid employeeId)
    {
        // When nothing matches, only a warning is shown and the form stays in add mode with its
        // defaults.
        var employee = _db.Employees.FirstOrDefault(x => x.Id == employeeId);
        if (employee == null)
        {
            MessageBox.Show(
                "The selected employee could not be found.",
                "Edit Employee",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // The try/finally makes sure the flag is cleared even if filling a control throws.
        _isLoadingEmployee = true;

        try
        {
            // Setting this id is what switches BtnSave_Click into update mode.
            _editingEmployeeId = employee.Id;
            txtWindowTitle.Text = "EDIT EMPLOYEE";
            Title = "Edit Employee";

            txtEmployeeNumber.Text = employee.EmployeeNumber;
            txtFirstName.Text = employee.FirstName;
            txtLastName.Text = employee.LastName;
            txtIdNumber.Text = employee.IdNumber;
            txtTaxNumber.Text = employee.TaxNumber;
            txtEmail.Text = employee.Email;
            txtBankName.Text = employee.BankName;
            txtBankAccount.Text = employee.BankAccountNumber;
            txtBankBranch.Text = employee.BankBranchCode;
            SelectBankAccountType(employee.BankAccountType);
            txtUifNumber.Text = employee.UifNumber;

            // Enum values are used directly as combo indexes, so each combo's item order must
            // match its enum's numeric order; out-of-range values are clamped.
            SelectComboIndex(cmbFrequency, (int)employee.PayFrequency);
            SelectComboIndex(cmbShiftType, (int)employee.ShiftType);
            SelectComboIndex(cmbNmwSector, (int)employee.NmwSector);

            dpStartDate.SelectedDate = employee.StartDate;
            dpEndDate.SelectedDate = employee.EndDate;

            // N2 adds group separators (for example 12,500.00 under en-US); ParseDecimal and the
            // save path accept these because they parse with NumberStyles.Number.
            txtBasicSalary.Text = employee.BasicSalary.ToString("N2", CultureInfo.CurrentCulture);
            // "0.##" drops trailing zeros, so 8.50 shows as 8.5 and 40.00 as 40.
            txtHoursPerDay.Text = employee.HoursPerDay.ToString("0.##", CultureInfo.CurrentCulture);
            txtHoursPerWeek.Text = employee.HoursPerWeek.ToString("0.##", CultureInfo.CurrentCulture);

            chkIsTaxable.IsChecked = employee.IsTaxable;
            chkIsUifApplicable.IsChecked = employee.IsUifApplicable;
            chkIsSdlApplicable.IsChecked = employee.IsSdlApplicable;
            chkIsActive.IsChecked = employee.IsActive;
            chkIsEtiEligible.IsChecked = employee.IsEtiEligible;

            // Called explicitly so the preview matches the loaded values.
            UpdateHourlyRate();
        }
        finally
        {
            _isLoadingEmployee = false;
        }
    }

    // ── Event Handlers ──

    private void CmbShiftType_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips while a record is loading and when nothing is selected, so the -1 index is never
        // cast to ShiftType.
        if (_isLoadingEmployee || cmbShiftType.SelectedIndex < 0) return;

        var shiftType = (ShiftType)cmbShiftType.SelectedIndex;
        UpdateDefaultHours(shiftType);
        UpdateHourlyRate();
    }

    /// <summary>
    /// Overwrites both hours boxes with the calculator's defaults for the shift, replacing anything
    /// typed earlier.
    /// </summary>
    private void UpdateDefaultHours(ShiftType shiftType)
    {
        var (hoursPerDay, hoursPerWeek) = PayrollCalculator.GetDefaultHoursForShift(shiftType);
        txtHoursPerDay.Text = hoursPerDay.ToString("0.##", CultureInfo.CurrentCulture);
        txtHoursPerWeek.Text = hoursPerWeek.ToString("0.##", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Forgiving preview: blank or unparsable text counts as 0, and a zero or negative salary or
    /// weekly hours shows "R 0.00". The null checks on controls let it run before every control
    /// exists.
    /// </summary>
    private void UpdateHourlyRate()
    {
        var salary = ParseDecimal(txtBasicSalary?.Text);
        var hoursPerWeek = ParseDecimal(txtHoursPerWeek?.Text);

        if (hoursPerWeek > 0 && salary > 0)
        {
            // Rounded to cents half away from zero, the same way the minimum-wage check in
            // BtnSave_Click rounds.
            var hourly = Math.Round(PeriodHourlyRate(salary, hoursPerWeek), 2,
                MidpointRounding.AwayFromZero);
            if (txtHourlyRate != null)
                txtHourlyRate.Text = $"R {hourly:N2}";
        }
        else if (txtHourlyRate != null)
        {
            txtHourlyRate.Text = "R 0.00";
        }
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        // ── Validation ──

        if (string.IsNullOrWhiteSpace(txtEmployeeNumber.Text))
        { ShowWarning("Employee number is required."); return; }

        // Each check that fails shows one warning and returns before anything is written, so only
        // the first problem is reported.
        if (string.IsNullOrWhiteSpace(txtFirstName.Text))
        { ShowWarning("First name is required."); return; }

        if (string.IsNullOrWhiteSpace(txtLastName.Text))
        { ShowWarning("Last name is required."); return; }

        if (!dpStartDate.SelectedDate.HasValue)
        { ShowWarning("Start date is required."); return; }

        // A salary of 0 is allowed, but hours must be strictly positive.
        if (!decimal.TryParse(txtBasicSalary.Text, NumberStyles.Number,
                CultureInfo.CurrentCulture, out var salary) || salary < 0)
        { ShowWarning("Please enter a valid basic salary."); return; }

        if (!decimal.TryParse(txtHoursPerDay.Text, NumberStyles.Number,
                CultureInfo.CurrentCulture, out var hoursPerDay) || hoursPerDay <= 0)
        { ShowWarning("Please enter valid hours per day."); return; }

        if (!decimal.TryParse(txtHoursPerWeek.Text, NumberStyles.Number,
                CultureInfo.CurrentCulture, out var hoursPerWeek) || hoursPerWeek <= 0)
        { ShowWarning("Please enter valid hours per week."); return; }

        // In add mode Guid.Empty is excluded, which in practice compares against every employee;
        // in edit mode the employee's own row is skipped so its unchanged number doesn't count as
        // a duplicate. The comparison uses the trimmed number, which is also what gets stored.
        var duplicateEmployeeNumber = _db.Employees.Any(x =>
            x.EmployeeNumber == txtEmployeeNumber.Text.Trim() &&
            x.Id != (_editingEmployeeId ?? Guid.Empty));

        if (duplicateEmployeeNumber)
        {
            ShowWarning($"Employee number '{txtEmployeeNumber.Text.Trim()}' already exists.");
            return;
        }

        // ── NMW Warning ──
        var sector = (NmwSector)cmbNmwSector.SelectedIndex;

        // With a zero salary the minimum-wage check is skipped entirely.
        if (hoursPerWeek > 0 && salary > 0)
        {
            // The rounded rate is compared with the minimum, so 27.574 becomes 27.57 and still
            // warns against 27.58.
            var hourlyRate = Math.Round(
                PeriodHourlyRate(salary, hoursPerWeek), 2, MidpointRounding.AwayFromZero);
            // When no active settings row was loaded, built-in fallback rates are used; sectors
            // other than the three listed use the national rate.
            var applicableNmw = GetApplicableNmwRate(sector);

            if (hourlyRate < applicableNmw)
            {
                var sectorLabel = GetSectorLabel(sector);
                var employeeNameCheck = $"{txtFirstName.Text.Trim()} {txtLastName.Text.Trim()}";
                var nmwResult = MessageBox.Show(
                    $"WARNING: National Minimum Wage\n\n" +
                    $"The effective hourly rate for {employeeNameCheck} is " +
                    $"R {hourlyRate:N2}/hr which is below the\n" +
                    $"{sectorLabel} minimum wage of R {applicableNmw:N2}/hr.\n\n" +
                    $"This may constitute a violation of the National Minimum Wage Act.\n\n" +
                    $"Do you want to save anyway?",
                    "Minimum Wage Warning",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                // Anything but Yes cancels the whole save and leaves the dialog open.
                if (nmwResult != MessageBoxResult.Yes) return;
            }
        }

        // ── ETI Warning ──
        if (chkIsEtiEligible.IsChecked == true)
        {
            // Settings are queried again here instead of using _settings, so this reflects the
            // database at save time.
            var etiSettings = _db.StatutorySettings
                .Where(s => s.IsActive)
                .OrderByDescending(s => s.EffectiveFrom)
                .FirstOrDefault();

            if (etiSettings == null || !etiSettings.EtiEnabled)
            {
                var etiResult = MessageBox.Show(
                    "ETI Eligible is ticked but ETI is not enabled in Statutory Settings.\n\n" +
                    "ETI will not be calculated until you enable it in Statutory Settings → ETI.\n\n" +
                    "Save anyway?",
                    "ETI Warning",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (etiResult != MessageBoxResult.Yes) return;
            }
        }

        // Not range-checked like the shift handler is; it depends on the combo having a selection.
        var shiftType = (ShiftType)cmbShiftType.SelectedIndex;
        var isEtiEligible = chkIsEtiEligible.IsChecked == true;
        var employeeName = $"{txtFirstName.Text.Trim()} {txtLastName.Text.Trim()} " +
                           $"({txtEmployeeNumber.Text.Trim()})";

        if (!_editingEmployeeId.HasValue)
        {
            // New entities get a client-generated Guid and a UTC creation time; hours and salary
            // are rounded to two decimals before storing.
            var employee = new Employee
            {
                Id = Guid.NewGuid(),
                EmployeeNumber = txtEmployeeNumber.Text.Trim(),
                FirstName = txtFirstName.Text.Trim(),
                LastName = txtLastName.Text.Trim(),
                IdNumber = NullIfEmpty(txtIdNumber.Text),
                TaxNumber = NullIfEmpty(txtTaxNumber.Text),
                UifNumber = NullIfEmpty(txtUifNumber.Text),
                Email = NullIfEmpty(txtEmail.Text),
                BankName = NullIfEmpty(txtBankName.Text),
                BankAccountNumber = NullIfEmpty(txtBankAccount.Text),
                BankBranchCode = NullIfEmpty(txtBankBranch.Text),
                BankAccountType = GetBankAccountType(),
                PayFrequency = (PayFrequency)cmbFrequency.SelectedIndex,
                ShiftType = shiftType,
                NmwSector = sector,
                HoursPerDay = Math.Round(hoursPerDay, 2, MidpointRounding.AwayFromZero),
                HoursPerWeek = Math.Round(hoursPerWeek, 2, MidpointRounding.AwayFromZero),
                StartDate = dpStartDate.SelectedDate!.Value,
                EndDate = dpEndDate.SelectedDate,
                BasicSalary = Math.Round(salary, 2, MidpointRounding.AwayFromZero),
                IsTaxable = chkIsTaxable.IsChecked == true,
                IsUifApplicable = chkIsUifApplicable.IsChecked == true,
                IsSdlApplicable = chkIsSdlApplicable.IsChecked == true,
                IsActive = chkIsActive.IsChecked == true,
                IsEtiEligible = isEtiEligible,
                CreatedUtc = DateTime.UtcNow
            };

            _db.Employees.Add(employee);
            // The audit entry is written only after this save succeeds.
            _db.SaveChanges();

            // The logged salary is the unrounded input, but N2 formatting rounds it for display.
            AuditTrailWindow.Log(_db, "Employee", "Add Employee", "HR",
                $"Added employee {employeeName} — Salary: R {salary:N2}, " +
                $"Shift: {shiftType}, Sector: {sector}, ETI: {isEtiEligible}");
        }
        else
        {
            // The tracked entity is changed in place, so SaveChanges below writes only the
            // modified columns.
            var employee = _db.Employees.First(x => x.Id == _editingEmployeeId);
            // Captured before the salary is overwritten so the audit entry can show old → new.
            var previousSalary = employee.BasicSalary.ToString("N2");

            employee.EmployeeNumber = txtEmployeeNumber.Text.Trim();
            employee.FirstName = txtFirstName.Text.Trim();
            employee.LastName = txtLastName.Text.Trim();
            employee.IdNumber = NullIfEmpty(txtIdNumber.Text);
            employee.TaxNumber = NullIfEmpty(txtTaxNumber.Text);
            employee.UifNumber = NullIfEmpty(txtUifNumber.Text);
            employee.Email = NullIfEmpty(txtEmail.Text);
            employee.BankName = NullIfEmpty(txtBankName.Text);
            employee.BankAccountNumber = NullIfEmpty(txtBankAccount.Text);
            employee.BankBranchCode = NullIfEmpty(txtBankBranch.Text);
            employee.BankAccountType = GetBankAccountType();
            employee.PayFrequency = (PayFrequency)cmbFrequency.SelectedIndex;
            employee.ShiftType = shiftType;
            employee.NmwSector = sector;
            employee.HoursPerDay = Math.Round(hoursPerDay, 2, MidpointRounding.AwayFromZero);
            employee.HoursPerWeek = Math.Round(hoursPerWeek, 2, MidpointRounding.AwayFromZero);
            employee.StartDate = dpStartDate.SelectedDate!.Value;
            employee.EndDate = dpEndDate.SelectedDate;
            employee.BasicSalary = Math.Round(salary, 2, MidpointRounding.AwayFromZero);
            employee.IsTaxable = chkIsTaxable.IsChecked == true;
            employee.IsUifApplicable = chkIsUifApplicable.IsChecked == true;
            employee.IsSdlApplicable = chkIsSdlApplicable.IsChecked == true;
            employee.IsActive = chkIsActive.IsChecked == true;
            employee.IsEtiEligible = isEtiEligible;

            _db.SaveChanges();

            AuditTrailWindow.Log(_db, "Employee", "Edit Employee", "HR",
                $"Edited employee {employeeName} — Salary: R {previousSalary} → R {salary:N2}, " +
                $"Shift: {shiftType}, Sector: {sector}, ETI: {isEtiEligible}");
        }

        // Runs after the save, so the active count includes the employee just added or
        // reactivated.
        MaybeShowEmployeeSizingGuidance();

        // Setting DialogResult tells the caller the save went through.
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Shows an information box only when LicenceRecommendation returns a non-blank message for the
    /// active employee count.
    /// </summary>
    private void MaybeShowEmployeeSizingGuidance()
    {
        var activeEmployees = _db.Employees.Count(e => e.IsActive);

        string? message = PayrollSystem.Application.Services.LicenceRecommendation.BuildEmployeeCountMessage(activeEmployees, 0);

        if (!string.IsNullOrWhiteSpace(message))
        {
            MessageBox.Show(
                message!,
                "Payroll Sizing Guidance",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
        => Close();

    // ── Helpers ──

    private decimal GetApplicableNmwRate(NmwSector sector) => sector switch
    {
        NmwSector.DomesticWorker => _settings?.NmwDomesticWorker ?? 27.58m,
        NmwSector.FarmWorker => _settings?.NmwFarmWorker ?? 28.79m,
        NmwSector.ExpandedPublicWorks => _settings?.NmwExpandedPublicWorks ?? 15.16m,
        _ => _settings?.NationalMinimumWage ?? 28.79m
    };

    /// <summary>
    /// Label used only in the minimum-wage warning text; anything else falls under "General
    /// worker".
    /// </summary>
    private static string GetSectorLabel(NmwSector sector) => sector switch
    {
        NmwSector.DomesticWorker => "Domestic worker",
        NmwSector.FarmWorker => "Farm worker",
        NmwSector.ExpandedPublicWorks => "Expanded Public Works Programme",
        _ => "General worker"
    };

    /// <summary>
    /// Returns 0 for blank or invalid text instead of throwing, which the preview depends on.
    /// </summary>
    private static decimal ParseDecimal(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return 0m;
        return decimal.TryParse(text, NumberStyles.Number,
            CultureInfo.CurrentCulture, out var v) ? v : 0m;
    }

    /// <summary>
    /// Whitespace-only input is stored as null; other values are trimmed.
    /// </summary>
    private static string? NullIfEmpty(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static void ShowWarning(string msg)
        => MessageBox.Show(msg, "Employee",
            MessageBoxButton.OK, MessageBoxImage.Warning);

    /// <summary>
    /// Stores the selected item's content text; with no ComboBoxItem selected it falls back to
    /// "Cheque".
    /// </summary>
    private string? GetBankAccountType()
    {
        if (cmbBankAccountType.SelectedItem is ComboBoxItem item)
            return item.Content?.ToString();

        return "Cheque";
    }

    /// <summary>
    /// Matches the stored text against item content without regard to case; a blank or unknown
    /// value selects the first item.
    /// </summary>
    private void SelectBankAccountType(string? accountType)
    {
        if (string.IsNullOrWhiteSpace(accountType))
        {
            cmbBankAccountType.SelectedIndex = 0;
            return;
        }

        foreach (ComboBoxItem item in cmbBankAccountType.Items)
        {
            if (string.Equals(item.Content?.ToString(), accountType, StringComparison.OrdinalIgnoreCase))
            {
                cmbBankAccountType.SelectedItem = item;
                return;
            }
        }

        cmbBankAccountType.SelectedIndex = 0;
    }

    /// <summary>
    /// Keeps the index in range: with three items, 5 becomes 2 and -1 becomes 0; an empty combo is
    /// left with no selection.
    /// </summary>
    private static void SelectComboIndex(ComboBox combo, int index)
    {
        if (combo.Items.Count == 0)
        {
            combo.SelectedIndex = -1;
            return;
        }

        combo.SelectedIndex = Math.Clamp(index, 0, combo.Items.Count - 1);
    }

    /// <summary>Hourly rate of a salary paid at the selected frequency (Employee.HourlyRate).</summary>
    private decimal PeriodHourlyRate(decimal salary, decimal hoursPerWeek) =>
        new Employee { BasicSalary = salary, HoursPerWeek = hoursPerWeek, PayFrequency = (PayFrequency)cmbFrequency.SelectedIndex }.HourlyRate;
}
