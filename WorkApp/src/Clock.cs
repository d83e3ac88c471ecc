namespace Work.App;

/// "Today", for anything that has to land on a date.
///
/// `Fixed` holds a date while the manual shots are being taken, so "today" in a
/// field is a day somebody chose and not the day anyone takes them.
internal static class Clock
{
    public static DateOnly? Fixed { get; set; }

    /// <summary>
    /// DateTime.Today is local time, so the date follows the machine's time zone when Fixed is
    /// null.
    /// </summary>
    public static DateOnly Today
        => Fixed ?? DateOnly.FromDateTime(DateTime.Today);
}
