namespace Work.Model;

/// <summary>A client's contract: whom to invoice, at what rate and on which schedule.</summary>
public sealed record Contract
{
    public long Id { get; init; }
    public string Name { get; init; } = "";
    public string Contact { get; init; } = "";
    public string Email { get; init; } = "";
    public string Address { get; init; } = "";
    public long RateCents { get; init; }
    public string Currency { get; init; } = "CAD";
    public IReadOnlyList<Tax> Taxes { get; init; } = [];
    public int TermsDays { get; init; } = 15;
    public string Schedule { get; init; } = Schedules.Semimonthly;
    public string AnchorDate { get; init; } = "2026-01-05"; // yyyy-MM-dd
    public decimal HoursPerDay { get; init; } = 8;
    /// <summary>The working days, '1' for Monday to '7' for Sunday.</summary>
    public string Workdays { get; init; } = "12345";
    public string InvoiceNotes { get; init; } = "";
    public bool Active { get; init; } = true;
    public IReadOnlyList<string> Repositories { get; init; } = [];
    /// <summary>Empty means the standard template.</summary>
    public string InvoiceTemplate { get; init; } = "";
    public string InvoiceMethod { get; init; } = InvoiceMethods.Detailed;

    public bool IsWorkday(DayOfWeek day) => Workdays.Contains((char)('1' + ((int)day + 6) % 7));
}

public sealed record Tax(string Name, decimal Percent);

/// <summary>How a contract's time is cut into pay periods.</summary>
public static class Schedules
{
    public const string Weekly = "weekly";
    public const string Biweekly = "biweekly";
    public const string Semimonthly = "semimonthly";
    public const string Monthly = "monthly";

    /// <summary>The two anchored to a start date come first.</summary>
    public static readonly IReadOnlyList<string> All = [Weekly, Biweekly, Semimonthly, Monthly];

    public static string Describe(string schedule) => schedule switch
    {
        Weekly => "Weekly",
        Biweekly => "Every two weeks",
        Semimonthly => "Twice a month (1st-15th, 16th-end)",
        Monthly => "Monthly",
        _ => schedule,
    };
}

/// <summary>The view a contract opens in: its time by day, or its lines.</summary>
public static class InvoiceMethods
{
    public const string Detailed = "detailed";
    public const string Simple = "simple";
    public const string Items = "items";

    public static readonly IReadOnlyList<string> All = [Detailed, Simple, Items];

    public static string Describe(string method) => method switch
    {
        Detailed => "Time by day",
        Simple => "Lines of time and services",
        Items => "Lines of fixed-price items",
        _ => method,
    };
}
