/*
 * Records overtime for one employee as one-off earnings. Each amount is hours times the employee's
 * hourly rate times the selected type's multiplier. Every input change refreshes a live preview,
 * and choosing a Sunday or public holiday switches to the type with the highest multiplier.
 * Entries are saved at once through the shared context, and the grid reloads after each add or
 * remove.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using PayrollSystem.Application.Services;
using PayrollSystem.Domain.Entities;
using PayrollSystem.Infrastructure.Persistence;
using System.Windows;

namespace PayrollSystem.Presentation.Views;

public partial class OvertimeManagerDialog : Window
{
    private readonly PayrollDbContext _db;
    private readonly Employee _employee;
    private readonly IReadOnlyList<EarningType> _overtimeTypes;
    private readonly IReadOnlyList<PublicHoliday> _holidays;
    /// <summary>
    /// Used only to test whether the chosen date is a double-time day against _holidays.
    /// </summary>
    private readonly PublicHolidayService _holidayService = new();

    public OvertimeManagerDialog(PayrollDbContext db, Employee employee, IReadOnlyList<EarningType> overtimeTypes, IReadOnlyList<PublicHoliday> holidays)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _employee = employee ?? throw new ArgumentNullException(nameof(employee));
        _overtimeTypes = overtimeTypes;
        _holidays = holidays;
        InitializeComponent();
        TxtEmployee.Text = $"Overtime — {employee.FirstName} {employee.LastName} ({employee.EmployeeNumber}), " +
                           $"hourly rate R {PayrollCalculator.CalculateHourlyRate(employee):N2}";
        CmbType.ItemsSource = overtimeTypes;
        // The 1.5 type is the default; without one, the first type is chosen, or none when the
        // list is empty.
        CmbType.SelectedItem = overtimeTypes.FirstOrDefault(t => t.OvertimeMultiplier == 1.5m) ?? overtimeTypes.FirstOrDefault();
        DpDateWorked.SelectedDate = DateTime.Today;
        Loaded += (_, _) => LoadOvertime();
    }

    private void LoadOvertime()
    {
        var typeIds = _overtimeTypes.Select(t => t.Id).ToList();
        DgOvertime.ItemsSource = _db.EmployeeEarnings.AsNoTracking()
            .Where(x => x.EmployeeId == _employee.Id && typeIds.Contains(x.EarningTypeId))
            .ToList()
            .Select(x => new OvertimeRow(x.Id, _overtimeTypes.First(t => t.Id == x.EarningTypeId).Description, x.Hours ?? 0m, x.Amount))
            .ToList();
    }

    private void Input_Changed(object sender, RoutedEventArgs e)
    {
        // Handlers wired in XAML can fire while InitializeComponent is still creating the
        // controls; until initialization ends there is nothing to preview.
        if (!IsInitialized)
            return;

        // Sundays and public holidays are paid at double time.
        if (sender == DpDateWorked && DpDateWorked.SelectedDate is DateTime date
            && _holidayService.IsDoubleTimeDay(date, _holidays))
        {
            // Only a change of date triggers this, so the user can still pick another type
            // afterwards.
            CmbType.SelectedItem = _overtimeTypes.OrderByDescending(t => t.OvertimeMultiplier).FirstOrDefault();
        }

        // For example, 3 hours at R 100.00 an hour with multiplier 1.5 shows 3 hrs × R 100.00 ×
        // 1.5 = R 450.00; invalid input clears the preview.
        TxtPreview.Text = TryGetAmount(out var amount, out var type, out var hours)
            ? $"{hours:0.##} hrs × R {PayrollCalculator.CalculateHourlyRate(_employee):N2} × {type.OvertimeMultiplier:0.0} = R {amount:N2}"
            : string.Empty;
    }

    private bool TryGetAmount(out decimal amount, out EarningType type, out decimal hours)
    {
        amount = 0m;
        // type carries a value only when the method returns true; callers use it only then.
        type = null!;
        if (CmbType.SelectedItem is not EarningType selected
            || !decimal.TryParse(TxtHours.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out hours) || hours <= 0m)
        {
            hours = 0m;
            return false;
        }

        type = selected;
        // The result is rounded to cents, half away from zero, from the hourly rate that
        // PayrollCalculator gives for the employee.
        amount = Math.Round(hours * PayrollCalculator.CalculateHourlyRate(_employee) * type.OvertimeMultiplier, 2, MidpointRounding.AwayFromZero);
        return true;
    }

    private void BtnAdd_Click(object sender, RoutedEventArgs e)
    {
        if (DpDateWorked.SelectedDate is null || !TryGetAmount(out var amount, out var type, out var hours))
        {
            MessageBox.Show("Enter the date worked, the overtime type and the hours (more than zero).", "Overtime",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The amount is fixed at entry, so a later salary change does not alter it. IsRecurring
        // false makes PayrollRunProcessor pay it in one period only. The date worked is required
        // here and drives the type choice, while the earning itself stores hours and amount.
        _db.EmployeeEarnings.Add(new EmployeeEarning
        {
            Id = Guid.NewGuid(),
            EmployeeId = _employee.Id,
            EarningTypeId = type.Id,
            Hours = hours,
            Amount = amount,
            IsRecurring = false
        });
        _db.SaveChanges();
        TxtHours.Clear();
        LoadOvertime();
    }

    private void BtnRemove_Click(object sender, RoutedEventArgs e)
    {
        if (DgOvertime.SelectedItem is not OvertimeRow row)
        {
            MessageBox.Show("Select an overtime entry first.", "Overtime", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The grid row is untracked, so the entity is fetched by Id; if it is already gone, only
        // the grid is refreshed.
        var entity = _db.EmployeeEarnings.FirstOrDefault(x => x.Id == row.Id);
        if (entity is not null)
        {
            _db.EmployeeEarnings.Remove(entity);
            _db.SaveChanges();
        }

        LoadOvertime();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    private sealed record OvertimeRow(Guid Id, string Description, decimal Hours, decimal Amount);
}
