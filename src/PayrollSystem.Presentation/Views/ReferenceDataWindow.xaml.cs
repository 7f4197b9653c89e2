/*
 * Lets a user view, add and delete earning types and deduction types through one database context.
 * Each grid is filled from an untracked query ordered by code. Every successful add or delete
 * saves at once and then reloads both grids through LoadData. Adds trim the code and convert it to
 * upper case, and they reject blank fields and codes that already exist. Deletes refuse rows
 * flagged as system and ask for confirmation first.
 */
using System.Windows;
using Microsoft.EntityFrameworkCore;
using PayrollSystem.Domain.Entities;
using PayrollSystem.Infrastructure.Persistence;
namespace PayrollSystem.Presentation.Views;
public partial class ReferenceDataWindow : Window
{
    /// <summary>
    /// The caller supplies this context, and every query and save in the window uses it; this class
    /// never disposes it.
    /// </summary>
    private readonly PayrollDbContext _db;

    public ReferenceDataWindow(PayrollDbContext db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        InitializeComponent();
        // The grids are filled only once the window has loaded, and they are filled again after
        // each change.
        Loaded += (_, _) => LoadData();
    }

    private void LoadData()
    {
        // AsNoTracking makes the grid rows detached copies, so each delete fetches the tracked
        // entity by Id before removing it.
        dgEarnings.ItemsSource = _db.EarningTypes.AsNoTracking().OrderBy(e => e.Code).ToList();
        dgDeductions.ItemsSource = _db.DeductionTypes.AsNoTracking().OrderBy(d => d.Code).ToList();
        txtStatus.Text = "System types cannot be deleted. Add custom types for your organisation.";
    }

    private void BtnAddEarning_Click(object sender, RoutedEventArgs e)
    {
        // Both " sal " and "SAL" become "SAL" here, and the duplicate check below compares against
        // this normalised form.
        var code = txtEarnCode.Text.Trim().ToUpperInvariant();
        var desc = txtEarnDesc.Text.Trim();
        if (code.Length == 0 || desc.Length == 0)
        {
            MessageBox.Show("Code and description are required.", "Reference Data", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The database is queried for duplicates rather than the grid, so rows saved since the
        // last reload are also caught.
        if (_db.EarningTypes.Any(x => x.Code == code))
        {
            MessageBox.Show($"Earning code '{code}' already exists.", "Reference Data", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // New earning types start as taxable with TaxablePercentage 1.0 and as subject to UIF and
        // SDL; a blank IRP5 box is stored as null.
        _db.EarningTypes.Add(new EarningType
        {
            Id = Guid.NewGuid(),
            Code = code,
            Description = desc,
            Irp5SourceCode = string.IsNullOrWhiteSpace(txtEarnIrp5.Text) ? null : txtEarnIrp5.Text.Trim(),
            IsTaxable = true,
            TaxablePercentage = 1.0m,
            IsUifApplicable = true,
            IsSdlApplicable = true,
            IsSystem = false,
            CreatedUtc = DateTime.UtcNow
        });
        _db.SaveChanges();
        txtEarnCode.Clear();
        txtEarnDesc.Clear();
        txtEarnIrp5.Clear();
        LoadData();
    }

    private void BtnDeleteEarning_Click(object sender, RoutedEventArgs e)
    {
        // The handler does nothing when no row is selected.
        if (dgEarnings.SelectedItem is not EarningType selected) return;
        if (selected.IsSystem)
        {
            MessageBox.Show("System earning types cannot be deleted.", "Reference Data", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (MessageBox.Show($"Delete earning type '{selected.Description}'?", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

        // First throws if no row with this Id still exists.
        var entity = _db.EarningTypes.First(e => e.Id == selected.Id);
        _db.EarningTypes.Remove(entity);
        _db.SaveChanges();
        LoadData();
    }

    private void BtnAddDeduction_Click(object sender, RoutedEventArgs e)
    {
        var code = txtDedCode.Text.Trim().ToUpperInvariant();
        var desc = txtDedDesc.Text.Trim();
        if (code.Length == 0 || desc.Length == 0)
        {
            MessageBox.Show("Code and description are required.", "Reference Data", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (_db.DeductionTypes.Any(x => x.Code == code))
        {
            MessageBox.Show($"Deduction code '{code}' already exists.", "Reference Data", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Custom deduction types are stored as neither statutory nor employer-only.
        _db.DeductionTypes.Add(new DeductionType
        {
            Id = Guid.NewGuid(),
            Code = code,
            Description = desc,
            Irp5SourceCode = string.IsNullOrWhiteSpace(txtDedIrp5.Text) ? null : txtDedIrp5.Text.Trim(),
            IsStatutory = false,
            IsEmployerOnly = false,
            IsSystem = false,
            CreatedUtc = DateTime.UtcNow
        });
        _db.SaveChanges();
        txtDedCode.Clear();
        txtDedDesc.Clear();
        txtDedIrp5.Clear();
        LoadData();
    }

    private void BtnDeleteDeduction_Click(object sender, RoutedEventArgs e)
    {
        // The checks run in the same order as for earnings: selection, then the system flag, then
        // confirmation.
        if (dgDeductions.SelectedItem is not DeductionType selected) return;
        if (selected.IsSystem)
        {
            MessageBox.Show("System deduction types cannot be deleted.", "Reference Data", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (MessageBox.Show($"Delete deduction type '{selected.Description}'?", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

        var entity = _db.DeductionTypes.First(d => d.Id == selected.Id);
        _db.DeductionTypes.Remove(entity);
        _db.SaveChanges();
        LoadData();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}
