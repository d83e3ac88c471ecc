/*
 * Exercises LocalStore against a database file in a fresh temporary folder, checking both what it
 * reads back and the rules it enforces with StoreException status codes. xUnit builds a new
 * instance for each test, so every test starts from its own empty store and Dispose removes it.
 * The helpers set up a contract with one project and log single-day entries. Draft builds an
 * invoice draft the way the invoices window does, from the uninvoiced entries and items of one
 * contract period. Create then stores that draft with exactly the entry and item IDs the draft
 * collected, so the two are meant to be called in that order.
 */
using Work.Billing;
using Work.Model;
using Work.Pdf;
using Work.Storage;
using Work.Time;

namespace Work.Tests;

/// <summary>LocalStore on a temporary file: what it keeps, and the rules it keeps them by.</summary>
public sealed class StoreTests : IDisposable
{
    /// <summary>
    /// The folder name ends in a GUID in "N" format, 32 hex digits with no hyphens, so concurrent
    /// test instances never share a database file.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "work-store-" + Guid.NewGuid().ToString("N"));
    private readonly LocalStore _store;

    public StoreTests() => _store = new LocalStore(Path.Combine(_dir, "work.db"));

    public void Dispose()
    {
        // The store is disposed before the folder is removed, because the recursive delete can
        // fail while the database file is still open.
        _store.Dispose();
        Directory.Delete(_dir, true);
    }

    private static DateOnly D(string iso) => TimeSplit.ParseDate(iso);
    /// <summary>
    /// All fixed moments fall in March 2026; the minute is optional, so At(2, 22, 30) is 2026-03-02
    /// 22:30.
    /// </summary>
    private static DateTime At(int day, int hour, int minute = 0) => new(2026, 3, day, hour, minute, 0);
    /// <summary>
    /// A range covering all of 2026, used wherever a test needs every entry or item regardless of
    /// period.
    /// </summary>
    private static readonly DateOnly From = D("2026-01-01"), To = D("2026-12-31");

    /// <summary>
    /// ThrowsAsync accepts only StoreException itself, not a subclass, and the status must match
    /// exactly: 400 for bad input, 404 for a missing row, 409 for a conflict. The exception is
    /// returned so callers can check which rule its Message names.
    /// </summary>
    private static async Task<StoreException> Refused(int status, Func<Task> act)
    {
        var e = await Assert.ThrowsAsync<StoreException>(act);
        Assert.Equal(status, e.Status);
        return e;
    }

    private async Task<(Contract, Project)> ContractWithProject()
    {
        // A rate of 9000 cents is $90 an hour with GST at 5%, the figures the invoice totals below
        // are worked from.
        var c = await _store.SaveContractAsync(new Contract { Name = "Acme", RateCents = 9000, Taxes = [new Tax("GST", 5)] });
        return (c, await _store.SaveProjectAsync(new Project { ContractId = c.Id, Name = "Site" }));
    }

    /// <summary>
    /// Only the first part is returned, so this suits spans that stay within one day.
    /// </summary>
    private async Task<Entry> Log(Project p, DateTime start, int minutes) =>
        (await _store.AddEntryAsync(new EntryInput(p.Id, start, start.AddMinutes(minutes), "work")))[0];

    // The draft the invoices window makes for the period holding the day.
    private async Task<InvoiceDraft> Draft(Contract c, DateOnly day)
    {
        // The period is the one containing the day, and the issue date is the day after it ends;
        // for 2026-03-05 this contract's period is 03-01 to 03-15, issued 03-16.
        var period = Periods.Of(c, day);
        return InvoiceBuilder.Build(c, await _store.ProjectsAsync(),
            await _store.EntriesAsync(period.Start, period.End, c.Id, uninvoicedOnly: true), await _store.SettingsAsync(),
            period, period.End.AddDays(1), await _store.ItemsAsync(period.Start, period.End, c.Id, uninvoicedOnly: true));
    }

    private async Task<Invoice> Create(InvoiceDraft d) => await _store.CreateInvoiceAsync(d.Invoice, d.EntryIds, d.ItemIds);

