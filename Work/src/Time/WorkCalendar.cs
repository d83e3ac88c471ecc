using Work.Model;

namespace Work.Time;

/// <summary>
/// Which days are off and how many contract hours a period holds.
/// </summary>
public sealed class WorkCalendar
{
    private readonly Dictionary<DateOnly, string> _holidays;

    public WorkCalendar(IEnumerable<Holiday> holidays)
    {
        // Holidays sharing a date become one entry with names joined by ", "; otherwise
        // ToDictionary would throw on the duplicate key. ParseDate throws on dates not in
        // yyyy-MM-dd.
        _holidays = holidays
            .GroupBy(h => TimeSplit.ParseDate(h.Date))
            .ToDictionary(g => g.Key, g => string.Join(", ", g.Select(h => h.Name)));
    }

    public static bool IsWeekend(DateOnly day)
    {
        DayOfWeek dow = day.DayOfWeek;
        return dow == DayOfWeek.Saturday || dow == DayOfWeek.Sunday;
    }

    /// <summary>The holiday name on a day, or null.</summary>
    public string? HolidayOn(DateOnly day)
    {
        _holidays.TryGetValue(day, out string? name);
        return name;
    }

    /// <summary>
    /// A day off: a holiday, or a weekend, or with a contract a day the
    /// contract does not work.
    /// </summary>
    public bool IsDayOff(DateOnly day, Contract? contract = null)
    {
        if (HolidayOn(day) is not null)
        {
            return true;
        }

        // A contract's own workdays replace the weekend rule, so a contract working Saturdays has
        // them as working days; holidays still come first.
        if (contract is not null)
        {
            return !contract.IsWorkday(day.DayOfWeek);
        }

        return IsWeekend(day);
    }

    /// <summary>
    /// The contract hours a period holds: its working days, at the
    /// contract's hours per working day.
    /// </summary>
    public long AvailableMinutes(Period period, Contract? contract = null)
    {
        // Without a contract a day is 8 hours; hours become whole minutes, so 7.5 gives 450.
        long minutesPerDay = (long)Math.Round((contract?.HoursPerDay ?? 8) * 60);
        int workingDays = period.Days().Count(day => !IsDayOff(day, contract));
        // Ten working days at 7.5 hours give 4500 minutes.
        return workingDays * minutesPerDay;
    }
}
