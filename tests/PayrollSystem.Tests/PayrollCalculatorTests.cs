/*
 * Unit tests of PayrollCalculator and PayrollRunService against the tax year loaded by the test
 * database. They cover PAYE by age rebate, the UIF cap, retirement fund relief, capped loan
 * deductions, ETI, the SDL threshold, medical credits and weekly pay. Every calculation is dated
 * 31 January 2026.
 */
using PayrollSystem.Application.Services;
using PayrollSystem.Domain.Entities;
using PayrollSystem.Domain.Enums;
using PayrollSystem.Domain.Models;

namespace PayrollSystem.Tests;

public class PayrollCalculatorTests
{
    private static readonly SarsTaxYear TaxYear = TestDatabase.LoadTaxYear();
    /// <summary>
    /// The calculator receives these two types as its deduction type list, so employee deductions
    /// refer to them by Id.
    /// </summary>
    private static readonly DeductionType Pension = new() { Id = Guid.NewGuid(), Code = "PENSION", Description = "Pension Fund - Employee" };
    private static readonly DeductionType Loan = new() { Id = Guid.NewGuid(), Code = "LOAN", Description = "Staff Loan Repayment" };

    /// <summary>
    /// The ID number starts with the birth date as YYMMDD; the default 900101 makes the worker 36
    /// in January 2026.
    /// </summary>
    private static Employee Worker(decimal salary, string idNumber = "9001015800084") =>
        new() { Id = Guid.NewGuid(), EmployeeNumber = "E1", IdNumber = idNumber, BasicSalary = salary, StartDate = new DateTime(2020, 1, 1) };

    /// <summary>
    /// The other inputs are empty lists and null; statutory settings default to active, with ETI
    /// off.
    /// </summary>
    private static PayrollCalculationResult Calculate(Employee employee, List<EmployeeDeduction>? deductions = null, StatutorySettings? settings = null) =>
        new PayrollCalculator().CalculateMonthlyPayroll(employee, [], deductions ?? [], [], [Pension, Loan],
            TaxYear, settings ?? new StatutorySettings { IsActive = true }, null, new DateTime(2026, 1, 31));

    [Theory]
    [InlineData("9001015800084", 4783.08)]  // under 65: primary rebate only — (42 678 + 26% × 122 900 − 17 235) / 12
    [InlineData("6001015800085", 3996.08)]  // 65 and over: secondary rebate as well
    [InlineData("4801015800087", 3734.00)]  // 75 and over: tertiary rebate as well
    public void Paye_comes_from_the_bracket_less_the_rebates_for_the_age_in_the_id_number(string idNumber, decimal expected)
    {
        // On R360 000 the tax after the primary rebate is R57 397. The expected values imply a
        // further R9 444 a year at 65, since (57 397 − 9 444) / 12 = 3 996.08, and R3 145 more at
        // 75, since 44 808 / 12 = 3 734.00.
        Assert.Equal(expected, Calculate(Worker(30_000m, idNumber)).Paye);
    }

    [Fact]
    public void Uif_is_capped_at_the_monthly_ceiling_and_lines_are_written()
    {
        var high = Calculate(Worker(30_000m));
        // 1% of a monthly ceiling of R17 712, for employee and employer alike; below the ceiling
        // it is a plain 1%, as R10 000 gives R100.
        Assert.Equal(177.12m, high.UifEmployee);
        Assert.Equal(177.12m, high.UifEmployer);
        Assert.Equal(100m, Calculate(Worker(10_000m)).UifEmployee);
        Assert.Contains(high.Lines, l => l.Description == PayrollCalculator.DESC_UIF_EMPLOYER && l.IsEmployerContribution);
        // Only the employee share comes off net pay; the employer UIF line is a contribution.
        Assert.Equal(high.GrossPay - high.Paye - high.UifEmployee, high.NetPay);
    }

    [Fact]
    public void Retirement_fund_contributions_reduce_taxable_income_up_to_the_cap()
    {
        var employee = Worker(30_000m);
        var pension = new EmployeeDeduction { Id = Guid.NewGuid(), EmployeeId = employee.Id, DeductionTypeId = Pension.Id, Amount = 10_000m, IsRecurring = true };

        // PAYE: (42 678 + 26% × (261 000 − 237 100) − 17 235) / 12 = 2 638.08.
        var result = Calculate(employee, [pension]);

        // R120 000 a year contributed, capped at 27.5% of R360 000 = R99 000 → taxable R261 000.
        Assert.Equal(2638.08m, result.Paye);
        // The full R10 000 still comes off pay; only the tax relief is capped.
        Assert.Equal(10_000m, result.OtherDeductions);
    }