    [Fact]
    public async Task ContractsProjectsAndTheCatalogueReadBack()
    {
        // The expected contract as it should read back; the save below sends the same values with
        // padding added, plus taxes and repositories.
        var want = new Contract
        {
            Name = "Acme Ltd", Contact = "Ann", Email = "ann@acme.ca", RateCents = 12500, Currency = "USD",
            TermsDays = 30, Schedule = Schedules.Weekly, AnchorDate = "2026-01-07", HoursPerDay = 7.5m, Workdays = "1234",
            InvoiceNotes = "PO 77", Active = false, InvoiceTemplate = "blue", InvoiceMethod = InvoiceMethods.Simple,
        };
        // Names, addresses and codes are trimmed; repositories lose blanks and repeats.
        await _store.SaveContractAsync(want with
        {
            Name = "  Acme Ltd ", Email = " ann@acme.ca ", Currency = " usd ", InvoiceTemplate = " blue ",
            Taxes = [new Tax("GST", 5m), new Tax("QST", 9.975m)], Repositories = [" https://git.example/a ", "", "https://git.example/a", "/src/b"],
        });
        var c = Assert.Single(await _store.ContractsAsync());
        // Records compare list members by reference, so Id, Taxes and Repositories are copied from
        // the read-back copy here and the two lists are checked by value on the next lines.
        Assert.Equal(want with { Id = c.Id, Taxes = c.Taxes, Repositories = c.Repositories }, c);
        Assert.Equal([new Tax("GST", 5m), new Tax("QST", 9.975m)], c.Taxes);
        // The first address is trimmed, the blank is dropped, and the repeat that is equal after
        // trimming is dropped, while the order is kept.
        Assert.Equal(["https://git.example/a", "/src/b"], c.Repositories);

        // An update that changes only the name still returns Active as false; saving does not
        // reset the flag.
        Assert.False((await _store.SaveContractAsync(c with { Name = "Acme" })).Active);
        await Refused(404, () => _store.SaveContractAsync(c with { Id = 999 }));
        // No contract has Id 999, so the update is 404; "daily" is not a known schedule, so the
        // new contract is 400. Neither refusal leaves a row behind, as the count shows.
        await Refused(400, () => _store.SaveContractAsync(new Contract { Name = "X", Schedule = "daily" }));
        Assert.Single(await _store.ContractsAsync());

        var site = await _store.SaveProjectAsync(new Project { ContractId = c.Id, Name = " Site ", Color = "#12ab3C" });
        var app = await _store.SaveProjectAsync(new Project { ContractId = c.Id, Name = "App", RateCents = 15000, Active = false });
        // App, which was given no colour, gets a default one; Site keeps its mixed-case colour and
        // has no rate of its own (null). Both are listed with App first.
        Assert.Equal([(app.Id, "App", "#2196F3", (long?)15000, false), (site.Id, "Site", "#12ab3C", null, true)],
            (await _store.ProjectsAsync()).Select(p => (p.Id, p.Name, p.Color, p.RateCents, p.Active)));
        // Project names clash without regard to case within one contract.
        await Refused(409, () => _store.SaveProjectAsync(new Project { ContractId = c.Id, Name = "SITE" }));

        // A tax name is kept only with a rate above zero; a blank one reads "Tax".
        await _store.SaveServiceAsync(new Service { Name = "Consulting", RateCents = 10000, TaxName = " ", TaxPercent = 5 });
        await _store.SaveServiceAsync(new Service { Name = "Support", RateCents = 8000, TaxName = "GST", TaxPercent = 0 });
        Assert.Equal([("Consulting", 10000L, "Tax", (decimal?)5), ("Support", 8000L, "", 0)],
            (await _store.ServicesAsync()).Select(s => (s.Name, s.RateCents, s.TaxName, s.TaxPercent)));
        // The trimmed, lower-case name still clashes with Consulting.
        await Refused(409, () => _store.SaveServiceAsync(new Service { Name = " consulting " }));

        await _store.SaveProductAsync(new Product { Name = "Licence", PriceCents = 2599, TaxName = "HST", TaxPercent = 13 });
        Assert.Equal(("Licence", 2599L, "HST", (decimal?)13),
            (await _store.ProductsAsync()).Select(p => (p.Name, p.PriceCents, p.TaxName, p.TaxPercent)).Single());

        // Each kind keeps only what it bills by: a fixed item no minutes, a time item a quantity of one.
        var call = await _store.SaveItemAsync(new Item { ContractId = c.Id, WorkDate = "2026-03-04", Name = "Call", RateCents = 1000, Minutes = 90, Quantity = 3 });
        // Id 0 makes this a new item. As a fixed item its 90 minutes are dropped and it bills 2.5
        // x 1000 = 2500. Items are listed by work date, so Disk on the 2nd comes before Call on
        // the 4th, and both belong to user 1.
        await _store.SaveItemAsync(call with { Id = 0, WorkDate = "2026-03-02", Kind = "fixed", Name = "Disk", Minutes = 90, Quantity = 2.5m });
        Assert.Equal([("Disk", 0, 2.5m, 2500L, 1L), ("Call", 90, 1m, 1500L, 1L)],
            (await _store.ItemsAsync(From, To, c.Id)).Select(i => (i.Name, i.Minutes, i.Quantity, i.AmountCents, i.UserId)));
    }

