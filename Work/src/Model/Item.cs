using System.Globalization;
using Work.Billing;

namespace Work.Model;

/// <summary>
/// One logged line, billed by the hour or as a quantity at a fixed price. Dates are ISO
/// <c>yyyy-MM-dd</c> strings.
/// </summary>
public sealed record Item
{
    public long Id { get; init; }
    public long UserId { get; init; }
    public long ContractId { get; init; }
    public string WorkDate { get; init; } = "";

    /// <summary>Line kind: "time" by default, "fixed" for a quantity at a price.</summary>
    public string Kind { get; init; } = "time";
    public string Name { get; init; } = "";

    /// <summary>Hourly rate, or unit price for fixed lines, in cents.</summary>
    public long RateCents { get; init; }

    /// <summary>Minutes a timed line ran.</summary>
    public int Minutes { get; init; }

    /// <summary>Quantity, for fixed-price lines.</summary>
    public decimal Quantity { get; init; } = 1m;
    /// <summary>
    /// Pairs with TaxPercent; a null percent means no rate was given for this line.
    /// </summary>
    public string TaxName { get; init; } = "";
    public decimal? TaxPercent { get; init; }
    /// <summary>
    /// Stays null until the line is placed on an invoice.
    /// </summary>
    public long? InvoiceId { get; init; }
    public string? CreatedAt { get; init; }
    public string? UpdatedAt { get; init; }

    /// <summary>
    /// Throws a FormatException when WorkDate is empty or not exactly in the yyyy-MM-dd form, so a
    /// record left at its default cannot give a date.
    /// </summary>
    public DateOnly Date => DateOnly.ParseExact(WorkDate, "yyyy-MM-dd", CultureInfo.InvariantCulture);
    /// <summary>
    /// Only the exact lowercase "fixed" counts; any other kind, including an unknown one, is billed
    /// by the hour.
    /// </summary>
    public bool IsFixed => Kind == "fixed";

    /// <summary>What the line costs - by the hour, or a quantity at a price.</summary>
    public long AmountCents =>
        IsFixed ? (long)Math.Round(Quantity * RateCents, MidpointRounding.AwayFromZero)
                : Money.ForMinutes(Minutes, RateCents);

    /// <summary>Whether the line would appear on an invoice.</summary>
    public bool Bills => IsFixed ? Quantity > 0m : Minutes > 0;
}
