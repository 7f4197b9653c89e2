/*
 * Integration tests of PayrollRunProcessor and of the services that read a saved run. The
 * constructor builds January and February 2026 periods and company bank details. It adds a R20 000
 * employee repaying a R3 000 loan at R1 000 a month, and a R8 660 employee with ten hours of
 * one-off overtime and no bank account. It then accrues December leave and approves two days of
 * unpaid leave and one day of annual leave. Each test gets its own TestDatabase, disposed
 * afterwards, and reads results through a new context.
 */
using Microsoft.EntityFrameworkCore;
using PayrollSystem.Application.Services;
using PayrollSystem.Domain.Entities;
using PayrollSystem.Infrastructure.Services;

namespace PayrollSystem.Tests;

/// <summary>The payroll run job and the jobs that read the saved run (reports, bank and journal files).</summary>
public sealed class PayrollRunTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so no test sees another's database.
    /// </summary>
    private readonly TestDatabase _test = new();
    private readonly PayPeriod _january;
    private readonly PayPeriod _february;
    private readonly Employee _withLoan;
    private readonly Employee _withOvertime;
    private readonly Guid _loanDeductionId;
    private readonly LeaveRequest _unpaidLeave;
    private readonly LeaveRequest _annualLeave;

    public PayrollRunTests()
    {
        var db = _test.Db;
        _test.AddTaxYearAndStatutory();
        // These bank details appear in the ACB header row checked below.
        db.CompanySettings.Add(new CompanyPayrollSettings
        {
            Id = Guid.NewGuid(), CompanyName = "Test Household", PAYEReferenceNumber = "7123456789",
            BankAccountNumber = "62012345678", BankBranchCode = "250655", DefaultPayDay = 25
        });
        _january = AddPeriod(2026, 1);
        _february = AddPeriod(2026, 2);
        _withLoan = _test.AddEmployee("E001", 20_000m);
        // No bank account, so bank exports skip E002; 40 hours a week is set explicitly for the
        // hourly rate that prices its overtime.
        _withOvertime = _test.AddEmployee("E002", 8_660m, e => { e.BankAccountNumber = null; e.HoursPerWeek = 40m; });

        // IssueLoan is given the LOAN deduction type and a save callback that stores the loan and
        // its repayment deduction; that deduction's Id is kept to follow AmountPaidToDate across
        // runs.
        var loan = new EmployeeLoanService().IssueLoan(
            new EmployeeLoanIssueRequest { EmployeeId = _withLoan.Id, PrincipalAmount = 3_000m, MonthlyInstalment = 1_000m, IssueDate = new DateTime(2025, 12, 1) },
            _ => db.DeductionTypes.First(d => d.Code == "LOAN"),
            (l, d) => { db.EmployeeLoans.Add(l); db.EmployeeDeductions.Add(d); db.SaveChanges(); });
        _loanDeductionId = loan.RepaymentDeductionId!.Value;

        // Non-recurring, with Amount 0 and 10 hours, so the run prices it from the hours and pays
        // it in the first run only.
        db.EmployeeEarnings.Add(new EmployeeEarning
        {
            Id = Guid.NewGuid(), EmployeeId = _withOvertime.Id, EarningTypeId = db.EarningTypes.First(t => t.Code == "OT_1_5").Id,
            Hours = 10m, Amount = 0m, IsRecurring = false
        });
        db.SaveChanges();

        var leave = new LeaveService(db);
        // The December accrual gives E002 annual leave to book before the January request.
        leave.AccrueLeaveForMonth(2025, 12);
        // Monday 12 and Tuesday 13 January 2026: two unpaid working days.
        _unpaidLeave = leave.CreateRequest(_withLoan.Id, LeaveTypeId("UNPAID"), new DateTime(2026, 1, 12), new DateTime(2026, 1, 13), "Family matter", "admin");
        _annualLeave = leave.CreateRequest(_withOvertime.Id, LeaveTypeId("ANNUAL"), new DateTime(2026, 1, 12), new DateTime(2026, 1, 12), "Day off", "admin");
        leave.ApproveRequest(_unpaidLeave.Id, "admin");
        leave.ApproveRequest(_annualLeave.Id, "admin");
    }

    public void Dispose() => _test.Dispose();

    private Guid LeaveTypeId(string code) => _test.Db.LeaveTypes.First(t => t.Code == code).Id;

    private PayPeriod AddPeriod(int year, int month)
    {
        var start = new DateTime(year, month, 1);
        // EndDate is the last day of the month, e.g. 1 January + 1 month − 1 day = 31 January.
        var period = new PayPeriod { Id = Guid.NewGuid(), Year = year, Month = month, StartDate = start, EndDate = start.AddMonths(1).AddDays(-1) };
        _test.Db.PayPeriods.Add(period);
        _test.Db.SaveChanges();
        return period;
    }

    /// <summary>
    /// A new processor each time, sharing the fixture's context.
    /// </summary>
    private PayrollRun Run(PayPeriod period) => new PayrollRunProcessor(_test.Db).Run(period.Id, "Payroll Run");

    private List<PayslipLine> LinesOf(PayrollRun run, Employee employee) =>
        run.Items.Single(i => i.EmployeeId == employee.Id).Lines;

    [Fact]
    public void Running_a_period_saves_the_run_posts_leave_moves_balances_and_pays_one_offs_once()
    {
        Run(_january);

        // A new context reads what was saved rather than the objects tracked by the fixture's
        // context.
        using var db = _test.NewContext();
        var run = db.PayrollRuns.Include(r => r.Items).ThenInclude(i => i.Lines).Single(r => r.PayPeriodId == _january.Id);
        var loanLines = LinesOf(run, _withLoan);
        var paye = loanLines.Single(l => l.Description == PayrollCalculator.DESC_PAYE).Amount;
        Assert.True(paye > 0m);
        Assert.Equal(177.12m, loanLines.Single(l => l.Description == PayrollCalculator.DESC_UIF_EMPLOYEE).Amount);
        Assert.Equal(1_000m, loanLines.Single(l => l.EmployeeDeductionId == _loanDeductionId).Amount);
        Assert.Equal(1_845.86m, loanLines.Single(l => l.Description == PayrollRunProcessor.UnpaidLeaveDescription).Amount); // 2 days × R20 000 / 21.67
        var item = run.Items.Single(i => i.EmployeeId == _withLoan.Id);
        // Net is gross less PAYE, employee UIF, the loan instalment and the unpaid leave
        // deduction.
        Assert.Equal(20_000m - paye - 177.12m - 1_000m - 1_845.86m, item.NetPay);

        var overtime = Assert.Single(LinesOf(run, _withOvertime), l => l.Description.StartsWith("Overtime x1.5"));
        // Overtime is 10 hours × the hourly rate × 1.5, rounded to cents.
        Assert.Equal(Math.Round(10m * PayrollCalculator.CalculateHourlyRate(_withOvertime) * 1.5m, 2), overtime.Amount);

        Assert.Equal(1_000m, db.EmployeeDeductions.Single(d => d.Id == _loanDeductionId).AmountPaidToDate);
        Assert.True(db.LeaveRequests.Single(r => r.Id == _unpaidLeave.Id).IsPostedToPayroll);
        var annual = db.EmployeeLeaveBalances.Single(b => b.EmployeeId == _withOvertime.Id && b.LeaveTypeId == LeaveTypeId("ANNUAL"));
        // The approved day is now taken, not pending, and 2.5 days are accrued: December's accrual
        // plus January's, which the run itself wrote.
        Assert.Equal((1m, 0m, 2.5m), (annual.TakenDays, annual.PendingDays, annual.AccruedDays));
        Assert.True(db.LeaveTransactions.Any(t => t.Notes == "Monthly accrual for 2026-01"));

        var next = Run(_february);
        // The February run repeats no overtime and takes the second instalment, R2 000 paid in
        // total.
        Assert.DoesNotContain(LinesOf(next, _withOvertime), l => l.Description.StartsWith("Overtime"));
        Assert.Equal(2_000m, _test.NewContext().EmployeeDeductions.Single(d => d.Id == _loanDeductionId).AmountPaidToDate);
    }

    [Fact]
    public void Running_an_open_period_again_replaces_its_run_and_counts_it_once()
    {
        Run(_january);
        var rerun = Run(_january);

        using var db = _test.NewContext();
        // Only the rerun remains for the period. The loan, the leave balance and the leave
        // transaction each show one run's effect, yet the rerun still carries the overtime and
        // unpaid leave lines.
        Assert.Equal(rerun.Id, db.PayrollRuns.Single(r => r.PayPeriodId == _january.Id).Id);
        Assert.Equal(1_000m, db.EmployeeDeductions.Single(d => d.Id == _loanDeductionId).AmountPaidToDate);
        Assert.Contains(LinesOf(rerun, _withOvertime), l => l.Description.StartsWith("Overtime"));
        Assert.Contains(LinesOf(rerun, _withLoan), l => l.Description == PayrollRunProcessor.UnpaidLeaveDescription);
        var annual = db.EmployeeLeaveBalances.Single(b => b.EmployeeId == _withOvertime.Id && b.LeaveTypeId == LeaveTypeId("ANNUAL"));
        Assert.Equal(1m, annual.TakenDays);
        Assert.Single(db.LeaveTransactions, t => t.LeaveRequestId == _annualLeave.Id);
    }

    [Fact]
    public void Unpaid_leave_running_past_the_period_end_is_deducted_in_each_period()
    {
        var leave = new LeaveService(_test.Db);
        // Friday 30 January to Monday 2 February: the weekend between leaves one working day in
        // each period, and R8 660 / 21.67 = 399.63.
        var request = leave.CreateRequest(_withOvertime.Id, LeaveTypeId("UNPAID"), new DateTime(2026, 1, 30), new DateTime(2026, 2, 2), "", "admin");
        leave.ApproveRequest(request.Id, "admin");
        decimal Unpaid(PayrollRun run) =>
            LinesOf(run, _withOvertime).Where(l => l.Description == PayrollRunProcessor.UnpaidLeaveDescription).Sum(l => l.Amount);

        Assert.Equal(399.63m, Unpaid(Run(_january)));       // Friday 30 January: R8 660 / 21.67
        Assert.Equal(399.63m, Unpaid(Run(_february)));      // Monday 2 February
        Assert.Equal(399.63m, Unpaid(Run(_february)));      // a rerun posts the same day again
        Assert.Equal(399.63m, Unpaid(Run(_january)));       // and so does a rerun of the earlier period
        // The request is marked posted, yet reruns in either order still deduct the day that falls
        // in their own period.
        Assert.True(_test.NewContext().LeaveRequests.Single(r => r.Id == request.Id).IsPostedToPayroll);
    }

    [Fact]
    public void A_run_pays_only_the_employees_employed_in_the_period()
    {
        // Starts 15 February, so January leaves this employee out and February includes them; the
        // leaver ending 31 January is paid in January only.
        var newHire = _test.AddEmployee("E003", 6_000m, e => e.StartDate = new DateTime(2026, 2, 15));
        var leaver = _test.AddEmployee("E004", 6_000m, e => e.EndDate = new DateTime(2026, 1, 31));

        var january = Run(_january);
        Assert.DoesNotContain(january.Items, i => i.EmployeeId == newHire.Id);
        Assert.Contains(january.Items, i => i.EmployeeId == leaver.Id);

        var february = Run(_february);
        Assert.Contains(february.Items, i => i.EmployeeId == newHire.Id);
        Assert.DoesNotContain(february.Items, i => i.EmployeeId == leaver.Id);
    }

    [Fact]
    public void A_closed_period_is_refused()
    {
        _january.IsClosed = true;
        _test.Db.SaveChanges();
        Assert.Throws<InvalidOperationException>(() => Run(_january));
    }

    [Fact]
    public void Emp501_irp5_and_easyfile_read_the_saved_run()
    {
        var run = Run(_january);
        // PAYE total taken from the run's lines, for comparison with each report.
        var paye = run.Items.SelectMany(i => i.Lines).Where(l => l.Description == PayrollCalculator.DESC_PAYE).Sum(l => l.Amount);

        var emp501 = new Emp501ReportService(_test.Db).BuildReport(2026);
        var january = Assert.Single(emp501.Lines, l => l.Period == "2026-01");
        Assert.Equal(paye, january.PayeTotal);
        // With no ETI lines, the EMP201 total is PAYE plus UIF plus SDL.
        Assert.Equal(paye + january.UifTotal + january.SdlTotal, january.Emp201Total);

        var certificates = new Irp5CertificateService(_test.Db).BuildCertificates(2026);
        var certificate = certificates.Single(c => c.EmployeeNumber == "E001");
        // On E001's certificate, source code 3601 carries the R20 000 salary and 4102 carries the
        // PAYE total.
        Assert.Equal(20_000m, certificate.Earnings.Single(e => e.SourceCode == "3601").Amount);
        Assert.Equal(certificate.PayeTotal, certificate.Deductions.Single(d => d.SourceCode == "4102").Amount);

        var csv = new EasyFileIrp5ExportService().BuildCsv(certificates, "2026");
        Assert.True(csv.IsSuccess);
        // A leading byte order mark is removed first; the three rows are the header plus one per
        // employee.
        var rows = csv.FileContent.TrimStart('\uFEFF').Trim().Split(Environment.NewLine);
        Assert.Equal(3, rows.Length);
        Assert.Contains("Code_3601", rows[0]);
        // Amounts are written without grouping and with two decimals.
        Assert.Contains(",20000.00,", rows.Single(r => r.Contains(",E001,")));
    }

    [Fact]
    public void Bank_files_skip_an_employee_without_bank_details_and_the_journal_carries_the_run_totals()
    {
        var run = Run(_january);
        var company = _test.Db.CompanySettings.Single();
        var employees = _test.Db.Employees.ToDictionary(e => e.Id);
        var lines = BankPaymentExportService.BuildLinesFromPayroll(run.Items, employees, company, "2026-01");
        var netWithLoan = run.Items.Single(i => i.EmployeeId == _withLoan.Id).NetPay;

        var generic = new BankPaymentExportService().BuildExport(BankExportFormat.GenericCsv, company, lines, new DateTime(2026, 1, 25), "2026-01");
        // E002 has no account number, so only E001 is paid and the single warning names E002.
        Assert.Equal(1, generic.PaymentCount);
        Assert.Contains("E002", Assert.Single(generic.Warnings));
        Assert.StartsWith("EmployeeNumber,", generic.FileContent);

        var acb = new BankPaymentExportService().BuildExport(BankExportFormat.AcbCsv, company, lines, new DateTime(2026, 1, 25), "2026-01");
        var acbRows = acb.FileContent.Trim().Split(Environment.NewLine);
        // Header row: H, company name, pay date as yyyyMMdd, then the company account and branch
        // code.
        Assert.StartsWith("H,Test Household,20260125,62012345678,250655,", acbRows[0]);
        // Detail row: D, then E001's name and bank details as the test helper sets them.
        Assert.StartsWith("D,Worker E001,1500123456,470010,", acbRows[1]);
        // Net pay is written with two decimals in invariant culture.
        Assert.Contains(netWithLoan.ToString("F2", System.Globalization.CultureInfo.InvariantCulture), acbRows[1]);

        var totals = JournalExportService.SummariseRun(run.Items, run.Items.SelectMany(i => i.Lines).ToList());
        var journal = new JournalExportService().BuildPayrollJournal(JournalExportFormat.Generic, company, _january.EndDate, "2026-01",
            totals.Gross, totals.Paye, totals.UifEmp, totals.UifEr, totals.Sdl, totals.Net);
        // The header row is skipped; going by the asserts, column 1 is the account, 2 the
        // description, 3 the debit and 4 the credit.
        var entries = journal.FileContent.Trim().Split(Environment.NewLine).Skip(1).Select(r => r.Split(',')).ToList();
        // Picks the single row for an account whose description starts with the given text; with
        // the default empty prefix, the account must have exactly one row.
        decimal Amount(string account, int column, string description = "") => decimal.Parse(
            entries.Single(e => e[1] == account && e[2].StartsWith(description))[column], System.Globalization.CultureInfo.InvariantCulture);
        Assert.Equal(run.Items.Sum(i => i.GrossPay), Amount("6100", 3));
        Assert.Equal(totals.Paye, Amount("2201", 4));
        // Account 2202 is credited with both UIF shares.
        Assert.Equal(totals.UifEmp + totals.UifEr, Amount("2202", 4));
        Assert.Equal(run.Items.Sum(i => i.NetPay), Amount("1100", 4, "Net salaries"));
        // The loan instalment and unpaid leave are credited too, so the journal balances.
        Assert.Equal(1_000m + 1_845.86m, Amount("1100", 4, "Other deductions"));
        // Total debits equal total credits.
        Assert.Equal(entries.Sum(e => decimal.Parse(e[3], System.Globalization.CultureInfo.InvariantCulture)),
            entries.Sum(e => decimal.Parse(e[4], System.Globalization.CultureInfo.InvariantCulture)));
    }

    [Fact]
    public void Emp501_takes_the_eti_credit_off_the_month_as_emp201_does()
    {
        // Builds a run by hand, without the processor: R4 000 gross, R40 UIF from each side and a
        // R300 ETI credit, with net at 3 960 less PAYE.
        void AddRun(PayPeriod period, decimal paye)
        {
            var item = new PayrollRunItem { Id = Guid.NewGuid(), EmployeeId = _withLoan.Id, GrossPay = 4_000m, NetPay = 3_960m - paye };
            item.Lines.AddRange([
                new() { Id = Guid.NewGuid(), Description = PayrollCalculator.DESC_PAYE, Amount = paye, IsDeduction = true },
                new() { Id = Guid.NewGuid(), Description = PayrollCalculator.DESC_UIF_EMPLOYEE, Amount = 40m, IsDeduction = true },
                new() { Id = Guid.NewGuid(), Description = PayrollCalculator.DESC_UIF_EMPLOYER, Amount = 40m, IsEmployerContribution = true },
                new() { Id = Guid.NewGuid(), Description = PayrollCalculator.DESC_ETI, Amount = 300m, IsEmployerContribution = true }]);
            _test.Db.PayrollRuns.Add(new PayrollRun { Id = Guid.NewGuid(), PayPeriodId = period.Id, Items = [item] });
        }
        // Added in reverse month order; each report line is then found by its period label.
        AddRun(_february, 500m);
        AddRun(_january, 100m);
        _test.Db.SaveChanges();

        var report = new Emp501ReportService(_test.Db).BuildReport(2026);
        // February: R500 PAYE less the R300 credit, plus both UIF shares, gives R280.
        Assert.Equal(500m - 300m + 40m + 40m, report.Lines.Single(l => l.Period == "2026-02").Emp201Total);
        // A credit larger than PAYE takes PAYE to nil; UIF is still paid.
        Assert.Equal(40m + 40m, report.Lines.Single(l => l.Period == "2026-01").Emp201Total);
    }
}
