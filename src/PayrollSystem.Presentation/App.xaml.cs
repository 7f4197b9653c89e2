/*
 * Builds the desktop program on the .NET generic host, then runs startup in order: migrate and
 * seed the database, sign the user in, and open the main window. Services and windows are
 * registered as transient, so each request gets a new instance, but all of them receive the one
 * singleton PayrollDbContext. A database failure or an unsuccessful login ends the program before
 * the main window exists. On exit the host is disposed, and the context with it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using PayrollSystem.Infrastructure.Persistence;
using PayrollSystem.Infrastructure.Services;
using PayrollSystem.Presentation.Services;
using PayrollSystem.Presentation.Views;
using System.Windows;

namespace PayrollSystem.Presentation;

/// <summary>
/// The start: builds the host from appsettings.json beside the exe, prepares the database,
/// then shows the login and the main window. The program ends only by an explicit Shutdown
/// (main window closed, login cancelled), so closing the login dialog does not end it early.
/// </summary>
public partial class App : System.Windows.Application
{
    /// <summary>
    /// The host is built once in the constructor; OnStartup resolves services from it and OnExit
    /// disposes it.
    /// </summary>
    internal readonly IHost _host;

    public App()
    {
        // With the exe's folder as content root, configuration does not depend on the current
        // working directory.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            ContentRootPath = AppContext.BaseDirectory
        });

        // The DefaultConnection string from configuration goes through
        // SqliteConnectionHelper.Resolve before the provider sees it.
        var connectionString = SqliteConnectionHelper.Resolve(
            builder.Configuration.GetConnectionString("DefaultConnection"));

        // One context for the whole desktop session: windows hand it on to their dialogs.
        builder.Services.AddDbContext<PayrollDbContext>(
            o => o.UseSqlite(connectionString), ServiceLifetime.Singleton);

        // These transient services still share the singleton context, so one resolved later sees
        // entities that earlier ones are tracking.
        builder.Services.AddTransient<LeaveService>();
        builder.Services.AddTransient<PayrollRunProcessor>();
        builder.Services.AddTransient<Emp501ReportService>();
        builder.Services.AddTransient<Irp5CertificateService>();
        builder.Services.AddTransient<BatchEmailService>();

        builder.Services.AddTransient<LoginWindow>();
        builder.Services.AddTransient<MainWindow>();
        builder.Services.AddTransient<CompanySetupWindow>();
        builder.Services.AddTransient<StatutorySettingsWindow>();
        builder.Services.AddTransient<SarsTaxWindow>();
        builder.Services.AddTransient<ReferenceDataWindow>();
        builder.Services.AddTransient<EmailSettingsWindow>();
        builder.Services.AddTransient<DatabaseBackupWindow>();
        builder.Services.AddTransient<AboutWindow>();
        builder.Services.AddTransient<EmployeeWindow>();
        builder.Services.AddTransient<ManagePayPeriodsWindow>();
        builder.Services.AddTransient<PayrollRunWindow>();
        builder.Services.AddTransient<PayrollValidationWindow>();
        builder.Services.AddTransient<PayrollResultsWindow>();
        builder.Services.AddTransient<PayrollSummaryWindow>();
        builder.Services.AddTransient<Emp201ReportWindow>();
        builder.Services.AddTransient<Emp501ReportWindow>();
        builder.Services.AddTransient<Irp5CertificatesWindow>();
        builder.Services.AddTransient<LeaveRequestWindow>();
        builder.Services.AddTransient<LeaveBalanceWindow>();
        builder.Services.AddTransient<LeaveAccrualWindow>();
        builder.Services.AddTransient<TerminationSummaryWindow>();
        builder.Services.AddTransient<AuditTrailWindow>();
        builder.Services.AddTransient<PublicHolidaysWindow>();
        builder.Services.AddTransient<HelpWindow>();
        builder.Services.AddTransient<ComplianceGuideWindow>();

        _host = builder.Build();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        try
        {
            var db = _host.Services.GetRequiredService<PayrollDbContext>();
            // Migrate creates or upgrades the schema first, because both seeders need the tables
            // to exist.
            db.Database.Migrate();
            ReferenceDataSeeder.SeedIfMissing(db);
            // GetValue<bool> gives false when SeedDemoData is missing from configuration.
            DemoDataSeeder.SeedIfEmpty(db,
                _host.Services.GetRequiredService<IConfiguration>().GetValue<bool>("SeedDemoData"));
        }
        catch (Exception ex)
        {
            MessageBox.Show("The database could not be prepared.\n\n" + ex.Message,
                "Startup Error", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
            // Returning after Shutdown keeps the login window from being shown.
            return;
        }

        var login = _host.Services.GetRequiredService<LoginWindow>();
        // A cancelled or closed login, or a true result without a user, ends the program.
        if (login.ShowDialog() != true || login.LoggedInUser is null)
        {
            Shutdown();
            return;
        }

        var main = _host.Services.GetRequiredService<MainWindow>();
        // MainWindow is set before Show so that this window becomes the application's main window;
        // the signed-in user is handed over afterwards.
        MainWindow = main;
        main.Show();
        main.SetCurrentUser(login.LoggedInUser);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Disposing the host disposes its singletons, including the shared context.
        _host.Dispose();
        base.OnExit(e);
    }
}
