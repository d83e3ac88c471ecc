/*
 * Immutable records for projects, services, products and logged work entries, plus the item kind
 * constants. Entry stores its date as text and its times as minute numbers, and works out the
 * parsed date, duration and title each time they are read.
 */
using System.Globalization;

namespace Work.Model;

public sealed record Project
{
    public long Id { get; init; }
    public long ContractId { get; init; }
    public string Name { get; init; } = "";
    public string Color { get; init; } = "#2196F3";
    public long? RateCents { get; init; }
    public bool Active { get; init; } = true;
}

public sealed record Service
{
    public long Id { get; init; }
    public string Name { get; init; } = "";
    public long RateCents { get; init; }
    public string TaxName { get; init; } = "";
    public decimal? TaxPercent { get; init; }
}

public sealed record Product
{
    public long Id { get; init; }
    public string Name { get; init; } = "";
    public long PriceCents { get; init; }
    public string TaxName { get; init; } = "";
    public decimal? TaxPercent { get; init; }
}

// A logged piece of work.
public sealed record Entry
{
    public long Id { get; init; }
    public long UserId { get; init; }
    public long ProjectId { get; init; }
    public string WorkDate { get; init; } = ""; // yyyy-MM-dd
    public int StartMinute { get; init; }
    public int EndMinute { get; init; }
    public string Description { get; init; } = "";
    public int Part { get; init; } = 1;
    public string GroupId { get; init; } = "";
    public long? InvoiceId { get; init; }
    public string CreatedAt { get; init; } = "";
    public string UpdatedAt { get; init; } = "";

    /// <summary>
    /// Parses on every read with the exact yyyy-MM-dd pattern, so an empty or malformed WorkDate
    /// throws FormatException.
    /// </summary>
    public DateOnly Date => DateOnly.ParseExact(WorkDate, "yyyy-MM-dd", CultureInfo.InvariantCulture);
    /// <summary>
    /// Nothing requires EndMinute to be after StartMinute; for example 540 to 600 gives 60, and a
    /// reversed pair gives a negative count.
    /// </summary>
    public int Minutes => EndMinute - StartMinute;
    /// <summary>
    /// Part 2 with Description "Fix bug" gives "Fix bug (part 2)"; TrimStart removes the leading
    /// space when Description is empty.
    /// </summary>
    public string Title => Part <= 1 ? Description : $"{Description} (part {Part})".TrimStart();
}

public static class ItemKinds
{
    public const string Time = "time";
    public const string Fixed = "fixed";
    public static readonly IReadOnlyList<string> All = [Time, Fixed];
}