    [Fact]
    public async Task SettingsHolidaysAndTheOneUserReadBack()
    {
        var blue = new InvoiceTemplate { Id = "blue", Name = "Blue", PageSize = "a4", Accent = "#1133AA", Blocks = ["bill_to", "totals"], Labels = { ["title"] = "FACTURE" } };
        var business = new BusinessSettings
        {
            BusinessName = "Me Inc.", BusinessAddress = "2 Side St", BusinessEmail = "me@me.ca", BusinessPhone = "555-0100", TaxNumberLabel = "BN",
            TaxNumber = "123", InvoicePrefix = "A-", NextInvoiceNumber = 1, InvoiceFooter = "Merci", DefaultCurrency = "EUR", InvoiceTemplates = [blue],
        };
        // A counter below one is kept as one.
        var s = await _store.SaveSettingsAsync(business with { NextInvoiceNumber = 0 });
        // The saved counter reads 1, matching business. The template list is copied across because
        // records compare it by reference, and the template is checked field by field below.
        Assert.Equal(business, s with { InvoiceTemplates = business.InvoiceTemplates });
        var t = Assert.Single((await _store.SettingsAsync()).InvoiceTemplates);
        Assert.Equal(("blue", "a4", "#1133AA", "FACTURE", "bill_to totals"), (t.Id, t.PageSize, t.Accent, t.Label("title"), string.Join(" ", t.Blocks)));

        var canada = await _store.AddHolidayAsync(new Holiday { Date = "2026-07-01", Name = " Canada Day " });
        await _store.AddHolidayAsync(new Holiday { Date = "2025-12-25", Name = "Christmas Day" });
        // The name is trimmed; the year filter keeps only the 2026 holiday, while the call without
        // a year returns both.
        Assert.Equal([("2026-07-01", "Canada Day")], (await _store.HolidaysAsync(2026)).Select(h => (h.Date, h.Name)));
        Assert.Equal(2, (await _store.HolidaysAsync()).Count);
        await Refused(409, () => _store.AddHolidayAsync(new Holiday { Date = "2026-07-01", Name = "Again" }));
        await _store.DeleteHolidayAsync(canada.Id);
        Assert.Empty(await _store.HolidaysAsync(2026));

        // A new store has exactly one user, Id 1, who is an admin and may manage users.
        var user = Assert.Single(await _store.UsersAsync());
        Assert.Equal((1L, Roles.Admin, true), (user.Id, user.Role, _store.Can(Permissions.UsersManage)));
        // With the store as it stands, adding a second user and changing the password are both
        // refused with 409.
        await Refused(409, () => _store.SaveUserAsync(new User { Email = "b@b.ca" }, "pw"));
        await Refused(409, () => _store.ChangePasswordAsync("a", "b"));
    }

    [Fact]
    public async Task TimeOverMidnightIsSplitIntoParts()
    {
        var (_, p) = await ContractWithProject();
        var start = At(2, 22, 30);
        // 22:30 plus 165 minutes is 01:15 the next day, giving minutes 1350 to 1440 on the 2nd and
        // 0 to 75 on the 3rd. The description is trimmed, and the second part's title gains "
        // (part 2)".
        var parts = await _store.AddEntryAsync(new EntryInput(p.Id, start, start.AddMinutes(165), "  Deploy  "));
        Assert.Equal([("2026-03-02", 1350, 1440, 1), ("2026-03-03", 0, 75, 2)], parts.Select(e => (e.WorkDate, e.StartMinute, e.EndMinute, e.Part)));
        Assert.Equal(parts[0].GroupId, parts[1].GroupId);
        Assert.Equal(("Deploy", "Deploy (part 2)", 1L), (parts[0].Title, parts[1].Title, parts[1].UserId));

        // An end at midnight is minute 1440 of the same day, not an empty piece on the next.
        var evening = await _store.AddEntryAsync(new EntryInput(p.Id, At(4, 22), At(5, 0), "Late"));
        Assert.Equal(("2026-03-04", 1320, 1440), evening.Select(e => (e.WorkDate, e.StartMinute, e.EndMinute)).Single());
        // A span of zero length is refused as bad input.
        await Refused(400, () => _store.AddEntryAsync(new EntryInput(p.Id, start, start, "Nothing")));

        // Part 2 of three moved over midnight: the new piece is part 3, the old part 3 becomes 4.
        var span = await _store.AddEntryAsync(new EntryInput(p.Id, At(10, 20), At(12, 2), "Run"));
        // Part 2 is changed to 10:00 on the 11th through 01:00 on the 12th, so it keeps 600 to
        // 1440 and a new piece of 0 to 60 is added on the 12th.
        await _store.UpdateEntryAsync(span[1].Id, new EntryInput(p.Id, At(11, 10), At(12, 1), "Run"));
        var group = (await _store.EntriesAsync(D("2026-03-10"), D("2026-03-12"))).Where(e => e.GroupId == span[0].GroupId).OrderBy(e => e.Part);
        Assert.Equal([(1, "2026-03-10", 1200, 1440), (2, "2026-03-11", 600, 1440), (3, "2026-03-12", 0, 60), (4, "2026-03-12", 0, 120)],
            group.Select(e => (e.Part, e.WorkDate, e.StartMinute, e.EndMinute)));
    }

