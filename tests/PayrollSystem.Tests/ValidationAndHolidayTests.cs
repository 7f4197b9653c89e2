/*
 * Tests for payroll validation and public holidays. The first builds a database with company
 * settings and employees. It then checks which issue codes PayrollRunProcessor.Validate reports
 * and how errors and warnings set CanRunPayroll and CanExportBankFile. The second checks the 2026
 * calendar from PublicHolidayService, including dates derived from Easter and a Sunday holiday
 * moved to Monday.
 */
using PayrollSystem.Application.Dtos.Reports;
using PayrollSystem.Application.Services;
using PayrollSystem.Domain.Entities;
using PayrollSystem.Domain.Enums;
using PayrollSystem.Infrastructure.Services;

namespace PayrollSystem.Tests;

public class ValidationAndHolidayTests
{
    [Fact]
    public void Payroll_validation_reports_bank_and_minimum_wage_issues_and_a_zero_salary_stops_the_run()
    {
        using var test = new TestDatabase();
        test.AddTaxYearAndStatutory();
        // The company branch code "25065" has five digits, and the test expects a
        // CO_BANK_BRANCH_FMT issue for it.
        test.Db.CompanySettings.Add(new CompanyPayrollSettings
        {
            Id = Guid.NewGuid(), CompanyName = "Test", PAYEReferenceNumber = "7123456789", BankAccountNumber = "62012345678", BankBranchCode = "25065"
        });
        // Clearing E001's bank details is expected to give EMP_BANK_ACC, which blocks the bank
        // file but not the payroll run.
        test.AddEmployee("E001", 20_000m, e => { e.BankAccountNumber = null; e.BankBranchCode = null; });
        // E002 earns 3,000 as a domestic worker, and the test expects only an EMP_NMW warning, so
        // CanRunPayroll stays true.
        test.AddEmployee("E002", 3_000m, e => e.NmwSector = NmwSector.DomesticWorker);
        var processor = new PayrollRunProcessor(test.Db);

        var report = processor.Validate();
        Assert.Contains(report.Issues, i => i.Code == "CO_BANK_BRANCH_FMT");
        Assert.Contains(report.Issues, i => i.Code == "EMP_BANK_ACC" && i.EmployeeNumber == "E001");
        Assert.Contains(report.Issues, i => i.Code == "EMP_NMW" && i.EmployeeNumber == "E002" && i.Severity == ValidationSeverity.Warning);
        Assert.True(report.CanRunPayroll);
        Assert.False(report.CanExportBankFile);

        // With the earlier issues unchanged, adding this zero-salary employee brings an EMP_SALARY
        // error that turns CanRunPayroll false.
        test.AddEmployee("E003", 0m);
        report = processor.Validate();
        Assert.Contains(report.Issues, i => i.Code == "EMP_SALARY" && i.Severity == ValidationSeverity.Error);
        Assert.False(report.CanRunPayroll);

        // The test expects one header line plus one line per issue, with no trailing newline,
        // hence Issues.Count + 1 parts.
        var csv = PayrollValidationService.BuildCsv(report).Split(Environment.NewLine);
        Assert.Equal(report.Issues.Count + 1, csv.Length);
    }

    [Fact]
    public void Public_holidays_follow_easter_and_a_sunday_holiday_is_observed_on_monday()
    {
        var holidays = new PublicHolidayService().GetHolidaysForYear(2026);

        // Easter Sunday 2026 falls on 5 April, which puts Good Friday on 3 April and Family Day on
        // Monday 6 April.
        Assert.Contains(holidays, h => h.Name == "Good Friday" && h.Date == new DateTime(2026, 4, 3));
        Assert.Contains(holidays, h => h.Name == "Family Day" && h.Date == new DateTime(2026, 4, 6));
        // National Women's Day, 9 August 2026, is a Sunday.
        Assert.Contains(holidays, h => h.Name == "National Women's Day (observed)" && h.Date == new DateTime(2026, 8, 10));
        // Good Friday appears in the holiday list, so it is expected to count as a double-time
        // day.
        Assert.True(new PublicHolidayService().IsDoubleTimeDay(new DateTime(2026, 4, 3), holidays));
    }
}
