using Work.Billing;
using Work.Model;
using Work.Pdf;
using Work.Storage;
using Work.Time;

namespace Work.Tests;

/// <summary>LocalStore on a temporary file: what it keeps, and the rules it keeps them by.</summary>
public sealed class StoreTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "work-store-" + Guid.NewGuid().ToString("N"));
    private readonly LocalStore _store;

    public StoreTests() => _store = new LocalStore(Path.Combine(_dir, "work.db"));

    public void Dispose()
    {
        _store.Dispose();
        Directory.Delete(_dir, true);
    }

    private static DateOnly D(string iso) => TimeSplit.ParseDate(iso);
    private static readonly DateOnly From = D("2026-01-01"), To = D("2026-12-31");

    private static async Task<StoreException> Refused(int status, Func<Task> act)
    {
        var e = await Assert.ThrowsAsync<StoreException>(act);
        Assert.Equal(status, e.Status);
        return e;
    }

    private async Task<(Contract, Project)> ContractWithProject()
    {
        var c = await _store.SaveContractAsync(new Contract { Name = "Acme", RateCents = 9000, Taxes = [new Tax("GST", 5)] });
        return (c, await _store.SaveProjectAsync(new Project { ContractId = c.Id, Name = "Site" }));
    }

    private async Task<Entry> Log(Project p, DateTime start, int minutes) =>
        (await _store.AddEntryAsync(new EntryInput(p.Id, start, start.AddMinutes(minutes), "work")))[0];

    /// <summary>The draft the invoices window makes for the period holding <paramref name="day"/>.</summary>
    private async Task<InvoiceDraft> Draft(Contract c, DateOnly day)
    {
        var period = Periods.Of(c, day);
        return InvoiceBuilder.Build(c, await _store.ProjectsAsync(),
            await _store.EntriesAsync(period.Start, period.End, c.Id, uninvoicedOnly: true), await _store.SettingsAsync(),
            period, period.End.AddDays(1), await _store.ItemsAsync(period.Start, period.End, c.Id, uninvoicedOnly: true));
    }

    private async Task<Invoice> Create(InvoiceDraft d) => await _store.CreateInvoiceAsync(d.Invoice, d.EntryIds, d.ItemIds);

    [Fact]
    public async Task ContractsProjectsAndTheCatalogueReadBack()
    {
        var saved = await _store.SaveContractAsync(new Contract
        {
            Name = "  Acme Ltd ", Contact = "Ann", Email = " ann@acme.ca ", Address = "1 Main St\nToronto", RateCents = 12500,
            Currency = " usd ", Taxes = [new Tax("GST", 5m), new Tax("QST", 9.975m)], TermsDays = 30, Schedule = Schedules.Weekly,
            AnchorDate = "2026-01-07", HoursPerDay = 7.5m, Workdays = "1234", InvoiceNotes = "PO 77", Active = false,
            Repositories = [" https://git.example/a ", "", "https://git.example/a", "/src/b"],
            InvoiceTemplate = " blue ", InvoiceMethod = InvoiceMethods.Simple,
        });
        var c = Assert.Single(await _store.ContractsAsync());
        Assert.Equal((saved.Id, "Acme Ltd", "Ann", "ann@acme.ca", "1 Main St\nToronto", 12500L, "USD", 30, "weekly", "2026-01-07"),
            (c.Id, c.Name, c.Contact, c.Email, c.Address, c.RateCents, c.Currency, c.TermsDays, c.Schedule, c.AnchorDate));
        Assert.Equal((7.5m, "1234", "PO 77", false, "blue", "simple"),
            (c.HoursPerDay, c.Workdays, c.InvoiceNotes, c.Active, c.InvoiceTemplate, c.InvoiceMethod));
        Assert.Equal([new Tax("GST", 5m), new Tax("QST", 9.975m)], c.Taxes);
        Assert.Equal(["https://git.example/a", "/src/b"], c.Repositories);
        Assert.True(c.IsWorkday(DayOfWeek.Thursday));
        Assert.False(c.IsWorkday(DayOfWeek.Friday));

        await _store.SaveContractAsync(c with { Name = "Acme", Active = true });
        Assert.Equal(("Acme", true), ((await _store.ContractsAsync())[0].Name, (await _store.ContractsAsync())[0].Active));
        await Refused(404, () => _store.SaveContractAsync(c with { Id = 999 }));
        await Refused(400, () => _store.SaveContractAsync(new Contract { Name = "X", Schedule = "daily" }));
        Assert.Single(await _store.ContractsAsync());

        var site = await _store.SaveProjectAsync(new Project { ContractId = c.Id, Name = " Site ", Color = "#12ab3C" });
        var app = await _store.SaveProjectAsync(new Project { ContractId = c.Id, Name = "App", RateCents = 15000, Active = false });
        Assert.Equal([(app.Id, "App", "#2196F3", (long?)15000, false), (site.Id, "Site", "#12ab3C", null, true)],
            (await _store.ProjectsAsync()).Select(p => (p.Id, p.Name, p.Color, p.RateCents, p.Active)));
        await Refused(409, () => _store.SaveProjectAsync(new Project { ContractId = c.Id, Name = "SITE" }));
        await Refused(400, () => _store.SaveProjectAsync(new Project { ContractId = 999, Name = "Other" }));

        // A tax name is kept only with a rate above zero; a blank one reads "Tax".
        var consulting = await _store.SaveServiceAsync(new Service { Name = "Consulting", RateCents = 10000, TaxName = " ", TaxPercent = 5 });
        await _store.SaveServiceAsync(new Service { Name = "Support", RateCents = 8000, TaxName = "GST", TaxPercent = 0 });
        Assert.Equal([("Consulting", 10000L, "Tax", (decimal?)5), ("Support", 8000L, "", 0)],
            (await _store.ServicesAsync()).Select(s => (s.Name, s.RateCents, s.TaxName, s.TaxPercent)));
        await Refused(409, () => _store.SaveServiceAsync(new Service { Name = " consulting " }));
        await _store.DeleteServiceAsync(consulting.Id);
        await Refused(404, () => _store.DeleteServiceAsync(consulting.Id));

        await _store.SaveProductAsync(new Product { Name = "Licence", PriceCents = 2599, TaxName = "HST", TaxPercent = 13 });
        Assert.Equal(("Licence", 2599L, "HST", (decimal?)13),
            (await _store.ProductsAsync()).Select(p => (p.Name, p.PriceCents, p.TaxName, p.TaxPercent)).Single());

        // Each kind keeps only what it bills by: a fixed item no minutes, a time item a quantity of one.
        await _store.SaveItemAsync(new Item { ContractId = c.Id, WorkDate = "2026-03-04", Kind = ItemKinds.Time, Name = "Call", RateCents = 1000, Minutes = 90, Quantity = 3 });
        await _store.SaveItemAsync(new Item { ContractId = c.Id, WorkDate = "2026-03-02", Kind = ItemKinds.Fixed, Name = "Disk", RateCents = 1000, Minutes = 90, Quantity = 2.5m });
        Assert.Equal([("Disk", 0, 2.5m, 2500L, 1L), ("Call", 90, 1m, 1500L, 1L)],
            (await _store.ItemsAsync(From, To, c.Id)).Select(i => (i.Name, i.Minutes, i.Quantity, i.AmountCents, i.UserId)));
        await Refused(400, () => _store.SaveItemAsync(new Item { ContractId = c.Id, WorkDate = "2026-3-4", Name = "Bad" }));
    }

    [Fact]
    public async Task SettingsHolidaysAndTheOneUserReadBack()
    {
        var fresh = await _store.SettingsAsync();
        Assert.Equal(("INV-", 1L, "GST/HST No.", 0), (fresh.InvoicePrefix, fresh.NextInvoiceNumber, fresh.TaxNumberLabel, fresh.InvoiceTemplates.Count));

        var blue = new InvoiceTemplate { Id = "blue", Name = "Blue", PageSize = "a4", Accent = "#1133AA", Blocks = ["bill_to", "totals"], Labels = { ["title"] = "FACTURE" } };
        var s = await _store.SaveSettingsAsync(new BusinessSettings
        {
            BusinessName = "Me Inc.", BusinessAddress = "2 Side St", BusinessEmail = "me@me.ca", BusinessPhone = "555-0100",
            TaxNumberLabel = "BN", TaxNumber = "123", InvoicePrefix = "A-", NextInvoiceNumber = 0, InvoiceFooter = "Merci",
            DefaultCurrency = "EUR", InvoiceTemplates = [blue],
        });
        Assert.Equal(("Me Inc.", "2 Side St", "me@me.ca", "555-0100", "BN", "123", "A-", 1L, "Merci", "EUR"),
            (s.BusinessName, s.BusinessAddress, s.BusinessEmail, s.BusinessPhone, s.TaxNumberLabel, s.TaxNumber, s.InvoicePrefix, s.NextInvoiceNumber, s.InvoiceFooter, s.DefaultCurrency));
        var t = Assert.Single((await _store.SettingsAsync()).InvoiceTemplates);
        Assert.Equal(("blue", "Blue", "a4", "#1133AA", "FACTURE", "Total"), (t.Id, t.Name, t.PageSize, t.Accent, t.Label("title"), t.Label("total")));
        Assert.Equal(["bill_to", "totals"], t.Blocks);

        var canada = await _store.AddHolidayAsync(new Holiday { Date = "2026-07-01", Name = " Canada Day " });
        await _store.AddHolidayAsync(new Holiday { Date = "2025-12-25", Name = "Christmas Day" });
        Assert.Equal([("2026-07-01", "Canada Day")], (await _store.HolidaysAsync(2026)).Select(h => (h.Date, h.Name)));
        Assert.Equal(["2025-12-25", "2026-07-01"], (await _store.HolidaysAsync()).Select(h => h.Date));
        await Refused(409, () => _store.AddHolidayAsync(new Holiday { Date = "2026-07-01", Name = "Again" }));
        await Refused(400, () => _store.AddHolidayAsync(new Holiday { Date = "2026-7-1", Name = "Short" }));
        await _store.DeleteHolidayAsync(canada.Id);
        Assert.Empty(await _store.HolidaysAsync(2026));

        var user = Assert.Single(await _store.UsersAsync());
        Assert.Equal((1L, Roles.Admin, true), (user.Id, user.Role, _store.Can(Permissions.UsersManage)));
        await Refused(409, () => _store.SaveUserAsync(new User { Email = "b@b.ca" }, "pw"));
        await Refused(409, () => _store.ChangePasswordAsync("a", "b"));
    }

    [Fact]
    public async Task TimeOverMidnightIsSplitIntoParts()
    {
        var (_, p) = await ContractWithProject();
        var start = new DateTime(2026, 3, 2, 22, 30, 0);
        var parts = await _store.AddEntryAsync(new EntryInput(p.Id, start, start.AddMinutes(165), "  Deploy  "));
        Assert.Equal([("2026-03-02", 1350, 1440, 1), ("2026-03-03", 0, 75, 2)], parts.Select(e => (e.WorkDate, e.StartMinute, e.EndMinute, e.Part)));
        Assert.Equal(parts[0].GroupId, parts[1].GroupId);
        Assert.Equal(("Deploy", "Deploy (part 2)", 1L), (parts[0].Title, parts[1].Title, parts[1].UserId));

        // An end at midnight is minute 1440 of the same day, not an empty piece on the next.
        var evening = await _store.AddEntryAsync(new EntryInput(p.Id, new DateTime(2026, 3, 4, 22, 0, 0), new DateTime(2026, 3, 5), "Late"));
        Assert.Equal(("2026-03-04", 1320, 1440), evening.Select(e => (e.WorkDate, e.StartMinute, e.EndMinute)).Single());
        await Refused(400, () => _store.AddEntryAsync(new EntryInput(p.Id, start, start, "Nothing")));
        await Refused(400, () => _store.AddEntryAsync(new EntryInput(999, start, start.AddHours(1), "Nowhere")));

        // Part 2 of three moved over midnight: the new piece is part 3, the old part 3 becomes 4.
        var span = await _store.AddEntryAsync(new EntryInput(p.Id, new DateTime(2026, 3, 10, 20, 0, 0), new DateTime(2026, 3, 12, 2, 0, 0), "Run"));
        Assert.Equal([1200, 0, 0], span.Select(e => e.StartMinute));
        var moved = await _store.UpdateEntryAsync(span[1].Id, new EntryInput(p.Id, new DateTime(2026, 3, 11, 10, 0, 0), new DateTime(2026, 3, 12, 1, 0, 0), "Run"));
        Assert.Equal(span[1].Id, moved[0].Id);
        var group = (await _store.EntriesAsync(D("2026-03-10"), D("2026-03-12"))).Where(e => e.GroupId == span[0].GroupId).OrderBy(e => e.Part);
        Assert.Equal([(1, "2026-03-10", 1200, 1440), (2, "2026-03-11", 600, 1440), (3, "2026-03-12", 0, 60), (4, "2026-03-12", 0, 120)],
            group.Select(e => (e.Part, e.WorkDate, e.StartMinute, e.EndMinute)));
    }

    [Fact]
    public async Task AnInvoiceTakesTheNextNumberOnceAndLocksItsWork()
    {
        await _store.SaveSettingsAsync(new BusinessSettings { BusinessName = "Me", InvoicePrefix = "A-", NextInvoiceNumber = 7 });
        var (c, p) = await ContractWithProject();
        var e1 = await Log(p, new DateTime(2026, 3, 2, 9, 0, 0), 80);
        var e2 = await Log(p, new DateTime(2026, 3, 3, 13, 0, 0), 50);
        var later = await Log(p, new DateTime(2026, 3, 16, 9, 0, 0), 60);
        var item = await _store.SaveItemAsync(new Item
        {
            ContractId = c.Id, WorkDate = "2026-03-10", Kind = ItemKinds.Fixed, Name = "Licence", RateCents = 1250, Quantity = 3, TaxName = "HST", TaxPercent = 13,
        });

        // 130 min at $90/h is $195.00, GST 5% $9.75; 3 x $12.50 is $37.50 with its own HST 13%, $4.875 rounded up.
        var draft = await Draft(c, D("2026-03-05"));
        Assert.Equal(("2026-03-01", "2026-03-15", "2026-03-16", "2026-03-31"),
            (draft.Invoice.PeriodStart, draft.Invoice.PeriodEnd, draft.Invoice.IssueDate, draft.Invoice.DueDate));
        Assert.Equal([e1.Id, e2.Id], draft.EntryIds);
        Assert.Equal([item.Id], draft.ItemIds);
        Assert.Equal([new TaxLine("GST", 5, 975, 19500), new TaxLine("HST", 13, 488, 3750)], draft.Data.Taxes);
        Assert.Equal((23250L, 1463L, 24713L), (draft.Invoice.SubtotalCents, draft.Invoice.TaxCents, draft.Invoice.TotalCents));

        var invoice = await Create(draft);
        Assert.Equal(("A-0007", InvoiceStatus.Draft, 24713L), (invoice.Number, invoice.Status, invoice.TotalCents));
        Assert.Equal(8, (await _store.SettingsAsync()).NextInvoiceNumber);
        Assert.Equal([e1.Id, e2.Id], (await _store.InvoiceAsync(invoice.Id)).EntryIds);

        Assert.Equal([later.Id], (await _store.EntriesAsync(From, To, c.Id, uninvoicedOnly: true)).Select(e => e.Id));
        Assert.Empty(await _store.ItemsAsync(From, To, c.Id, uninvoicedOnly: true));
        Assert.Equal(3, (await _store.EntriesAsync(From, To, c.Id)).Count);
        await Refused(409, () => _store.DeleteEntryAsync(e1.Id));
        await Refused(409, () => _store.UpdateEntryAsync(e2.Id, new EntryInput(p.Id, new DateTime(2026, 3, 3, 8, 0, 0), new DateTime(2026, 3, 3, 9, 0, 0), "x")));
        await Refused(409, () => _store.SaveItemAsync(item with { Name = "Other" }));
        await Refused(409, () => _store.DeleteItemAsync(item.Id));

        // Work already on an invoice is refused, and the refusal uses up no number.
        await Refused(409, () => _store.CreateInvoiceAsync(draft.Invoice, [e1.Id]));
        Assert.Equal(8, (await _store.SettingsAsync()).NextInvoiceNumber);
        Assert.Single(await _store.InvoicesAsync());

        // Deleting the draft frees its work, but its number is not handed out again.
        await _store.DeleteInvoiceAsync(invoice.Id);
        Assert.Equal(3, (await _store.EntriesAsync(From, To, c.Id, uninvoicedOnly: true)).Count);
        Assert.Null((await _store.ItemsAsync(From, To)).Single().InvoiceId);
        var again = await Create(await Draft(c, D("2026-03-05")));
        Assert.Equal(("A-0008", 24713L), (again.Number, again.TotalCents));
    }

    [Fact]
    public async Task AVoidInvoiceStaysVoidAndOnlyDraftsAndVoidOnesAreDeleted()
    {
        var (c, p) = await ContractWithProject();
        var entry = await Log(p, new DateTime(2026, 3, 2, 9, 0, 0), 60);
        var id = (await Create(await Draft(c, D("2026-03-02")))).Id;

        await _store.SetInvoiceSummaryAsync(id, "  Fixed the build ");
        Assert.Equal("Fixed the build", (string?)(await _store.InvoiceAsync(id)).Invoice.Data!["summary"]);
        await Refused(400, () => _store.SetInvoiceStatusAsync(id, "overdue"));
        await Refused(404, () => _store.SetInvoiceStatusAsync(999, "sent"));

        var sent = await _store.SetInvoiceStatusAsync(id, InvoiceStatus.Sent);
        Assert.Equal((InvoiceStatus.Sent, true, (string?)null), (sent.Status, sent.SentAt is not null, sent.PaidAt));
        await Refused(409, () => _store.SetInvoiceSummaryAsync(id, "Changed"));
        await Refused(409, () => _store.DeleteInvoiceAsync(id));
        var paid = await _store.SetInvoiceStatusAsync(id, InvoiceStatus.Paid);
        Assert.Equal((sent.SentAt, true), (paid.SentAt, paid.PaidAt is not null));
        Assert.Null((await _store.SetInvoiceStatusAsync(id, InvoiceStatus.Sent)).PaidAt);
        await Refused(409, () => _store.DeleteInvoiceAsync(id));

        // Voiding frees the work for a new invoice of the period, and is final.
        await _store.SetInvoiceStatusAsync(id, InvoiceStatus.Void);
        Assert.Null(Assert.Single(await _store.EntriesAsync(From, To, uninvoicedOnly: true)).InvoiceId);
        await Refused(409, () => _store.SetInvoiceStatusAsync(id, InvoiceStatus.Draft));
        Assert.Equal(InvoiceStatus.Void, (await _store.SetInvoiceStatusAsync(id, InvoiceStatus.Void)).Status);
        await _store.DeleteEntryAsync(entry.Id);
        await _store.DeleteInvoiceAsync(id);
        Assert.Empty(await _store.InvoicesAsync());
        await Refused(404, () => _store.DeleteInvoiceAsync(id));
    }

    [Fact]
    public async Task AContractOrProjectInUseIsNotDeleted()
    {
        var (c, p) = await ContractWithProject();
        var entry = await Log(p, new DateTime(2026, 3, 2, 9, 0, 0), 60);
        await Refused(409, () => _store.DeleteProjectAsync(p.Id));
        Assert.Contains("projects", (await Refused(409, () => _store.DeleteContractAsync(c.Id))).Message);
        await _store.DeleteEntryAsync(entry.Id);
        await _store.DeleteProjectAsync(p.Id);

        var invoice = await _store.CreateInvoiceAsync(new Invoice { ContractId = c.Id, PeriodStart = "2026-03-01", PeriodEnd = "2026-03-15" }, []);
        Assert.Contains("invoices", (await Refused(409, () => _store.DeleteContractAsync(c.Id))).Message);
        await _store.DeleteInvoiceAsync(invoice.Id);
        var item = await _store.SaveItemAsync(new Item { ContractId = c.Id, WorkDate = "2026-03-02", Name = "Call", Minutes = 30 });
        Assert.Contains("items", (await Refused(409, () => _store.DeleteContractAsync(c.Id))).Message);
        await _store.DeleteItemAsync(item.Id);

        await _store.DeleteContractAsync(c.Id);
        Assert.Empty(await _store.ContractsAsync());
        Assert.True(_store.IsEmpty);
    }
}
