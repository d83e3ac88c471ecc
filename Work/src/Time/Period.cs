/*
 * A closed range of days that offers membership, enumeration, a count including both ends, and a
 * label that shows the start's year only when it differs from the end's.
 */
namespace Work.Time;

/// <summary>
/// A date range with both ends included, such as one pay period.
/// </summary>
public readonly record struct Period(DateOnly Start, DateOnly End)
{
    public bool Contains(DateOnly day)
    {
        return day >= Start && day <= End;
    }

    public IEnumerable<DateOnly> Days()
    {
        for (DateOnly day = Start; day <= End; day = day.AddDays(1))
        {
            yield return day;
        }
    }

    /// <summary>
    /// One is added because both ends count, so a period whose start and end are the same day holds
    /// one day.
    /// </summary>
    public int DayCount { get { return End.DayNumber - Start.DayNumber + 1; } }

    public override string ToString()
    {
        if (Start.Year != End.Year)
        {
            return Start.ToString("MMM d, yyyy") + " - " + End.ToString("MMM d, yyyy");
        }
        return Start.ToString("MMM d") + " - " + End.ToString("MMM d, yyyy");
    }
}
