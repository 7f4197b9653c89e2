/*
 * Creates or replaces the payroll run for one pay period inside a database transaction. Run checks
 * the period and loads the active tax table and statutory settings. SaveRun then removes earlier
 * runs of the period, gathers the inputs and has PayrollRunService calculate the run. After saving
 * it, SaveRun adds unpaid-leave lines, moves deduction balances, stamps one-off earnings and
 * accrues leave. Every step uses one context, so a failure rolls back and the tracker is cleared.
 */
using Microsoft.EntityFrameworkCore;
using PayrollSystem.Application.Dtos.Reports;
using PayrollSystem.Application.Services;
using PayrollSystem.Domain.Entities;
using PayrollSystem.Infrastructure.Persistence;

namespace PayrollSystem.Infrastructure.Services;

/// <summary>
/// Runs the payroll for one open pay period and saves it: reads the inputs from the database,
/// calculates with PayrollRunService, posts approved leave, moves deduction balances and
/// runs the month's leave accrual. Running a period again replaces its earlier run.
/// </summary>
public sealed class PayrollRunProcessor
{
    public const string UnpaidLeaveDescription = "Unpaid Leave";

    /// <summary>
    /// LeaveService is built on the same context, so its writes fall inside the transaction that
    /// Run opens.
    /// </summary>
    private readonly PayrollDbContext _db;
    private readonly LeaveService _leaveService;

    public PayrollRunProcessor(PayrollDbContext db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _leaveService = new LeaveService(db);
    }

    /// <summary>
    /// Brackets are included so the PAYE brackets load together with the tax year.
    /// </summary>
    private IQueryable<SarsTaxYear> ActiveTaxYears =>
        _db.SarsTaxYears.Include(t => t.Brackets).Where(t => t.IsActive);

    /// <summary>
    /// Among the active settings, the one with the latest EffectiveFrom comes first.
    /// </summary>
    private IQueryable<StatutorySettings> ActiveStatutorySettings =>
        _db.StatutorySettings.Where(s => s.IsActive).OrderByDescending(s => s.EffectiveFrom);

    /// <summary>Pre-flight checks (PayrollValidationService) on the company, statutory settings, tax table and active employees.</summary>
    public PayrollValidationReportDto Validate() =>
        new PayrollValidationService().BuildReport(
            _db.CompanySettings.AsNoTracking().OrderByDescending(c => c.CreatedUtc).FirstOrDefault(),
            ActiveStatutorySettings.AsNoTracking().FirstOrDefault(),
            ActiveTaxYears.AsNoTracking().FirstOrDefault(),
            _db.Employees.AsNoTracking().Where(e => e.IsActive).ToList());

    public PayrollRun Run(Guid payPeriodId, string runByUsername)
    {
        // The period is read tracked, and the closed check and the lookups all happen before any
        // transaction is opened.
        var period = _db.PayPeriods.FirstOrDefault(p => p.Id == payPeriodId)
            ?? throw new InvalidOperationException("Pay period not found.");
        if (period.IsClosed)
            throw new InvalidOperationException($"Pay period {period.Year}-{period.Month:00} is closed. Re-open it to run payroll again.");

        var taxYear = ActiveTaxYears.FirstOrDefault()
            ?? throw new InvalidOperationException("No active SARS tax table for PAYE.");
        var statutory = ActiveStatutorySettings.FirstOrDefault()
            ?? throw new InvalidOperationException("No active statutory settings (UIF/SDL/PAYE rates).");

        // SaveRun calls SaveChanges several times and LeaveService writes as well; the transaction
        // makes all of these commit or roll back together.
        using var transaction = _db.Database.BeginTransaction();
        try
        {
            var run = SaveRun(period, taxYear, statutory, runByUsername);
            transaction.Commit();
            return run;
        }
        catch
        {
            // The rolled-back changes must not stay tracked (and be saved later by another window).
            _db.ChangeTracker.Clear();
            throw;
        }
    }

