using System.Globalization;
using Work.Billing;
using Work.Model;
using Work.Time;

namespace Work.Pdf;

/// <summary>
/// An itemised invoice, with time and prices separated the way a person would
/// write a bill: a section per service, with one row per time entry.
/// </summary>
public static class InvoicePdf
{
    private const float Margin = 50;

    /// <summary>
    /// A null template on the data falls back to the standard template, so callers never have to
    /// pick one.
    /// </summary>
    public static byte[] Render(Invoice invoice, InvoiceData data) =>
        Render(invoice, data, data.Template ?? InvoiceTemplate.Standard);

    /// <summary>Draws the invoice with a <see cref="InvoiceTemplate"/>.</summary>
    public static byte[] Render(Invoice invoice, InvoiceData data, InvoiceTemplate template)
    {
        var (width, height) = template.Page;
        var pdf = new PdfDocument(width, height, template.PdfFont);
        // Everything is drawn before ToBytes, because stamps and page numbers are added to every
        // page once the last page exists.
        Draw(pdf, invoice, data, template);
        return pdf.ToBytes();
    }

    /// <summary>Draws an invoice onto any canvas.</summary>
    /// <param name="canvas">The canvas to draw on.</param>
    /// <param name="invoice">The invoice whose number and status are printed.</param>
    /// <param name="data">The bill being laid out.</param>
    /// <param name="template">The template that decides what is printed where.</param>
    /// <remarks>
    /// The layout is written once, against <see cref="IPageCanvas"/>, so every
    /// canvas gets the same invoice.
    /// </remarks>
    public static void Draw(IPageCanvas canvas, Invoice invoice, InvoiceData data, InvoiceTemplate template) =>
        new Layout(canvas, invoice, data, template).Run();

    /// <summary>One invoice's drawing state, and the code that uses the template.</summary>
    private sealed class Layout(IPageCanvas pdf, Invoice invoice, InvoiceData data, InvoiceTemplate t)
    {
        private readonly float _left = Margin;
        private readonly float _right = pdf.Width - Margin;
        private readonly float _bottom = pdf.Height - 60;

        // The sizes below were laid out for 9pt text; a larger template font
        // scales the whole layout by the same factor, within 7pt to 14pt.
        private readonly float _scale = (Math.Clamp(t.TextSize, 7f, 14f)) / 9f;
        private readonly Rgb _ink = InvoiceTemplate.Color(t.Ink, Rgb.Of(31, 41, 55));
        private readonly Rgb _muted = InvoiceTemplate.Color(t.Muted, Rgb.Of(107, 114, 128));
        private readonly Rgb _accent = InvoiceTemplate.Color(t.Accent, Rgb.Of(15, 118, 110));
        private readonly Rgb _band = InvoiceTemplate.Color(t.Band, Rgb.Of(238, 244, 243));
        private readonly Rgb _rule = Rgb.Of(208, 213, 219);

        private float ColDate => _left;
        private float ColTime => _left + 72 * _scale;
        /// <summary>The description x-position (wider when the clock-time column is shown).</summary>
        private float ColText => t.ShowEntryTimes ? _left + 160 * _scale : _left + 80 * _scale;
        private float ColHours => _right - 70 * _scale;
        private float ColAmount => _right;

        private float S(float size) => size * _scale;

        public void Run()
        {
            pdf.NewPage();
            var y = Header();

            // The body is whatever the template arranged, in its own order. A
            // block named twice is drawn once, and a block name the layout does
            // not know is skipped.
            foreach (var block in t.Blocks.Distinct())
                y = block switch
                {
                    "bill_to" => BillTo(y),
                    "summary" => Summary(y),
                    "time" => Time(y),
                    "totals" => Totals(y),
                    "terms" => Paragraph(y, data.TermsDays > 0
                        ? $"Payment is due within {data.TermsDays} days, by {Long(data.DueDate)}."
                        : "Payment is due on receipt.", bold: true),
                    "notes" => Paragraph(y, data.Notes, bold: false),
                    "footer" => Paragraph(y, data.Footer, bold: false),
                    _ => y,
                };

            // Stamps and numbering run after the body because they loop over PageCount. The page
            // total is only known once the body has added its last page.
            Stamps();
            if (t.ShowPageNumbers)
                Numbering();
        }

        private float Room(float y, float needed)
        {
            // A block that fits exactly down to _bottom stays on the current page. Otherwise a new
            // page starts at the top margin, and the caller draws from the returned y.
            if (y + needed <= _bottom) return y;
            pdf.NewPage();
            return Margin;
        }

