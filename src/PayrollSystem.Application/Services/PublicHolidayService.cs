/*
 * Generates South African public holidays for a year in memory and answers date lookups against
 * such lists. GetHolidaysForYear builds ten fixed dates, adds Good Friday and Family Day from the
 * computed Easter Sunday, then adds a Monday for a fixed holiday falling on a Sunday, tagging each
 * entry with the tax year from GetTaxYear. Lookups compare calendar dates only, ignoring time of
 * day, so a list built once can be reused instead of regenerated.
 */
using PayrollSystem.Domain.Entities;

namespace PayrollSystem.Application.Services;

public sealed class PublicHolidayService
{
    /// <summary>
    /// Each call creates new objects with new Guids and the current CreatedUtc, so holidays from
    /// two calls never share Ids.
    /// </summary>
    public IReadOnlyList<PublicHoliday> GetHolidaysForYear(int year)
    {
        var holidays = new List<PublicHoliday>();

        // Fixed date holidays
        AddFixed(holidays, year, 1, 1,    "New Year's Day");
        AddFixed(holidays, year, 3, 21,   "Human Rights Day");
        AddFixed(holidays, year, 4, 27,   "Freedom Day");
        AddFixed(holidays, year, 5, 1,    "Workers' Day");
        AddFixed(holidays, year, 6, 16,   "Youth Day");
        AddFixed(holidays, year, 8, 9,    "National Women's Day");
        AddFixed(holidays, year, 9, 24,   "Heritage Day");
        AddFixed(holidays, year, 12, 16,  "Day of Reconciliation");
        AddFixed(holidays, year, 12, 25,  "Christmas Day");
        AddFixed(holidays, year, 12, 26,  "Day of Goodwill");

        // Easter-based holidays
        var easter = CalculateEasterSunday(year);
        // Good Friday is two days before Easter Sunday and Family Day one day after; both are
        // non-fixed, so neither ever gets an observed Monday.
        holidays.Add(new PublicHoliday { Id = Guid.NewGuid(), Date = easter.AddDays(-2), Name = "Good Friday",  IsFixed = false, TaxYear = GetTaxYear(easter.AddDays(-2)),  CreatedUtc = DateTime.UtcNow });
        holidays.Add(new PublicHoliday { Id = Guid.NewGuid(), Date = easter.AddDays(1),  Name = "Family Day",   IsFixed = false, TaxYear = GetTaxYear(easter.AddDays(1)),   CreatedUtc = DateTime.UtcNow });

        // Sunday holidays: if a public holiday falls on Sunday, the next Monday is a holiday
        var sundayHolidays = holidays.Where(h => h.IsFixed && h.Date.DayOfWeek == DayOfWeek.Sunday).ToList();
        foreach (var sh in sundayHolidays)
        {
            var monday = sh.Date.AddDays(1);
            // Skips a Monday that is already a holiday: Christmas on a Sunday puts Day of Goodwill
            // on the Monday, so nothing is added, while Day of Goodwill on a Sunday adds 27
            // December.
            if (!holidays.Any(x => x.Date.Date == monday.Date))
            {
                holidays.Add(new PublicHoliday
                {
                    Id       = Guid.NewGuid(),
                    Date     = monday,
                    Name     = $"{sh.Name} (observed)",
                    IsFixed  = false,
                    TaxYear  = GetTaxYear(monday),
                    CreatedUtc = DateTime.UtcNow
                });
            }
        }

        // Sorting is needed because observed Mondays are appended after the other dates.
        return holidays.OrderBy(h => h.Date).ToList();
    }

    /// <summary>
    /// Regenerates the year's list on every call, and a date outside the given year never matches.
    /// </summary>
    public bool IsPublicHoliday(DateTime date, int year)
    {
        var holidays = GetHolidaysForYear(year);
        return holidays.Any(h => h.Date.Date == date.Date);
    }

    public static bool IsPublicHoliday(DateTime date, IEnumerable<PublicHoliday> holidays)
        => holidays.Any(h => h.Date.Date == date.Date);

    /// <summary>
    /// Every Sunday counts, so a Sunday absent from the list still returns true.
    /// </summary>
    public bool IsDoubleTimeDay(DateTime date, IEnumerable<PublicHoliday> holidays)
    {
        return date.DayOfWeek == DayOfWeek.Sunday || IsPublicHoliday(date, holidays);
    }

    public static string? GetHolidayName(DateTime date, IEnumerable<PublicHoliday> holidays)
        => holidays.FirstOrDefault(h => h.Date.Date == date.Date)?.Name;

    /// <summary>
    /// Both years are inclusive, and the result is empty when fromYear exceeds toYear; each year is
    /// sorted and years are appended in order, so the whole result stays in date order.
    /// </summary>
    public IReadOnlyList<PublicHoliday> GetHolidaysForYearRange(int fromYear, int toYear)
    {
        var result = new List<PublicHoliday>();
        for (int y = fromYear; y <= toYear; y++)
            result.AddRange(GetHolidaysForYear(y));
        return result;
    }

    private static void AddFixed(List<PublicHoliday> list, int year, int month, int day, string name)
    {
        var d = new DateTime(year, month, day);
        list.Add(new PublicHoliday
        {
            Id       = Guid.NewGuid(),
            Date     = d,
            Name     = name,
            IsFixed  = true,
            TaxYear  = GetTaxYear(d),
            CreatedUtc = DateTime.UtcNow
        });
    }

    /// <summary>SARS tax year: March 1 to end of February. Year is the starting year.</summary>
    public static int GetTaxYear(DateTime date) =>
        date.Month < 3 ? date.Year - 1 : date.Year;

    /// <summary>Meeus/Jones/Butcher algorithm for Easter Sunday.</summary>
    public static DateTime CalculateEasterSunday(int year)
    {
        // Worked for 2024: goldenNumber 10, century 20, epact 4, weekdayOffset 5 and adjustment 0
        // give 4+5+114=123, so month is 123/31=3 and day is 123%31+1=31, which is 31 March 2024.
        int goldenNumber = year % 19;
        int century = year / 100;
        int yearOfCentury = year % 100;
        int centuryQuarter = century / 4;
        int centuryRemainder = century % 4;
        int leapCorrection = (century + 8) / 25;
        int moonCorrection = (century - leapCorrection + 1) / 3;
        int epact = (19 * goldenNumber + century - centuryQuarter - moonCorrection + 15) % 30;
        int yearQuarter = yearOfCentury / 4;
        int yearRemainder = yearOfCentury % 4;
        int weekdayOffset = (32 + 2 * centuryRemainder + 2 * yearQuarter - epact - yearRemainder) % 7;
        int adjustment = (goldenNumber + 11 * epact + 22 * weekdayOffset) / 451;
        // Integer division by 31 gives the month number, and the remainder plus one gives the day
        // within that month.
        int month = (epact + weekdayOffset - 7 * adjustment + 114) / 31;
        int day   = (epact + weekdayOffset - 7 * adjustment + 114) % 31 + 1;
        return new DateTime(year, month, day);
    }
}
