/*
 * Lists active employees from the shared PayrollDbContext and opens child dialogs to add, edit,
 * delete, or manage allowances, overtime, deductions and loans for the selected row. The same
 * context instance is handed to every child dialog. LoadEmployees runs when the window loads and
 * after most dialogs close; it refills the grid and resets the detail panel. Selecting a row fills
 * three read-only grids (allowances, overtime, deductions), built from untracked queries. A flag
 * stops selection handling from re-entering while those grids are being filled.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using PayrollSystem.Domain.Entities;
using PayrollSystem.Infrastructure.Persistence;

namespace PayrollSystem.Presentation.Views;

public partial class EmployeeWindow : Window
{
    private readonly PayrollDbContext _db;
    /// <summary>
    /// Shared empty sources let the detail grids show nothing without a null ItemsSource; no code
    /// here adds items to them.
    /// </summary>
    private static readonly List<EmployeeAllowanceRow> EmptyAllowances = [];
    private static readonly List<EmployeeOvertimeRow> EmptyOvertime = [];
    private static readonly List<EmployeeDeductionRow> EmptyDeductions = [];
    /// <summary>
    /// Set while LoadEmployeeDetails runs so a SelectionChanged raised during the reload returns at
    /// once; the finally block always resets it.
    /// </summary>
    private bool _isUpdatingEmployeeDetails;

    /// <summary>
    /// Display-only rows for the detail grids, built from the fetched earnings and deductions.
    /// </summary>
    private sealed record EmployeeAllowanceRow(string Description, decimal Amount, bool IsRecurring);
    private sealed record EmployeeOvertimeRow(string Description, decimal Hours, decimal Amount);
    private sealed record EmployeeDeductionRow(string Description, decimal Amount, bool IsRecurring);

    public EmployeeWindow(PayrollDbContext db)
    {
        _db = db ?? throw new System.ArgumentNullException(nameof(db));
        InitializeComponent();
        
        // The first query runs when the window's Loaded event fires, not in the constructor.
        Loaded += (_, _) => LoadEmployees();
    }

    private void LoadEmployees()
    {
        // AsNoTracking leaves the grid items untracked by the shared context, so delete re-fetches
        // the employee by Id before removing it.
        var employees = _db.Employees
            .AsNoTracking()
            .Where(e => e.IsActive)
            .OrderBy(e => e.LastName)
            .ThenBy(e => e.FirstName)
            .ToList();

        dgEmployees.ItemsSource = employees;
        // The count picks the singular only for exactly one, e.g. 1 gives "1 Employee" and 3 gives
        // "3 Employees".
        txtEmployeeCount.Text = $"{employees.Count} Employee{(employees.Count == 1 ? "" : "s")}";
        txtStatus.Text = $"{employees.Count} active employee(s) loaded.";

        // Clear details panel
        ClearEmployeeDetails();
    }

    private void BtnAdd_Click(object sender, RoutedEventArgs e)
    {
        var wnd = new AddEmployeeWindow(_db) { Owner = this };
        // The list reloads only when the dialog returns true; a cancelled dialog leaves the grid
        // as it is.
        if (wnd.ShowDialog() == true)
            LoadEmployees();
    }

    private void BtnEdit_Click(object sender, RoutedEventArgs e)
    {
        // With no selection, Edit shows a message, whereas the manage buttons below return
        // silently.
        if (dgEmployees.SelectedItem is not Employee emp)
        {
            MessageBox.Show("Please select an employee first.", "Edit Employee", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            var wnd = new AddEmployeeWindow(_db) { Owner = this };
            // LoadEmployeeForEdit runs before the dialog is shown, and the catch below reports
            // exceptions from it or from the dialog.
            wnd.LoadEmployeeForEdit(emp.Id);

            if (wnd.ShowDialog() == true)
                LoadEmployees();
        }
        catch (System.Exception ex)
        {
            MessageBox.Show(
                "Could not open the employee for editing.\n\n" + ex.Message,
                "Edit Employee",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void BtnManageAllowances_Click(object sender, RoutedEventArgs e)
    {
        if (dgEmployees.SelectedItem is not Employee emp) return;

        // Offers every earning type except the one coded BASIC and all overtime types, ordered by
        // description.
        var earningTypes = _db.EarningTypes
            .AsNoTracking()
            .Where(t => t.Code != "BASIC" && !t.IsOvertime)
            .OrderBy(t => t.Description)
            .ToList();

        new AllowanceManagerDialog(_db, emp, earningTypes) { Owner = this }.ShowDialog();
        // Reloads whatever the dialog result was, which also clears the detail panel and its
        // selection-driven grids.
        LoadEmployees();
    }

    private void BtnManageOvertime_Click(object sender, RoutedEventArgs e)
    {
        if (dgEmployees.SelectedItem is not Employee emp) return;

        // The overtime dialog gets the overtime earning types and every public holiday, all
        // untracked.
        var overtimeTypes = _db.EarningTypes
            .AsNoTracking()
            .Where(t => t.IsOvertime)
            .OrderBy(t => t.Description)
            .ToList();

        var holidays = _db.PublicHolidays
            .AsNoTracking()
            .ToList();

        new OvertimeManagerDialog(_db, emp, overtimeTypes, holidays) { Owner = this }.ShowDialog();
        LoadEmployees();
    }

    private void BtnManageDeductions_Click(object sender, RoutedEventArgs e)
    {
        if (dgEmployees.SelectedItem is not Employee emp) return;

        var wnd = new EmployeeDeductionsWindow(_db, emp.Id, emp.FirstName + " " + emp.LastName)
        {
            Owner = this
        };

        // No reload follows the deductions or loan dialogs, so the detail grids keep their old
        // rows until the selection changes or Refresh is pressed.
        wnd.ShowDialog();
    }

    private void BtnIssueLoan_Click(object sender, RoutedEventArgs e)
    {
        if (dgEmployees.SelectedItem is not Employee emp) return;

        var wnd = new EmployeeLoanWindow(_db, emp.Id, emp.FirstName + " " + emp.LastName)
        {
            Owner = this
        };

        wnd.ShowDialog();
    }

    private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        => LoadEmployees();

    /// <summary>
    /// These handlers only forward to the main ones, so several buttons share one code path.
    /// </summary>
    private void BtnAddEmployee_Click(object sender, RoutedEventArgs e)
        => BtnAdd_Click(sender, e);

    private void BtnEditEmployee_Click(object sender, RoutedEventArgs e)
        => BtnEdit_Click(sender, e);

    private void BtnAddAllowance_Click(object sender, RoutedEventArgs e)
        => BtnManageAllowances_Click(sender, e);

    private void BtnDeleteEmployee_Click(object sender, RoutedEventArgs e)
    {
        var emp = dgEmployees.SelectedItem as Employee;
        if (emp == null) return;

        var result = MessageBox.Show(
            $"Delete {emp.FirstName} {emp.LastName}?\n\nNote: employees with payroll history cannot be deleted.",
            "Delete Employee",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes) return;

        try
        {
            // Fetches a tracked copy because the grid item is untracked; First throws if the row
            // no longer exists, and the catch handles that.
            var toDelete = _db.Employees.First(x => x.Id == emp.Id);
            _db.Employees.Remove(toDelete);
            _db.SaveChanges();
            LoadEmployees();
        }
        catch (System.Exception ex)
        {
            // Clearing the tracker drops the pending Remove, so a later SaveChanges on the shared
            // context cannot retry the failed delete.
            _db.ChangeTracker.Clear();

            MessageBox.Show(
                "Cannot delete this employee.\n\n" + ex.Message,
                "Delete Employee",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    private void DgEmployees_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_isUpdatingEmployeeDetails) return;

        // Takes the first newly added item from the event, falling back to the grid's current
        // SelectedItem.
        var selectedEmployee =
            (e.AddedItems?.Count > 0 ? e.AddedItems[0] as Employee : null) ??
            dgEmployees.SelectedItem as Employee;

        if (selectedEmployee == null)
        {
            ClearEmployeeDetails();
            return;
        }

        try
        {
            _isUpdatingEmployeeDetails = true;
            LoadEmployeeDetails(selectedEmployee);
        }
        catch (System.Exception ex)
        {
            ClearEmployeeDetails();
            MessageBox.Show(
                "Could not load employee details.\n\n" + ex.Message,
                "Employees",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            _isUpdatingEmployeeDetails = false;
        }
    }

    private void ClearEmployeeDetails()
    {
        txtSelectedEmployee.Text = "Select an employee to view allowances, overtime and deductions.";
        dgAllowances.ItemsSource = EmptyAllowances;
        dgOvertime.ItemsSource = EmptyOvertime;
        dgDeductions.ItemsSource = EmptyDeductions;
    }

    private void LoadEmployeeDetails(Employee emp)
    {
        txtSelectedEmployee.Text = $"{emp.FirstName} {emp.LastName} ({emp.EmployeeNumber})";
        // All earning types load into an Id map, while only this employee's earnings are fetched.
        var typeMap = BuildIdMap(_db.EarningTypes.AsNoTracking(), t => t.Id);
        var empEarnings = _db.EmployeeEarnings
            .AsNoTracking()
            .Where(x => x.EmployeeId == emp.Id)
            .ToList();

        // Earnings whose type is missing from the map fail both filters and appear in neither
        // grid; the second lookup only recovers the type for the row text.
        dgAllowances.ItemsSource = empEarnings
            .Where(x => typeMap.TryGetValue(x.EarningTypeId, out var t) && !t.IsOvertime)
            .Select(x =>
            {
                typeMap.TryGetValue(x.EarningTypeId, out var type);

                return new EmployeeAllowanceRow(
                    type?.Description ?? "Unknown",
                    x.Amount,
                    x.IsRecurring
                );
            })
            .ToList();

        dgOvertime.ItemsSource = empEarnings
            .Where(x => typeMap.TryGetValue(x.EarningTypeId, out var t) && t.IsOvertime)
            .Select(x =>
            {
                typeMap.TryGetValue(x.EarningTypeId, out var type);

                // A null Hours value is shown as 0.
                return new EmployeeOvertimeRow(
                    type?.Description ?? "Unknown",
                    x.Hours ?? 0,
                    x.Amount
                );
            })
            .ToList();

        var dedTypeMap = BuildIdMap(_db.DeductionTypes.AsNoTracking(), t => t.Id);
        var empDeds = _db.EmployeeDeductions
            .AsNoTracking()
            .Where(x => x.EmployeeId == emp.Id)
            .ToList();

        // Deductions are not filtered, so a row whose type is missing still appears, with the
        // description "Unknown".
        dgDeductions.ItemsSource = empDeds
            .Select(x =>
            {
                dedTypeMap.TryGetValue(x.DeductionTypeId, out var type);

                return new EmployeeDeductionRow(
                    type?.Description ?? "Unknown",
                    x.Amount,
                    x.IsRecurring
                );
            })
            .ToList();
    }

    private static Dictionary<System.Guid, T> BuildIdMap<T>(
        IQueryable<T> query,
        System.Func<T, System.Guid> keySelector)
    {
        var map = new Dictionary<System.Guid, T>();
        // Enumerating the query runs it against the database, and every row is read into memory.
        foreach (var item in query)
        {
            // TryAdd keeps the first item for a key; a later duplicate is skipped instead of
            // throwing.
            map.TryAdd(keySelector(item), item);
        }

        return map;
    }

    private void DgEmployees_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // A double-click takes the Edit path, so with nothing selected it shows the same prompt.
        BtnEdit_Click(sender, new RoutedEventArgs());
    }
}
