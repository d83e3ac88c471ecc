using System.Globalization;
using Work.Model;

namespace Work.Billing;

/// <summary>
/// Taxes: any number of named rates per contract, each pooling and rounding on its own.
/// </summary>
public static class Taxes
{
    /// <summary>
    /// The sheet's pools: one per contract tax (rate > 0) — a line contributes when the tax
    /// applies to it (<c>TaxPercent == null</c>) — plus one per named line rate (rate > 0).
    /// One <see cref="TaxLine"/> per rate, the tax back out on the total, pools with nothing
    /// in them left out.
    /// </summary>
    public static List<TaxLine> Of(IReadOnlyList<Tax> contractTaxes, IEnumerable<Taxed> lines)
    {
        var bases = new List<(string Name, decimal Percent, long Base)>();

        // Contract pools are opened first with a zero base, so they come out in contract order
        // ahead of line-only rates.
        foreach (var tax in contractTaxes.Where(t => t.Percent > 0))
            Add(tax.Name, tax.Percent, 0);
        foreach (var line in lines)
        {
            // Each line: its own rate, else the contract's.
            if (line.TaxPercent is { } given)
            {
                // A line with its own rate of zero is untaxed and also stays out of the contract
                // pools.
                if (given > 0)
                    Add(NameOf(line.TaxName), given, line.AmountCents);
            }
            else
            {
                foreach (var tax in contractTaxes.Where(t => t.Percent > 0))
                    Add(tax.Name, tax.Percent, line.AmountCents);
            }
        }

        // Pools whose base stayed zero, such as an unused contract tax, are dropped; each pool is
        // rounded once on its total.
        return bases.Where(b => b.Base != 0)
            .Select(b => new TaxLine(b.Name, b.Percent, Money.TaxOf(b.Base, b.Percent), b.Base))
            .ToList();

        void Add(string name, decimal percent, long amount)
        {
            // Pools match on rate and on name ignoring case, so "GST 5" and "gst 5" share a pool
            // while "GST 5" and "GST 7" do not.
            var i = bases.FindIndex(b => b.Percent == percent && string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase));
            if (i < 0) bases.Add((name, percent, amount));
            else bases[i] = (bases[i].Name, bases[i].Percent, bases[i].Base + amount);
        }
    }

    public readonly record struct Taxed(long AmountCents, string TaxName = "", decimal? TaxPercent = null);

    /// <summary>A tax name, trimmed; a blank one reads as "Tax".</summary>
    public static string NameOf(string name) => name.Trim().Length > 0 ? name.Trim() : "Tax";

    /// <summary>
    /// A line's tax as typed — empty: the invoice's default; "None" / "0" / "No tax" / "0%":
    /// none; "GST 5" / "5%" / "5": a name and a rate.
    /// </summary>
    public static bool TryParse(string text, out string name, out decimal? percent)
    {
        name = ""; percent = null;
        text = text.Trim();
        if (text.Length == 0) return true;
        if (text.Equals("none", StringComparison.OrdinalIgnoreCase) ||
            text.Equals("no tax", StringComparison.OrdinalIgnoreCase)) { percent = 0; return true; }

        // The rate is the last word; any words before it make the name, so "Sales tax 7.5%" gives
        // "Sales tax" and 7.5.
        var cut = text.LastIndexOf(' ');
        // Only digits and a decimal point are accepted, so signs, exponents and thousands
        // separators fail, and rates above 100 are refused.
        return decimal.TryParse((cut < 0 ? text : text[(cut + 1)..]).TrimEnd('%'),
                   NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var pct) &&
               pct <= new decimal(100)
            ? (name = pct == 0 ? "" : NameOf(cut < 0 ? "" : text[..cut].TrimEnd()), percent = pct, true).Item3
            : false;
    }

    /// <summary>Tax as it appears beside the invoice: "GST 5%", "No tax"; null — nothing.</summary>
    public static string Format(string name, decimal? percent) => percent switch
    {
        null => "",
        0    => "No tax",
        _    => NameOf(name) + " " + percent.Value.ToString("0.###", CultureInfo.InvariantCulture) + "%",
    };

    /// <summary>The live rates as they read: "No tax", or the names and rates.</summary>
    public static string Describe(IReadOnlyList<Tax> contractTaxes) =>
        contractTaxes.Any(t => t.Percent > 0)
            ? string.Join(", ", contractTaxes.Where(t => t.Percent > 0).Select(t => Format(t.Name, t.Percent)))
            : "No tax";
}
