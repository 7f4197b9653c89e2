/*
 * Lists the public holidays stored for a chosen year. The user can add the generated South African
 * holidays, add one by hand or delete one. Filling the year list on load raises SelectionChanged,
 * which fills the grid. Each change is saved to the context at once, and the grid is then read
 * again.
 */
using Microsoft.EntityFrameworkCore;
using PayrollSystem.Application.Services;
using PayrollSystem.Domain.Entities;
using PayrollSystem.Infrastructure.Persistence;
using System.Windows;

namespace PayrollSystem.Presentation.Views;

public partial class PublicHolidaysWindow : Window
{
    private readonly PayrollDbContext _db;
    private readonly PublicHolidayService _holidayService = new();

    public PublicHolidaysWindow(PayrollDbContext db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        InitializeComponent();
        Loaded += (_, _) =>
        {
            // Offers five years around today, e.g. 2024 to 2028 in 2026; setting SelectedItem next
            // raises the change that loads the grid.
            CmbYear.ItemsSource = Enumerable.Range(DateTime.Today.Year - 2, 5).ToList();
            CmbYear.SelectedItem = DateTime.Today.Year;
        };
    }

    /// <summary>
    /// Falls back to the current year whenever nothing is selected.
    /// </summary>
    private int SelectedYear => CmbYear.SelectedItem as int? ?? DateTime.Today.Year;

    private void LoadHolidays()
    {
        var year = SelectedYear;
        var holidays = _db.PublicHolidays.AsNoTracking()
            .Where(h => h.Date.Year == year)
            .OrderBy(h => h.Date)
            .ToList();

        DgHolidays.ItemsSource = holidays;
        TxtStatus.Text = $"{holidays.Count} public holiday(s) in {year}.";
    }

    private void CmbYear_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => LoadHolidays();

    private void BtnAddSaHolidays_Click(object sender, RoutedEventArgs e)
    {
        var year = SelectedYear;
        var existing = _db.PublicHolidays.Where(h => h.Date.Year == year).Select(h => h.Date).ToList();
        var added = 0;
        foreach (var holiday in _holidayService.GetHolidaysForYear(year))
        {
            // Compares date parts only, so a generated holiday is skipped if any stored holiday,
            // whatever its name, falls on that day.
            if (existing.Any(d => d.Date == holiday.Date.Date))
                continue;

            _db.PublicHolidays.Add(holiday);
            added++;
        }

        // One save covers all additions; the status is set after LoadHolidays so it replaces the
        // count message.
        _db.SaveChanges();
        LoadHolidays();
        TxtStatus.Text = $"{added} South African public holiday(s) added for {year}.";
    }

    private void BtnAdd_Click(object sender, RoutedEventArgs e)
    {
        if (DpDate.SelectedDate is not DateTime date || string.IsNullOrWhiteSpace(TxtName.Text))
        {
            MessageBox.Show("Enter the date and the name of the holiday.", "Public Holidays", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The duplicate check spans all years, and date.Date drops any time part before comparing.
        if (_db.PublicHolidays.Any(h => h.Date == date.Date))
        {
            MessageBox.Show($"{date:dd MMM yyyy} is already a public holiday.", "Public Holidays", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _db.PublicHolidays.Add(new PublicHoliday
        {
            Id = Guid.NewGuid(),
            Date = date.Date,
            Name = TxtName.Text.Trim(),
            IsFixed = false,
            TaxYear = PublicHolidayService.GetTaxYear(date)
        });
        _db.SaveChanges();
        TxtName.Clear();
        // LoadHolidays is also called directly, because selecting the year already shown raises no
        // SelectionChanged.
        CmbYear.SelectedItem = date.Year;
        LoadHolidays();
    }

    private void BtnDelete_Click(object sender, RoutedEventArgs e)
    {
        if (DgHolidays.SelectedItem is not PublicHoliday selected)
        {
            MessageBox.Show("Select a holiday first.", "Public Holidays", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Grid rows are read without tracking, so the entity is fetched again by Id before
        // removal; if it is already gone, nothing is deleted and the grid is just read again.
        var entity = _db.PublicHolidays.FirstOrDefault(h => h.Id == selected.Id);
        if (entity is not null)
        {
            _db.PublicHolidays.Remove(entity);
            _db.SaveChanges();
        }

        LoadHolidays();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}