    [Fact]
    public async Task AnInvoiceTakesTheNextNumberOnceAndLocksItsWork()
    {
        // The counter starts at 7, so the first invoice is numbered A-0007, with the number padded
        // to four digits.
        await _store.SaveSettingsAsync(new BusinessSettings { BusinessName = "Me", InvoicePrefix = "A-", NextInvoiceNumber = 7 });
        var (c, p) = await ContractWithProject();
        var e1 = await Log(p, At(2, 9), 80);
        var e2 = await Log(p, At(3, 13), 50);
        // The entry on the 16th falls outside the 03-01 to 03-15 period and stays uninvoiced.
        var later = await Log(p, At(16, 9), 60);
        var item = await _store.SaveItemAsync(new Item { ContractId = c.Id, WorkDate = "2026-03-10", Kind = "fixed", Name = "Licence", RateCents = 1250, Quantity = 3, TaxName = "HST", TaxPercent = 13 });

        // 130 min at $90/h is $195.00, GST 5% $9.75; 3 x $12.50 is $37.50 with its own HST 13%, $4.875 rounded up.
        var draft = await Draft(c, D("2026-03-05"));
        Assert.Equal(("2026-03-01", "2026-03-15", "2026-03-16", "2026-03-31"),
            (draft.Invoice.PeriodStart, draft.Invoice.PeriodEnd, draft.Invoice.IssueDate, draft.Invoice.DueDate));
        // The draft lists entry IDs before item IDs.
        Assert.Equal([e1.Id, e2.Id, item.Id], draft.EntryIds.Concat(draft.ItemIds));
        Assert.Equal([new TaxLine("GST", 5, 975, 19500), new TaxLine("HST", 13, 488, 3750)], draft.Data.Taxes);
        // Subtotal 19500 + 3750 = 23250, tax 975 + 488 = 1463, total 24713 cents.
        Assert.Equal((23250L, 1463L, 24713L), (draft.Invoice.SubtotalCents, draft.Invoice.TaxCents, draft.Invoice.TotalCents));

        var invoice = await Create(draft);
        Assert.Equal(("A-0007", InvoiceStatus.Draft, 24713L), (invoice.Number, invoice.Status, invoice.TotalCents));
        // Creating the invoice advances the counter by one.
        Assert.Equal(8, (await _store.SettingsAsync()).NextInvoiceNumber);
        Assert.Equal([e1.Id, e2.Id], (await _store.InvoiceAsync(invoice.Id)).EntryIds);

        Assert.Equal([later.Id], (await _store.EntriesAsync(From, To, c.Id, uninvoicedOnly: true)).Select(e => e.Id));
        Assert.Empty(await _store.ItemsAsync(From, To, c.Id, uninvoicedOnly: true));
        await Refused(409, () => _store.DeleteEntryAsync(e1.Id));
        await Refused(409, () => _store.UpdateEntryAsync(e2.Id, new EntryInput(p.Id, At(3, 8), At(3, 9), "x")));
        await Refused(409, () => _store.SaveItemAsync(item with { Name = "Other" }));
        await Refused(409, () => _store.DeleteItemAsync(item.Id));

        // Work already on an invoice is refused, and the refusal uses up no number.
        await Refused(409, () => _store.CreateInvoiceAsync(draft.Invoice, [e1.Id]));
        Assert.Equal(8, (await _store.SettingsAsync()).NextInvoiceNumber);
        Assert.Single(await _store.InvoicesAsync());

        // Deleting the draft frees its work, but its number is not handed out again.
        await _store.DeleteInvoiceAsync(invoice.Id);
        // All three entries are uninvoiced again, and the item's InvoiceId is cleared.
        Assert.Equal(3, (await _store.EntriesAsync(From, To, c.Id, uninvoicedOnly: true)).Count);
        Assert.Null((await _store.ItemsAsync(From, To)).Single().InvoiceId);
        var again = await Create(await Draft(c, D("2026-03-05")));
        // The rebuilt draft has the same total but takes the next number, A-0008.
        Assert.Equal(("A-0008", 24713L), (again.Number, again.TotalCents));
    }

