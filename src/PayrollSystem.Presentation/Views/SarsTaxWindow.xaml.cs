/*
 * A WPF window for maintaining SARS tax tables: tax years and the income brackets under each one,
 * read and written through a shared PayrollDbContext. Years come from manual entry or from a CSV
 * file parsed by SarsTaxCsvImportService, and each is refused if its StartYear/EndYear pair is
 * already stored. Selecting a year in the upper grid loads its brackets into the lower grid.
 * Activation leaves exactly one year flagged IsActive, and only if it has at least one bracket.
 * The grids show untracked copies, so every edit or delete fetches the row again by Id before it
 * changes anything.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using PayrollSystem.Application.Services;
using PayrollSystem.Domain.Entities;
using PayrollSystem.Infrastructure.Persistence;

namespace PayrollSystem.Presentation.Views
{
    public partial class SarsTaxWindow : Window
    {
        /// <summary>
        /// Supplied by the caller and used for every query and save; the window never disposes it,
        /// so its lifetime stays with whoever created the window.
        /// </summary>
        private readonly PayrollDbContext _db;
        /// <summary>
        /// One importer per window; it only parses the file, and this window decides whether the
        /// parsed year is saved.
        /// </summary>
        private readonly SarsTaxCsvImportService _csvImportService =
            new SarsTaxCsvImportService();

        public SarsTaxWindow(PayrollDbContext db)
        {
            // Fails at construction rather than on the first query if no context is supplied.
            _db = db ?? throw new ArgumentNullException(nameof(db));

            InitializeComponent();

            // Loading waits for Loaded so the grids already exist, and a database error is
            // reported in a message box over a visible window instead of escaping the constructor.
            Loaded += SarsTaxWindow_Loaded;
        }

        /// <summary>
        /// Any query failure during first load is reported and the window stays open with empty
        /// grids.
        /// </summary>
        private void SarsTaxWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                LoadTaxYears();
            }
            catch (Exception ex)
            {
                ShowError("Could not load SARS tax tables.", ex);
            }
        }

        /// <summary>
        /// Newest years first: sorted by StartYear, and pairs sharing a start year by EndYear, so
        /// 2025/2026 lists above 2024/2025.
        /// </summary>
        private void LoadTaxYears()
        {
            // AsNoTracking means the grid rows are detached snapshots; editing them never reaches
            // the database, which is why the action methods reload entities by Id.
            var taxYears = _db.SarsTaxYears
                .AsNoTracking()
                .OrderByDescending(t => t.StartYear)
                .ThenByDescending(t => t.EndYear)
                .ToList();

            dgTaxYears.ItemsSource = taxYears;
            // A fresh year list has no selection yet, so the bracket grid is emptied to avoid
            // showing brackets for a year that is no longer selected.
            dgBrackets.ItemsSource = null;
        }

        private void BtnAddTaxYear_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Both boxes must hold whole numbers; text such as "2024/25" or an empty box stops
                // here with a warning.
                if (!int.TryParse(txtStartYear.Text, out var startYear) ||
                    !int.TryParse(txtEndYear.Text, out var endYear))
                {
                    MessageBox.Show(
                        "Invalid year input.",
                        "SARS Tax Tables",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // Equal years pass this check; only an end year earlier than the start is refused.
                if (endYear < startYear)
                {
                    MessageBox.Show(
                        "End year cannot be before start year.",
                        "SARS Tax Tables",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // Duplicates are judged on the exact pair, so 2024/2025 blocks a second 2024/2025
                // but not 2024/2026.
                var exists = _db.SarsTaxYears
                    .Any(t => t.StartYear == startYear && t.EndYear == endYear);

                if (exists)
                {
                    MessageBox.Show(
                        "This tax year already exists.",
                        "SARS Tax Tables",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // The effective range runs from 1 March of the start year to the last day of
                // February of the end year, so 2024/2025 gives 2024-03-01 to 2025-02-28 and
                // 2027/2028 ends on 2028-02-29. A year outside the range DateTime accepts throws
                // here and is caught below. New years start inactive and need Activate Selected.
                var taxYear = new SarsTaxYear
                {
                    Id = Guid.NewGuid(),
                    StartYear = startYear,
                    EndYear = endYear,
                    EffectiveFrom = new DateTime(startYear, 3, 1),
                    EffectiveTo = new DateTime(endYear, 2, DateTime.DaysInMonth(endYear, 2)),
                    IsActive = false
                };

                _db.SarsTaxYears.Add(taxYear);
                _db.SaveChanges();

                // Inputs are cleared only after a successful save, so a failed attempt leaves the
                // typed years for correction.
                txtStartYear.Clear();
                txtEndYear.Clear();

                LoadTaxYears();
            }
            catch (Exception ex)
            {
                // A year that failed to save must not stay tracked and fail every later save
                _db.ChangeTracker.Clear();
                ShowError("Could not add SARS tax year.", ex);
            }
        }

        /// <summary>
        /// Flow: pick a file, parse it, reject a failed parse or a duplicate year, then save and
        /// refresh.
        /// </summary>
        private void BtnImportCsv_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new OpenFileDialog
                {
                    Title = "Import SARS Tax Table CSV",
                    Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
                    CheckFileExists = true,
                    Multiselect = false
                };

                // ShowDialog returns a nullable bool, and both cancel (false) and null are treated
                // as no file chosen.
                if (dialog.ShowDialog(this) != true)
                    return;

                // A parse failure is reported through result.Message rather than as an exception;
                // a success without a TaxYear is treated as a failure too.
                var result = _csvImportService.ImportFromFile(dialog.FileName);

                if (!result.IsSuccess || result.TaxYear == null)
                {
                    MessageBox.Show(
                        result.Message,
                        "SARS CSV Import",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // Same duplicate rule as manual entry: a matching StartYear/EndYear pair cancels
                // the import before anything is added.
                var yearExists = _db.SarsTaxYears.Any(t =>
                    t.StartYear == result.TaxYear.StartYear &&
                    t.EndYear == result.TaxYear.EndYear);

                if (yearExists)
                {
                    MessageBox.Show(
                        "This SARS tax year already exists. Import cancelled to prevent duplicates. Delete the existing year first if you want to re-import it.",
                        "SARS CSV Import",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // The parsed year is added as it came from the importer; this window sets no Id or
                // IsActive value on it.
                _db.SarsTaxYears.Add(result.TaxYear);
                _db.SaveChanges();

                LoadTaxYears();

                // The success message also reminds the user that activation is a separate step and
                // restates the expected column order.
                MessageBox.Show(
                    $"SARS tax table {result.TaxYear.StartYear}/{result.TaxYear.EndYear} imported successfully.\n\n" +
                    $"Next step: select the year in the grid and click Activate Selected before running payroll.\n\n" +
                    $"CSV must use the 11-column format:\n" +
                    $"StartYear, EndYear, EffectiveFrom, EffectiveTo, LowerLimit, UpperLimit, BaseTax, RatePercent, PrimaryRebate, SecondaryRebate, TertiaryRebate",
                    "SARS CSV Import",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // A year that failed to save must not stay tracked and fail every later save
                _db.ChangeTracker.Clear();
                ShowError("Could not import SARS tax table.", ex);
            }
        }

        /// <summary>
        /// Fires on every selection change, including when the year list is reloaded.
        /// </summary>
        private void dgTaxYears_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                LoadSelectedTaxYearBrackets();
            }
            catch (Exception ex)
            {
                ShowError("Could not load SARS tax brackets.", ex);
            }
        }

        private void LoadSelectedTaxYearBrackets()
        {
            // No selection, or a selected item that is not a SarsTaxYear, empties the bracket
            // grid.
            if (dgTaxYears.SelectedItem is not SarsTaxYear selectedYear)
            {
                dgBrackets.ItemsSource = null;
                return;
            }

            // Brackets are ordered by SortOrder, and ties are broken by lower income limit, so two
            // brackets both with order 1 and From 0 and 1000 list 0 first.
            var brackets = _db.SarsTaxBrackets
                .AsNoTracking()
                .Where(b => b.SarsTaxYearId == selectedYear.Id)
                .OrderBy(b => b.SortOrder)
                .ThenBy(b => b.AnnualIncomeFrom)
                .ToList();

            dgBrackets.ItemsSource = brackets;
        }

        private void BtnAddBracket_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A bracket always belongs to the year selected in the grid; only that year's Id
                // is copied onto it.
                if (dgTaxYears.SelectedItem is not SarsTaxYear selectedYear)
                {
                    MessageBox.Show(
                        "Select a tax year first.",
                        "SARS Tax Tables",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // Every numeric box except To is required, and all are parsed with the current
                // culture, so the decimal separator depends on the machine's settings.
                if (!decimal.TryParse(txtFrom.Text, out var from) ||
                    !decimal.TryParse(txtBaseTax.Text, out var baseTax) ||
                    !decimal.TryParse(txtRate.Text, out var rate) ||
                    !decimal.TryParse(txtAbove.Text, out var above) ||
                    !int.TryParse(txtOrder.Text, out var order))
                {
                    MessageBox.Show(
                        "Invalid bracket input.",
                        "SARS Tax Tables",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // An empty To box stores a null upper limit on the bracket; only text that is
                // present but cannot be parsed is rejected.
                decimal? to = null;

                if (!string.IsNullOrWhiteSpace(txtTo.Text))
                {
                    if (!decimal.TryParse(txtTo.Text, out var parsedTo))
                    {
                        MessageBox.Show(
                            "Invalid To amount.",
                            "SARS Tax Tables",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return;
                    }

                    to = parsedTo;
                }

                // A To equal to From is accepted; only a lower value is refused.
                if (to.HasValue && to.Value < from)
                {
                    MessageBox.Show(
                        "To amount cannot be lower than From amount.",
                        "SARS Tax Tables",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // Only the rate is checked for a negative value; base tax, amount above and sort
                // order are stored as entered.
                if (rate < 0)
                {
                    MessageBox.Show(
                        "Rate cannot be negative.",
                        "SARS Tax Tables",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                var bracket = new SarsTaxBracket
                {
                    Id = Guid.NewGuid(),
                    SarsTaxYearId = selectedYear.Id,
                    AnnualIncomeFrom = from,
                    AnnualIncomeTo = to,
                    BaseTaxAmount = baseTax,
                    Percentage = rate,
                    AmountAbove = above,
                    SortOrder = order
                };

                _db.SarsTaxBrackets.Add(bracket);
                _db.SaveChanges();

                // Inputs are cleared before the reload so the form is ready for the next bracket
                // of the same year.
                ClearBracketInput();
                LoadSelectedTaxYearBrackets();
            }
            catch (Exception ex)
            {
                ShowError("Could not add SARS tax bracket.", ex);
            }
        }

        /// <summary>
        /// The button and the context menu item share one implementation.
        /// </summary>
        private void BtnActivateSelected_Click(object sender, RoutedEventArgs e)
        {
            ActivateSelectedTaxYear();
        }

        private void MenuActivateSelectedTaxYear_Click(object sender, RoutedEventArgs e)
        {
            ActivateSelectedTaxYear();
        }

        /// <summary>
        /// Requires a selected year with at least one stored bracket, then sets IsActive on every
        /// year so that only the selected one is true.
        /// </summary>
        private void ActivateSelectedTaxYear()
        {
            try
            {
                if (dgTaxYears.SelectedItem is not SarsTaxYear selectedYear)
                {
                    MessageBox.Show(
                        "Select a tax year to activate.",
                        "SARS Tax Tables",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // The bracket check goes to the database, not the grid, so it reflects brackets
                // saved from any source.
                var hasBrackets = _db.SarsTaxBrackets
                    .Any(b => b.SarsTaxYearId == selectedYear.Id);

                if (!hasBrackets)
                {
                    MessageBox.Show(
                        "Cannot activate a tax year with no tax brackets.",
                        "SARS Tax Tables",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // All years are loaded as tracked entities so the flag changes on each of them are
                // written in the single SaveChanges below.
                var allYears = _db.SarsTaxYears.ToList();

                foreach (var year in allYears)
                {
                    // Example: with years A (active), B and C and B selected, A becomes false, B
                    // true and C stays false.
                    year.IsActive = year.Id == selectedYear.Id;
                }

                _db.SaveChanges();
                // Reloading picks up the new flags, and it clears the selection and the bracket
                // grid.
                LoadTaxYears();

                MessageBox.Show(
                    "Selected SARS tax year is now active.",
                    "SARS Tax Tables",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                ShowError("Could not activate SARS tax year.", ex);
            }
        }

        private void BtnDeleteSelectedTaxYear_Click(object sender, RoutedEventArgs e)
        {
            DeleteSelectedTaxYear();
        }

        private void MenuDeleteSelectedTaxYear_Click(object sender, RoutedEventArgs e)
        {
            DeleteSelectedTaxYear();
        }

        /// <summary>
        /// Asks for confirmation, loads the year again with its brackets, then removes both in one
        /// save.
        /// </summary>
        private void DeleteSelectedTaxYear()
        {
            try
            {
                if (dgTaxYears.SelectedItem is not SarsTaxYear selectedYear)
                {
                    MessageBox.Show(
                        "Select a tax year to delete.",
                        "SARS Tax Tables",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                var confirm = MessageBox.Show(
                    $"Delete SARS tax year {selectedYear.StartYear}/{selectedYear.EndYear} and all its brackets?",
                    "Delete SARS Tax Year",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (confirm != MessageBoxResult.Yes)
                    return;

                // The selected row is an untracked copy, so the year is fetched again by Id with
                // its brackets so that EF Core tracks everything being removed.
                var yearToDelete = _db.SarsTaxYears
                    .Include(t => t.Brackets)
                    .FirstOrDefault(t => t.Id == selectedYear.Id);

                // Covers a year removed after the grid was loaded; the list is refreshed so the
                // stale row disappears.
                if (yearToDelete == null)
                {
                    MessageBox.Show(
                        "The selected tax year no longer exists.",
                        "SARS Tax Tables",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    LoadTaxYears();
                    return;
                }

                // Brackets are removed explicitly with their year and saved together in one
                // SaveChanges call.
                _db.SarsTaxBrackets.RemoveRange(yearToDelete.Brackets);
                _db.SarsTaxYears.Remove(yearToDelete);
                _db.SaveChanges();

                LoadTaxYears();

                MessageBox.Show(
                    "Selected SARS tax year deleted.",
                    "SARS Tax Tables",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                ShowError("Could not delete SARS tax year.", ex);
            }
        }

        /// <summary>
        /// Two separate Yes answers are required before anything is deleted; No at either prompt
        /// returns with nothing changed.
        /// </summary>
        private void BtnClearAllTaxTables_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var confirm = MessageBox.Show(
                    "This will permanently delete ALL SARS tax years and ALL SARS tax brackets.\n\nContinue?",
                    "Clear All SARS Tax Tables",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (confirm != MessageBoxResult.Yes)
                    return;

                var confirmAgain = MessageBox.Show(
                    "Final confirmation: clear all SARS tax table data?",
                    "Confirm Clear All",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (confirmAgain != MessageBoxResult.Yes)
                    return;

                // Every bracket and every year is loaded and removed, and one SaveChanges call
                // writes all of the deletions.
                var brackets = _db.SarsTaxBrackets.ToList();
                var years = _db.SarsTaxYears.ToList();

                _db.SarsTaxBrackets.RemoveRange(brackets);
                _db.SarsTaxYears.RemoveRange(years);
                _db.SaveChanges();

                // An empty year list also leaves the bracket grid empty.
                LoadTaxYears();

                MessageBox.Show(
                    "All SARS tax tables have been cleared.",
                    "SARS Tax Tables",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                ShowError("Could not clear SARS tax tables.", ex);
            }
        }

        private void BtnDeleteSelectedBracket_Click(object sender, RoutedEventArgs e)
        {
            DeleteSelectedBracket();
        }

        private void MenuDeleteSelectedBracket_Click(object sender, RoutedEventArgs e)
        {
            DeleteSelectedBracket();
        }

        /// <summary>
        /// Same pattern as year deletion: confirm, load the tracked row by Id, then remove it and
        /// save.
        /// </summary>
        private void DeleteSelectedBracket()
        {
            try
            {
                if (dgBrackets.SelectedItem is not SarsTaxBracket selectedBracket)
                {
                    MessageBox.Show(
                        "Select a tax bracket to delete.",
                        "SARS Tax Tables",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                var confirm = MessageBox.Show(
                    "Delete the selected SARS tax bracket?",
                    "Delete SARS Tax Bracket",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (confirm != MessageBoxResult.Yes)
                    return;

                // The grid item is an untracked copy, so the tracked bracket is looked up by its
                // Id before Remove.
                var bracketToDelete = _db.SarsTaxBrackets
                    .FirstOrDefault(b => b.Id == selectedBracket.Id);

                if (bracketToDelete == null)
                {
                    MessageBox.Show(
                        "The selected bracket no longer exists.",
                        "SARS Tax Tables",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    // A bracket that is already gone only triggers a reload of the current year's
                    // brackets.
                    LoadSelectedTaxYearBrackets();
                    return;
                }

                _db.SarsTaxBrackets.Remove(bracketToDelete);
                _db.SaveChanges();

                // Only the bracket grid is refreshed; the year list and its selection stay as they
                // are.
                LoadSelectedTaxYearBrackets();

                MessageBox.Show(
                    "Selected SARS tax bracket deleted.",
                    "SARS Tax Tables",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                ShowError("Could not delete SARS tax bracket.", ex);
            }
        }

        /// <summary>
        /// Clears all six bracket inputs, including the optional To box.
        /// </summary>
        private void ClearBracketInput()
        {
            txtFrom.Clear();
            txtTo.Clear();
            txtBaseTax.Clear();
            txtRate.Clear();
            txtAbove.Clear();
            txtOrder.Clear();
        }

        /// <summary>
        /// Shows the caller's context line followed by the exception's own message; the stack trace
        /// and inner exceptions are not shown.
        /// </summary>
        private static void ShowError(string message, Exception ex)
        {
            MessageBox.Show(
                message + "\n\n" + ex.Message,
                "SARS Tax Tables",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }

        /// <summary>
        /// Closes the window without saving anything further; each action has already saved its own
        /// changes.
        /// </summary>
        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
