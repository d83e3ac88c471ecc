using System.Globalization;
using System.Text;
using Work.Model;

namespace Work.Billing;

/// <summary>The year's invoices regrouped by the tax actually charged, ready
/// for filing: one line per invoice with its taxes in their own columns,
/// per-tax totals (taxable amount, tax) and a per-currency monthly breakdown.
/// The tax lines are read from each invoice's data document, so the report
/// can never disagree with what an invoice says.</summary>
public static class TaxReport
{
    public const string Issued = "issued", Paid = "paid";

    public sealed record Line(Invoice Invoice, InvoiceData Data, DateOnly Day);

    public sealed record Total(string Currency, string Tax, decimal Percent, long TaxableCents, long TaxCents);

    public sealed record Month(string Currency, int Number, long SubtotalCents, long TaxCents, long TotalCents);

    public sealed record Result(int Year, string Basis,
        IReadOnlyList<Line> Lines, IReadOnlyList<Total> Totals, IReadOnlyList<Month> Months);

    /// <summary>The invoices falling in <paramref name="year"/> on the chosen
    /// date — issue or payment — oldest first, with the per-tax and per-month
    /// breakdowns computed from their tax lines.</summary>
    public static Result Of(IEnumerable<Invoice> invoices, int year, string basis)
    {
        var lines = new List<Line>();
        foreach (var i in invoices)
        {
            // Drafts and voided invoices never reach the report.
            if (i.Status is "draft" or "void") continue;
            // Any basis other than Paid counts by issue date, so an unknown basis behaves like
            // Issued.
            var d = basis == Paid ? i.PaidAt : i.IssueDate;
            // Only the first ten characters are parsed, so full timestamps count by their date
            // part. A missing or shorter date, an unparsable one, or one in another year drops the
            // invoice silently.
            if (d is not { Length: >= 10 } || !DateOnly.TryParseExact(d[..10], "yyyy-MM-dd",
                    out var day) || day.Year != year) continue;
            lines.Add(new(i, InvoiceData.FromJson(i.Data), day));
        }
        // Ties on the same day fall back to ordinal invoice number, which keeps row order stable
        // between runs.
        lines.Sort((a, b) => a.Day != b.Day
            ? a.Day.CompareTo(b.Day)
            : string.CompareOrdinal(a.Invoice.Number, b.Invoice.Number));

        // One row per (currency, tax label, rate): an invoice's taxes with the
        // very same label and rate within one currency land in one column, and
        // different rates or currencies stay apart where summing would be
        // meaningless.
        var totals = lines
            .SelectMany(l => l.Data.Taxes.Select(t => (
                l.Invoice.Currency, Name: t.Name, Percent: t.Percent,
                Base: t.TaxableCents ?? l.Invoice.SubtotalCents, Amount: t.AmountCents)))
            .GroupBy(t => (t.Currency, t.Name, t.Percent))
            .OrderBy(g => g.Key.Currency, StringComparer.Ordinal)
            .ThenBy(g => g.Key.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(g => g.Key.Percent)
            .Select(g => new Total(g.Key.Currency, g.Key.Name, g.Key.Percent,
                g.Sum(t => t.Base), g.Sum(t => t.Amount)))
            .ToList();
        // The monthly figures sum the invoice's own subtotal, tax and total fields, not its tax
        // lines.
        var months = lines
            .GroupBy(l => (l.Invoice.Currency, l.Day.Month))
            .OrderBy(g => g.Key.Currency, StringComparer.Ordinal)
            .ThenBy(g => g.Key.Month)
            .Select(g => new Month(g.Key.Currency, g.Key.Month,
                g.Sum(l => l.Invoice.SubtotalCents), g.Sum(l => l.Invoice.TaxCents), g.Sum(l => l.Invoice.TotalCents)))
            .ToList();
        return new(year, basis, lines, totals, months);
    }

    /// <summary>Every invoice with its tax split into one column per distinct
    /// tax and rate (the column header names the percentage, so the columns
    /// show which rate each amount used); one row per invoice, in the
    /// report's date order.</summary>
    public static string Csv(Result report)
    {
        // Totals are split by currency as well, so Distinct folds a tax and rate shared by several
        // currencies into a single column.
        var taxes = report.Totals.Select(t => (t.Tax, t.Percent)).Distinct().ToList();
        var sb = new StringBuilder();
        // The header order must match the row order built below: fixed columns, then the tax
        // columns in this same order, then Tax, Total and Status.
        sb.AppendLine(string.Join(",", new[] { "Invoice", "Contract", report.Basis == Paid ? "Paid" : "Issued",
                "Currency", "Subtotal" }
            .Concat(taxes.Select(t => Cell(t.Tax + " " + t.Percent.ToString("0.###", CultureInfo.InvariantCulture) + "%")))
            .Concat(["Tax", "Total", "Status"])));
        foreach (var line in report.Lines)
        {
            var row = new List<string>
            {
                Cell(line.Invoice.Number), Cell(line.Data.BillTo.Name), line.Day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                line.Invoice.Currency, Money.Plain(line.Invoice.SubtotalCents),
            };
            row.AddRange(taxes.Select(t =>
            {
                // The match is on exact name and rate. An invoice without that tax leaves an empty
                // cell rather than zero.
                var tax = line.Data.Taxes.FirstOrDefault(x => x.Name == t.Tax && x.Percent == t.Percent);
                return tax == null ? "" : Money.Plain(tax.AmountCents);
            }));
            row.AddRange([Money.Plain(line.Invoice.TaxCents), Money.Plain(line.Invoice.TotalCents), line.Invoice.Status]);
            sb.AppendLine(string.Join(",", row));
        }
        return sb.ToString();
    }

    /// <summary>
    /// A cell is quoted only if it holds a quote, comma or line break, and inner quotes are
    /// doubled, so a"b becomes "a""b".
    /// </summary>
    internal static string Cell(string text) => text.IndexOfAny(['"', ',', '\n', '\r']) < 0
        ? text : "\"" + text.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
}
