/*
 * Tests run an invoice through building, PDF rendering and text extraction, and exercise the tax
 * report, the time report, pay-period arithmetic and Canadian holiday dates. The PDF test reads
 * the output as Latin-1 so every byte maps to one character, then uses the Pages helper to inflate
 * the compressed page streams before searching them for drawn text operators. The tax report test
 * builds its invoices with the Invoice helper, which derives tax and total from the tax lines. No
 * state is shared between tests beyond the static encoding.
 */
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using Work.Billing;
using Work.Model;
using Work.Pdf;
using Work.Time;

namespace Work.Tests;

/// <summary>An invoice drawn to a PDF, the tax and time reports, pay periods and Canada's holidays.</summary>
public sealed class BillingTests
{
    private static DateOnly D(string iso) => TimeSplit.ParseDate(iso);
    /// <summary>
    /// Code page 28591 is ISO-8859-1, which maps bytes to characters one for one, so a character
    /// index in the decoded text equals a byte offset in the PDF.
    /// </summary>
    private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

    /// <summary>The page contents of a PDF, inflated.</summary>
    private static string Pages(byte[] pdf)
    {
        var text = Latin1.GetString(pdf);
        var pages = new StringBuilder();
        // Only stream dictionaries that end exactly in this form are found; the match ends where
        // the stream data begins.
        foreach (Match m in Regex.Matches(text, @"/Length (\d+) /Filter /FlateDecode >>\nstream\n"))
        {
            // The first two bytes are skipped because they are the zlib header of FlateDecode data
            // and DeflateStream reads raw deflate. The trailing checksum stays inside the slice,
            // and decompression stops at the end of the deflate data before reaching it.
            using var inflate = new DeflateStream(new MemoryStream(pdf, m.Index + m.Length + 2, int.Parse(m.Groups[1].Value) - 2), CompressionMode.Decompress);
            using var reader = new StreamReader(inflate, Latin1);
            pages.Append(reader.ReadToEnd());
        }
        return pages.ToString();
    }

    [Fact]
    public void AnInvoiceIsDrawnToAPdfWithItsNumberAndTotals()
    {
        var contract = new Contract { Id = 1, Name = "Acme", RateCents = 9000, Taxes = [new Tax("GST", 5)] };
        // Minutes 540 to 620 make 80 minutes. The parentheses in the description must come out
        // escaped in the PDF string, as the later check on "Build \(tests\)" shows.
        Entry[] entries = [new() { Id = 1, ProjectId = 1, WorkDate = "2026-03-02", StartMinute = 540, EndMinute = 620, Description = "Build (tests)" }];
        var draft = InvoiceBuilder.Build(contract, [new Project { Id = 1, ContractId = 1, Name = "Site" }], entries,
            new BusinessSettings { BusinessName = "Me Inc." }, Periods.Of(contract, D("2026-03-02")), D("2026-03-16"));
        // Setting the number, a paid status and a paid time is what makes the page header and the
        // "PAID Mar 20, 2026" stamp appear.
        var invoice = draft.Invoice with { Number = "INV-0042", Status = InvoiceStatus.Paid, PaidAt = "2026-03-20T10:00:00Z" };

        var pdf = InvoicePdf.Render(invoice, InvoiceData.FromJson(invoice.Data));
        var text = Latin1.GetString(pdf);
        Assert.StartsWith("%PDF-1.4\n", text);
        Assert.EndsWith("%%EOF\n", text);
        // The startxref value is a byte offset, and because of the Latin-1 decoding it can index
        // the string directly.
        var xref = int.Parse(Regex.Match(text, @"startxref\n(\d+)\n").Groups[1].Value);
        Assert.Equal("xref", text.Substring(xref, 4));

        // 80 minutes at $90/h is $120.00, GST 5% $6.00.
        var pages = Pages(pdf);
        Assert.Contains("(INV-0042  -  page 1 of 1) Tj", pages);
        Assert.Contains("(PAID Mar 20, 2026) Tj", pages);
        Assert.Contains(@"(Build \(tests\)) Tj", pages);
        Assert.Contains("($120.00) Tj", pages);
        Assert.Contains("($126.00) Tj", pages);
    }

    /// <summary>
    /// The tax and total are summed from the given tax lines so they always agree with them. The
    /// bill-to name contains a comma so the CSV has to quote it.
    /// </summary>
    private static Invoice Invoice(string number, string status, string issued, string? paid, long subtotal, params TaxLine[] taxes) => new()
    {
        Number = number, Status = status, IssueDate = issued, PaidAt = paid, Currency = "CAD", SubtotalCents = subtotal,
        TaxCents = taxes.Sum(t => t.AmountCents), TotalCents = subtotal + taxes.Sum(t => t.AmountCents),
        Data = new InvoiceData { BillTo = new Party { Name = "Acme, Inc." }, Taxes = [.. taxes] }.ToJson(),
    };

