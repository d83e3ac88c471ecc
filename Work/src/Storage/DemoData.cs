/*
 * Seeds an empty store with a sample business, then optionally backfills an earlier stretch of
 * billed history. FillAsync saves the settings, two contracts, projects, services, products, loose
 * billable items, the year's holidays and a run of timed entries, in that order. It keeps each
 * saved record's returned Id to link the later records. HistoryAsync is meant to run after
 * FillAsync and shares nothing with it but the store. It finds its contracts, projects, services
 * and products again by invoice method and by name, so renaming any of them here makes its First
 * calls throw.
 */
using Work.Billing;
using Work.Model;
using Work.Time;

namespace Work.Storage;

/// <summary>
/// A populated ledger to fill the slot while you look around and decide whether the app is for you. Written as the work it would be, so every report has something to report.
/// </summary>
internal static class DemoData
{
    /// <summary>
    /// Each Save call returns the stored record, and its Id is what ties projects and items to a
    /// contract, so contracts must be saved before anything that references them.
    /// </summary>
    public static async Task FillAsync(IWorkStore store)
    {
        // 41 is four past the 37 that HistoryAsync rewinds to before it creates its four invoices.
        await store.SaveSettingsAsync(new BusinessSettings
        {
            BusinessName = "Northwind Consulting",
            BusinessAddress = "200 Bay Street, Suite 1200\nToronto ON  M5J 2J2",
            BusinessEmail = "billing@northwind.example",
            BusinessPhone = "416-555-0142",
            TaxNumber = "812345678RT0001",
            InvoicePrefix = "INV-",
            NextInvoiceNumber = 41,
        });

        // This contract leaves InvoiceMethod unset, which is how HistoryAsync picks it as the one
        // that isn't "simple". Its semimonthly schedule matches the half-month invoice periods
        // used there.
        var a = await store.SaveContractAsync(new Contract
        {
            Name = "Bayside Outfitters Ltd.",
            Contact = "Pat Lee",
            Email = "accounts@bayside.example",
            Address = "88 Harbour Road\nHalifax NS  B3H 1A1",
            RateCents = 4500,
            Currency = "CAD",
            Taxes = [new Tax("GST", 5m)],
            TermsDays = 15,
            Schedule = "semimonthly",
            InvoiceNotes = "Payment by e-transfer to billing@northwind.example.",
        });
        // Marked "simple" so HistoryAsync can tell it apart from the first contract. It is the one
        // that gets billed by the month.
        var b = await store.SaveContractAsync(new Contract
        {
            Name = "Harbour Freight Co-op",
            Email = "ap@harbour.example",
            RateCents = 6000,
            Currency = "CAD",
            Taxes = [new Tax("HST", 13m)],
            Schedule = "monthly",
            TermsDays = 30,
            InvoiceMethod = "simple",
        });

        // Every project but the last belongs to the first contract, and HistoryAsync's ProjectId
        // looks these names up exactly.
        var cloudflare = await store.SaveProjectAsync(new Project { ContractId = a.Id, Name = "Cloudflare Integration", Color = "#2196F3" });
        var maintenance = await store.SaveProjectAsync(new Project { ContractId = a.Id, Name = "Maintenance", Color = "#FFC107" });
        var coldfusion = await store.SaveProjectAsync(new Project { ContractId = a.Id, Name = "Coldfusion General Code", Color = "#8BC34A" });
        var security = await store.SaveProjectAsync(new Project { ContractId = a.Id, Name = "Cloudflare Security", Color = "#9C27B0" });
        var aiOptimization = await store.SaveProjectAsync(new Project { ContractId = a.Id, Name = "AI/LLM Optimization", Color = "#F44336" });
        var mailServer = await store.SaveProjectAsync(new Project { ContractId = a.Id, Name = "Mail Server Troubleshooting", Color = "#3F51B5" });
        // The second contract's only project is not kept, because no entry here is logged against
        // it.
        await store.SaveProjectAsync(new Project { ContractId = b.Id, Name = "Warehouse Scanners", Color = "#009688" });

        // HistoryAsync finds "Remote support" and "On-site support" by these exact names.
        var onSite = await store.SaveServiceAsync(new Service { Name = "On-site support", RateCents = 9500 });
        var remote = await store.SaveServiceAsync(new Service { Name = "Remote support", RateCents = 7500 });
        var net = await store.SaveServiceAsync(new Service { Name = "Network setup", RateCents = 11000 });
        // Each tuple is a service, a work date and minutes, so 390 minutes is six and a half
        // hours. The item copies the service's name and rate when it is saved, so it holds its own
        // price rather than a link to the service.
        foreach (var (o, d, m) in new (Service, string, int)[]
        {
            (onSite, "2026-04-08", 390), (remote, "2026-04-14", 195), (net, "2026-04-21", 240), (remote, "2026-04-28", 75),
        })
            await store.SaveItemAsync(new Item { ContractId = b.Id, WorkDate = d, Name = o.Name, RateCents = o.RateCents, Minutes = m });

        // The scanner is found again by name in HistoryAsync. The flat-fee product is saved with
        // an explicit zero tax percent.
        var scanner = await store.SaveProductAsync(new Product { Name = "Barcode scanner", PriceCents = 18900 });
        await store.SaveProductAsync(new Product { Name = "Site visit (flat fee)", PriceCents = 15000, TaxPercent = 0m });
        // Fixed items carry a Quantity and a unit price in RateCents instead of Minutes.
        await store.SaveItemAsync(new Item { ContractId = b.Id, WorkDate = "2026-04-21", Kind = "fixed", Name = scanner.Name, RateCents = scanner.PriceCents, Quantity = 3m });
        // This is the only item that names its own tax and percent rather than leaving them unset.
        await store.SaveItemAsync(new Item { ContractId = b.Id, WorkDate = "2026-04-21", Kind = "fixed", Name = "Mounting brackets", RateCents = 1_250, Quantity = 6m, TaxName = "PST", TaxPercent = 7m });

        // HistoryAsync reads these holidays back for the same year to skip them when it backfills
        // entries.
        foreach (var h in CanadianHolidays.For(2026))
            await store.AddHolidayAsync(h);

        await Day(cloudflare.Id, "2026-04-16T09:00", "2026-04-16T17:00", "Worked on Cloudflare to handle getting IPv6 from Cloudflare headers and converting to big int. Additional headers started being parsed as well.");
        // This entry starts at 04:00, so it is an early-morning entry rather than a normal day.
        await Day(cloudflare.Id, "2026-04-17T04:00", "2026-04-17T10:00", "Completed the final validation steps for IPv6 support, optimized Cloudflare WAF rules, improved DNS/CDN performance and confirmed checkout system stability.");
        await Day(cloudflare.Id, "2026-04-17T12:00", "2026-04-17T17:00", "Validated outbound order flows, completed a major WAF rule cleanup, confirmed IPv6 stability, resolved PayPal and some bogon concerns.");
        // This entry runs from 22:00 to 01:00 the next day, which is three hours spanning
        // midnight.
        await Day(maintenance.Id, "2026-04-17T22:00", "2026-04-18T01:00", "Emergency patch applied to live as I noticed some customers were not getting through to checkout because of recent IP stuff.");
        await Day(cloudflare.Id, "2026-04-20T09:30", "2026-04-20T17:00", "Verified system health and order flow, fixed an rDNS caching bug, documented Cloudflare AI-readiness features and response-size limits for origin servers.");
        await Day(coldfusion.Id, "2026-04-21T10:00", "2026-04-21T17:00", "Diagnosing a sales drop, cleaning up rDNS logging, fixing a major hosts file routing issue resulting in a 403 caused by HTTP self-calls.");
        await Day(coldfusion.Id, "2026-04-22T09:00", "2026-04-22T17:00", "Diagnosed why Amazon SP-API orders and fees weren't importing; cleared attempt-tracking records so the system could reprocess stuck orders.");
        await Day(coldfusion.Id, "2026-04-23T10:00", "2026-04-23T15:00", "Resumed research into agentic e-commerce and implementation work, reviewing Amazon's business portal coverage of autonomous purchasing.");
        await Day(security.Id, "2026-04-24T12:00", "2026-04-24T15:00", "Looked into testing mTLS for authentication as an alternative to test on the staging site; set up smallstep for certificate generation.");
        await Day(aiOptimization.Id, "2026-04-27T09:30", "2026-04-27T14:30", "Got AI agentic readiness reports evaluated to 92 and for mobile score of 93. Suggested exposing the product feeds for better product integration.");
        await Day(mailServer.Id, "2026-04-27T14:30", "2026-04-27T16:30", "Troubleshooting focused on delivery failures and filtering issues; logs and headers reviewed to isolate where messages were being blocked.");
        await Day(maintenance.Id, "2026-04-28T16:30", "2026-04-28T17:00", "Provided a report of all servers currently running and their IPs.");
        await Day(security.Id, "2026-04-29T11:00", "2026-04-29T16:30", "Set up Cloudflare Access using the Zero Trust free plan; made sure the admin login still worked and added staff as approved users.");

        // Parses both moments with TimeSplit.ParseMoment and adds one entry through the store
        // captured from FillAsync.
        async Task Day(long project, string start, string end, string text) =>
            await store.AddEntryAsync(new EntryInput(project, TimeSplit.ParseMoment(start), TimeSplit.ParseMoment(end), text));
    }

