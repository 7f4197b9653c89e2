/*
 * Builds one tax-certificate DTO for each employee who has payroll run items in a given tax year.
 * BuildCertificates uses the same March-to-February window and period filter as the EMP501 report.
 * It loads the runs with their items and payslip lines into memory, and also reads the newest
 * company settings plus all earning and deduction types. It then walks the employees in number and
 * name order, narrowing the loaded items and lines to each one. From these it totals statutory
 * amounts by description and groups earnings and deductions into source-coded lines.
 */
using Microsoft.EntityFrameworkCore;
using PayrollSystem.Application.Dtos.Reports;
using PayrollSystem.Application.Services;
using PayrollSystem.Domain.Entities;
using PayrollSystem.Infrastructure.Persistence;

namespace PayrollSystem.Infrastructure.Services;

public sealed class Irp5CertificateService
{
    private readonly PayrollDbContext _db;

    public Irp5CertificateService(PayrollDbContext db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    public List<Irp5CertificateDto> BuildCertificates(int taxYearEnding)
    {
        var taxYearStartYear = taxYearEnding - 1;
        var taxYearStartDate = new DateTime(taxYearStartYear, 3, 1);
        var taxYearEndDate = new DateTime(taxYearEnding, 2, DateTime.DaysInMonth(taxYearEnding, 2));

        // The row with the latest CreatedUtc is used; if there is no row, the company name becomes
        // empty and the three reference numbers become null.
        var settings = _db.CompanySettings
            .AsNoTracking()
            .OrderByDescending(c => c.CreatedUtc)
            .FirstOrDefault();

        var periods = _db.PayPeriods
            .AsNoTracking()
            .Where(p => p.StartDate >= taxYearStartDate && p.EndDate <= taxYearEndDate)
            .ToList();

        var payPeriodIds = periods.Select(p => p.Id).ToHashSet();

        var runs = _db.PayrollRuns
            .AsNoTracking()
            .Include(r => r.Items)
            .Where(r => payPeriodIds.Contains(r.PayPeriodId))
            .ToList();

        // Items are kept as objects, not just ids, because the per-employee loop needs their
        // EmployeeId, GrossPay and NetPay.
        var payrollRunItems = runs.SelectMany(r => r.Items).ToList();
        var payrollRunItemIds = payrollRunItems.Select(i => i.Id).ToList();

        var allLines = _db.PayslipLines
            .AsNoTracking()
            .Where(l => payrollRunItemIds.Contains(l.PayrollRunItemId))
            .ToList();

        // Only employees with at least one item in the year's runs get a certificate, and the
        // ordering set here is the order of the returned list.
        var employeeIds = payrollRunItems.Select(i => i.EmployeeId).Distinct().ToList();
        var employees = _db.Employees
            .AsNoTracking()
            .Where(e => employeeIds.Contains(e.Id))
            .OrderBy(e => e.EmployeeNumber)
            .ThenBy(e => e.LastName)
            .ThenBy(e => e.FirstName)
            .ToList();

        // Both type lists are read once in full and then passed to the source-code resolver for
        // every grouped line.
        var earningTypes = _db.EarningTypes.AsNoTracking().ToList();
        var deductionTypes = _db.DeductionTypes.AsNoTracking().ToList();

        var result = new List<Irp5CertificateDto>();

        foreach (var employee in employees)
        {
            // A blank or whitespace tax number does not stop the certificate from being built; it
            // only sets HasMissingTaxNumber.
            var missingTax = string.IsNullOrWhiteSpace(employee.TaxNumber);

            var employeeRunItems = payrollRunItems.Where(i => i.EmployeeId == employee.Id).ToList();
            var employeeRunItemIds = employeeRunItems.Select(i => i.Id).ToHashSet();
            var employeeLines = allLines.Where(l => employeeRunItemIds.Contains(l.PayrollRunItemId)).ToList();

            decimal Sum(string desc) => SumByDesc(employeeLines, desc);

            var payeTotal = Sum(PayrollCalculator.DESC_PAYE);
            var uifEmp = Sum(PayrollCalculator.DESC_UIF_EMPLOYEE);
            var uifEr = Sum(PayrollCalculator.DESC_UIF_EMPLOYER);
            var sdlTotal = Sum(PayrollCalculator.DESC_SDL_EMPLOYER);

            // Grouping uses the default case-sensitive string comparison, so descriptions that
            // differ only in case become separate lines, unlike the case-insensitive SumByDesc;
            // two "Overtime" lines of 500 and 300 merge into one line of 800.
            var earningTotals = employeeLines
                .Where(l => l.IsEarning)
                .GroupBy(l => l.Description)
                .Select(g => new Irp5AmountLineDto
                {
                    Description = g.Key,
                    SourceCode = Irp5SourceCodeResolver.ResolveEarningSourceCode(g.Key, earningTypes),
                    Amount = g.Sum(x => x.Amount)
                })
                .OrderBy(x => x.SourceCode)
                .ThenBy(x => x.Description)
                .ToList();

            // Deductions are grouped and ordered the same way, with their codes resolved against
            // the deduction types.
            var deductionTotals = employeeLines
                .Where(l => l.IsDeduction)
                .GroupBy(l => l.Description)
                .Select(g => new Irp5AmountLineDto
                {
                    Description = g.Key,
                    SourceCode = Irp5SourceCodeResolver.ResolveDeductionSourceCode(g.Key, deductionTypes),
                    Amount = g.Sum(x => x.Amount)
                })
                .OrderBy(x => x.SourceCode)
                .ThenBy(x => x.Description)
                .ToList();

            // Gross and net totals come from the run items' own figures, not from summing payslip
            // lines.
            result.Add(new Irp5CertificateDto
            {
                TaxYearLabel = $"Tax Year Ending {taxYearEnding}",
                TaxYearStartDate = taxYearStartDate,
                TaxYearEndDate = taxYearEndDate,
                CompanyName = settings?.CompanyName ?? string.Empty,
                CompanyPayeReferenceNumber = settings?.PAYEReferenceNumber,
                CompanyUifReferenceNumber = settings?.UIFReferenceNumber,
                CompanySdlReferenceNumber = settings?.SDLReferenceNumber,
                EmployeeNumber = employee.EmployeeNumber,
                EmployeeFirstName = employee.FirstName,
                EmployeeLastName = employee.LastName,
                EmployeeIdNumber = employee.IdNumber,
                EmployeeTaxNumber = employee.TaxNumber,
                HasMissingTaxNumber = missingTax,
                EmployeeStartDate = employee.StartDate,
                EmployeeEndDate = employee.EndDate,
                GrossEarnings = employeeRunItems.Sum(i => i.GrossPay),
                PayeTotal = payeTotal,
                UifEmployeeTotal = uifEmp,
                UifEmployerTotal = uifEr,
                SdlTotal = sdlTotal,
                NetPayTotal = employeeRunItems.Sum(i => i.NetPay),
                Earnings = earningTotals,
                Deductions = deductionTotals
            });
        }

        return result;
    }

    /// <summary>
    /// Returns 0 when no line matches, so an employee without SDL lines, for example, gets an
    /// SdlTotal of 0.
    /// </summary>
    private static decimal SumByDesc(IEnumerable<PayslipLine> lines, string description)
        => lines.Where(l => string.Equals(l.Description, description, StringComparison.OrdinalIgnoreCase))
            .Sum(l => l.Amount);
}