    [Fact]
    public void A_deduction_with_a_balance_owing_is_capped_at_what_remains_and_stops_when_settled()
    {
        var employee = Worker(10_000m);
        var loan = new EmployeeDeduction { Id = Guid.NewGuid(), EmployeeId = employee.Id, DeductionTypeId = Loan.Id, Amount = 500m, TotalAmountOwing = 1_000m, AmountPaidToDate = 800m };

        var line = Assert.Single(Calculate(employee, [loan]).Lines, l => l.Code == "LOAN");
        // R1 000 owing less R800 paid leaves R200, less than the R500 instalment; the line keeps
        // the link to its deduction.
        Assert.Equal(200m, line.Amount);
        Assert.Equal(loan.Id, line.EmployeeDeductionId);

        loan.AmountPaidToDate = 1_000m;
        Assert.DoesNotContain(Calculate(employee, [loan]).Lines, l => l.Code == "LOAN");
    }

    [Fact]
    public void Eti_is_claimed_for_an_eligible_young_employee_in_the_first_year_and_half_in_the_second()
    {
        // Born 1 January 2004, so 22 on the calculation date; hired November 2025, so January
        // falls in the first twelve months.
        var employee = Worker(4_000m, "0401015800086");
        employee.IsEtiEligible = true;
        employee.StartDate = new DateTime(2025, 11, 1);

        var result = Calculate(employee, settings: new StatutorySettings { IsActive = true, EtiEnabled = true });

        Assert.Equal(1_000m, result.EtiAmount);
        Assert.Contains(result.Lines, l => l.Description == PayrollCalculator.DESC_ETI && l.Amount == 1_000m);
        // Default settings leave ETI disabled, so nothing is claimed.
        Assert.Equal(0m, Calculate(employee).EtiAmount);

        // Months 13 to 24: half the maximum, tapering at half the rate above R5 000.
        employee.StartDate = new DateTime(2024, 11, 1);
        employee.BasicSalary = 5_500m;
        // Hired November 2024, January 2026 is month 15; R375 is R125 under the half maximum of
        // R500 for the R500 earned above R5 000.
        Assert.Equal(375m, Calculate(employee, settings: new StatutorySettings { IsActive = true, EtiEnabled = true }).EtiAmount);
    }

    [Fact]
    public void Payroll_run_suppresses_sdl_under_the_threshold_and_applies_medical_tax_credits()
    {
        var period = new PayPeriod { Id = Guid.NewGuid(), Year = 2026, Month = 1 };
        var small = Worker(10_000m);
        var large = Worker(50_000m);
        var withMedical = Worker(30_000m);
        withMedical.HasMedicalAid = true;
        withMedical.NumberOfMedicalAidDependants = 2;
        var service = new PayrollRunService(new PayrollCalculator());
        // Runs through PayrollRunService with empty earnings and deduction dictionaries, so only
        // statutory lines differ between employees.
        PayrollRun Run(params Employee[] employees) => service.ExecutePayrollRun(period, employees,
            new Dictionary<Guid, List<EmployeeEarning>>(), new Dictionary<Guid, List<EmployeeDeduction>>(),
            [], [], TaxYear, new StatutorySettings { IsActive = true });

        decimal Sdl(PayrollRun run, Employee e) =>
            run.Items.Single(i => i.EmployeeId == e.Id).Lines.Single(l => l.Description == PayrollCalculator.DESC_SDL_EMPLOYER).Amount;

        Assert.Equal(0m, Sdl(Run(small), small));              // R120 000 a year is under R500 000
        // 1% of R50 000.
        Assert.Equal(500m, Sdl(Run(large), large));            // R600 000 a year is over it

        // With two dependants, the credits are 364 plus 246 for each of the two further members,
        // taken off the same 4 783.08 as the under-65 case.
        var paye = Run(withMedical).Items.Single().Lines.Single(l => l.Description == PayrollCalculator.DESC_PAYE).Amount;
        Assert.Equal(4783.08m - (364m + 246m + 246m), paye);
    }

    [Fact]
    public void A_weekly_employee_gets_paye_and_uif_for_one_week()
    {
        var weekly = Worker(10_000m);
        weekly.PayFrequency = PayFrequency.Weekly;
        var result = Calculate(weekly);

        // R520 000 a year: (121 475 + 36% × 7 200 − 17 235) / 52; UIF on the monthly ceiling, for one week.
        Assert.Equal(2054.46m, result.Paye);
        // 17 712 × 12 / 52 = 4 087.38 a week, and 1% of that rounds to 40.87.
        Assert.Equal(40.87m, result.UifEmployee);

        var lowPaid = Worker(1_800m);
        lowPaid.PayFrequency = PayFrequency.Weekly;
        // R1 800 a week is under the weekly UIF ceiling, so 1% gives R18.00, and R93 600 a year
        // yields no PAYE.
        Assert.Equal(18.00m, Calculate(lowPaid).UifEmployee);
        Assert.Equal(0m, Calculate(lowPaid).Paye);
        // 1 800 / 40 = 45.
        Assert.Equal(45m, lowPaid.HourlyRate);                  // R1 800 for one 40-hour week
        Assert.Equal(45m, PayrollCalculator.CalculateHourlyRate(lowPaid));
    }
}
