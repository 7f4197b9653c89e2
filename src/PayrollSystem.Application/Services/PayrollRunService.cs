/*
 * Runs payroll for a whole pay period. It fixes the period's reference date at the month's last
 * day and builds a medical tax credit table from the tax year. It then decides once, from an
 * annual payroll estimate, whether SDL is suppressed for every employee. Each employee is passed
 * to the shared PayrollCalculator, and the result is copied into a PayrollRunItem with payslip
 * lines, all keyed by new Guids.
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
    public sealed class PayrollRunService
    {
        /// <summary>
        /// The calculator is required and is reused for every employee in a run.
        /// </summary>
        private readonly PayrollCalculator _calculator;

        public PayrollRunService(PayrollCalculator calculator)
        {
            _calculator = calculator ?? throw new ArgumentNullException(nameof(calculator));
        }

        /// <summary>
        /// Employees missing from earningsMap or deductionsMap are paid with no earnings or
        /// deductions. An estimatedAnnualPayroll of zero or less triggers an internal estimate,
        /// which is used only for the SDL threshold.
        /// </summary>
        public PayrollRun ExecutePayrollRun(
            PayPeriod                                                    period,
            IReadOnlyList<Employee>                                    employees,
            IReadOnlyDictionary<Guid, List<EmployeeEarning>>             earningsMap,
            IReadOnlyDictionary<Guid, List<EmployeeDeduction>>           deductionsMap,
            IReadOnlyList<EarningType>                                 earningTypes,
            IReadOnlyList<DeductionType>                               deductionTypes,
            SarsTaxYear                                                taxYear,
            StatutorySettings                                          statutorySettings,
            decimal                                                    estimatedAnnualPayroll = 0m)
        {
            if (period            is null) throw new ArgumentNullException(nameof(period));
            if (employees         is null) throw new ArgumentNullException(nameof(employees));
            if (earningsMap       is null) throw new ArgumentNullException(nameof(earningsMap));
            if (deductionsMap     is null) throw new ArgumentNullException(nameof(deductionsMap));
            if (earningTypes      is null) throw new ArgumentNullException(nameof(earningTypes));
            if (deductionTypes    is null) throw new ArgumentNullException(nameof(deductionTypes));
            if (taxYear           is null) throw new ArgumentNullException(nameof(taxYear));
            if (statutorySettings is null) throw new ArgumentNullException(nameof(statutorySettings));

            // The month's last day is the reference date, e.g. February 2024 → 29 February 2024;
            // it is passed to the calculator for deduction activity and ETI.
            var periodDate = new DateTime(period.Year, period.Month, DateTime.DaysInMonth(period.Year, period.Month));

            // Build medical tax credit from tax year properties
            SarsMedicalTaxCredit? medicalTaxCredit = null;
            // A credit table is built only when the main-member credit is positive; otherwise null
            // is passed and no employee receives a medical credit.
            if (taxYear.MtcMainMember > 0m)
            {
                medicalTaxCredit = new SarsMedicalTaxCredit
                {
                    Id                          = Guid.Empty,
                    SarsTaxYearId               = taxYear.Id,
                    MainMemberCredit            = taxYear.MtcMainMember,
                    FirstDependantCredit        = taxYear.MtcFirstDependant,
                    AdditionalDependantCredit   = taxYear.MtcAdditionalDependant
                };
            }

            // Estimate annual payroll for SDL threshold from gross wages + earnings
            if (estimatedAnnualPayroll <= 0m)
            {
                estimatedAnnualPayroll = EstimateAnnualPayroll(employees, earningsMap, earningTypes);
            }

            // SDL is suppressed for the whole run only when a positive threshold is set and the
            // estimate falls below it; a zero threshold never suppresses.
            var suppressSdl = statutorySettings.SdlAnnualPayrollThreshold > 0m
                && estimatedAnnualPayroll < statutorySettings.SdlAnnualPayrollThreshold;

            var run = new PayrollRun
            {
                Id            = Guid.NewGuid(),
                PayPeriodId   = period.Id,
                RunDateUtc    = DateTime.UtcNow,
                IsFinalised   = false
            };

            foreach (var employee in employees)
            {
                var earnings   = earningsMap.ContainsKey(employee.Id)   ? earningsMap[employee.Id] : new List<EmployeeEarning>();
                var deductions = deductionsMap.ContainsKey(employee.Id) ? deductionsMap[employee.Id] : new List<EmployeeDeduction>();

                // Suppression swaps in a copy with IsSdlApplicable false, leaving the caller's
                // Employee unchanged; employees already exempt pass through as they are.
                var payrollEmployee = suppressSdl && employee.IsSdlApplicable
                    ? CloneWithSdlSuppressed(employee)
                    : employee;

                var result = _calculator.CalculateMonthlyPayroll(
                    payrollEmployee, earnings, deductions, earningTypes, deductionTypes,
                    taxYear, statutorySettings, medicalTaxCredit,
                    periodDate);

                // The item keeps the original employee's Id and takes gross, total deductions and
                // net pay from the result.
                var item = new PayrollRunItem
                {
                    Id                          = Guid.NewGuid(),
                    PayrollRunId                = run.Id,
                    EmployeeId                  = employee.Id,
                    GrossPay                    = result.GrossPay,
                    TotalDeductions             = result.TotalDeductions,
                    NetPay                      = result.NetPay
                };

                // Each calculation line becomes a payslip line in the same order, carrying its
                // flags and its deduction link.
                foreach (var line in result.Lines)
                {
                    item.Lines.Add(new PayslipLine
                    {
                        Id                       = Guid.NewGuid(),
                        PayrollRunItemId         = item.Id,
                        Description              = line.Description,
                        Amount                   = line.Amount,
                        IsEarning                = line.IsEarning,
                        IsDeduction              = line.IsDeduction,
                        IsEmployerContribution   = line.IsEmployerContribution,
                        IsStatutory              = line.IsStatutory,
                        EmployeeDeductionId     = line.EmployeeDeductionId
                    });
                }

                run.Items.Add(item);
            }

            // A run with no items, such as one for an empty employee list, stays unfinalised.
            run.IsFinalised = run.Items.Count > 0;
            return run;
        }

        /// <summary>
        /// Copies the listed Employee properties into a new instance and forces IsSdlApplicable to
        /// false; suppressed employees reach the calculator with only these properties set.
        /// </summary>
        private static Employee CloneWithSdlSuppressed(Employee source)
        {
            return new Employee
            {
                Id                          = source.Id,
                EmployeeNumber             = source.EmployeeNumber,
                FirstName                  = source.FirstName,
                LastName                   = source.LastName,
                IdNumber                   = source.IdNumber,
                TaxNumber                  = source.TaxNumber,
                UifNumber                  = source.UifNumber,
                Email                      = source.Email,
                StartDate                  = source.StartDate,
                EndDate                    = source.EndDate,
                EmployeeType               = source.EmployeeType,
                PayFrequency               = source.PayFrequency,
                ShiftType                  = source.ShiftType,
                HoursPerDay                = source.HoursPerDay,
                HoursPerWeek               = source.HoursPerWeek,
                BasicSalary                = source.BasicSalary,
                IsTaxable                  = source.IsTaxable,
                IsUifApplicable            = source.IsUifApplicable,
                IsSdlApplicable            = false,
                IsEtiEligible              = source.IsEtiEligible,
                HasMedicalAid              = source.HasMedicalAid,
                NumberOfMedicalAidDependants = source.NumberOfMedicalAidDependants,
                NmwSector                  = source.NmwSector,
                IsActive                   = source.IsActive,
                CreatedUtc                 = source.CreatedUtc
            };
        }

        /// <summary>
        /// Annualises each employee's basic salary plus all listed earnings as monthly equivalents
        /// × 12, e.g. R1,000 weekly basic → R4,333.33 × 12 = R51,999.96. Overtime with positive
        /// hours is priced with the calculator's hourly rate, and other earnings use Amount.
        /// Employees without a map entry add basic salary only.
        /// </summary>
        private static decimal EstimateAnnualPayroll(
            IReadOnlyList<Employee> employees,
            IReadOnlyDictionary<Guid, List<EmployeeEarning>> earningsMap,
            IReadOnlyList<EarningType> earningTypes)
        {
            decimal total = 0m;
            foreach (var emp in employees)
            {
                var monthly = ConvertToMonthlyEquivalent(emp.BasicSalary, emp.PayFrequency);
                if (earningsMap.TryGetValue(emp.Id, out var empEarnings))
                {
                    foreach (var earning in empEarnings)
                    {
                        var et = earningTypes.FirstOrDefault(e => e.Id == earning.EarningTypeId);
                        decimal amount = earning.Amount;
                        if (et?.IsOvertime == true && earning.Hours.HasValue && earning.Hours.Value > 0)
                        {
                            amount = earning.Hours.Value
                                * PayrollCalculator.CalculateHourlyRate(emp)
                                * et.OvertimeMultiplier;
                        }

                        // Each earning is converted with the employee's pay frequency before it is
                        // added, so weekly earnings also scale by 52/12.
                        monthly += ConvertToMonthlyEquivalent(amount, emp.PayFrequency);
                    }
                }
                total += monthly * 12m;
            }
            return Round(total);
        }

        /// <summary>
        /// Uses the same scaling as the calculator's private helper, so estimates match its monthly
        /// equivalents.
        /// </summary>
        private static decimal ConvertToMonthlyEquivalent(decimal amount, PayFrequency frequency) =>
            frequency switch
            {
                PayFrequency.Weekly      => Round(amount * 52m / 12m),
                PayFrequency.Fortnightly => Round(amount * 26m / 12m),
                _                        => amount
            };

        /// <summary>
        /// Rounds to cents with midpoints away from zero, matching the calculator.
        /// </summary>
        private static decimal Round(decimal value) =>
            Math.Round(value, 2, MidpointRounding.AwayFromZero);
    }
}
