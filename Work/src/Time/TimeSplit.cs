using System.Globalization;

namespace Work.Time;

/// <summary>
/// One stretch of time clipped to a single calendar day, measured as
/// minutes after midnight.
/// </summary>
public readonly record struct DayPiece(DateOnly Date, int StartMinute, int EndMinute)
{
    public int Minutes => EndMinute - StartMinute;
}

/// <summary>
/// Splits a stretch of time into calendar days, and formats and parses
/// times, dates and durations.
/// </summary>
public static class TimeSplit
{
    /// <summary>
    /// Caps a stretch at 15 calendar-day pieces.
    /// </summary>
    public static readonly TimeSpan Longest = TimeSpan.FromDays(14);

    public const int DayMinutes = 24 * 60;

    public static IReadOnlyList<DayPiece> Split(DateTime start, DateTime end)
    {
        // Seconds are dropped, so pieces hold whole minutes; an end under a minute after its start
        // truncates to equal it and is rejected.
        start = Truncate(start);
        end = Truncate(end);

        if (end <= start)
        {
            throw new ArgumentException("The end of the time must be after its start.");
        }

        // Exactly 14 days is allowed; one minute more throws.
        if ((end - start) > Longest)
        {
            throw new ArgumentException("A stretch of time can be at most 14 days long.");
        }

        var pieces = new List<DayPiece>();
        DateOnly day = DateOnly.FromDateTime(start);
        int from = start.Hour * 60 + start.Minute;

        while (true)
        {
            DateTime midnight = day.ToDateTime(TimeOnly.MinValue).AddDays(1);

            if (end <= midnight)
            {
                // An end exactly at midnight becomes minute 1440 of the same day, not an empty
                // piece on the next: 22:00 to 00:00 gives one piece, 1320 to 1440.
                int to = end == midnight ? DayMinutes : end.Hour * 60 + end.Minute;
                pieces.Add(new DayPiece(day, from, to));
                break;
            }

            pieces.Add(new DayPiece(day, from, DayMinutes));
            day = day.AddDays(1);
            // Every day after the first starts at midnight.
            from = 0;
        }

        return pieces;
    }

    /// <summary>
    /// The end a person typed. A time that is not after the start, on the
    /// start's own day, means the end is on the next day.
    /// </summary>
    public static DateTime EndOf(DateTime start, DateOnly endDate, TimeOnly endTime)
    {
        DateTime end = endDate.ToDateTime(endTime);

        // A start at 22:00 with 06:00 typed on the same date ends at 06:00 the next day. An end
        // equal to the start moves a full day. An end on another date is kept as typed.
        if (end <= start && endDate == DateOnly.FromDateTime(start))
        {
            end = end.AddDays(1);
        }

        return end;
    }

    private static DateTime Truncate(DateTime value)
    {
        return new DateTime(value.Year, value.Month, value.Day, value.Hour, value.Minute, 0, DateTimeKind.Unspecified);
    }

    public static string Clock(int minute)
    {
        if (minute >= DayMinutes)
        {
            // Only minute 1440, a piece ending at midnight, takes this form; other minutes give
            // "HH:mm".
            return "23:59:59"; // End of day.
        }

        return $"{minute / 60:00}:{minute % 60:00}";
    }

    public static string Duration(long minutes)
    {
        // Hours are not capped: 1505 minutes gives "25:05".
        return $"{minutes / 60}:{minutes % 60:00}";
    }

    /// <summary>
    /// A duration as the user typed it, in minutes, or null when it is not
    /// understood. Empty text is zero; up to two digits are minutes; more
    /// digits end in two minute digits; "h:mm" is hours and minutes; a
    /// number with a point is hours. The hour part may exceed 23.
    /// </summary>
    public static int? ParseDuration(string text)
    {
        text = text.Trim();

        if (text.Length == 0)
        {
            return 0;
        }

        if (text.All(char.IsAsciiDigit))
        {
            // Up to two digits are all minutes, so "90" is 90 minutes.
            if (text.Length <= 2)
            {
                return int.Parse(text, CultureInfo.InvariantCulture);
            }

            int minutes = int.Parse(text[^2..], CultureInfo.InvariantCulture);

            // "130" is 1 h 30, 90 minutes; "175" is refused since 75 is not below 60. Seven digits
            // at most keeps the hours times 60 inside int.
            if (text.Length > 7 || minutes >= 60)
            {
                return null;
            }

            return int.Parse(text[..^2], CultureInfo.InvariantCulture) * 60 + minutes;
        }

        int colon = text.IndexOf(':');

        if (colon >= 0)
        {
            string head = text[..colon].Trim();
            string tail = text[(colon + 1)..].Trim();

            int hours = 0;

            // An empty hour part is zero, so ":30" is 30 minutes. NumberStyles.None refuses signs,
            // so "-1:00" is null.
            if (head.Length > 0 && !int.TryParse(head, NumberStyles.None, CultureInfo.InvariantCulture, out hours))
            {
                return null;
            }

            if (tail.Length != 1 && tail.Length != 2)
            {
                return null;
            }

            int minutes;

            if (!int.TryParse(tail, NumberStyles.None, CultureInfo.InvariantCulture, out minutes) || minutes >= 60)
            {
                return null;
            }

            // Keeps hours times 60 well inside int.
            if (hours > 100000)
            {
                return null;
            }

            return hours * 60 + minutes;
        }

        // A point: hours with a fraction, rounded to whole minutes.
        if (!text.Contains('.') || !decimal.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal quantity) || quantity > 100000)
        {
            return null;
        }

        // Midpoints round away from zero: 0.075 h is 4.5 minutes and gives 5.
        return (int)Math.Round(quantity * 60, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Minutes as hours with two decimal places, always with a full stop,
    /// never a culture's decimal comma.
    /// </summary>
    public static string Hours(long minutes)
    {
        // Decimal division avoids binary rounding: 50 minutes gives "0.83".
        return ((decimal)minutes / 60).ToString("0.00", CultureInfo.InvariantCulture);
    }

    public static string Iso(DateOnly date)
    {
        return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    public static DateOnly ParseDate(string value)
    {
        return DateOnly.ParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    public static string Moment(DateTime value)
    {
        return value.ToString("yyyy-MM-dd'T'HH:mm", CultureInfo.InvariantCulture);
    }

    public static DateTime ParseMoment(string value)
    {
        // No offset in the text, so the result's Kind is Unspecified.
        return DateTime.ParseExact(value, "yyyy-MM-dd'T'HH:mm", CultureInfo.InvariantCulture);
    }

    public static DateTime At(DateOnly date, int minute)
    {
        // Minute 1440 gives the next day's midnight, so a piece's EndMinute maps back to its real
        // end.
        return date.ToDateTime(TimeOnly.MinValue).AddMinutes(minute);
    }
}
