/*
 * Builds a per-month summary of statutory payroll amounts for one tax year. BuildReport turns the
 * tax-year-ending value into a date window and loads the pay periods that fall inside it. It then
 * loads the payroll runs with their items for those periods, and then the payslip lines for those
 * items, in three queries whose results are held in memory. Each period is summed on its own by
 * matching line descriptions against the calculator's description constants, giving one DTO line
 * per period in year and month order.
 */
using Microsoft.EntityFrameworkCore;
using PayrollSystem.Application.Dtos.Reports;
using PayrollSystem.Application.Services;
using PayrollSystem.Domain.Entities;
using PayrollSystem.Infrastructure.Persistence;

namespace PayrollSystem.Infrastructure.Services;

public sealed class Emp501ReportService
{
    private readonly PayrollDbContext _db;

    public Emp501ReportService(PayrollDbContext db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    /// <summary>
    /// South African tax year: 1 March YYYY to 28/29 February YYYY+1 — stored as TaxYearEnding YYYY+1
    /// </summary>
    public Emp501ReportDto BuildReport(int taxYearEnding)
    {
        // For 2025 the window is 1 March 2024 to 28 February 2025; for 2024 DaysInMonth gives 29,
        // so the window ends on 29 February 2024.
        var start = taxYearEnding - 1;
        var startDate = new DateTime(start, 3, 1);
        var endDate = new DateTime(taxYearEnding, 2, DateTime.DaysInMonth(taxYearEnding, 2));

        // A period is kept only if it both starts and ends inside the window, so a period that
        // straddles 1 March falls in neither year.
        var periods = _db.PayPeriods
            .AsNoTracking()
            .Where(p => p.StartDate >= startDate && p.EndDate <= endDate)
            .ToList();

        var periodIds = periods.Select(p => p.Id).ToHashSet();

        var runs = _db.PayrollRuns
            .AsNoTracking()
            .Include(r => r.Items)
            .Where(r => periodIds.Contains(r.PayPeriodId))
            .ToList();

        var runItemIds = runs.SelectMany(r => r.Items).Select(i => i.Id).ToList();
        var allLines = _db.PayslipLines
            .AsNoTracking()
            .Where(l => runItemIds.Contains(l.PayrollRunItemId))
            .ToList();

        var monthlyLines = new List<Emp501MonthlyLineDto>();
        // Every period in the window gets a line, with zero totals if it has no runs; items from
        // several runs on the same period are added together.
        foreach (var period in periods.OrderBy(p => p.Year).ThenBy(p => p.Month))
        {
            var periodRunItemIds = runs.Where(r => r.PayPeriodId == period.Id)
                .SelectMany(r => r.Items)
                .Select(i => i.Id)
                .ToHashSet();
            var periodLines = allLines.Where(l => periodRunItemIds.Contains(l.PayrollRunItemId)).ToList();

            decimal Sum(string desc) => SumByDesc(periodLines, desc);

            var paye = Sum(PayrollCalculator.DESC_PAYE);
            var uifEmp = Sum(PayrollCalculator.DESC_UIF_EMPLOYEE);
            var uifEr = Sum(PayrollCalculator.DESC_UIF_EMPLOYER);
            var sdl = Sum(PayrollCalculator.DESC_SDL_EMPLOYER);
            var eti = Sum(PayrollCalculator.DESC_ETI);
            // With PAYE 1,000 and ETI 1,500, the PAYE part is floored at 0, so the EMP201 total is
            // just UIF plus SDL; ETI itself is not carried into the DTO.
            var uifTotal = uifEmp + uifEr;
            // ETI credit reduces PAYE remitted (not UIF or SDL), as on the EMP201 report
            var emp201 = Math.Max(0, paye - eti) + uifEmp + uifEr + sdl;

            monthlyLines.Add(new Emp501MonthlyLineDto
            {
                Period = $"{period.Year}-{period.Month:00}",
                Year = period.Year,
                Month = period.Month,
                PayeTotal = paye,
                UifEmployeeTotal = uifEmp,
                UifEmployerTotal = uifEr,
                UifTotal = uifTotal,
                SdlTotal = sdl,
                Emp201Total = emp201
            });
        }

        return new Emp501ReportDto
        {
            TaxYearLabel = $"Tax Year Ending {taxYearEnding}",
            StartDate = startDate,
            EndDate = endDate,
            Lines = monthlyLines
        };
    }

    /// <summary>
    /// Adds the amounts of lines whose description matches, ignoring case; if no line matches, the
    /// result is 0.
    /// </summary>
    private static decimal SumByDesc(IEnumerable<PayslipLine> lines, string description)
        => lines.Where(l => string.Equals(l.Description, description, StringComparison.OrdinalIgnoreCase))
            .Sum(l => l.Amount);
}
