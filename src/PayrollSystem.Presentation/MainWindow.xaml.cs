/*
 * Main menu window of the payroll desktop app: it holds the signed-in user, enables or disables
 * menu buttons by that user's role, and opens each function as a modal dialog resolved from the
 * dependency-injection container. Each dialog opened through OpenWindow is followed by a footer
 * refresh, so the footer's company and active-employee figures reflect changes made in that
 * dialog. The setup checklist is offered at most once per window instance, only to an
 * Administrator and only after the window is loaded. Both Loaded and SetCurrentUser try to show
 * it, since either may happen second. Logging out shows a new login dialog and either swaps the
 * user in place or shuts the application down.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PayrollSystem.Application.Services;
using PayrollSystem.Domain.Entities;
using PayrollSystem.Domain.Enums;
using PayrollSystem.Infrastructure.Persistence;
using PayrollSystem.Presentation.Services;
using PayrollSystem.Presentation.Views;
using System;
using System.Linq;
using System.Windows;

namespace PayrollSystem.Presentation;

public partial class MainWindow : Window
{
    /// <summary>
    /// Source for the child windows; each GetService call yields whatever instance the container
    /// registration provides.
    /// </summary>
    private readonly IServiceProvider    _serviceProvider;
    /// <summary>
    /// Shared database context, queried directly for the footer and the checklist, and handed to
    /// the user-management and checklist windows.
    /// </summary>
    private readonly PayrollDbContext    _db;
    /// <summary>
    /// Null until SetCurrentUser runs; while null, EnforceRoleAccess returns early and the buttons
    /// keep their designer state.
    /// </summary>
    private PayrollUser?                 _currentUser;
    /// <summary>
    /// Set once the checklist has been shown, so a later sign-in in the same window does not show
    /// it again.
    /// </summary>
    private bool                         _checklistPrompted;

    public MainWindow(IServiceProvider serviceProvider, PayrollDbContext db)
    {
        _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        _db              = db              ?? throw new ArgumentNullException(nameof(db));

        InitializeComponent();

        Loaded  += MainWindow_Loaded;
        // Closing the main window ends the whole application, not just this window.
        Closing += (_, _) => System.Windows.Application.Current.Shutdown();
    }

    // ── Loaded / user context ─────────────────────────────────────────────────

    private void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        RefreshFooter();
        TryShowSetupChecklist();
    }

    public void SetCurrentUser(PayrollUser user)
    {
        _currentUser = user;
        Title = $"{AppInfo.ProductName} — {user.FullName} ({user.Role})";
        // All listed buttons are reassigned on every sign-in, including after logout, so a
        // lower-role user does not keep an Administrator's enabled buttons.
        EnforceRoleAccess();
        TryShowSetupChecklist();
    }

    /// <summary>
    /// The signed-in user's role controls which functions may be used on this PC.
    /// </summary>
    private void EnforceRoleAccess()
    {
        if (_currentUser is null) return;

        var role = _currentUser.Role;
        // Roles are compared as exact, case-sensitive strings. For example, a role of "Payroll"
        // gets the admin buttons disabled and the edit buttons enabled. Buttons not set here, such
        // as reports, results, audit trail and help, stay as they are for every role.
        var isAdmin = role == "Administrator";

        // Configuration / statutory settings — Administrators only
        BtnCompanySetup.IsEnabled       = isAdmin;
        BtnStatutorySettings.IsEnabled  = isAdmin;
        BtnSarsTaxTables.IsEnabled      = isAdmin;
        BtnReferenceData.IsEnabled      = isAdmin;
        BtnUserManagement.IsEnabled     = isAdmin;
        BtnEmailSettings.IsEnabled      = isAdmin;
        BtnDatabaseBackup.IsEnabled           = isAdmin;

        // ViewOnly users cannot create, edit or run anything
        var canEdit = role != "ViewOnly";
        BtnEmployees.IsEnabled          = canEdit;
        BtnManagePayPeriods.IsEnabled   = canEdit;
        BtnPayrollRun.IsEnabled         = canEdit;
        BtnPayrollValidation.IsEnabled  = canEdit;
        BtnLeaveRequests.IsEnabled      = canEdit;
        BtnTerminationSummary.IsEnabled = canEdit;
    }

    // ── Footer ────────────────────────────────────────────────────────────────

    private void RefreshFooter()
    {
        // Any failure in these queries, for example before the database exists, is swallowed and
        // the footer keeps its previous text.
        try
        {
            // When several settings rows exist, the most recently created one is used.
            var company = _db.CompanySettings
                .OrderByDescending(c => c.CreatedUtc)
                .FirstOrDefault();

            var empCount = _db.Employees.Count(e => e.IsActive);
            var recommendLine = LicenceRecommendation.BuildEmployeeCountMessage(empCount, 0);

            // Without a company row the footer shows only the setup prompt and omits the employee
            // count.
            var footerParts = company == null
                ? "Company not set up yet — please go to Company Setup."
                : $"{company.CompanyName}  |  " +
                  $"PAYE Ref: {company.PAYEReferenceNumber ?? "Not set"}  |  " +
                  $"UIF Ref: {company.UIFReferenceNumber ?? "Not set"}  |  " +
                  $"Employees: {empCount}";

            // An empty or whitespace recommendation leaves out the extra footer segment.
            txtFooter.Text = string.IsNullOrWhiteSpace(recommendLine)
                ? footerParts
                : footerParts + "  |  " + recommendLine;
        }
        catch { /* database may not be ready yet */ }
    }

    // ── Button handlers ───────────────────────────────────────────────────────

    private void BtnCompanySetup_Click(object sender, RoutedEventArgs e)
        => OpenWindow<CompanySetupWindow>();

    private void BtnStatutorySettings_Click(object sender, RoutedEventArgs e)
        => OpenWindow<StatutorySettingsWindow>();

    private void BtnSarsTaxTables_Click(object sender, RoutedEventArgs e)
        => OpenWindow<SarsTaxWindow>();

    private void BtnReferenceData_Click(object sender, RoutedEventArgs e)
        => OpenWindow<ReferenceDataWindow>();

    private void BtnEmailSettings_Click(object sender, RoutedEventArgs e)
        => OpenWindow<EmailSettingsWindow>();

    private void BtnDatabaseBackup_Click(object sender, RoutedEventArgs e)
        => OpenWindow<DatabaseBackupWindow>();

    private void BtnAbout_Click(object sender, RoutedEventArgs e)
        => OpenWindow<AboutWindow>();

    private void BtnEmployees_Click(object sender, RoutedEventArgs e)
        => OpenWindow<EmployeeWindow>();

    private void BtnManagePayPeriods_Click(object sender, RoutedEventArgs e)
        => OpenWindow<ManagePayPeriodsWindow>();

    private void BtnPayrollRun_Click(object sender, RoutedEventArgs e)
        => OpenWindow<PayrollRunWindow>();

    private void BtnPayrollValidation_Click(object sender, RoutedEventArgs e)
        => OpenWindow<PayrollValidationWindow>();

    private void BtnPayrollResults_Click(object sender, RoutedEventArgs e)
        => OpenWindow<PayrollResultsWindow>();

    private void BtnReports_Click(object sender, RoutedEventArgs e)
        => OpenWindow<PayrollSummaryWindow>();

    private void BtnEmp201Report_Click(object sender, RoutedEventArgs e)
        => OpenWindow<Emp201ReportWindow>();

    private void BtnEmp501Report_Click(object sender, RoutedEventArgs e)
        => OpenWindow<Emp501ReportWindow>();

    private void BtnIrp5_Click(object sender, RoutedEventArgs e)
        => OpenWindow<Irp5CertificatesWindow>();

    /// <summary>
    /// The leave window receives the signed-in username, or "Admin" when nobody is signed in.
    /// </summary>
    private void BtnLeaveRequests_Click(object sender, RoutedEventArgs e)
        => OpenWindow<LeaveRequestWindow>(w => w.SetCurrentUser(_currentUser?.Username ?? "Admin"));

    private void BtnLeaveBalances_Click(object sender, RoutedEventArgs e)
        => OpenWindow<LeaveBalanceWindow>();

    private void BtnLegacyLeaveRecords_Click(object sender, RoutedEventArgs e)
        => OpenWindow<LeaveAccrualWindow>();

    private void BtnTerminationSummary_Click(object sender, RoutedEventArgs e)
        => OpenWindow<TerminationSummaryWindow>();

    private void BtnAuditTrail_Click(object sender, RoutedEventArgs e)
        => OpenWindow<AuditTrailWindow>();

    private void BtnComplianceGuide_Click(object sender, RoutedEventArgs e)
        => OpenWindow<ComplianceGuideWindow>();

    private void BtnUserGuide_Click(object sender, RoutedEventArgs e)
        => OpenWindow<HelpWindow>();

    private void BtnLogout_Click(object sender, RoutedEventArgs e)
    {
        // The login window comes from a new scope of the application host, not from
        // _serviceProvider. That scope is disposed when this handler returns, after the dialog has
        // closed.
        using var scope = ((App)System.Windows.Application.Current)._host.Services.CreateScope();
        var login = scope.ServiceProvider.GetRequiredService<LoginWindow>();
        // Cancelling, or a dialog result without a user, ends the application rather than leaving
        // the previous user signed in.
        if (login.ShowDialog() != true || login.LoggedInUser is null)
        {
            System.Windows.Application.Current.Shutdown();
            return;
        }

        // The same main window is kept; only the user, title and button states change.
        SetCurrentUser(login.LoggedInUser);
    }

    private void BtnUserManagement_Click(object sender, RoutedEventArgs e)
    {
        // Built directly rather than through OpenWindow, so the footer is not refreshed after it
        // closes.
        var win = new UserManagementWindow(_db, _currentUser?.Username ?? "admin") { Owner = this };
        win.ShowDialog();
    }

    private void BtnPublicHolidays_Click(object sender, RoutedEventArgs e)
        => OpenWindow<PublicHolidaysWindow>();

    // ── First-run checklist ───────────────────────────────────────────────────

    private void TryShowSetupChecklist()
    {
        // The checklist needs the window to be Loaded.
        // SetCurrentUser can run before Loaded fires — skip in that case and let the
        // Loaded handler call back once we're ready.
        if (!IsLoaded) return;

        // Prompted state and role are checked before any database query, so non-administrators
        // never trigger the three checks below.
        if (_checklistPrompted || _currentUser?.Role != "Administrator") return;
        if (FirstRunState.IsChecklistDismissed()) return;

        // The checklist is skipped only when all three checks pass: some company row has a PAYE
        // reference, an active tax year exists, and an active employee exists. For example, with
        // the company and tax year set but no active employees, the checklist still shows.
        var companyOk = _db.CompanySettings.Any(c =>
            !string.IsNullOrWhiteSpace(c.PAYEReferenceNumber));

        var hasTaxYear = _db.SarsTaxYears.Any(y => y.IsActive);
        var hasEmployee = _db.Employees.Any(e => e.IsActive);

        if (companyOk && hasTaxYear && hasEmployee) return;

        // Set before the dialog opens, so the checklist is offered once even if the setup step it
        // leads to is abandoned.
        _checklistPrompted = true;
        var w = new SetupChecklistWindow(_db) { Owner = this };
        // A step is opened only when the dialog returns true and supplies a string key.
        if (w.ShowDialog() == true && w.NextStepKey is string key)
            OpenSetupStep(key);
    }

    public void OpenSetupStep(string key)
    {
        // Keys other than these four open nothing.
        switch (key)
        {
            case "Company":
                OpenWindow<CompanySetupWindow>();
                break;
            case "Statutory":
                OpenWindow<StatutorySettingsWindow>();
                break;
            case "Tax":
                OpenWindow<SarsTaxWindow>();
                break;
            case "Employees":
                OpenWindow<EmployeeWindow>();
                break;
        }
    }

    private void OpenWindow<T>(Action<T>? configure = null) where T : Window
    {
        // If there is no registration, or the resolved object is not a T, an error box is shown
        // and nothing opens.
        if (_serviceProvider.GetService(typeof(T)) is not T win)
        {
            MessageBox.Show(
                typeof(T).Name + " could not be resolved from DI container.",
                "Startup Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return;
        }

        win.Owner = this;
        // The configure callback runs after Owner is set and before the dialog shows, so it can
        // pass state into the window.
        configure?.Invoke(win);
        win.ShowDialog();
        // ShowDialog blocks until the window closes, so this refresh sees any data saved in it.
        RefreshFooter(); // refresh after dialog closes
    }
}
