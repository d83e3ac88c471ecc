namespace Work.Repositories;

/// <summary>
/// A calendar span of whole local days, addressed by its first and last
/// day, stamped with the rules it was measured by. The Start and End
/// bounds are derived rather than stored: they decide which moment a
/// commit belongs to, and nothing decides them twice.
/// </summary>
internal sealed record LocalDays(DateOnly From, DateOnly To, TimeZoneInfo Zone)
{
    /// <summary>The first instant of the first day within the span</summary>
    public DateTimeOffset Start { get; } = StartOf(From, Zone);

    /// <summary>The first instant of the day after the last</summary>
    public DateTimeOffset End { get; } = StartOf(To.AddDays(1), Zone);

    /// <summary>Whether this instant falls on a counted day</summary>
    public bool Contains(DateTimeOffset when)
    {
        // Membership is decided by the local calendar day, not by comparing against Start and End.
        var day = ChangeLog.LocalDay(when, Zone);

        return day >= From && day <= To;
    }

    /// <summary>
    /// The instant a day begins, in the given rules. A day where the clock
    /// leaps across midnight begins at the first quarter hour the clock
    /// actually shows.
    /// </summary>
    internal static DateTimeOffset StartOf(DateOnly day, TimeZoneInfo zone)
    {
        var local = day.ToDateTime(TimeOnly.MinValue, DateTimeKind.Unspecified);

        // Stepping a quarter hour at a time finds the first shown time after a gap; 96 steps caps
        // the search at one whole day.
        for (var step = 0; step < 96 && zone.IsInvalidTime(local); step++)
        {
            local = local.AddMinutes(15);
        }

        // When midnight repeats, the larger offset picks the earlier of the two instants, so the
        // day starts at its first occurrence.
        var offset = zone.IsAmbiguousTime(local)
            ? zone.GetAmbiguousTimeOffsets(local).Max()
            : zone.GetUtcOffset(local);

        return new DateTimeOffset(local, offset).ToUniversalTime();
    }
}
