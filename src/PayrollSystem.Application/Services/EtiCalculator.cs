/*
 * Works out the monthly Employment Tax Incentive amount for one employee. Calculate returns zero
 * unless ETI is enabled, the employee is flagged eligible, the age derived from the ID number is
 * 18 to 29, pay is positive and below 7,500, and the pay period falls in months 1 to 24 of
 * employment. Otherwise it picks a band by pay and scales the amount by whether the employee is in
 * the first or second twelve months. The two public static helpers supply the age and the month
 * count.
 */
using PayrollSystem.Domain.Entities;

namespace PayrollSystem.Application.Services;

/// <summary>
/// SARS Employment Tax Incentive — monthly calculation for youth employees aged 18–29.
/// </summary>
public sealed class EtiCalculator
{
    private static readonly decimal WageCap = 7_500m;
    private static readonly decimal MidBandStart = 2_000m;
    private static readonly decimal MidBandEnd = 4_999.99m;
    private static readonly decimal TaperFrom = 5_000m;
    private static readonly decimal MaxEtiMonth1 = 1_000m;
    private static readonly decimal MaxEtiMonth2 = 500m;
    private static readonly decimal TaperRate = 0.5m;
    private const int MinAge = 18;
    private const int MaxAge = 29;
    private const int MaxMonths = 24;

    public decimal Calculate(Employee employee, decimal monthlyRemuneration, DateTime payPeriodDate, bool etiEnabled)
    {
        if (!etiEnabled)
        {
            return 0;
        }

        if (!employee.IsEtiEligible)
        {
            return 0;
        }

        var age = DeriveAgeFromIdNumber(employee.IdNumber, payPeriodDate);
        // An unparseable or too-short ID gives -1, which falls outside the range and yields zero.
        if (age is < MinAge or > MaxAge)
        {
            return 0;
        }

        // Pay of exactly 7,500 already gets nothing.
        if (monthlyRemuneration >= WageCap)
        {
            return 0;
        }

        if (monthlyRemuneration <= 0)
        {
            return 0;
        }

        // The start month counts as month 1, so month 13 is the first month at the second-year
        // rates.
        var monthsEmployed = MonthsElapsed(employee.StartDate, payPeriodDate);
        if (monthsEmployed < 1 || monthsEmployed > MaxMonths)
        {
            return 0;
        }

        var isFirstTwelve = monthsEmployed <= 12;
        var maxEti = isFirstTwelve ? MaxEtiMonth1 : MaxEtiMonth2;

        decimal eti;
        if (monthlyRemuneration < MidBandStart)
        {
            // Below 2,000 the incentive is a share of pay: 1,500 gives 750.00 in the first twelve
            // months and 375.00 after.
            var rate = isFirstTwelve ? 0.50m : 0.25m;
            eti = Round(monthlyRemuneration * rate);
        }
        else if (monthlyRemuneration <= MidBandEnd)
        {
            // From 2,000 to 4,999.99 the full maximum applies, 1,000 or 500.
            eti = maxEti;
        }
        else
        {
            // Worked example: pay of 6,000 in the first year gives an excess of 1,000.01 and 1,000
            // − 500.005 = 499.995, rounded to 500.00; in the second year 500 − 250.0025 rounds to
            // 250.00.
            var excess = Round(monthlyRemuneration - MidBandEnd);
            // The second twelve months taper at half the rate, as their maximum is half
            eti = Round(maxEti - excess * (isFirstTwelve ? TaperRate : TaperRate / 2));
            // The clamp matters near the cap: pay of 7,499.99 in the first year gives 1,000 −
            // 1,250 = −250, which becomes 0.
            if (eti < 0)
            {
                eti = 0;
            }
        }

        return eti;
    }

    /// <summary>Age from SA ID (YYMMDD…) at <paramref name="referenceDate"/>.</summary>
    public static int DeriveAgeFromIdNumber(string idNumber, DateTime referenceDate)
    {
        if (string.IsNullOrWhiteSpace(idNumber) || idNumber.Length < 6)
        {
            return -1;
        }

        if (!int.TryParse(idNumber[..2], out var yy) ||
            !int.TryParse(idNumber.Substring(2, 2), out var mm) ||
            !int.TryParse(idNumber.Substring(4, 2), out var dd))
        {
            return -1;
        }

        // Two-digit years up to 29 map to the 2000s and the rest to the 1900s, so 05 gives 2005
        // and 95 gives 1995.
        var century = yy <= 29 ? 2000 : 1900;
        var year = century + yy;

        try
        {
            // An impossible month or day, such as month 13, makes the DateTime constructor throw,
            // and the catch turns that into -1.
            var dob = new DateTime(year, mm, dd);
            var age = referenceDate.Year - dob.Year;
            // One year is subtracted when the birthday in the reference year still lies after the
            // reference date.
            if (dob.AddYears(age) > referenceDate)
            {
                age--;
            }

            return age;
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>Months from contract start, counting the start month as the first month.</summary>
    public static int MonthsElapsed(DateTime startDate, DateTime referenceDate)
    {
        // A reference date before the start gives 0, which Calculate treats as outside the
        // eligible months.
        if (referenceDate < startDate)
        {
            return 0;
        }

        // The day of month is ignored: a start and a reference in the same month give 1, and two
        // calendar months later gives 3.
        var months = (referenceDate.Year - startDate.Year) * 12
                     + (referenceDate.Month - startDate.Month)
                     + 1;
        return Math.Max(1, months);
    }

    /// <summary>
    /// All rounding here is to cents, with midpoints going away from zero.
    /// </summary>
    private static decimal Round(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
}
