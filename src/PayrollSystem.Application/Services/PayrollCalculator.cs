/*
 * Computes one employee's pay for a single period under the SARS rules the code encodes. It covers
 * gross pay from basic salary plus earnings, employee deductions, and PAYE by the annualised
 * bracket method with retirement-fund and medical credits, as well as UIF, SDL and ETI.
 * CalculateMonthlyPayroll is the only entry point: it walks earnings and deductions into a
 * PayrollCalculationResult, then passes annualised or monthly-equivalent figures to private static
 * helpers. The helpers' monthly results are converted back to the employee's pay frequency. Every
 * intermediate amount goes through Round, so totals are built from already-rounded cents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PayrollSystem.Domain.Entities;
using PayrollSystem.Domain.Entities.Tax;
using PayrollSystem.Domain.Enums;
using PayrollSystem.Domain.Models;

namespace PayrollSystem.Application.Services
{
    /// <summary>
    /// Its only field is the ETI helper, so one instance can be reused for every employee in a run,
    /// as PayrollRunService does.
    /// </summary>
    public sealed class PayrollCalculator
    {
        // ── Description constants ─────────────────────────────────────────────
        public const string DESC_PAYE         = "PAYE";
        /// <summary>
        /// These descriptions label the statutory lines added at the end of
        /// CalculateMonthlyPayroll; the PAYE line uses DESC_PAYE as both its Code and Description.
        /// </summary>
        public const string DESC_UIF_EMPLOYEE = "UIF - Employee";
        public const string DESC_UIF_EMPLOYER = "UIF - Employer";
        public const string DESC_SDL_EMPLOYER = "SDL - Employer";
        public const string DESC_ETI          = "ETI - Employer Credit";

        // ── Overtime code constants ───────────────────────────────────────────
        public const string CODE_OT_1_3 = "OT_1_3";   // 1.3× overtime
        public const string CODE_OT_1_5 = "OT_1_5";   // 1.5× time-and-a-half
        public const string CODE_OT_2_0 = "OT_2_0";   // 2.0× double time
        public const string CODE_SHIFT  = "SHIFT";    // Shift allowance

        /// <summary>
        /// The ETI helper is called only when ETI is enabled in settings and the employee is
        /// eligible, and its monthly result is converted to the pay frequency.
        /// </summary>
        private readonly EtiCalculator _eti = new EtiCalculator();

        /// <summary>
        /// Also serves weekly and fortnightly staff: UIF, ETI and the medical credit are worked on
        /// monthly equivalents and converted back per period, and PAYE is annualised by 52, 26 or
        /// 12. Result lines come in order: basic, earnings, employee deductions, then statutory
        /// lines. A null medicalTaxCredit skips the credit.
        /// </summary>
        public PayrollCalculationResult CalculateMonthlyPayroll(
            Employee                              employee,
            IReadOnlyList<EmployeeEarning>        earnings,
            IReadOnlyList<EmployeeDeduction>      deductions,
            IReadOnlyList<EarningType>            earningTypes,
            IReadOnlyList<DeductionType>          deductionTypes,
            SarsTaxYear                           taxYear,
            StatutorySettings                     statutorySettings,
            SarsMedicalTaxCredit?                 medicalTaxCredit = null,
            DateTime?                             payPeriodDate    = null)
        {
            // Every required input is checked up front; only the medical credit table and the
            // period date may be null.
            if (employee           is null) throw new ArgumentNullException(nameof(employee));
            if (earnings           is null) throw new ArgumentNullException(nameof(earnings));
            if (deductions         is null) throw new ArgumentNullException(nameof(deductions));
            if (earningTypes       is null) throw new ArgumentNullException(nameof(earningTypes));
            if (deductionTypes     is null) throw new ArgumentNullException(nameof(deductionTypes));
            if (taxYear            is null) throw new ArgumentNullException(nameof(taxYear));
            if (statutorySettings  is null) throw new ArgumentNullException(nameof(statutorySettings));

            // The period date decides which deductions are active and is passed to the ETI
            // calculation; without one, today's date is used.
            var periodDate = payPeriodDate ?? DateTime.Today;

            var result    = new PayrollCalculationResult();
            // The hourly rate prices overtime only; it is 0 when HoursPerWeek is not positive,
            // which makes hour-based overtime 0, so that overtime is skipped.
            var hourlyRate = CalculateHourlyRate(employee);

            // ── GROSS PAY ────────────────────────────────────────────────
            var gross          = Round(employee.BasicSalary);
            // SARS uses total remuneration (taxable earnings) for PAYE — not basic salary only.
            var taxableIncome = Round(employee.BasicSalary);

            // Basic salary is always the first line, even when it is zero.
            result.Lines.Add(new PayrollCalculationLine
            {
                Code        = "BASIC",
                Description = "Basic Salary",
                Amount      = gross,
                IsEarning   = true
            });

            // Each earning is matched to its type by Id; an unknown type gets code "EARNING",
            // description "Earning", fixed-amount pay and full taxability.
            foreach (var earning in earnings)
            {
                var et = earningTypes.FirstOrDefault(e => e.Id == earning.EarningTypeId);
                decimal amount;
                var earnCode        = et?.Code ?? "EARNING";
                var earnDescription = et?.Description ?? "Earning";
                // Overtime is priced from hours only when the type is overtime and Hours is
                // positive; otherwise the stored Amount is paid. Example: 3 hrs × R100.00 × 1.5 =
                // R450.00.
                if (et?.IsOvertime == true && earning.Hours.HasValue && earning.Hours.Value > 0m)
                {
                    amount = Round(earning.Hours.Value * hourlyRate * et.OvertimeMultiplier);
                    earnDescription = BuildOvertimeDescription(et, earning.Hours.Value, hourlyRate, et.OvertimeMultiplier);
                }
                else
                {
                    amount = Round(earning.Amount);
                }
                // Zero amounts add no line; negative amounts are kept and reduce both gross and
                // taxable income.
                if (amount == 0m) continue;

                gross = Round(gross + amount);
                // TaxablePercentage is a fraction clamped to 0–1: a R1,000 earning at 0.8 adds
                // R800 to taxable income, and a value of 1.5 is treated as 1.
                var multiplier = et?.TaxablePercentage ?? 1m;
                if (multiplier < 0m) multiplier = 0m;
                if (multiplier > 1m) multiplier = 1m;
                taxableIncome = Round(taxableIncome + Round(amount * multiplier));

                result.Lines.Add(new PayrollCalculationLine
                {
                    Code        = earnCode,
                    Description = earnDescription,
                    Amount      = amount,
                    IsEarning   = true
                });
            }

            // ── DEDUCTIONS (employee-facing only) ─────────────────────────
            decimal otherDeductions = 0m;
            // A deduction becomes a line and counts toward otherDeductions only if it is active on
            // the period date, has a known type that is neither employer-only nor an
            // auto-calculated code, and has a positive effective instalment.
            foreach (var deduction in deductions)
            {
                if (!deduction.IsActiveOn(periodDate)) continue;

                var dt = deductionTypes.FirstOrDefault(d => d.Id == deduction.DeductionTypeId);
                if (dt is null || dt.IsEmployerOnly) continue;
                if (DeductionTypeCodes.IsAutoCalculated(dt.Code)) continue;

                var amount = Round(deduction.GetEffectiveInstalmentAmount(deduction.Amount));
                if (amount <= 0m) continue;

                otherDeductions = Round(otherDeductions + amount);

                // EmployeeDeductionId links the line back to the deduction record it came from.
                result.Lines.Add(new PayrollCalculationLine
                {
                    Code           = dt.Code,
                    Description    = dt.Description,
                    Amount         = amount,
                    IsDeduction    = true,
                    IsStatutory    = dt.IsStatutory,
                    EmployeeDeductionId = deduction.Id
                });
            }

            // ── PAYE (SARS annual method) ────────────────────────────────
            decimal paye = 0m;
            // PAYE stays 0 unless the employee is taxable and PAYE is enabled in settings.
            if (employee.IsTaxable && statutorySettings.EnablePaye)
            {
                // ── RETIREMENT FUND — Section 11F uses annual contributions ───
                var annualisationFactor = GetAnnualisationFactor(employee.PayFrequency);
                // Period taxable income is annualised by pay periods per year, e.g. R25,000
                // monthly × 12 = R300,000.
                var annualTaxable = Round(taxableIncome * annualisationFactor);

                // Retirement-fund contributions reduce the annual base before the bracket lookup.
                // The result is floored at 0, so contributions larger than income cannot give a
                // negative base.
                var rfDeductionCap = CalculateRetirementFundDeduction(
                    deductions, deductionTypes,
                    annualisationFactor, annualTaxable,
                    statutorySettings.RetirementFundTaxCapPercentage,
                    statutorySettings.RetirementFundTaxCapRands,
                    periodDate);

                var taxableIncomeAfterRf = Round(annualTaxable - rfDeductionCap);
                if (taxableIncomeAfterRf < 0m)
                    taxableIncomeAfterRf = 0m;

                // The annualisation factor also serves as the divisor that turns annual tax back
                // into one period's tax.
                paye = CalculatePeriodPaye(taxableIncomeAfterRf, taxYear, employee, annualisationFactor);

                // The credit needs both HasMedicalAid and a supplied credit table. It is a monthly
                // figure, converted to the pay period and subtracted after rebates, with PAYE
                // floored at 0.
                if (employee.HasMedicalAid && medicalTaxCredit is not null)
                {
                    var mtcMonthly = CalculateMedicalTaxCredit(
                        employee.NumberOfMedicalAidDependants, medicalTaxCredit);
                    paye = Math.Max(0m, Round(paye - ConvertFromMonthly(mtcMonthly, employee.PayFrequency)));
                }
            }

            // ── UIF ──────────────────────────────────────────────────────
            decimal uifEmployee = 0m;
            decimal uifEmployer = 0m;
            // UIF uses the monthly equivalent of gross so the monthly ceiling applies alike to
            // weekly and fortnightly staff; each share is then converted back to one period.
            if (employee.IsUifApplicable)
            {
                var monthlyGrossForUif = ConvertToMonthlyEquivalent(gross, employee.PayFrequency);
                uifEmployee = ConvertFromMonthly(CalculateUif(monthlyGrossForUif,
                    statutorySettings.UifMonthlyCeiling,
                    statutorySettings.UifEmployeePercentage), employee.PayFrequency);
                uifEmployer = ConvertFromMonthly(CalculateUif(monthlyGrossForUif,
                    statutorySettings.UifMonthlyCeiling,
                    statutorySettings.UifEmployerPercentage), employee.PayFrequency);
            }

            // ── SDL ──────────────────────────────────────────────────────
            var sdl = employee.IsSdlApplicable
                ? CalculateSdl(gross, statutorySettings.SdlPercentage)
                : 0m;

            // ── ETI ──────────────────────────────────────────────────────
            decimal eti = 0m;
            // ETI needs both the settings switch and employee eligibility; it is computed on
            // monthly-equivalent gross and converted to the period.
            if (statutorySettings.EtiEnabled && employee.IsEtiEligible)
            {
                var monthlyGrossForEti = ConvertToMonthlyEquivalent(gross, employee.PayFrequency);
                eti = ConvertFromMonthly(
                    _eti.Calculate(employee, monthlyGrossForEti, periodDate, statutorySettings.EtiEnabled),
                    employee.PayFrequency);
            }

            // ── ASSIGN TO RESULT ────────────────────────────────────────
            result.GrossPay          = Round(gross);
            result.TaxableIncome     = Round(taxableIncome);
            result.Paye              = Round(paye);
            result.UifEmployee       = Round(uifEmployee);
            result.UifEmployer       = Round(uifEmployer);
            result.SdlEmployer       = Round(sdl);
            result.EtiAmount         = Round(eti);
            result.OtherDeductions   = Round(otherDeductions);
            // Only PAYE, employee UIF and other deductions reduce pay; employer UIF, SDL and ETI
            // are recorded but leave net pay unchanged. Net pay has no floor, so deductions above
            // gross give a negative figure.
            result.TotalDeductions   = Round(paye + uifEmployee + otherDeductions);
            result.NetPay            = Round(gross - result.TotalDeductions);

            // ── STATUTORY LINES ─────────────────────────────────────────
            result.Lines.Add(new PayrollCalculationLine { Code = DESC_PAYE, Description = DESC_PAYE, Amount = result.Paye, IsDeduction = true, IsStatutory = true });
            // Like the PAYE line, the UIF and SDL lines are always added, even at zero, using the
            // rounded result values.
            result.Lines.Add(new PayrollCalculationLine { Code = "UIF_EMP", Description = DESC_UIF_EMPLOYEE, Amount = result.UifEmployee, IsDeduction = true, IsStatutory = true });
            result.Lines.Add(new PayrollCalculationLine { Code = "UIF_CO", Description = DESC_UIF_EMPLOYER, Amount = result.UifEmployer, IsEmployerContribution = true, IsStatutory = true });
            result.Lines.Add(new PayrollCalculationLine { Code = "SDL_CO", Description = DESC_SDL_EMPLOYER, Amount = result.SdlEmployer, IsEmployerContribution = true, IsStatutory = true });
            // ETI appears only when positive, so a payslip without the credit carries no ETI line.
            if (result.EtiAmount > 0m)
                result.Lines.Add(new PayrollCalculationLine { Code = "ETI_CO", Description = DESC_ETI, Amount = result.EtiAmount, IsEmployerContribution = true, IsStatutory = true });

            return result;
        }

        /// <summary>
        /// Converts basic salary to a monthly equivalent and divides it by monthly hours
        /// (HoursPerWeek × WeeksPerMonth). Example: R17,333.32 monthly at 40 hrs/week gives
        /// 17,333.32 / 173.3332 = R100.00. It is public so run-level estimates price overtime the
        /// same way.
        /// </summary>
        public static decimal CalculateHourlyRate(Employee employee)
        {
            if (employee.HoursPerWeek <= 0)
                return 0m;

            return Round(ConvertToMonthlyEquivalent(employee.BasicSalary, employee.PayFrequency) / (employee.HoursPerWeek * WeeksPerMonth));
        }

        /// <summary>
        /// SARS hourly rate constant: ~4.33333 weeks per month.
        /// </summary>
        private const decimal WeeksPerMonth = 4.33333m;

        /// <summary>
        /// Night shift gets 12 daily and 42 weekly hours; every other value, including the rotating
        /// three-shift pattern, gets 8 and 40.
        /// </summary>
        public static (decimal DailyHours, decimal WeeklyHours) GetDefaultHoursForShift(ShiftType shiftType)
        {
            return shiftType switch
            {
                ShiftType.Standard  => (8m,  40m),
                ShiftType.NightShift => (12m, 42m),
                ShiftType.ThreeShiftRotating => (8m, 40m),
                _                   => (8m,  40m)
            };
        }

        /// <summary>
        /// Produces text such as "Overtime (3 hrs × R100.00 × 1.5×)": hours drop trailing zeros,
        /// the rate shows two decimals with group separators in the current culture, and the
        /// multiplier shows one decimal.
        /// </summary>
        private static string BuildOvertimeDescription(EarningType et, decimal hours, decimal hourlyRate, decimal multiplier)
        {
            return $"{et.Description} ({hours:0.##} hrs × R{hourlyRate:N2} × {multiplier:0.0}×)";
        }

        // ── ANNUALISATION ──────────────────────────────────────────────────

        private static int GetAnnualisationFactor(PayFrequency frequency) =>
            frequency switch
            {
                PayFrequency.Weekly      => 52,
                PayFrequency.Fortnightly => 26,
                _                        => 12
            };

        /// <summary>
        /// Weekly and fortnightly amounts scale by 52/12 and 26/12, e.g. R1,000 weekly → R4,333.33;
        /// monthly and any other frequency pass through unrounded.
        /// </summary>
        private static decimal ConvertToMonthlyEquivalent(decimal amount, PayFrequency frequency) =>
            frequency switch
            {
                PayFrequency.Weekly      => Round(amount * 52m / 12m),
                PayFrequency.Fortnightly => Round(amount * 26m / 12m),
                _                        => amount
            };

        /// <summary>A monthly amount (UIF, ETI, medical tax credit) for one pay period of the given frequency.</summary>
        private static decimal ConvertFromMonthly(decimal monthlyAmount, PayFrequency frequency) =>
            frequency == PayFrequency.Monthly
                ? monthlyAmount
                : Round(monthlyAmount * 12m / GetAnnualisationFactor(frequency));

        // ── RETIREMENT FUND ────────────────────────────────────────────────

        private static readonly string[] RetirementFundCodes =
            { "PENSION", "PROVIDENT", "RA" };

        /// <summary>
        /// Sums this period's active employee contributions under the PENSION, PROVIDENT or RA
        /// codes and annualises them. It returns the smallest of that total, the percentage cap and
        /// the rand cap. capPercentage is multiplied directly, so it is a fraction. Example: R1,500
        /// monthly → R18,000; 0.275 × R300,000 = R82,500; with a R350,000 cap the result is
        /// R18,000. annualGross receives the annualised taxable income.
        /// </summary>
        private static decimal CalculateRetirementFundDeduction(
            IReadOnlyList<EmployeeDeduction> deductions,
            IReadOnlyList<DeductionType>     deductionTypes,
            int                 annualisationFactor,
            decimal             annualGross,
            decimal             capPercentage,
            decimal             capRands,
            DateTime            periodDate)
        {
            decimal periodTotal = 0m;

            foreach (var deduction in deductions)
            {
                if (!deduction.IsActiveOn(periodDate)) continue;

                var dt = deductionTypes.FirstOrDefault(d => d.Id == deduction.DeductionTypeId);
                if (dt is null || dt.IsEmployerOnly) continue;
                // Codes are matched exactly, case included, against RetirementFundCodes.
                if (!RetirementFundCodes.Contains(dt.Code)) continue;

                var amount = Round(deduction.GetEffectiveInstalmentAmount(deduction.Amount));
                if (amount <= 0m) continue;

                periodTotal = Round(periodTotal + amount);
            }

            if (periodTotal == 0m) return 0m;

            var annualContribution = Round(periodTotal * annualisationFactor);
            var percentageCap = Round(annualGross * capPercentage);
            return Math.Min(annualContribution, Math.Min(percentageCap, capRands));
        }

        /// <summary>
        /// Adds the first-dependant credit when there is at least one dependant, plus the
        /// additional credit for each dependant after the first. Example: 3 dependants → main +
        /// first + 2 × additional.
        /// </summary>
        private static decimal CalculateMedicalTaxCredit(int numberOfDependants, SarsMedicalTaxCredit mtc)
        {
            decimal monthlyMtc = mtc.MainMemberCredit;
            if (numberOfDependants >= 1) monthlyMtc = Round(monthlyMtc + mtc.FirstDependantCredit);
            if (numberOfDependants >= 2) monthlyMtc = Round(monthlyMtc + (numberOfDependants - 1) * mtc.AdditionalDependantCredit);
            return Round(monthlyMtc);
        }

        /// <summary>
        /// SARS annual PAYE method. Returns the annual tax for one pay period (divided by 12, 26 or 52).
        /// </summary>
        private static decimal CalculatePeriodPaye(
            decimal              annualTaxableIncome,
            SarsTaxYear          taxYear,
            Employee             employee,
            int                  periodsPerYear)
        {
            // Without any brackets, PAYE is 0.
            if (taxYear.Brackets is null || taxYear.Brackets.Count == 0)
                return 0m;

            // Brackets are tried in SortOrder, and the first whose inclusive range contains the
            // income wins; a null upper bound is open-ended. Income outside every bracket gives 0.
            var bracket = taxYear.Brackets
                .OrderBy(b => b.SortOrder)
                .FirstOrDefault(b => annualTaxableIncome >= b.AnnualIncomeFrom
                    && (b.AnnualIncomeTo is null || annualTaxableIncome <= b.AnnualIncomeTo));
            if (bracket is null) return 0m;

            // Percentage is a whole number. Example: base R40,000, AmountAbove R200,000, 25%,
            // income R300,000 → R65,000; less a R15,000 rebate → R50,000; / 12 → R4,166.67.
            decimal annualTax = bracket.BaseTaxAmount + (annualTaxableIncome - bracket.AmountAbove) * (bracket.Percentage / 100m);

            annualTax -= taxYear.PrimaryRebate;

            // Rebates stack: age 65 and over adds the secondary rebate, 75 and over the tertiary
            // as well. Tax is floored at 0 before it is divided per period.
            var age = CalculateAge(employee);
            if (age >= 65) annualTax -= taxYear.SecondaryRebate;
            if (age >= 75) annualTax -= taxYear.TertiaryRebate;
            if (annualTax < 0m) annualTax = 0m;

            return Round(annualTax / periodsPerYear);
        }

        /// <summary>
        /// Reads a birth date from the first six characters of IdNumber as YYMMDD; years up to 29
        /// map to the 2000s, the rest to the 1900s. A missing, short or non-numeric value, or an
        /// impossible date, gives age 0, which earns no age rebate. Age is measured against the
        /// current date.
        /// </summary>
        private static int CalculateAge(Employee employee)
        {
            if (string.IsNullOrWhiteSpace(employee.IdNumber) || employee.IdNumber.Length < 6)
                return 0;

            if (!int.TryParse(employee.IdNumber.Substring(0, 2), out var yy)) return 0;
            if (!int.TryParse(employee.IdNumber.Substring(2, 2), out var mm)) return 0;
            if (!int.TryParse(employee.IdNumber.Substring(4, 2), out var dd)) return 0;

            var century = yy <= 29 ? 2000 : 1900;
            try
            {
                var birthDate = new DateTime(century + yy, mm, dd);
                var today = DateTime.Today;
                var age = today.Year - birthDate.Year;
                // One year is subtracted when this year's birthday is still ahead.
                if (birthDate.AddYears(age) > today) age--;
                return age;
            }
            catch
            {
                return 0;
            }
        }

        // ── UIF ────────────────────────────────────────────────────────────

        private static decimal CalculateUif(decimal monthlyRemuneration, decimal monthlyCeiling, decimal percentage)
        {
            // A non-positive ceiling or percentage disables UIF. Example: R20,000 capped at a
            // R15,000 ceiling × 1% = R150.00.
            if (monthlyCeiling <= 0m || percentage <= 0m)
                return 0m;

            var cappedBase = Math.Min(monthlyRemuneration, monthlyCeiling);
            return Round(cappedBase * (percentage / 100m));
        }

        // ── SDL ────────────────────────────────────────────────────────────

        private static decimal CalculateSdl(decimal monthlyRemuneration, decimal percentage)
        {
            // SDL is a flat percentage of the amount passed in, with no ceiling; a non-positive
            // percentage gives 0.
            return percentage <= 0m ? 0m : Round(monthlyRemuneration * (percentage / 100m));
        }

        // ── UTILITY ────────────────────────────────────────────────────────

        private static decimal Round(decimal value)
        {
            // Rounds to cents with midpoints away from zero, e.g. 2.345 → 2.35 and -2.345 → -2.35,
            // rather than the banker's rounding that Math.Round uses by default.
            return Math.Round(value, 2, MidpointRounding.AwayFromZero);
        }
    }
}