        private float Header()
        {
            // The logo and the wording of the heading are both the template's.
            var logo = t.LogoBytes();
            var (logoWidth, logoHeight) = logo is null ? (0f, 0f) : LogoSize(logo);

            var y = Margin;
            if (logo is not null && t.LogoPlace != "right")
            {
                pdf.Image(logo, _left, y, logoWidth, logoHeight);
                y += logoHeight + 10;
            }

            // With no sender name, the "invoice" label stands in, so the top line is never empty.
            pdf.Text(_left, y, data.From.Name.Length > 0 ? data.From.Name : t.Label("invoice"), S(16), bold: true, _ink);
            y += S(22);
            // Multi-line contact fields contribute one row per non-blank line.
            List<string> details = [.. Lines(data.From.Address), .. Lines(data.From.Email), .. Lines(data.From.Phone)];
            if (t.ShowTaxNumber && data.TaxNumber.Length > 0)
                details.Add((data.TaxNumberLabel + " " + data.TaxNumber).Trim());
            foreach (var line in details)
            {
                pdf.Text(_left, y, line, S(9), color: _muted);
                y += S(12);
            }

            var right = Margin;
            if (logo is not null && t.LogoPlace == "right")
            {
                pdf.Image(logo, _right - logoWidth, right, logoWidth, logoHeight);
                right += logoHeight + 10;
            }
            CanvasText.TextRight(pdf, _right, right, t.Label("title"), S(22), bold: true, color: _accent);
            right += S(32);
            foreach (var (label, value) in new[]
            {
                ("invoice", invoice.Number.Length > 0 ? invoice.Number : "(draft)"),
                ("issued", Long(data.IssueDate)),
                ("due", Long(data.DueDate)),
                ("period", Long(data.PeriodStart) + " - " + Long(data.PeriodEnd)),
            })
            {
                CanvasText.TextRight(pdf, _right - S(150), right, t.Label(label), S(9), color: _muted);
                CanvasText.TextRight(pdf, _right, right, value, S(9), bold: label == "invoice", color: _ink);
                right += S(13);
            }

            // The left column (name and details) and the right column (title and dates) grow
            // independently. The body starts 14 below whichever is taller.
            return Math.Max(y, right) + 14;
        }

        /// <summary>
        /// Scales the logo to the template's width without letting it run the
        /// height of the page.
        /// </summary>
        private (float W, float H) LogoSize(byte[] logo)
        {
            var (pixelWidth, pixelHeight) = PdfDocument.PictureSize(logo)!.Value;
            // The logo width stays between 20 and a third of the content width. For example, a
            // 612-wide page gives 512 of content, so at most about 170.7.
            var width = Math.Clamp(t.LogoWidth, 20f, (_right - _left) / 3);
            // The height follows the picture's aspect ratio. A 600×300 picture at width 150 comes
            // to 75 high.
            var height = width * pixelHeight / pixelWidth;
            // A tall logo is capped at 90 high and its width shrinks by the same factor. At width
            // 150, a 300×600 picture would be 300 high, so it becomes 45×90.
            if (height > 90)
            {
                width *= 90 / height;
                height = 90;
            }
            return (width, height);
        }

        private float BillTo(float y)
        {
            y = Room(y, S(60));
            pdf.Text(_left, y, t.Label("bill_to"), S(8), bold: true, color: _muted);
            y += S(13);
            pdf.Text(_left, y, data.BillTo.Name, S(11), bold: true, color: _ink);
            y += S(15);
            foreach (var line in Lines(data.BillTo.Contact).Concat(Lines(data.BillTo.Address)).Concat(Lines(data.BillTo.Email)))
            {
                pdf.Text(_left, y, line, S(9), color: _ink);
                y += S(12);
            }
            return y + 16;
        }

        private float Summary(float y)
        {
            // A blank or whitespace-only summary draws nothing, not even its heading.
            if (data.Summary.Trim().Length == 0) return y;

            y = Room(y, S(40));
            pdf.Text(_left, y, t.Label("summary"), S(8), bold: true, color: _muted);
            y += S(14);
            // The summary is shown as the customer wrote it: a blank line is a
            // new paragraph.
            foreach (var paragraph in data.Summary.Replace("\r\n", "\n", StringComparison.Ordinal).Split("\n\n"))
            {
                foreach (var line in CanvasText.Wrap(pdf, paragraph.Trim(), S(9), _right - _left, bold: false))
                {
                    y = Room(y, S(12));
                    pdf.Text(_left, y, line, S(9), color: _ink);
                    y += S(12);
                }
                y += S(5);
            }
            return y + 10;
        }

