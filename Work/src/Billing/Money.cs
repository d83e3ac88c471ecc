using System.Globalization;

namespace Work.Billing;

/// <summary>Money as whole cents, formatted and parsed in one place; rounding where it
/// happens in this product, the same place everywhere.</summary>
public static class Money
{
    /// <summary>A balance for people to read: currency symbol or code in front, two decimals.</summary>
    public static string Format(long cents, string currency)
    {
        // The sign is taken off here and put in front of the symbol below: -1234 gives "-$12.34",
        // not "$-12.34".
        decimal amount = Math.Abs(cents / 100m);
        string text = amount.ToString("#,##0.00", CultureInfo.InvariantCulture);
        string sign = cents < 0 ? "-" : "";
        // Codes match in any case; an empty code gives the number alone, and an unknown one is
        // shown upper-cased before it, as "CHF 12.34".
        return currency.ToUpperInvariant() switch
        {
            "CAD" or "USD" or "AUD" or "NZD" => sign + "$" + text,
            "EUR" => sign + "€" + text,
            "GBP" => sign + "£" + text,
            "" => sign + text,
            var other => sign + other + " " + text,
        };
    }

    /// <summary>Money typed into a field: "1000.00" or "$1,000" is one hundred thousand
    /// cents. Null for anything that is not an amount (including a negative one).</summary>
    public static long? Parse(string text)
    {
        // Only a leading symbol and commas are removed, so "1,000" is 100000 cents; a currency
        // code or trailing symbol fails to parse and gives null.
        text = text.Trim().TrimStart('$', '€', '£').Replace(",", "", StringComparison.Ordinal);
        // More than two decimals round half away from zero: "0.005" gives 1 cent; a value too big
        // for long throws on the cast.
        return decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal value) && value >= 0
            ? (long)Math.Round(value * 100m, MidpointRounding.AwayFromZero)
            : null;
    }

    /// <summary>An amount in plain form: two decimals, no currency, no grouping.</summary>
    public static string Plain(long cents) => (cents / 100m).ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>The charge for some minutes, rounded once; every surface computes it the
    /// same way (billing is where money is at stake).</summary>
    public static long ForMinutes(long minutes, long rateCents)
        => (long)Math.Round(minutes * rateCents / 60m, MidpointRounding.AwayFromZero);

    /// <summary>Tax on an amount at a percent, rounded to a cent.</summary>
    public static long TaxOf(long subtotalCents, decimal percent)
        => (long)Math.Round(subtotalCents * percent / 100m, MidpointRounding.AwayFromZero);
}
