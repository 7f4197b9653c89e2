/*
 * Each instance owns a fresh SQLite file in the temp folder. The constructor applies migrations
 * and seeds reference data through Db. The helpers add an active tax year with statutory settings,
 * or add employees, saving each change at once. NewContext opens further contexts on the same
 * file. Dispose releases the context and clears the connection pools before deleting the file.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using PayrollSystem.Application.Services;
using PayrollSystem.Domain.Entities;
using PayrollSystem.Infrastructure.Persistence;

namespace PayrollSystem.Tests;

/// <summary>A migrated SQLite database file with the reference data seeded, deleted afterwards.</summary>
public sealed class TestDatabase : IDisposable
{
    /// <summary>
    /// A new GUID for each instance keeps tests from sharing a database file.
    /// </summary>
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"payroll-test-{Guid.NewGuid():N}.db");

    public TestDatabase()
    {
        Db = NewContext();
        // Migrate creates the schema, so seeding has to come after it.
        Db.Database.Migrate();
        ReferenceDataSeeder.SeedIfMissing(Db);
    }

    public string ConnectionString => $"Data Source={_path}";

    public PayrollDbContext Db { get; }

    /// <summary>
    /// Each call builds a separate context on the same file, and the caller is responsible for
    /// disposing it.
    /// </summary>
    public PayrollDbContext NewContext() =>
        new(new DbContextOptionsBuilder<PayrollDbContext>().UseSqlite(ConnectionString).Options);

    /// <summary>Adds the 2025/26 SARS table (imported from the test CSV, active) and active statutory settings.</summary>
    public SarsTaxYear AddTaxYearAndStatutory(bool etiEnabled = false)
    {
        var taxYear = LoadTaxYear();
        taxYear.IsActive = true;
        Db.SarsTaxYears.Add(taxYear);
        Db.StatutorySettings.Add(new StatutorySettings { Id = Guid.NewGuid(), IsActive = true, EtiEnabled = etiEnabled, EffectiveFrom = new DateTime(2025, 3, 1) });
        Db.SaveChanges();
        return taxYear;
    }

    /// <summary>
    /// The CSV is read from a Data folder next to the test assembly, and the null-forgiving
    /// operator assumes the import succeeded.
    /// </summary>
    public static SarsTaxYear LoadTaxYear() =>
        new SarsTaxCsvImportService().ImportFromFile(Path.Combine(AppContext.BaseDirectory, "Data", "sars_2025_2026.csv")).TaxYear!;

    public Employee AddEmployee(string number, decimal salary, Action<Employee>? configure = null)
    {
        var employee = new Employee
        {
            Id = Guid.NewGuid(), EmployeeNumber = number, FirstName = "Worker", LastName = number,
            IdNumber = "9001015800084", TaxNumber = "0123456789", StartDate = new DateTime(2020, 1, 15),
            BasicSalary = salary, BankAccountNumber = "1500123456", BankBranchCode = "470010", BankName = "Capitec"
        };
        // configure runs before the insert, so a test can change or clear fields such as the bank
        // details before they are saved.
        configure?.Invoke(employee);
        Db.Employees.Add(employee);
        Db.SaveChanges();
        return employee;
    }

    public void Dispose()
    {
        Db.Dispose();
        // Pooled SQLite connections can keep the file open, so the pools are cleared to let
        // File.Delete remove it.
        SqliteConnection.ClearAllPools();
        File.Delete(_path);
    }
}