        private float TableHeading(float y)
        {
            // A breakdown with no entry rows has nothing under its date,
            // time and description columns to name.
            pdf.Text(ColDate + 4, y, t.ShowEntries ? t.Label("date") : "", S(7.5f), bold: true, color: _muted);
            if (t.ShowEntries && t.ShowEntryTimes)
                pdf.Text(ColTime, y, t.Label("time"), S(7.5f), bold: true, color: _muted);
            if (t.ShowEntries)
                pdf.Text(ColText, y, t.Label("description"), S(7.5f), bold: true, color: _muted);
            CanvasText.TextRight(pdf, ColHours, y, t.Label("hours"), S(7.5f), bold: true, color: _muted);
            CanvasText.TextRight(pdf, ColAmount - 4, y, t.Label("amount"), S(7.5f), bold: true, color: _muted);
            pdf.Line(_left, y + S(12), _right, y + S(12), 0.75f, _rule);
            return y + S(18);
        }

        /// <summary>The breakdown of the bill: services, hourly items and fixed-price items.</summary>
        private float Time(float y)
        {
            var worked = data.Items.Where(i => !i.IsFixed).ToList();
            var fixedPrice = data.Items.Where(i => i.IsFixed).ToList();

            // Only when there are neither services nor items does the breakdown print the "no
            // time" line instead of any table.
            if (data.Projects.Count + data.Items.Count == 0)
            {
                y = Room(y, S(30));
                pdf.Text(_left + 4, y, "No time was logged in this period.", S(9), color: _muted);
                return y + S(20);
            }

            if (data.Projects.Count > 0)
                y = Projects(y) + 8;
            if (worked.Count > 0)
                y = Items(y, worked, fixedPrice: false) + 8;
            return fixedPrice.Count > 0 ? Items(y, fixedPrice, fixedPrice: true) : y;
        }

        private float Projects(float y)
        {
            y = Room(y, S(60));
            y = TableHeading(y);

            foreach (var project in data.Projects)
            {
                // A service needs S(40) of room for its band plus at least one entry row. If it
                // doesn't fit, it starts on a new page under a repeated table heading.
                if (y + S(40) > _bottom)
                {
                    pdf.NewPage();
                    y = TableHeading(Margin);
                }

                // The service: its hours, its rate, and what it comes to.
                pdf.Fill(_left, y, _right - _left, S(18), _band);
                pdf.Text(_left + 4, y + S(4), project.Name, S(9.5f), bold: true, color: _accent);
                var worked = $"{TimeSplit.Hours(project.Minutes)} h @ {Money.Format(project.RateCents, data.Currency)}/h";
                CanvasText.TextRight(pdf, ColHours, y + S(4.5f), worked, S(8.5f), color: _muted);
                CanvasText.TextRight(pdf, ColAmount - 4, y + S(4), Money.Format(project.AmountCents, data.Currency), S(9.5f), bold: true, color: _ink);
                y += S(22);

                // One row per entry: its date, its description and its hours.
                if (t.ShowEntries)
                    foreach (var entry in project.Entries)
                    {
                        var lines = CanvasText.Wrap(pdf, entry.Description.Length == 0 ? "-" : entry.Description, S(8.5f), ColHours - S(Margin) - ColText, bold: false);
                        // An entry is as tall as its wrapped description. Three lines take 3×11+3
                        // = 36 at the base scale.
                        var height = lines.Count * S(11) + 3;
                        // An entry is never split across pages. The new page repeats the heading
                        // and names the service as continued.
                        if (y + height > _bottom)
                        {
                            pdf.NewPage();
                            y = TableHeading(Margin);
                            pdf.Text(_left + 4, y, project.Name + " (continued)", S(8.5f), bold: true, color: _accent);
                            y += S(14);
                        }

                        pdf.Text(ColDate + 4, y, Day(entry.Date), S(8.5f), color: _ink);
                        // The clock times, for templates that show them.
                        if (t.ShowEntryTimes)
                            pdf.Text(ColTime, y, TimeSplit.Clock(entry.StartMinute) + " - " + TimeSplit.Clock(entry.EndMinute), S(8.5f), color: _muted);
                        // Every description line sits on its own row.
                        for (var i = 0; i < lines.Count; i++)
                            pdf.Text(ColText, y + i * S(11), lines[i], S(8.5f), color: _ink);
                        CanvasText.TextRight(pdf, ColHours, y, TimeSplit.Hours(entry.Minutes), S(8.5f), color: _ink);
                        y += height;
                    }
                y += 6;
            }
            return y;
        }

