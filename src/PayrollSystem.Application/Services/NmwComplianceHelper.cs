/*
 * Checks an employee's hourly pay against the minimum wage for their sector. IsBelowMinimumWage
 * takes the hourly rate from PayrollCalculator and the sector minimum from settings. It falls back
 * to built-in rates when settings, or the relevant value, is null.
 */
using PayrollSystem.Domain.Entities;
using PayrollSystem.Domain.Enums;

namespace PayrollSystem.Application.Services;

public static class NmwComplianceHelper
{
    public static decimal GetApplicableHourlyRate(Employee employee, StatutorySettings? settings)
    {
        if (employee.HoursPerWeek <= 0)
        {
            return 0;
        }

        return PayrollCalculator.CalculateHourlyRate(employee);
    }

    /// <summary>
    /// Any sector not listed explicitly uses the general national minimum.
    /// </summary>
    public static decimal GetMinimumHourlyRate(NmwSector sector, StatutorySettings? settings)
    {
        return sector switch
        {
            NmwSector.DomesticWorker => settings?.NmwDomesticWorker ?? 27.58m,
            NmwSector.FarmWorker => settings?.NmwFarmWorker ?? 28.79m,
            NmwSector.ExpandedPublicWorks => settings?.NmwExpandedPublicWorks ?? 15.16m,
            _ => settings?.NationalMinimumWage ?? 28.79m
        };
    }

    public static string GetSectorLabel(NmwSector sector) => sector switch
    {
        NmwSector.DomesticWorker => "Domestic worker",
        NmwSector.FarmWorker => "Farm worker",
        NmwSector.ExpandedPublicWorks => "Expanded Public Works Programme",
        _ => "General worker"
    };

    public static bool IsBelowMinimumWage(Employee employee, StatutorySettings? settings, out decimal effectiveHourlyRate, out decimal minimumHourlyRate)
    {
        effectiveHourlyRate = GetApplicableHourlyRate(employee, settings);
        minimumHourlyRate = GetMinimumHourlyRate(employee.NmwSector, settings);

        // An employee with no positive weekly hours gets a rate of 0 and is reported as not below
        // the minimum; the out parameters are still set.
        if (effectiveHourlyRate <= 0)
        {
            return false;
        }

        return effectiveHourlyRate < minimumHourlyRate;
    }
}