    private PayrollRun SaveRun(PayPeriod period, SarsTaxYear taxYear, StatutorySettings statutory, string runByUsername)
    {
        RemoveEarlierRuns(period.Id);

        // An employee is included when active and employed for at least part of the period:
        // started on or before its end date, and either not ended or ended on or after its start
        // date.
        var employees = _db.Employees
            .Where(e => e.IsActive && e.StartDate <= period.EndDate && (e.EndDate == null || e.EndDate >= period.StartDate))
            .OrderBy(e => e.EmployeeNumber).ToList();
        var employeeIds = employees.Select(e => e.Id).ToList();
        var earningTypes = _db.EarningTypes.ToList();
        var deductionTypes = _db.DeductionTypes.ToList();

        // One-off earnings and deductions are paid in one period only.
        var earnings = _db.EmployeeEarnings
            .Where(e => employeeIds.Contains(e.EmployeeId)
                && (e.IsRecurring || e.PayPeriodId == null || e.PayPeriodId == period.Id))
            .ToList();
        // A payslip line in any run that points at a deduction counts as having paid it; recurring
        // deductions are kept whether or not they appear here.
        var paidOneOffDeductionIds = _db.PayslipLines
            .Where(l => l.EmployeeDeductionId != null)
            .Select(l => l.EmployeeDeductionId!.Value)
            .ToHashSet();
        // The deductions are fetched first and then filtered in memory, so the hash-set lookup
        // runs on the client rather than in SQL.
        var deductions = _db.EmployeeDeductions
            .Where(d => employeeIds.Contains(d.EmployeeId))
            .ToList()
            .Where(d => d.IsRecurring || !paidOneOffDeductionIds.Contains(d.Id))
            .ToList();

        var run = new PayrollRunService(new PayrollCalculator()).ExecutePayrollRun(
            period,
            employees,
            earnings.GroupBy(e => e.EmployeeId).ToDictionary(g => g.Key, g => g.ToList()),
            deductions.GroupBy(d => d.EmployeeId).ToDictionary(g => g.Key, g => g.ToList()),
            earningTypes,
            deductionTypes,
            taxYear,
            statutory);

        // The run is saved before leave is posted, so the leave transactions that LeaveService
        // links to run.Id refer to a stored run.
        _db.PayrollRuns.Add(run);
        _db.SaveChanges();

        foreach (var item in run.Items)
        {
            var employee = employees.First(e => e.Id == item.EmployeeId);
            var unpaid = _leaveService.PostLeaveToPayroll(
                employee.Id, run.Id, period.StartDate, period.EndDate, employee.BasicSalary, runByUsername);
            // The returned amount is what unpaid leave costs the employee in the period; zero or
            // less adds no line.
            if (unpaid <= 0m)
                continue;

            // Added through the set so it is inserted (fix-up puts it in item.Lines).
            _db.PayslipLines.Add(new PayslipLine
            {
                Id = Guid.NewGuid(),
                PayrollRunItemId = item.Id,
                Description = UnpaidLeaveDescription,
                Amount = unpaid,
                IsDeduction = true
            });
            // The totals are adjusted by hand because this line is added after calculation. For
            // example, net 20,000.00 with 1,500.00 unpaid becomes 18,500.00, and deductions rise
            // by 1,500.00.
            item.TotalDeductions += unpaid;
            item.NetPay -= unpaid;
        }

        // Each line tied to an employee deduction adds its amount to that deduction's
        // AmountPaidToDate; unpaid-leave lines have no EmployeeDeductionId and are skipped.
        foreach (var line in run.Items.SelectMany(i => i.Lines).Where(l => l.EmployeeDeductionId != null))
            deductions.First(d => d.Id == line.EmployeeDeductionId).AmountPaidToDate += line.Amount;

        // Stamping this period makes the earnings query skip these one-off earnings in other
        // periods but include them again if this period is rerun.
        foreach (var earning in earnings.Where(e => !e.IsRecurring))
            earning.PayPeriodId = period.Id;

        _db.SaveChanges();
        // Accrual runs last, still inside the transaction, after the run's own changes have been
        // saved.
        _leaveService.AccrueLeaveForMonth(period.Year, period.Month);
        return run;
    }

    /// <summary>Undoes what earlier runs of the period did to deduction balances and leave, then deletes them.</summary>
    private void RemoveEarlierRuns(Guid payPeriodId)
    {
        var earlierRuns = _db.PayrollRuns
            .Include(r => r.Items).ThenInclude(i => i.Lines)
            .Where(r => r.PayPeriodId == payPeriodId)
            .ToList();

        foreach (var earlier in earlierRuns)
        {
            foreach (var line in earlier.Items.SelectMany(i => i.Lines).Where(l => l.EmployeeDeductionId != null))
            {
                // A deduction deleted since the earlier run is skipped. The balance is floored at
                // zero, so 300.00 paid less a 500.00 line gives 0, not -200.00.
                var deduction = _db.EmployeeDeductions.FirstOrDefault(d => d.Id == line.EmployeeDeductionId);
                if (deduction is not null)
                    deduction.AmountPaidToDate = Math.Max(0m, deduction.AmountPaidToDate - line.Amount);
            }

            // Leave posted by the earlier run is reversed before that run is removed.
            _leaveService.ReverseLeaveForPayrollRun(earlier.Id);
            _db.PayrollRuns.Remove(earlier);
        }

        // The removals are saved before the new run's inputs are read, so later queries no longer
        // see the earlier runs.
        _db.SaveChanges();
    }
}