    [Fact]
    public void TheTaxReportTotalsEachChargedTaxByRateAndMonth()
    {
        Invoice[] invoices =
        [
            Invoice("A-0002", "paid", "2026-02-03", "2026-02-20T12:00:00Z", 20000, new("GST", 5, 850, 17000), new("HST", 13, 390, 3000)),
            Invoice("A-0001", "sent", "2026-01-15", null, 10000, new TaxLine("GST", 5, 500)),
            Invoice("A-0003", "draft", "2026-02-05", null, 7000, new TaxLine("GST", 5, 350)),
            Invoice("A-0004", "void", "2026-01-20", null, 9000, new TaxLine("GST", 5, 450)),
            Invoice("A-0000", "paid", "2025-12-20", "2026-01-05T09:00:00Z", 4000, new TaxLine("GST", 5, 200)),
        ];

        // A tax line without its base counts the invoice's subtotal.
        var issued = TaxReport.Of(invoices, 2026, TaxReport.Issued);
        // A-0003 is a draft, A-0004 is void and A-0000 was issued in 2025, so all three are
        // dropped. The remaining two come out ordered A-0001 before A-0002, though they are listed
        // the other way round.
        Assert.Equal(["A-0001", "A-0002"], issued.Lines.Select(l => l.Invoice.Number));
        // GST taxable 27000 is A-0001's subtotal 10000 plus A-0002's explicit base 17000, and the
        // tax is 500 + 850 = 1350.
        Assert.Equal([new TaxReport.Total("CAD", "GST", 5, 27000, 1350), new TaxReport.Total("CAD", "HST", 13, 3000, 390)], issued.Totals);
        // February's tax 1240 is GST 850 plus HST 390. The CSV below shows amounts in dollars,
        // leaves an empty cell where an invoice has no HST, and quotes the comma-bearing name.
        Assert.Equal([new TaxReport.Month("CAD", 1, 10000, 500, 10500), new TaxReport.Month("CAD", 2, 20000, 1240, 21240)], issued.Months);
        Assert.Equal(
            "Invoice,Contract,Issued,Currency,Subtotal,GST 5%,HST 13%,Tax,Total,Status\n" +
            "A-0001,\"Acme, Inc.\",2026-01-15,CAD,100.00,5.00,,5.00,105.00,sent\n" +
            "A-0002,\"Acme, Inc.\",2026-02-03,CAD,200.00,8.50,3.90,12.40,212.40,paid\n",
            TaxReport.Csv(issued).Replace("\r\n", "\n"));

        var paid = TaxReport.Of(invoices, 2026, TaxReport.Paid);
        // On the paid basis, A-0000 counts because it was paid in January 2026 even though it was
        // issued in 2025. Each line's day is the date part of its paid time.
        Assert.Equal([("A-0000", D("2026-01-05")), ("A-0002", D("2026-02-20"))], paid.Lines.Select(l => (l.Invoice.Number, l.Day)));
        // GST on the paid basis is 4000 + 17000 = 21000 taxable and 200 + 850 = 1050 tax.
        Assert.Equal((21000L, 1050L), (paid.Totals[0].TaxableCents, paid.Totals[0].TaxCents));
    }

    [Fact]
    public void TheTimeReportTotalsTimeAndCostPerGroup()
    {
        Contract[] contracts = [new() { Id = 1, Name = "Acme", RateCents = 6000 }, new() { Id = 2, Name = "Beta", RateCents = 8000, Currency = "USD" }];
        Project[] projects = [new() { Id = 1, ContractId = 1, Name = "Site", Color = "#111111" }, new() { Id = 2, ContractId = 2, Name = "App", RateCents = 12000, Color = "#222222" }];
        Entry[] entries =
        [
            new() { UserId = 1, ProjectId = 1, WorkDate = "2026-03-02", StartMinute = 540, EndMinute = 630 },
            new() { UserId = 1, ProjectId = 2, WorkDate = "2026-03-03", StartMinute = 600, EndMinute = 630 },
            new() { UserId = 2, ProjectId = 1, WorkDate = "2026-03-03", StartMinute = 60, EndMinute = 105 },
        ];
        // The fixed item is 2 × 1500 = 3000 cents with no minutes, and it is grouped under its
        // contract.
        Item[] items = [new() { UserId = 1, ContractId = 1, WorkDate = "2026-03-04", Kind = ItemKinds.Fixed, Name = "Licence", Quantity = 2, RateCents = 1500 }];
        var users = new Dictionary<long, string> { [1] = "Ann" };
        // Rebuilds the report for the given grouping, with "CAD" passed as the report's currency
        // argument.
        IReadOnlyList<TimeReport.Bar> By(string group) => TimeReport.Of(entries, projects, contracts, users, group, "CAD", items);

        // The project's own rate wins over its contract's: 30 min at $120/h is $60.00.
        Assert.Equal([new("Site - Acme", "#111111", 135, 13500, "CAD"), new("App - Beta", "#222222", 30, 6000, "USD"),
            new TimeReport.Bar("Licence - Acme", "#FF9800", 0, 3000, "CAD")], By(TimeReport.ByProject));
        // A group that mixes currencies has none.
        Assert.Equal([("Ann", 120L, 18000L, ""), ("User 2", 45L, 4500L, "CAD")], By(TimeReport.ByUser).Select(b => (b.Name, b.Minutes, b.AmountCents, b.Currency)));
        // Its CSV leaves the amount out rather than adding up dollars of two kinds.
        Assert.Contains("Ann,2.00,,\n", TimeReport.Csv(By(TimeReport.ByUser), new DateOnly(2026, 3, 2), new DateOnly(2026, 3, 4)).Replace("\r\n", "\n"));
    }

