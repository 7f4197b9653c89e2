/*
 * Lists, adds and removes one employee's earnings of the given earning types, writing directly
 * through the shared context. Each add or remove is saved at once with SaveChanges, and the grid
 * is then reloaded from the database. Grid rows are untracked records, so removal looks up the
 * entity again by Id.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using PayrollSystem.Domain.Entities;
using PayrollSystem.Infrastructure.Persistence;
using System.Windows;

namespace PayrollSystem.Presentation.Views;

public partial class AllowanceManagerDialog : Window
{
    private readonly PayrollDbContext _db;
    private readonly Employee _employee;
    private readonly IReadOnlyList<EarningType> _earningTypes;

    public AllowanceManagerDialog(PayrollDbContext db, Employee employee, IReadOnlyList<EarningType> earningTypes)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _employee = employee ?? throw new ArgumentNullException(nameof(employee));
        _earningTypes = earningTypes;
        InitializeComponent();
        TxtEmployee.Text = $"Allowances — {employee.FirstName} {employee.LastName} ({employee.EmployeeNumber})";
        CmbType.ItemsSource = earningTypes;
        // With no types the combo box starts empty, and Add then warns.
        CmbType.SelectedIndex = earningTypes.Count > 0 ? 0 : -1;
        Loaded += (_, _) => LoadAllowances();
    }

    private void LoadAllowances()
    {
        var typeIds = _earningTypes.Select(t => t.Id).ToList();
        // Rows are read untracked and filtered by type in SQL, then projected in memory, because
        // the description lookup in the passed list cannot be translated to SQL.
        DgAllowances.ItemsSource = _db.EmployeeEarnings.AsNoTracking()
            .Where(x => x.EmployeeId == _employee.Id && typeIds.Contains(x.EarningTypeId))
            .ToList()
            .Select(x => new AllowanceRow(x.Id, _earningTypes.First(t => t.Id == x.EarningTypeId).Description, x.Amount, x.IsRecurring))
            .ToList();
    }

    private void BtnAdd_Click(object sender, RoutedEventArgs e)
    {
        if (CmbType.SelectedItem is not EarningType type)
        {
            ShowWarning("Please select an allowance type.");
            return;
        }

        // Parsing uses the current culture and accepts group separators; zero and negative amounts
        // are refused.
        if (!decimal.TryParse(TxtAmount.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var amount) || amount <= 0m)
        {
            ShowWarning("Please enter an amount greater than zero.");
            return;
        }

        // The amount is rounded to cents, half away from zero, so 1234.565 becomes 1234.57.
        // Leaving Recurring unchecked makes a one-off that PayrollRunProcessor pays in one period
        // only.
        _db.EmployeeEarnings.Add(new EmployeeEarning
        {
            Id = Guid.NewGuid(),
            EmployeeId = _employee.Id,
            EarningTypeId = type.Id,
            Amount = Math.Round(amount, 2, MidpointRounding.AwayFromZero),
            IsRecurring = ChkRecurring.IsChecked == true
        });
        _db.SaveChanges();
        TxtAmount.Clear();
        LoadAllowances();
    }

    private void BtnRemove_Click(object sender, RoutedEventArgs e)
    {
        if (DgAllowances.SelectedItem is not AllowanceRow row)
        {
            ShowWarning("Select an allowance first.");
            return;
        }

        // The entity is fetched by the row's Id; if it is already gone, only the grid is
        // refreshed.
        var entity = _db.EmployeeEarnings.FirstOrDefault(x => x.Id == row.Id);
        if (entity is not null)
        {
            _db.EmployeeEarnings.Remove(entity);
            _db.SaveChanges();
        }

        LoadAllowances();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    private static void ShowWarning(string message) =>
        MessageBox.Show(message, "Allowances", MessageBoxButton.OK, MessageBoxImage.Warning);

    private sealed record AllowanceRow(Guid Id, string Description, decimal Amount, bool IsRecurring);
}
