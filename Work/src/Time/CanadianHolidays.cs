/*
 * Builds Canada's twelve national holidays for one year as Holiday records with ISO date text.
 * Fixed-date days are placed directly, and moving days come from Nth (the nth weekday of a month),
 * VictoriaDay, and EasterSunday.
 */
using Work.Model;

namespace Work.Time;

/// <summary>
/// The national holidays of Canada, computed for a year.
/// </summary>
public static class CanadianHolidays
{
    public static IReadOnlyList<Holiday> For(int year)
    {
        // Easter is worked out first because Good Friday is taken as two days before it.
        DateOnly easter = EasterSunday(year);

        var holidays = new List<(DateOnly Day, string Name)>
        {
            (new DateOnly(year, 1, 1), "New Year's Day"),
            (Nth(year, 2, DayOfWeek.Monday, 3), "Family Day"),
            (easter.AddDays(-2), "Good Friday"),
            (VictoriaDay(year), "Victoria Day"),
            (new DateOnly(year, 7, 1), "Canada Day"),
            (Nth(year, 8, DayOfWeek.Monday, 1), "Civic Holiday"),
            (Nth(year, 9, DayOfWeek.Monday, 1), "Labour Day"),
            (new DateOnly(year, 9, 30), "National Day for Truth and Reconciliation"),
            (Nth(year, 10, DayOfWeek.Monday, 2), "Thanksgiving"),
            (new DateOnly(year, 11, 11), "Remembrance Day"),
            (new DateOnly(year, 12, 25), "Christmas Day"),
            (new DateOnly(year, 12, 26), "Boxing Day")
        };

        var result = new List<Holiday>();

        result.AddRange(holidays.Select(h => new Holiday { Date = TimeSplit.Iso(h.Day), Name = h.Name }));

        return result.AsReadOnly();
    }

    private static DateOnly Nth(int year, int month, DayOfWeek day, int n)
    {
        DateOnly first = new DateOnly(year, month, 1);
        // This is the number of days from the 1st to the first wanted weekday, kept in 0–6 by
        // adding 7 before the modulus. If the 1st is a Thursday and Monday is wanted, (1 - 4 + 7)
        // % 7 = 4, so the first Monday is the 5th and n = 3 gives the 19th.
        int difference = ((int)day - (int)first.DayOfWeek + 7) % 7;
        return first.AddDays(difference + 7 * (n - 1));
    }

    private static DateOnly VictoriaDay(int year)
    {
        DateOnly day = new DateOnly(year, 5, 24);

        // Steps back from May 24 by at most six days, so the result is the last Monday on or
        // before the 24th.
        while (day.DayOfWeek != DayOfWeek.Monday)
        {
            day = day.AddDays(-1);
        }

        return day;
    }

    public static DateOnly EasterSunday(int year)
    {
        int a = year % 19;
        int b = year / 100;
        int c = year % 100;
        int d = b / 4;
        int e = b % 4;
        int f = (b + 8) / 25;
        int g = (b - f + 1) / 3;

        int h = (19 * a + b - d - g + 15) % 30;
        int i = c / 4;
        int k = c % 4;
        int l = (32 + 2 * e + 2 * i - h - k) % 7;
        int m = (a + 11 * h + 22 * l) / 451;

        // Integer division by 31 gives 3 or 4 for March or April, and the remainder plus one on
        // the next line is the day within that month.
        int month = (h + l - 7 * m + 114) / 31;
        int day = (h + l - 7 * m + 114) % 31 + 1;

        return new DateOnly(year, month, day);
    }
}
