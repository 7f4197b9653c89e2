/*
 * Tests that a fresh test database is migrated and seeded, and that deleting an employee is
 * refused once payroll history refers to it.
 */
using PayrollSystem.Infrastructure.Persistence;
using PayrollSystem.Infrastructure.Services;

namespace PayrollSystem.Tests;

public class DatabaseTests
{
    [Fact]
    public void A_fresh_database_migrates_and_seeds_reference_data_the_admin_and_the_demo_household()
    {
        using var test = new TestDatabase();
        var db = test.Db;
        ReferenceDataSeeder.SeedIfMissing(db);   // runs at every start: adds nothing twice
        DemoDataSeeder.SeedIfEmpty(db, enabled: true);

        // A single user means only the admin is seeded, and it must change its password.
        Assert.True(Assert.Single(db.PayrollUsers).MustChangePassword);
        Assert.Single(db.DeductionTypes, d => d.Code == "LOAN");
        Assert.Equal(2.0m, db.EarningTypes.Single(t => t.Code == "OT_2_0").OvertimeMultiplier);

        Assert.Equal(4, db.Employees.Count());
        var leave = new LeaveService(db);
        // Each of the four demo employees has three leave balances.
        foreach (var employee in db.Employees.ToList())
            Assert.Equal(3, leave.GetBalancesForEmployee(employee.Id).Count);
    }

    [Fact]
    public void An_employee_with_payroll_history_cannot_be_deleted_but_one_without_goes_with_its_leave()
    {
        using var test = new TestDatabase();
        DemoDataSeeder.SeedIfEmpty(test.Db, enabled: true);
        var withHistory = test.Db.Employees.First(e => e.EmployeeNumber == "DW001");
        var period = test.Db.PayPeriods.First();
        // A run item for DW001 is the payroll history that blocks its deletion below.
        test.Db.PayrollRuns.Add(new() { Id = Guid.NewGuid(), PayPeriodId = period.Id, Items = [new() { Id = Guid.NewGuid(), EmployeeId = withHistory.Id }] });
        test.Db.SaveChanges();

        // Separate contexts keep the refused delete from leaving a tracked deletion in the context
        // used next.
        using (var db = test.NewContext())
        {
            db.Employees.Remove(db.Employees.First(e => e.Id == withHistory.Id));
            // The exception type is not pinned down; any failure of the save passes.
            Assert.ThrowsAny<Exception>(() => db.SaveChanges());
        }

        using (var db = test.NewContext())
        {
            var withoutHistory = db.Employees.First(e => e.EmployeeNumber == "DW002");
            db.Employees.Remove(withoutHistory);
            db.SaveChanges();
            // The employee's leave balances go with it, and the garnishee deduction type can be
            // deleted as well.
            Assert.False(db.EmployeeLeaveBalances.Any(b => b.EmployeeId == withoutHistory.Id));
            db.DeductionTypes.Remove(db.DeductionTypes.First(d => d.Code == "GARNISHEE"));
            db.SaveChanges();
        }
    }
}
