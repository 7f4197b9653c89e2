/*
 * Maps payslip line descriptions to IRP5 source codes and judges whether an unmapped line matters.
 * Earnings and deductions are each resolved in the same order: a few fixed descriptions first,
 * then configured types matched case-insensitively on their whole description, then keyword or
 * prefix fallbacks. IsReportableEmployeeDeduction decides whether a deduction without a code needs
 * one, and HasUnmappedReportableLines applies it to flag lines still missing a code. The only
 * shared state is a static read-only set, so the methods can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PayrollSystem.Domain.Entities;

namespace PayrollSystem.Application.Services;

/// <summary>
/// Resolves SARS IRP5 source codes for payslip lines — centralised for e@syFile and compliance checks.
/// </summary>
public static class Irp5SourceCodeResolver
{
    /// <summary>
    /// Case-insensitive set of whole deduction descriptions treated as not reportable; the match is
    /// on the full string, so "Union Fees (monthly)" is not in it.
    /// </summary>
    private static readonly HashSet<string> NonReportableDeductionDescriptions = new(StringComparer.OrdinalIgnoreCase)
    {
        "Staff Loan Repayment",
        "Salary Advance Repayment",
        "Garnishee Order",
        "Employment Administration Order (EAO)",
        "Maintenance Order",
        "Child / Spouse Maintenance",
        "SARS IT88 Tax Appointment",
        "Union Membership",
        "Union Fees",
        "Funeral Cover",
        "Group Life Insurance",
        "Income Protection",
        "Canteen Deduction",
        "Uniform Deduction",
        "Housing Rental Deduction",
        "Bargaining Council Levy (employee)",
        "Other Deduction"
    };

    public static string? ResolveEarningSourceCode(
        string? description,
        IReadOnlyList<EarningType> earningTypes)
    {
        if (string.IsNullOrWhiteSpace(description))
        {
            return null;
        }

        // These fixed descriptions are checked before the configured types, so a configured "Basic
        // Salary" type with a different code is never consulted.
        if (string.Equals(description, "Basic Salary", StringComparison.OrdinalIgnoreCase))
        {
            return "3601";
        }

        if (string.Equals(description, "Commission", StringComparison.OrdinalIgnoreCase))
        {
            return "3606";
        }

        if (string.Equals(description, "Bonus", StringComparison.OrdinalIgnoreCase))
        {
            return "3605";
        }

        // Collects every configured type whose description equals the line's description, keeping
        // the order of earningTypes.
        var matches = earningTypes
            .Where(e => string.Equals(e.Description, description, StringComparison.OrdinalIgnoreCase))
            .ToList();

        // The first exact match that has a non-blank code wins. For example, with two "Travel"
        // types whose codes are blank and "3701", the result is "3701".
        var withCode = matches.FirstOrDefault(e => !string.IsNullOrWhiteSpace(e.Irp5SourceCode));
        if (withCode != null)
        {
            return withCode.Irp5SourceCode;
        }

        var named = matches.FirstOrDefault();
        if (!string.IsNullOrWhiteSpace(named?.Irp5SourceCode))
        {
            return named.Irp5SourceCode;
        }

        // e.g. "Overtime x1.5" vs configured "Overtime x1.5 (Hourly)"
        var prefixMatch = earningTypes
            .Where(e => e.IsOvertime)
            .OrderByDescending(e => e.Description.Length)
            .FirstOrDefault(e => description.StartsWith(e.Description, StringComparison.OrdinalIgnoreCase)
                || e.Description.StartsWith(description, StringComparison.OrdinalIgnoreCase));

        // Matches only overtime types, in either direction of prefix, and prefers the longest
        // configured description. "Overtime x1.5" matches both "Overtime" and "Overtime x1.5
        // (Hourly)", and the longer one is chosen; if that type has a blank code, 3607 is
        // returned.
        if (prefixMatch != null)
        {
            return string.IsNullOrWhiteSpace(prefixMatch.Irp5SourceCode)
                ? "3607"
                : prefixMatch.Irp5SourceCode;
        }

        // This is null when no type matched exactly; otherwise it is the blank code of the first
        // exact match.
        return named?.Irp5SourceCode;
    }

    /// <summary>
    /// PAYE and employee UIF get fixed codes, then the first configured type with the same
    /// description is used if its code is set, then pension or medical aid descriptions that
    /// mention "Employee" get keyword codes.
    /// </summary>
    public static string? ResolveDeductionSourceCode(
        string? description,
        IReadOnlyList<DeductionType> deductionTypes)
    {
        if (string.IsNullOrWhiteSpace(description))
        {
            return null;
        }

        if (string.Equals(description, "PAYE", StringComparison.OrdinalIgnoreCase))
        {
            return "4102";
        }

        // "UIF - Employee" resolves to 4141, but "UIF Employee/Employer" does not, because the
        // helper rejects any description that mentions "Employer".
        if (IsUifEmployeeDescription(description))
        {
            return "4141";
        }

        // Unlike the earnings path, only the first exact match is looked at, so a later duplicate
        // that carries a code is never reached.
        var match = deductionTypes.FirstOrDefault(d =>
            string.Equals(d.Description, description, StringComparison.OrdinalIgnoreCase));

        if (!string.IsNullOrWhiteSpace(match?.Irp5SourceCode))
        {
            return match.Irp5SourceCode;
        }

        // Keyword fallback, used only when no configured code was found: "Pension Fund Employee"
        // gives 4001.
        if (description.Contains("Pension", StringComparison.OrdinalIgnoreCase) &&
            description.Contains("Employee", StringComparison.OrdinalIgnoreCase))
        {
            return "4001";
        }

        if (description.Contains("Medical Aid", StringComparison.OrdinalIgnoreCase) &&
            description.Contains("Employee", StringComparison.OrdinalIgnoreCase))
        {
            return "4005";
        }

        return match?.Irp5SourceCode;
    }

    /// <summary>
    /// Returns false for blank descriptions, for descriptions listed in the set, and for any
    /// description mentioning "Employer" or "Company Contribution". Every other description,
    /// including ones it does not recognise, counts as reportable.
    /// </summary>
    public static bool IsReportableEmployeeDeduction(string? description)
    {
        if (string.IsNullOrWhiteSpace(description))
        {
            return false;
        }

        if (NonReportableDeductionDescriptions.Contains(description))
        {
            return false;
        }

        if (description.Contains("Employer", StringComparison.OrdinalIgnoreCase) ||
            description.Contains("Company Contribution", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Skips zero-amount lines and lines that already have a code. It returns true at the first
    /// remaining earning, or at the first remaining deduction judged reportable. Empty input gives
    /// false, and a negative amount is not skipped.
    /// </summary>
    public static bool HasUnmappedReportableLines(
        IEnumerable<(string Description, string? SourceCode, decimal Amount, bool IsEarning)> lines)
    {
        foreach (var line in lines)
        {
            if (line.Amount == 0m || !string.IsNullOrWhiteSpace(line.SourceCode))
            {
                continue;
            }

            if (line.IsEarning)
            {
                return true;
            }

            if (IsReportableEmployeeDeduction(line.Description))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Requires both "UIF" and "Employee" to appear and "Employer" to be absent, all
    /// case-insensitive.
    /// </summary>
    private static bool IsUifEmployeeDescription(string description) =>
        description.Contains("UIF", StringComparison.OrdinalIgnoreCase) &&
        description.Contains("Employee", StringComparison.OrdinalIgnoreCase) &&
        !description.Contains("Employer", StringComparison.OrdinalIgnoreCase);
}