    [Fact]
    public async Task AVoidInvoiceStaysVoidAndOnlyDraftsAndVoidOnesAreDeleted()
    {
        var (c, p) = await ContractWithProject();
        var entry = await Log(p, At(2, 9), 60);
        var id = (await Create(await Draft(c, D("2026-03-02")))).Id;

        await _store.SetInvoiceSummaryAsync(id, "  Fixed the build ");
        // The summary is trimmed and kept under the "summary" key of the invoice's Data.
        Assert.Equal("Fixed the build", (string?)(await _store.InvoiceAsync(id)).Invoice.Data!["summary"]);
        // "overdue" is not a status the store accepts, so the request is bad input.
        await Refused(400, () => _store.SetInvoiceStatusAsync(id, "overdue"));

        var sent = await _store.SetInvoiceStatusAsync(id, InvoiceStatus.Sent);
        // Marking the invoice sent stamps SentAt and leaves PaidAt empty; once sent, the summary
        // and deletion are both locked.
        Assert.Equal((InvoiceStatus.Sent, true, (string?)null), (sent.Status, sent.SentAt is not null, sent.PaidAt));
        await Refused(409, () => _store.SetInvoiceSummaryAsync(id, "Changed"));
        await Refused(409, () => _store.DeleteInvoiceAsync(id));
        var paid = await _store.SetInvoiceStatusAsync(id, InvoiceStatus.Paid);
        Assert.Equal((sent.SentAt, true), (paid.SentAt, paid.PaidAt is not null));
        // Going from paid back to sent clears PaidAt again.
        Assert.Null((await _store.SetInvoiceStatusAsync(id, InvoiceStatus.Sent)).PaidAt);
        await Refused(409, () => _store.DeleteInvoiceAsync(id));

        // Voiding frees the work for a new invoice of the period, and is final.
        await _store.SetInvoiceStatusAsync(id, InvoiceStatus.Void);
        Assert.Null(Assert.Single(await _store.EntriesAsync(From, To, uninvoicedOnly: true)).InvoiceId);
        // Void is final: a move back to draft is refused, while voiding again is accepted.
        await Refused(409, () => _store.SetInvoiceStatusAsync(id, InvoiceStatus.Draft));
        Assert.Equal(InvoiceStatus.Void, (await _store.SetInvoiceStatusAsync(id, InvoiceStatus.Void)).Status);
        // The entry is free once more, so it can be deleted, and a void invoice can be deleted
        // too.
        await _store.DeleteEntryAsync(entry.Id);
        await _store.DeleteInvoiceAsync(id);
        Assert.Empty(await _store.InvoicesAsync());
    }

    [Fact]
    public async Task AContractOrProjectInUseIsNotDeleted()
    {
        var (c, p) = await ContractWithProject();
        var entry = await Log(p, At(2, 9), 60);
        await Refused(409, () => _store.DeleteProjectAsync(p.Id));
        // Each refusal names what blocks it. Projects, then an invoice, then an item are added and
        // removed in turn, so every reason is seen on its own.
        Assert.Contains("projects", (await Refused(409, () => _store.DeleteContractAsync(c.Id))).Message);
        await _store.DeleteEntryAsync(entry.Id);
        await _store.DeleteProjectAsync(p.Id);

        // An invoice with an empty list of entries is enough to tie the contract.
        var invoice = await _store.CreateInvoiceAsync(new Invoice { ContractId = c.Id, PeriodStart = "2026-03-01", PeriodEnd = "2026-03-15" }, []);
        Assert.Contains("invoices", (await Refused(409, () => _store.DeleteContractAsync(c.Id))).Message);
        await _store.DeleteInvoiceAsync(invoice.Id);
        var item = await _store.SaveItemAsync(new Item { ContractId = c.Id, WorkDate = "2026-03-02", Name = "Call", Minutes = 30 });
        Assert.Contains("items", (await Refused(409, () => _store.DeleteContractAsync(c.Id))).Message);
        await _store.DeleteItemAsync(item.Id);

        await _store.DeleteContractAsync(c.Id);
        Assert.Empty(await _store.ContractsAsync());
        // With the last contract gone, IsEmpty reads true.
        Assert.True(_store.IsEmpty);
    }
}
