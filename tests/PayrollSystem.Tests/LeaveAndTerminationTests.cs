/*
 * Tests the leave service's request life cycle and balances, and the balance found after demo
 * seeding. Also checks severance and notice from SeveranceCalculator, and that the termination
 * window's reason tags match the TerminationReason values.
 */
using System.Xml.Linq;
using PayrollSystem.Application.Services;
using PayrollSystem.Domain.Entities;
using PayrollSystem.Domain.Enums;
using PayrollSystem.Infrastructure.Persistence;
using PayrollSystem.Infrastructure.Services;

namespace PayrollSystem.Tests;

public class LeaveAndTerminationTests
{
    [Fact]
    public void Leave_requests_are_created_approved_rejected_cancelled_and_refused_over_the_balance()
    {
        using var test = new TestDatabase();
        // The current leave cycle began on the work anniversary six months ago.
        var cycleStart = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-6);
        // Starting two years before cycleStart puts the work anniversary on cycleStart.
        var employee = test.AddEmployee("E001", 21_670m, e => e.StartDate = cycleStart.AddYears(-2));
        var annual = test.Db.LeaveTypes.Single(t => t.Code == "ANNUAL").Id;
        var leave = new LeaveService(test.Db);
        // Ten accruals at 1.25 days a month.
        for (var month = 0; month < 10; month++)
            leave.AccrueLeaveForMonth(cycleStart.AddMonths(month).Year, cycleStart.AddMonths(month).Month);   // 12.5 days

        // First Monday at least a week after cycleStart. If cycleStart is a Wednesday, (1 − 3 + 7)
        // % 7 = 5, plus 7 gives 12 days later; if it is a Monday the result is 7. Monday to Friday
        // then spans five working days.
        var monday = cycleStart.AddDays(7 + ((int)DayOfWeek.Monday - (int)cycleStart.DayOfWeek + 7) % 7);
        var approved = leave.CreateRequest(employee.Id, annual, monday, monday.AddDays(4), "Holiday", "clerk");
        Assert.Equal(5m, approved.WorkingDays);
        leave.ApproveRequest(approved.Id, "manager");
        // 12.5 accrued less the 5 approved days.
        Assert.Equal(7.5m, leave.GetAvailableBalance(employee.Id, annual, monday));

        var rejected = leave.CreateRequest(employee.Id, annual, monday.AddDays(7), monday.AddDays(7), "", "clerk");
        leave.RejectRequest(rejected.Id, "manager", "Busy week");
        Assert.Equal("Rejected", test.Db.LeaveRequests.Single(r => r.Id == rejected.Id).Status);
        // A rejected request cannot later be approved.
        Assert.Throws<InvalidOperationException>(() => leave.ApproveRequest(rejected.Id, "manager"));

        // Monday + 7 to Monday + 18 covers two full working weeks, ten days, more than the 7.5
        // left.
        var tooLong = Assert.Throws<InvalidOperationException>(() =>
            leave.CreateRequest(employee.Id, annual, monday.AddDays(7), monday.AddDays(18), "", "clerk"));
        Assert.StartsWith("Insufficient leave balance.", tooLong.Message);

        leave.CancelRequest(approved.Id, "manager");
        // Cancelling the approved request returns all five days.
        Assert.Equal(12.5m, leave.GetAvailableBalance(employee.Id, annual, monday));

        // Termination: closing balance × daily rate (basic ÷ 21.67).
        Assert.Equal(12.5m * 1_000m, leave.CalculateTerminationLeavePay(employee.Id, 21_670m));
    }

    [Fact]
    public void Demo_leave_balances_seeded_before_an_anniversary_are_found_by_the_leave_service()
    {
        using var test = new TestDatabase();
        var beforeAnniversary = new DateTime(2026, 2, 10);   // Thandi started on 1 March 2024
        // Seeds as of a date just before the second anniversary, while the cycle that began on the
        // first anniversary is still current.
        DemoDataSeeder.SeedIfEmpty(test.Db, enabled: true, beforeAnniversary);

        var thandi = test.Db.Employees.Single(e => e.EmployeeNumber == "DW001");
        var annual = test.Db.LeaveTypes.Single(t => t.Code == "ANNUAL").Id;
        // 11 months of the cycle from 1 March 2025 accrued (13.75 days), 2 taken.
        Assert.Equal(11.75m, new LeaveService(test.Db).GetAvailableBalance(thandi.Id, annual, beforeAnniversary));
    }

    [Fact]
    public void Severance_is_paid_for_retrenchment_only_and_notice_follows_length_of_service()
    {
        var employee = new Employee { StartDate = new DateTime(2022, 3, 1), BasicSalary = 13_000m };
        var calculator = new SeveranceCalculator();

        var retrenched = calculator.Calculate(employee, new DateTime(2025, 6, 30), TerminationReason.Retrenchment);
        // 1 March 2025 is the third anniversary before 30 June 2025, so three years are complete.
        Assert.Equal(3, retrenched.CompletedYears);
        Assert.Equal(9_000m, retrenched.SeverancePay);          // one week (R3 000) per completed year
        // Over three years of service gives four weeks' notice; the lines below show four months
        // giving one week and eight months giving two.
        Assert.Equal(4, retrenched.NoticePeriodWeeks);
        Assert.Equal(0m, calculator.Calculate(employee, new DateTime(2025, 6, 30), TerminationReason.Resignation).SeverancePay);
        Assert.Equal(1, SeveranceCalculator.GetNoticePeriodWeeks(new DateTime(2025, 1, 1), new DateTime(2025, 5, 1)));
        Assert.Equal(2, SeveranceCalculator.GetNoticePeriodWeeks(new DateTime(2025, 1, 1), new DateTime(2025, 9, 1)));

        // The Termination Summary window casts each reason's Tag to TerminationReason.
        var xaml = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..",
            "src", "PayrollSystem.Presentation", "Views", "TerminationSummaryWindow.xaml"));
        // The XAML is read from the source tree five levels above the test output folder. Each Tag
        // is parsed as an int and cast, so the tags must hold the enum's numeric values. The
        // labels Dismissal and Death map to Misconduct and Deceased.
        var reasons = xaml.Descendants().Where(x => x.Name.LocalName == "ComboBoxItem" && x.Attribute("Tag") != null)
            .ToDictionary(x => (string)x.Attribute("Content")!, x => (TerminationReason)int.Parse((string)x.Attribute("Tag")!));
        Assert.Equal(TerminationReason.Resignation, reasons["Resignation"]);
        Assert.Equal(TerminationReason.Retrenchment, reasons["Retrenchment"]);
        Assert.Equal(TerminationReason.Misconduct, reasons["Dismissal"]);
        Assert.Equal(TerminationReason.Deceased, reasons["Death"]);
    }
}