    [Fact]
    public void PeriodsFollowEachSchedule()
    {
        var anchor = D("2026-01-05");
        Period P(string start, string end) => new(D(start), D(end));

        // Weekly and biweekly count from the anchor, also backwards from it.
        Assert.Equal(P("2026-01-12", "2026-01-18"), Periods.Of(Schedules.Weekly, D("2026-01-14"), anchor));
        Assert.Equal(P("2026-01-19", "2026-02-01"), Periods.Of(Schedules.Biweekly, D("2026-01-20"), anchor));
        // The 4th lies before the anchor, so the biweekly period is the one ending the day before
        // the anchor.
        Assert.Equal(P("2025-12-22", "2026-01-04"), Periods.Of(Schedules.Biweekly, D("2026-01-04"), anchor));
        Assert.Equal(P("2026-02-01", "2026-02-15"), Periods.Of(Schedules.Semimonthly, D("2026-02-15"), anchor));
        // Semimonthly periods split on the 16th, and in the leap year 2028 the second half ends on
        // 29 February.
        Assert.Equal(P("2028-02-16", "2028-02-29"), Periods.Of(Schedules.Semimonthly, D("2028-02-20"), anchor));
        Assert.Equal(P("2026-02-01", "2026-02-28"), Periods.Of(Schedules.Monthly, D("2026-02-10"), anchor));

        Assert.Equal(P("2026-03-01", "2026-03-15"), Periods.Next(Schedules.Semimonthly, P("2026-02-16", "2026-02-28"), anchor));
        Assert.Equal(P("2026-02-16", "2026-02-28"), Periods.Previous(Schedules.Semimonthly, P("2026-03-01", "2026-03-15"), anchor));
        // Stepping back from January crosses into the previous year.
        Assert.Equal(P("2025-12-01", "2025-12-31"), Periods.Previous(Schedules.Monthly, P("2026-01-01", "2026-01-31"), anchor));

        // With the contract's own anchor on 2026-01-07, the 14th starts a period, and DayCount
        // counts both ends, giving 7.
        var weekly = Periods.Of(new Contract { Schedule = Schedules.Weekly, AnchorDate = "2026-01-07" }, D("2026-01-14"));
        Assert.Equal((P("2026-01-14", "2026-01-20"), 7), (weekly, weekly.DayCount));
    }

    [Fact]
    public void CanadasHolidaysMoveWithTheCalendar()
    {
        var y2026 = CanadianHolidays.For(2026).ToDictionary(h => h.Name, h => h.Date);
        Assert.Equal(12, y2026.Count);
        // Each expected date falls on the Monday its usual rule picks, for example Family Day is
        // the third Monday of February (2, 9, 16).
        Assert.Equal(("2026-02-16", "2026-04-03", "2026-05-18", "2026-08-03", "2026-09-07", "2026-10-12"),
            (y2026["Family Day"], y2026["Good Friday"], y2026["Victoria Day"], y2026["Civic Holiday"], y2026["Labour Day"], y2026["Thanksgiving"]));

        // Victoria Day is 24 May itself when that is a Monday; Easter moves Good Friday into March.
        var y2027 = CanadianHolidays.For(2027).ToDictionary(h => h.Name, h => h.Date);
        Assert.Equal(("2027-05-24", "2027-03-26"), (y2027["Victoria Day"], y2027["Good Friday"]));
        // Good Friday 2026-04-03 and 2027-03-26 are each two days before an Easter Sunday of this
        // computation.
        Assert.Equal(D("2024-03-31"), CanadianHolidays.EasterSunday(2024));
    }
}
