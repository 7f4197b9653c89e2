/*
 * Shows whether the three first-run setup steps (company details, an active tax year, active
 * employees) are complete, and reports which setup screen the user picked. The status texts are
 * filled from the database each time the window loads. A step button stores a key in NextStepKey
 * and closes with DialogResult true. Dismiss records the dismissal through FirstRunState, and
 * Close does not; both return false.
 */
using System.Linq;
using System.Windows;
using PayrollSystem.Infrastructure.Persistence;
using PayrollSystem.Presentation.Services;

namespace PayrollSystem.Presentation.Views;

public partial class SetupChecklistWindow : Window
{
    private readonly PayrollDbContext _db;
    /// <summary>
    /// Stays null unless a step button closed the window, so callers should read it only after a
    /// true dialog result.
    /// </summary>
    public string? NextStepKey { get; private set; }

    public SetupChecklistWindow(PayrollDbContext db)
    {
        _db = db;
        InitializeComponent();
        // The three counts are queried each time the window loads, not when it is constructed.
        Loaded += (_, _) => RefreshStatus();
    }

    private void RefreshStatus()
    {
        var company = _db.CompanySettings.OrderByDescending(c => c.CreatedUtc).FirstOrDefault();
        // Only the most recently created settings row is checked, so an older row that has a PAYE
        // reference does not count; companyDone being true guarantees company is non-null for the
        // `!` below.
        var companyDone = company != null && !string.IsNullOrWhiteSpace(company.PAYEReferenceNumber);
        TxtCompanyStatus.Text = companyDone
            ? $"Done — {company!.CompanyName}"
            : "Required — enter company name and PAYE reference.";

        var taxDone = _db.SarsTaxYears.Any(y => y.IsActive);
        TxtTaxStatus.Text = taxDone
            ? "Done — a tax year is active for payroll."
            : "Required — import CSV and activate the current tax year.";

        // Counts only active employees, so a database holding only inactive employees still shows
        // the step as required.
        var empCount = _db.Employees.Count(e => e.IsActive);
        TxtEmployeeStatus.Text = empCount > 0
            ? $"Done — {empCount} active employee(s)."
            : "Add at least one employee before running payroll.";
    }

    /// <summary>
    /// WPF throws InvalidOperationException when DialogResult is set on a window not opened with
    /// ShowDialog, so callers must open this window modally.
    /// </summary>
    private void OpenStep(string key)
    {
        NextStepKey = key;
        DialogResult = true;
        Close();
    }

    private void BtnCompany_Click(object sender, RoutedEventArgs e) => OpenStep("Company");
    private void BtnStatutory_Click(object sender, RoutedEventArgs e) => OpenStep("Statutory");
    private void BtnTax_Click(object sender, RoutedEventArgs e) => OpenStep("Tax");
    private void BtnEmployees_Click(object sender, RoutedEventArgs e) => OpenStep("Employees");

    private void BtnDismiss_Click(object sender, RoutedEventArgs e)
    {
        FirstRunState.DismissChecklist();
        DialogResult = false;
        Close();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