        /// <summary>
        /// Where the tax column ends, in a bill that has some.
        /// </summary>
        private float ColTax => _right - 100 * _scale;

        /// <summary>The rate column's right edge, moved over when there is a tax column.</summary>
        private float ColRate(bool taxes) => _right - (taxes ? 190 : 100) * _scale;

        /// <summary>The "billed" or "units" column, always left of the rate.</summary>
        private float ColBilled(bool taxes) => ColRate(taxes) - 100 * _scale;

        private float ItemsHeading(float y, bool fixedPrice, bool taxes)
        {
            // A list with a tax on it needs a tax column; one without gets the
            // column back rather than an empty one.
            pdf.Text(_left + 4, y, t.Label(fixedPrice ? "item" : "service"), S(7.5f), bold: true, color: _muted);
            CanvasText.TextRight(pdf, ColBilled(taxes), y, t.Label(fixedPrice ? "quantity" : "billed"), S(7.5f), bold: true, color: _muted);
            CanvasText.TextRight(pdf, ColRate(taxes), y, t.Label(fixedPrice ? "price" : "rate"), S(7.5f), bold: true, color: _muted);
            if (taxes) CanvasText.TextRight(pdf, ColTax, y, t.Label("tax"), S(7.5f), bold: true, color: _muted);
            CanvasText.TextRight(pdf, ColAmount - 4, y, t.Label("line_total"), S(7.5f), bold: true, color: _muted);
            pdf.Line(_left, y + S(12), _right, y + S(12), 0.75f, _rule);
            return y + S(18);
        }

        /// <summary>Work billed by the hour, or goods and charges billed at a fixed price each.</summary>
        private float Items(float y, List<ItemLine> items, bool fixedPrice)
        {
            // A tax column for the work that has one. It is on for the list only
            // when at least one line is taxed.
            var taxes = items.Any(i => i.TaxPercent is > 0);

            y = Room(y, S(60));
            y = ItemsHeading(y, fixedPrice, taxes);

            foreach (var item in items)
            {
                // A line whose name wraps is kept whole on one page, so the rows
                // after it do not start below the bottom margin.
                var names = CanvasText.Wrap(pdf, item.Name, S(9.5f), ColBilled(taxes) - S(80) - _left, bold: true);
                // A band is at least S(18) high. A name wrapped to three lines needs 3×12+6 = 42
                // at the base scale.
                var height = Math.Max(S(18), names.Count * S(12) + S(6));
                if (y + height > _bottom)
                {
                    pdf.NewPage();
                    y = ItemsHeading(Margin, fixedPrice, taxes);
                }

                pdf.Fill(_left, y, _right - _left, height, _band);
                for (var i = 0; i < names.Count; i++)
                    pdf.Text(_left + 4, y + S(4) + i * S(12), names[i], S(9.5f), bold: true, color: _accent);
                // The quantity shows up to four decimals with trailing zeros dropped, so 1.50
                // prints as "1.5". Hourly items show a duration instead.
                var billed = item.IsFixed ? item.Quantity.ToString("0.####", CultureInfo.InvariantCulture) : TimeSplit.Duration(item.Minutes);
                var rate = Money.Format(item.RateCents, data.Currency) + (item.IsFixed ? "" : "/h");
                CanvasText.TextRight(pdf, ColBilled(taxes), y + S(4.5f), billed, S(9), color: _ink);
                CanvasText.TextRight(pdf, ColRate(taxes), y + S(4.5f), rate, S(9), color: _muted);
                if (taxes)
                {
                    // A named tax with rate zero is a tax that applies to this
                    // line at none, not the company's charge on it.
                    var tax = item.TaxPercent switch
                    {
                        0 => "-",
                        null => data.ContractTaxes is "" or "No tax" ? "-" : data.ContractTaxes,
                        _ => Taxes.Format(item.TaxName, item.TaxPercent),
                    };
                    CanvasText.TextRight(pdf, ColTax, y + S(4.5f), tax, S(8.5f), color: _muted);
                }
                CanvasText.TextRight(pdf, ColAmount - 4, y + S(4), Money.Format(item.AmountCents, data.Currency), S(9.5f), bold: true, color: _ink);
                y += height + 4;
            }
            return y + 2;
        }

