/*
 * Runs the Work server on a free loopback port over a new database file for each test. The tests
 * work it through ApiStore sessions signed in with different roles and check each refusal by the
 * HTTP status a StoreException carries. Start is also used by the app tests. Refused awaits a call
 * that must throw StoreException and returns its status, so each check reads as an expected code.
 * The last test fills a LocalStore, moves it with Migration.MoveAsync, and compares both sides
 * record by record, with Shape removing the ids the server assigns.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Work.Model;
using Work.Storage;
using WorkServer;

namespace Work.Tests;

/// <summary>The Work server's stand-in on a free port and a temporary file, worked through ApiStore.</summary>
public sealed class ServerTests : IDisposable
{
    private const string Password = "secret123";
    /// <summary>
    /// Monday 2 March 2026 at 9:00; From and To cover all of March.
    /// </summary>
    private static readonly DateTime Monday = new(2026, 3, 2, 9, 0, 0);
    private static readonly DateOnly From = new(2026, 3, 1), To = new(2026, 3, 31);
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "server-tests-" + Guid.NewGuid().ToString("N"));
    private readonly Server _server;
    private readonly Uri _address;

    public ServerTests()
    {
        (_server, _address) = Start(_folder);
    }

    /// <summary>The server stand-in on a free port, over a new file in <paramref name="folder"/>, with its first admin.</summary>
    internal static (Server Server, Uri Address) Start(string folder)
    {
        Directory.CreateDirectory(folder);
        // Port 0 lets the operating system pick a free port, which is read and released for the
        // server to bind.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // A new database file, seeded with the first administrator and the shared password.
        var server = new Server(Path.Combine(folder, "server.db"), "admin@example.com", Password);
        server.Start(port);
        // The normalized address is the form the migration test compares with the file's Migrated
        // mark.
        return (server, ApiStore.Normalize($"http://127.0.0.1:{port}"));
    }

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_folder, true);
    }

    private Task<ApiStore> SignIn(string email, string password = Password) => ApiStore.SignInAsync(_address, email, password);

    private static async Task<int> Refused(Func<Task> call) => (await Assert.ThrowsAsync<StoreException>(call)).Status;

    [Fact]
    public async Task EachRoleDoesWhatItsPermissionsAllow()
    {
        using var admin = await SignIn("admin@example.com");
        var managerUser = await admin.SaveUserAsync(new User { Email = "manager@example.com", Name = "Manny", Role = Roles.Manager }, Password);
        var workerUser = await admin.SaveUserAsync(new User { Email = "worker@example.com", Name = "Wanda" }, Password);
        using var manager = await SignIn("manager@example.com");
        // Spaces and capitals in the email do not stop the sign-in.
        using var worker = await SignIn(" Worker@Example.com ");
        Assert.Equal(Roles.PermissionsOf(Roles.Worker), worker.Permissions);

        // A manager keeps contracts, projects, everybody's time and invoices, but not users or the business.
        var contract = await manager.SaveContractAsync(new Contract { Name = "Acme", RateCents = 10000 });
        var project = await manager.SaveProjectAsync(new Project { ContractId = contract.Id, Name = "Site" });
        // AddEntryAsync returns a list; the manager's own entry carries the manager's id, and the
        // second is logged for the worker.
        var managers = await manager.AddEntryAsync(new EntryInput(project.Id, Monday, Monday.AddHours(2), "Planning"));
        var forWorker = await manager.AddEntryAsync(new EntryInput(project.Id, Monday.AddHours(3), Monday.AddHours(4), "Set-up", workerUser.Id));
        Assert.Equal([managerUser.Id, workerUser.Id], managers.Concat(forWorker).Select(e => e.UserId));
        Assert.Equal(403, await Refused(() => manager.SaveUserAsync(new User { Email = "x@example.com" }, Password)));
        Assert.Equal(403, await Refused(() => manager.SaveSettingsAsync(new BusinessSettings())));
        Assert.Equal(403, await Refused(() => manager.ImportAsync(new ImportData(new BusinessSettings(), [], [], [], [], []))));

        // A worker logs and sees only their own time, even when asking for someone else's.
        var own = await worker.AddEntryAsync(new EntryInput(project.Id, Monday.AddDays(1), Monday.AddDays(1).AddHours(1), "Wiring"));
        // The item gets the worker's id even though none was given.
        var item = await worker.SaveItemAsync(new Item { ContractId = contract.Id, WorkDate = "2026-03-03", Kind = ItemKinds.Fixed, Name = "Cable", RateCents = 500, Quantity = 2 });
        Assert.Equal([workerUser.Id, workerUser.Id], new[] { own.Single().UserId, item.UserId });
        // Asking for the manager's time still yields only the worker's own: the entry logged for
        // them on Monday, then their Tuesday entry.
        Assert.Equal([forWorker[0].Id, own[0].Id], (await worker.EntriesAsync(From, To, userId: managerUser.Id)).Select(e => e.Id));
        // The manager sees all three entries.
        Assert.Equal(3, (await manager.EntriesAsync(From, To)).Count);
        // A worker's user list holds only themselves.
        Assert.Equal([workerUser], await worker.UsersAsync());
        Assert.Equal(403, await Refused(() => worker.AddEntryAsync(new EntryInput(project.Id, Monday, Monday.AddHours(1), "", managerUser.Id))));
        Assert.Equal(403, await Refused(() => worker.UpdateEntryAsync(managers[0].Id, new EntryInput(project.Id, Monday, Monday.AddHours(1), ""))));
        Assert.Equal(403, await Refused(() => worker.DeleteEntryAsync(managers[0].Id)));
        Assert.Equal(403, await Refused(() => worker.SaveContractAsync(new Contract { Name = "Mine" })));
        Assert.Equal(403, await Refused(() => worker.InvoicesAsync()));
        // Changing their own entry is allowed.
        await worker.UpdateEntryAsync(own[0].Id, new EntryInput(project.Id, Monday.AddDays(1), Monday.AddDays(1).AddHours(2), "Wiring"));

        // The manager invoices everybody's time; numbers come from the server's settings.
        var invoice = await manager.CreateInvoiceAsync(new Invoice { ContractId = contract.Id, PeriodStart = "2026-03-01", PeriodEnd = "2026-03-15",
            IssueDate = "2026-03-16", DueDate = "2026-03-31", SubtotalCents = 60000, TotalCents = 60000 }, [.. managers.Concat(forWorker).Concat(own).Select(e => e.Id)], [item.Id]);
        Assert.Equal("INV-0001", invoice.Number);
        // Three entries were passed in: the manager's, the one logged for the worker, and the
        // worker's own.
        Assert.Equal(3, (await manager.InvoiceAsync(invoice.Id)).EntryIds.Count);
        // Once on an invoice, the item can no longer be deleted: 409.
        Assert.Equal(409, await Refused(() => worker.DeleteItemAsync(item.Id)));
        Assert.Equal("sent", (await manager.SetInvoiceStatusAsync(invoice.Id, "sent")).Status);
    }

    [Fact]
    public async Task UsersAndPasswordsAreTheAdministratorsToKeep()
    {
        using var admin = await SignIn("admin@example.com");
        // A wrong current password is refused with 403 and changes nothing; the old password then
        // gives 401.
        Assert.Equal(403, await Refused(() => admin.ChangePasswordAsync("wrong-one", "better-secret")));
        await admin.ChangePasswordAsync(Password, "better-secret");
        Assert.Equal(401, await Refused(() => SignIn("admin@example.com")));
        (await SignIn("admin@example.com", "better-secret")).Dispose();

        var sam = await admin.SaveUserAsync(new User { Email = "sam@example.com", Name = "Sam" }, Password);
        // An email that differs only in case is a duplicate: 409.
        Assert.Equal(409, await Refused(() => admin.SaveUserAsync(new User { Email = "SAM@example.com" }, Password)));
        using var signedIn = await SignIn("sam@example.com");
        await signedIn.AddEntryAsync(new EntryInput(await AProject(admin), Monday, Monday.AddHours(1), "Time"));

        // A refused password refuses the whole change.
        Assert.Equal(400, await Refused(() => admin.SaveUserAsync(sam with { Name = "Samuel" }, "short")));
        Assert.Equal("Sam", (await admin.UsersAsync()).Single(u => u.Id == sam.Id).Name);
        // A change of role counts at once, for the sign-in already made too.
        await admin.SaveUserAsync(sam with { Role = Roles.Manager }, null);
        // Resuming Sam's existing token already carries the manager's permission to read
        // everyone's time.
        using (var resumed = await ApiStore.ResumeAsync(_address, signedIn.Token))
            Assert.True(resumed.Can(Permissions.EntriesReadAll));
        // Deactivated: the token is refused and signing in is too. With time logged, Sam can only be deactivated.
        await admin.SaveUserAsync(sam with { Active = false }, null);
        Assert.Equal(401, await Refused(() => ApiStore.ResumeAsync(_address, signedIn.Token)));
        Assert.Equal(403, await Refused(() => SignIn("sam@example.com")));
        // Sam has logged time, so deleting is refused with 409.
        Assert.Equal(409, await Refused(() => admin.DeleteUserAsync(sam.Id)));

        // A viewer with no time logged can be deleted outright.
        var lee = await admin.SaveUserAsync(new User { Email = "lee@example.com", Name = "Lee", Role = Roles.Viewer }, Password);
        await admin.DeleteUserAsync(lee.Id);
        Assert.Equal(["admin@example.com", "sam@example.com"], (await admin.UsersAsync()).Select(u => u.Email));

        // The last active administrator stays one.
        Assert.Equal(409, await Refused(() => admin.SaveUserAsync(admin.CurrentUser with { Role = Roles.Manager }, null)));
        Assert.Equal(409, await Refused(() => admin.DeleteUserAsync(admin.CurrentUser.Id)));

        await admin.SignOutAsync();
        // Signing out revokes the token on the server.
        Assert.Equal(401, await Refused(() => ApiStore.ResumeAsync(_address, admin.Token)));
    }

    private static async Task<long> AProject(IWorkStore store) => (await store.SaveProjectAsync(new Project
    {
        ContractId = (await store.SaveContractAsync(new Contract { Name = "Acme", RateCents = 10000 })).Id, Name = "Site",
    })).Id;

    [Fact]
    public async Task ALocalFileMovesToTheServerWithItsLinks()
    {
        using var local = new LocalStore(Path.Combine(_folder, "local.db"));
        // Prefix W- and next number 7 must survive the move, giving W-0007 and then W-0008.
        await local.SaveSettingsAsync(new BusinessSettings { BusinessName = "Wanda's Wiring", InvoicePrefix = "W-", NextInvoiceNumber = 7 });
        var contract = await local.SaveContractAsync(new Contract { Name = "Acme", RateCents = 10000, Taxes = [new Tax("GST", 5)], Repositories = ["/src/acme"] });
        await local.SaveContractAsync(new Contract { Name = "Bolt", Schedule = Schedules.Monthly });
        var project = await local.SaveProjectAsync(new Project { ContractId = contract.Id, Name = "Site", RateCents = 12000 });
        // 9:00 plus 13 hours is 22:00, running to 01:00 the next day.
        var entries = await local.AddEntryAsync(new EntryInput(project.Id, Monday.AddHours(13), Monday.AddHours(16), "Across midnight"));
        await local.AddEntryAsync(new EntryInput(project.Id, Monday.AddDays(2), Monday.AddDays(2).AddHours(1), "Not invoiced"));
        var item = await local.SaveItemAsync(new Item { ContractId = contract.Id, WorkDate = "2026-03-03", Name = "Survey", RateCents = 9000, Minutes = 90, TaxName = "GST", TaxPercent = 5 });
        await local.SaveServiceAsync(new Service { Name = "Survey", RateCents = 9000 });
        await local.SaveProductAsync(new Product { Name = "Cable", PriceCents = 250 });
        await local.AddHolidayAsync(new Holiday { Date = "2026-07-01", Name = "Canada Day" });
        var invoice = await local.CreateInvoiceAsync(new Invoice { ContractId = contract.Id, PeriodStart = "2026-03-01", PeriodEnd = "2026-03-15",
            IssueDate = "2026-03-16", DueDate = "2026-03-31", TotalCents = 43350, Data = new JsonObject { ["summary"] = "March" } }, [.. entries.Select(e => e.Id)], [item.Id]);
        await local.SetInvoiceStatusAsync(invoice.Id, "sent");

        using var admin = await SignIn("admin@example.com");
        var manager = await admin.SaveUserAsync(new User { Email = "manager@example.com", Role = Roles.Manager }, Password);
        using (var managing = await SignIn(manager.Email))
            Assert.Equal(403, await Refused(() => Migration.MoveAsync(local, managing)));
        Assert.Null(local.Migrated);

        // The counts match the records made above: two contracts, three entries, and one of each
        // other kind.
        Assert.Equal(new ImportResult(2, 1, 1, 1, 3, 1, 1, 1), await Migration.MoveAsync(local, admin));
        Assert.Equal(_address.ToString(), local.Migrated?.to);

        // The same data comes back, under the server's ids and linked as it was, the time now the admin's.
        var mine = await local.ExportAsync();
        var theirs = new ImportData(await admin.SettingsAsync(), await admin.ContractsAsync(), await admin.ProjectsAsync(), await admin.HolidaysAsync(),
            await admin.InvoicesAsync(), await admin.EntriesAsync(From, To), await admin.ServicesAsync(), await admin.ItemsAsync(From, To), await admin.ProductsAsync());
        Assert.Equal(Shape(mine.Settings), Shape(theirs.Settings));
        // Each list is compared in order, every record reduced by Shape.
        foreach (var list in new Func<ImportData, IEnumerable<object>?>[] { d => d.Contracts, d => d.Projects, d => d.Holidays, d => d.Invoices,
            d => d.Entries, d => d.Services, d => d.Items, d => d.Products })
            Assert.Equal(list(mine)!.Select(Shape), list(theirs)!.Select(Shape));
        var moved = theirs.Invoices.Single();
        Assert.Equal(("W-0007", "sent"), (moved.Number, moved.Status));
        Assert.Equal(theirs.Contracts.Single(c => c.Name == "Acme").Id, theirs.Projects.Single().ContractId);
        Assert.Equal(theirs.Projects.Single().Id, theirs.Entries[0].ProjectId);
        // The first two entries are the ones that were invoiced.
        Assert.Equal([.. theirs.Entries.Take(2).Select(e => e.Id)], (await admin.InvoiceAsync(moved.Id)).EntryIds);
        // The third entry was never invoiced, so it stays unlinked.
        Assert.Equal(new long?[] { moved.Id, moved.Id, null }, theirs.Entries.Select(e => e.InvoiceId));
        Assert.Equal(moved.Id, theirs.Items!.Single().InvoiceId);
        Assert.All(theirs.Entries, e => Assert.Equal(admin.CurrentUser.Id, e.UserId));
        // The numbering carries on from the moved settings.
        Assert.Equal("W-0008", (await admin.CreateInvoiceAsync(moved with { Data = null }, [], [])).Number);
    }

    /// <summary>A record as JSON without the ids an import gives anew.</summary>
    private static string Shape(object value)
    {
        var node = JsonSerializer.SerializeToNode(value, value.GetType())!.AsObject();
        // These ids differ between the two stores, so they are dropped before comparing.
        foreach (var key in new[] { "Id", "ContractId", "ProjectId", "InvoiceId", "UserId" }) node.Remove(key);
        return node.ToJsonString();
    }
}
