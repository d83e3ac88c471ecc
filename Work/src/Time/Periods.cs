/*
 * Maps a day to its pay period under a schedule string. Weekly and biweekly periods repeat in 7-
 * or 14-day steps from the anchor, monthly is the calendar month, and any other value splits the
 * month at the 15th. Next and Previous call Of on the day just outside the given period.
 */
using Work.Model;

namespace Work.Time;

/// <summary>
/// Works out which period a day belongs to. There is no period table:
/// every period is computed from the schedule and its anchor date.
/// </summary>
public static class Periods
{
    public static Period Of(string schedule, DateOnly day, DateOnly anchor)
    {
        switch (schedule)
        {
            case "weekly":
            case "biweekly":
                int length = schedule == "weekly" ? 7 : 14;

                int offset = day.DayNumber - anchor.DayNumber;
                // Floor keeps days before the anchor in earlier periods: an offset of -1 with
                // length 7 gives -1 step, whereas integer division would give 0, which is the
                // anchor's own period.
                int steps = (int)Math.Floor(offset / (double)length);
                DateOnly start = anchor.AddDays(steps * length);

                return new Period(start, start.AddDays(length - 1));

            case "monthly":
                DateOnly firstOfMonth = new DateOnly(day.Year, day.Month, 1);
                return new Period(firstOfMonth, firstOfMonth.AddMonths(1).AddDays(-1));

            // Any unmatched schedule value lands here and gives days 1–15, then the 16th to month
            // end.
            default:
                DateOnly month = new DateOnly(day.Year, day.Month, 1);

                return day.Day <= 15
                    ? new Period(month, month.AddDays(14))
                    : new Period(month.AddDays(15), month.AddMonths(1).AddDays(-1));
        }
    }

    public static Period Next(string schedule, Period period, DateOnly anchor)
    {
        return Of(schedule, period.End.AddDays(1), anchor);
    }

    public static Period Previous(string schedule, Period period, DateOnly anchor)
    {
        return Of(schedule, period.Start.AddDays(-1), anchor);
    }

    public static Period Of(Contract contract, DateOnly day)
    {
        // The anchor text must be yyyy-MM-dd. It is parsed for every schedule, though only the
        // weekly and biweekly cases use it.
        return Of(contract.Schedule, day, TimeSplit.ParseDate(contract.AnchorDate));
    }
}
