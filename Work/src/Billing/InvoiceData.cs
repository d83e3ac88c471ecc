/*
 * Defines the invoice record and its party and line records, which round-trip through a JsonObject
 * for the PDF renderer. ToJson and FromJson share one options instance, so the keys written are
 * the keys read back, such as bill_to or subtotal_cents. Money is held as whole cents in long
 * fields, and durations as minutes.
 */
using Work.Pdf;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Work.Billing;

/// <summary>
/// A two-party invoice: a <c>from</c> and a <c>billTo</c> block, project lines with hours × rate,
/// flat items, and tax lines with an optional tax / VAT number. The same JSON reaches the PDF
/// renderer; a missing document reads as an empty invoice.
/// </summary>
public sealed record InvoiceData
{
    /// <summary>
    /// The snake_case policy replaces the camelCase naming of the web defaults. The web defaults
    /// still make reading case-insensitive.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    public Party From { get; init; } = new();
    public Party BillTo { get; init; } = new();
    public string TaxNumberLabel { get; init; } = "";
    public string TaxNumber { get; init; } = "";
    public string PeriodStart { get; init; } = "";
    public string PeriodEnd { get; init; } = "";
    public string IssueDate { get; init; } = "";
    public string DueDate { get; init; } = "";
    public int TermsDays { get; init; }
    /// <summary>
    /// Initializer defaults such as this currency survive deserialization when the key is absent
    /// from the JSON.
    /// </summary>
    public string Currency { get; init; } = "CAD";
    public List<ProjectLine> Projects { get; init; } = [];
    public List<ItemLine> Items { get; init; } = [];
    public string ContractTaxes { get; init; } = "";
    public long SubtotalCents { get; init; }
    public List<TaxLine> Taxes { get; init; } = [];
    public long TaxCents { get; init; }
    public long TotalCents { get; init; }
    public string Notes { get; init; } = "";
    public string Footer { get; init; } = "";
    public string Summary { get; init; } = "";
    public InvoiceTemplate Template { get; init; } = new();

    /// <summary>The JSON the renderer takes, keys in snake_case.</summary>
    public JsonObject ToJson() => JsonSerializer.SerializeToNode(this, Json)!.AsObject();

    /// <summary>
    /// A null object yields a default invoice with empty strings and lists, zero totals and CAD
    /// currency.
    /// </summary>
    public static InvoiceData FromJson(JsonObject? json)
        => json is null ? new() : (JsonSerializer.Deserialize<InvoiceData>(json, Json) ?? new());
}

public sealed record Party
{
    public string Name { get; init; } = "";
    public string Contact { get; init; } = "";
    public string Address { get; init; } = "";
    public string Email { get; init; } = "";
    public string Phone { get; init; } = "";
}

public sealed record ProjectLine
{
    public string Name { get; init; } = "";
    public long RateCents { get; init; }
    public long Minutes { get; init; }
    public long AmountCents { get; init; }
    public List<EntryLine> Entries { get; init; } = [];
}

public sealed record ItemLine
{
    public string Kind { get; init; } = "time";       // "time" | "fixed"
    public string Name { get; init; } = "";
    public long Minutes { get; init; }
    /// <summary>
    /// Defaults to 1, so an item read without a quantity counts once.
    /// </summary>
    public decimal Quantity { get; init; } = 1m;
    public long RateCents { get; init; }
    public long AmountCents { get; init; }
    public string TaxName { get; init; } = "";
    /// <summary>
    /// Nullable, so a missing percent stays null rather than 0, and ToJson writes it as null.
    /// </summary>
    public decimal? TaxPercent { get; init; }

    /// <summary>
    /// The comparison is exact and case-sensitive, so any other value, including "Fixed", counts as
    /// a time item.
    /// </summary>
    public bool IsFixed => Kind == "fixed";
}