        private float Totals(float y)
        {
            // The room reserved covers the subtotal row, one row per tax and the total, so the
            // totals block is not split across pages.
            y = Room(y, ((2 + data.Taxes.Count) * S(16)) + 30);
            pdf.Line(_left, y, _right, y, 0.75f, _rule);
            y += 8;

            // The hours count covers services and hourly items only. Fixed-price items add money
            // but no time.
            var minutes = data.Projects.Sum(p => p.Minutes) + data.Items.Where(i => !i.IsFixed).Sum(i => i.Minutes);
            Row(ref y, minutes > 0 ? t.Label("subtotal") + " (" + TimeSplit.Hours(minutes) + " h)" : t.Label("subtotal"), Money.Format(data.SubtotalCents, data.Currency), total: false);
            foreach (var tax in data.Taxes)
            {
                // The taxable base is printed only when it differs from the subtotal, as in "VAT
                // (20%) on …".
                var taxableBase = tax.TaxableCents is { } taxable && taxable != data.SubtotalCents
                    ? " on " + Money.Format(taxable, data.Currency) : "";
                // The percent keeps up to three decimals in invariant culture, e.g. 7.125 stays
                // "7.125" and 20 prints as "20".
                Row(ref y, $"{tax.Name} ({tax.Percent.ToString("0.###", CultureInfo.InvariantCulture)}%){taxableBase}", Money.Format(tax.AmountCents, data.Currency), total: false);
            }
            y += 2;
            pdf.Line(_right - S(220), y, _right, y, 0.75f, _rule);
            y += 6;
            Row(ref y, t.Label("total") + " (" + data.Currency + ")", Money.Format(data.TotalCents, data.Currency), total: true);
            return y + 16;
        }

        private void Row(ref float y, string label, string amount, bool total)
        {
            // The total row uses a larger bold size and the accent colour, and it advances more
            // than the other rows.
            var size = total ? S(12) : S(9.5f);
            CanvasText.TextRight(pdf, _right - S(110), y, label, size, bold: total, color: total ? _ink : _muted);
            CanvasText.TextRight(pdf, ColAmount - 4, y, amount, size, bold: total, color: total ? _accent : _ink);
            y += total ? S(18) : S(15);
        }

        private float Paragraph(float y, string text, bool bold)
        {
            if (text.Trim().Length == 0) return y;
            foreach (var line in CanvasText.Wrap(pdf, text.Trim(), S(9), _right - _left, bold))
            {
                y = Room(y, S(12));
                pdf.Text(_left, y, line, S(9), bold, color: _ink);
                y += S(12);
            }
            return y + 6;
        }

        private void Stamps()
        {
            if (invoice.Status == "void")
                for (var page = 0; page < pdf.PageCount; page++)
                    CanvasText.TextRight(pdf, _right, 32, "VOID", 14, bold: true, color: Rgb.Of(0xC0, 0x39, 0x2B), onPage: page);
            else if (invoice.Status == "paid")
                CanvasText.TextRight(pdf, _right, 32, "PAID" + (invoice.PaidAt is { Length: >= 10 } paid ? " " + Long(paid[..10]) : ""), 12, bold: true, color: _accent, onPage: 0);
        }

        private void Numbering()
        {
            // With an empty invoice number the text would start with "  -  ". TrimStart removes
            // that, so the footer reads "page 1 of 2" alone.
            for (var page = 0; page < pdf.PageCount; page++)
                CanvasText.TextRight(pdf, _right, pdf.Height - 40, $"{invoice.Number}  -  {t.Label("page")} {page + 1} {t.Label("of")} {pdf.PageCount}".TrimStart(' ', '-'), 7.5f, color: _muted, onPage: page);
        }
    }

    /// <summary>
    /// Lines are trimmed and blank ones dropped, so an empty field adds no rows at all.
    /// </summary>
    private static IEnumerable<string> Lines(string text) =>
        text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0);

    /// <summary>yyyy-MM-dd to a readable date; any other text is returned as it is.</summary>
    public static string Long(string iso) =>
        DateOnly.TryParseExact(iso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date.ToString("MMM d, yyyy", CultureInfo.InvariantCulture)
            : iso;
    /// <summary>
    /// Entry dates are short, weekday first. Text that is not yyyy-MM-dd is printed unchanged.
    /// </summary>
    private static string Day(string iso) =>
        DateOnly.TryParseExact(iso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date.ToString("ddd MMM d", CultureInfo.InvariantCulture)
            : iso;
}
