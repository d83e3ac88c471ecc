/*
 * Immutable invoice record for one contract's billing period, holding dates as strings, a status,
 * a currency and amounts, plus optional JSON data and timestamps. Values are set only at
 * initialization.
 */
using System.Text.Json.Nodes;

namespace Work.Model;

public sealed record Invoice
{
    public long Id { get; init; }
    public string Number { get; init; } = "";
    public long ContractId { get; init; }
    public string PeriodStart { get; init; } = "";
    public string PeriodEnd { get; init; } = "";
    public string IssueDate { get; init; } = "";
    public string DueDate { get; init; } = "";

    /// <summary>Invoice status; "draft" by default.</summary>
    public string Status { get; init; } = "draft";
    /// <summary>
    /// Currency is "CAD" unless set.
    /// </summary>
    public string Currency { get; init; } = "CAD";
    /// <summary>
    /// Amounts are whole cents held as long, so no fractional amount is stored.
    /// </summary>
    public long SubtotalCents { get; init; }
    public long TaxCents { get; init; }
    public long TotalCents { get; init; }

    /// <summary>The invoice's structured data.</summary>
    public JsonObject? Data { get; init; }
    public string? SentAt { get; init; }
    public string? PaidAt { get; init; }
    public string? CreatedAt { get; init; }
}
