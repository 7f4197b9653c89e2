/*
 * Works out a termination payout from an employee's start date and BasicSalary, which is treated
 * as a monthly amount. A weekly rate is derived first and drives both parts: severance, paid only
 * for retrenchment with at least one completed year, and notice pay, which applies whatever the
 * reason. The two period helpers are public and static, so service length can be computed
 * separately.
 */
using PayrollSystem.Domain.Entities;
using PayrollSystem.Domain.Enums;

namespace PayrollSystem.Application.Services;

public sealed class SeveranceCalculator
{
    private static readonly decimal WeeksPerYear = 52m;
    private static readonly decimal MonthsPerYear = 12m;

    public SeveranceResult Calculate(Employee employee, DateTime terminationDate, TerminationReason reason)
    {
        if (employee is null)
        {
            throw new ArgumentNullException(nameof(employee));
        }

        var qualifiesForSeverance = reason == TerminationReason.Retrenchment;
        var completedYears = CompletedYears(employee.StartDate, terminationDate);
        // Converts monthly pay to weekly pay, e.g. 13,000 × 12 / 52 = 3,000.00, rounded to cents
        // before any later multiplication.
        var weeklyRate = Round(employee.BasicSalary * MonthsPerYear / WeeksPerYear);

        // One week's pay per completed year, e.g. 3,000 × 5 = 15,000; less than one year, or any
        // reason other than retrenchment, gives 0.
        var severancePay = qualifiesForSeverance && completedYears >= 1
            ? Round(weeklyRate * completedYears)
            : 0m;

        var noticeWeeks = GetNoticePeriodWeeks(employee.StartDate, terminationDate);
        var noticePay = Round(weeklyRate * noticeWeeks);

        return new SeveranceResult
        {
            QualifiesForSeverance = qualifiesForSeverance,
            CompletedYears = completedYears,
            WeeklyRate = weeklyRate,
            SeverancePay = severancePay,
            NoticePeriodWeeks = noticeWeeks,
            NoticePay = noticePay,
            TaxNote = qualifiesForSeverance && severancePay > 0m
                ? "Severance pay: first R500,000 lifetime exempt. Apply for a SARS tax directive before the final pay run."
                : string.Empty
        };
    }

    public static int CompletedYears(DateTime startDate, DateTime endDate)
    {
        if (endDate <= startDate)
        {
            return 0;
        }

        var years = endDate.Year - startDate.Year;
        // Drops a year if the anniversary has not been reached yet: a start of 2020-06-15 and an
        // end of 2025-06-14 give 5 - 1 = 4.
        if (endDate < startDate.AddYears(years))
        {
            years--;
        }

        return Math.Max(0, years);
    }

    public static int GetNoticePeriodWeeks(DateTime startDate, DateTime endDate)
    {
        if (endDate <= startDate)
        {
            return 1;
        }

        // Whole months, minus one when the end day-of-month falls before the start day: 15 Jan to
        // 14 Jul gives 6 - 1 = 5 months, which is 1 week.
        var months = (endDate.Year - startDate.Year) * 12
                     + (endDate.Month - startDate.Month)
                     + (endDate.Day >= startDate.Day ? 0 : -1);

        // Under 6 months gives 1 week, 6 to 11 months gives 2, and 12 or more gives 4; an end on
        // or before the start also gives 1 week.
        if (months < 6)
        {
            return 1;
        }

        if (months < 12)
        {
            return 2;
        }

        return 4;
    }

    /// <summary>
    /// Midpoints round away from zero, so 0.005 becomes 0.01 rather than the banker's-rounding
    /// result of 0.00.
    /// </summary>
    private static decimal Round(decimal value) =>
        Math.Round(value, 2, MidpointRounding.AwayFromZero);
}

public sealed class SeveranceResult
{
    public bool QualifiesForSeverance { get; init; }

    public int CompletedYears { get; init; }

    public decimal WeeklyRate { get; init; }

    public decimal SeverancePay { get; init; }

    public int NoticePeriodWeeks { get; init; }

    public decimal NoticePay { get; init; }

    /// <summary>
    /// Computed on read from the two parts, so it always equals their sum.
    /// </summary>
    public decimal TotalFinalPayment => SeverancePay + NoticePay;

    public string TaxNote { get; init; } = string.Empty;
}