    /// <summary>
    /// Depends on the records FillAsync created. It uses them to lay down weekday entries and items
    /// over an earlier span, then bills that span.
    /// </summary>
    public static async Task HistoryAsync(IWorkStore store)
    {
        var contracts = await store.ContractsAsync();
        // First throws if no contract matches, so both contracts from FillAsync must already
        // exist.
        var contract = contracts.First(c => c.InvoiceMethod != "simple");
        var other = contracts.First(c => c.InvoiceMethod == "simple");

        var projects = await store.ProjectsAsync();
        // The holiday dates become a set of strings and are compared with TimeSplit.Iso output, so
        // both sides must use the same string form.
        var holidays = (await store.HolidaysAsync(2026)).Select(h => h.Date).ToHashSet();

        (string Project, double Start, double End, string Text)[] wrote = [
            ("Coldfusion General Code", 9, 16.5, "Moved the order export off the nightly batch and onto the queue; orders now reach the warehouse within a minute of checkout."),
            ("Cloudflare Integration", 9.5, 15, "Planned the move of the storefront behind Cloudflare: DNS records inventoried, proxied and DNS-only hosts listed, TTLs lowered."),
            ("Maintenance", 10, 13.5, "Monthly patching of the web and database servers; restarted services in order and checked the store end to end."),
            ("Coldfusion General Code", 9, 17, "Rewrote the shipping-rate lookup to cache carrier answers for ten minutes; checkout pages are about a second faster."),
            ("Cloudflare Integration", 13, 17.5, "Moved the staging site behind Cloudflare first; fixed the redirect loop caused by flexible SSL by switching to full (strict)."),
            ("Mail Server Troubleshooting", 9, 11.5, "Order confirmations landing in junk at two large providers: SPF record had too many lookups; flattened it and added DKIM."),
            ("Coldfusion General Code", 10, 16, "Fixed the coupon code check that let expired codes through when the cart had a gift card in it."),
            ("Cloudflare Security", 9, 13, "Reviewed the firewall events of the first week; tuned the bot rules that were challenging the payment provider's callbacks."),
            ("Maintenance", 14, 16.5, "Renewed the internal certificates and documented where each one is installed and when it ends."),
            ("Cloudflare Integration", 9, 17, "Moved the production storefront behind Cloudflare during the quiet hours; watched errors and order flow for the rest of the day."),
            ("AI/LLM Optimization", 10, 14, "Wrote product descriptions in a structured form the shopping assistants can read; added the feed of products to the sitemap."),
            ("Coldfusion General Code", 9.5, 16, "Traced the duplicate invoices some customers received to a retry without a key; made the invoice step safe to run twice."),
        ];

        // k counts only working days that receive an entry. Weekends and holidays therefore
        // neither use up a template nor shift the call pattern.
        int k = 0;
        // The end date is inclusive, because the loop runs while day is less than or equal to it.
        for (var day = new DateOnly(2026, 3, 2); day <= new DateOnly(2026, 4, 15); day = day.AddDays(1))
        {
            // TimeSplit.Iso turns the date into the same string form as the holiday set, so a
            // holiday is skipped just like a weekend.
            if (WorkCalendar.IsWeekend(day) || holidays.Contains(TimeSplit.Iso(day))) continue;
            // Start and End are hours of the day as decimals, so 9.5 is 09:30. The modulo cycles
            // the twelve templates, and the thirteenth working day reuses the first.
            var (project, start, end, text) = wrote[k % wrote.Length];
            await Row(ProjectId(project), day, start, end, text);
            // This fires on every third working day counting from the second (k of 1, 4, 7 and so
            // on). It adds a 45-minute call starting at the later of the day's end and 16:00. A
            // template ending at 13.5 gives a call from 16 to 16.75, or 16:00 to 16:45, and one
            // ending at 17 gives 17:00 to 17:45.
            if (k % 3 == 1)
                await Row(ProjectId("Maintenance"), day, Math.Max(end, 16), Math.Max(end, 16) + 0.75, "Weekly call with the store's manager: what was done, what is next, and the questions of the sales team.");
            k++;
        }

        // Services and products are read back from the store so those saved by FillAsync can be
        // found by name.
        var services = await store.ServicesAsync();
        var products = await store.ProductsAsync();
        // These items go only to the simple contract, priced from the service as it stands in the
        // store.
        foreach (var (o, day, m) in new (Service, string, int)[]
        {
            (ServiceNamed("Remote support"), "2026-03-05", 120), (ServiceNamed("On-site support"), "2026-03-19", 240), (ServiceNamed("Remote support"), "2026-03-26", 45),
        })
            await store.SaveItemAsync(new Item { ContractId = other.Id, WorkDate = day, Name = o.Name, RateCents = o.RateCents, Minutes = m });

        var scanner = products.First(p => p.Name == "Barcode scanner");
        await store.SaveItemAsync(new Item { ContractId = other.Id, WorkDate = "2026-03-19", Kind = "fixed", Name = scanner.Name, RateCents = scanner.PriceCents, Quantity = 2m });

        // The with-expression copies the stored settings, changing only the next invoice number,
        // and the saved result is what InvoiceBuilder receives.
        var settings = await store.SaveSettingsAsync(await store.SettingsAsync() with { NextInvoiceNumber = 37 });

        // Produces two half-month invoices and a full-month one marked paid, plus a later
        // half-month invoice left as sent.
        foreach (var (c, start, end, issued, status) in new (Contract Contract, string Start, string End, string Issued, string Status)[]
        {
            (contract, "2026-03-01", "2026-03-15", "2026-03-16", "paid"),
            (contract, "2026-03-16", "2026-03-31", "2026-04-01", "paid"),
            (other, "2026-03-01", "2026-03-31", "2026-04-01", "paid"),
            (contract, "2026-04-01", "2026-04-15", "2026-04-16", "sent"),
        })
        {
            var period = new Period(TimeSplit.ParseDate(start), TimeSplit.ParseDate(end));
            // Build is given the contract's entries and items for the period. Its draft carries
            // the invoice along with the ids of the entries and items it covers.
            var draft = InvoiceBuilder.Build(c, projects, await store.EntriesAsync(period.Start, period.End, c.Id, null, true), settings, period, TimeSplit.ParseDate(issued), await store.ItemsAsync(period.Start, period.End, c.Id, null, true));
            // The covered entry and item ids are passed along with the invoice. The status is then
            // set on the returned invoice's Id.
            var invoice = await store.CreateInvoiceAsync(draft.Invoice, draft.EntryIds, draft.ItemIds);
            await store.SetInvoiceStatusAsync(invoice.Id, status);
        }

        // First throws if no project has that exact name.
        long ProjectId(string name) => projects.First(p => p.Name == name).Id;

        // Looks a service up by exact name. First throws if it is absent.
        Service ServiceNamed(string name) => services.First(s => s.Name == name);

        // Decimal hours become minutes added to midnight, so 16.5 × 60 = 990 minutes, which is
        // 16:30. Both ends therefore stay on the same day.
        async Task Row(long project, DateOnly d, double start, double end, string text) =>
            await store.AddEntryAsync(new EntryInput(project, d.ToDateTime(TimeOnly.MinValue).AddMinutes(start * 60), d.ToDateTime(TimeOnly.MinValue).AddMinutes(end * 60), text));
    }
}
