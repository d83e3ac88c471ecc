// Stands in for the Work server: HTTP on 127.0.0.1 answering every route ApiStore calls, its data in a LocalStore
// file, its own users (PBKDF2 passwords, random tokens, roles and Roles.PermissionsOf) in tables of the same file.
using System.Collections.Specialized;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using Work.Model;
using Work.Storage;
using Work.Time;
using P = Work.Model.Permissions;

namespace WorkServer;

public static class Program
{
    public static int Main(string[] args)
    {
        string? Arg(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        if (!int.TryParse(Arg("--port"), out var port) || Arg("--data") is not { } data)
        {
            Console.Error.WriteLine("Usage: mono WorkServer.exe --port 8080 --data work.db [--admin EMAIL --password PASSWORD]");
            return 2;
        }
        try
        {
            using var server = new Server(data, Arg("--admin"), Arg("--password"));
            server.Start(port);
            Console.WriteLine($"Work server stand-in on http://127.0.0.1:{port}/ keeping {Path.GetFullPath(data)}");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
        catch (Exception e) when (e is StoreException or HttpListenerException or System.Net.Sockets.SocketException)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }
}

public sealed class Server : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    private readonly LocalStore _store;
    private readonly SqliteConnection _db;
    private readonly HttpListener _http = new();
    private SqliteTransaction? _tx;

    /// <summary>The first administrator is made only while the file has no users.</summary>
    public Server(string path, string? adminEmail, string? adminPassword)
    {
        _store = new LocalStore(path);
        _db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        _db.Open();
        Exec("""
CREATE TABLE IF NOT EXISTS server_users (id INTEGER PRIMARY KEY AUTOINCREMENT, email TEXT NOT NULL UNIQUE COLLATE NOCASE,
  name TEXT NOT NULL, role TEXT NOT NULL, active INTEGER NOT NULL, password TEXT NOT NULL, created_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS server_tokens (hash TEXT PRIMARY KEY, user_id INTEGER NOT NULL, created_at TEXT NOT NULL);
""");
        if (Scalar("SELECT COUNT(*) FROM server_users") == 0)
            SaveUser(new User { Email = adminEmail ?? "", Name = adminEmail ?? "", Role = Roles.Admin }, adminPassword
                ?? throw new StoreException("The server has no users yet: name its administrator with --admin EMAIL --password PASSWORD."));
    }

    public void Start(int port)
    {
        _http.Prefixes.Add($"http://127.0.0.1:{port}/");
        _http.Prefixes.Add($"http://localhost:{port}/");
        _http.Start();
        _ = Task.Run(async () =>
        {
            // One request at a time: the LocalStore and the users' tables share one file.
            while (_http.IsListening)
            {
                try { await HandleAsync(await _http.GetContextAsync()); }
                catch (Exception) when (!_http.IsListening) { return; }
                catch (Exception e) { Console.Error.WriteLine(e.Message); }
            }
        });
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var status = 200;
        JsonObject answer;
        try
        {
            string text;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) text = await reader.ReadToEndAsync();
            var body = text.Length == 0 ? new JsonObject()
                : JsonNode.Parse(text) as JsonObject ?? throw new StoreException("The request's body is not a JSON object.");
            var auth = request.Headers["Authorization"];
            var token = auth is not null && auth.StartsWith("Bearer ", StringComparison.Ordinal) ? auth.Substring(7).Trim() : null;
            answer = await AnswerAsync(request.HttpMethod, request.Url.AbsolutePath.Trim('/').Split('/'), request.QueryString, token, body);
        }
        catch (StoreException e) { (status, answer) = (e.Status, new JsonObject { ["error"] = e.Message }); }
        catch (Exception e) when (e is JsonException or FormatException or InvalidOperationException or OverflowException)
        {
            (status, answer) = (400, new JsonObject { ["error"] = "The request is not understood: " + e.Message });
        }
        catch (Exception e) { (status, answer) = (500, new JsonObject { ["error"] = e.Message }); }
        Console.WriteLine($"{request.HttpMethod} {request.Url.PathAndQuery} {status}");
        var bytes = Encoding.UTF8.GetBytes(answer.ToJsonString());
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
        context.Response.Close();
    }

    private async Task<JsonObject> AnswerAsync(string method, string[] path, NameValueCollection query, string? token, JsonObject body)
    {
        if (path.Length > 2) throw new StoreException("There is no such route.", 404);
        var route = method + " " + path[0] + (path.Length == 1 ? "" : path[0] == "me" ? "/" + path[1] : "/{id}");
        long Id() => long.TryParse(path[1], out var id) ? id : throw new StoreException("There is no such record.", 404);
        long NewOrId() => path.Length == 1 ? 0 : Id();
        if (route == "GET status") return new JsonObject { ["server"] = "Work server stand-in", ["version"] = 1, ["time"] = Now() };
        if (route == "POST login") return Login(Need<string>(body, "email"), Need<string>(body, "password"));

        var me = Authenticate(token);
        var permissions = Roles.PermissionsOf(me.Role);
        bool Can(string permission) => permissions.Contains(permission);
        void Must(params string[] any)
        {
            if (!any.Any(Can)) throw new StoreException("Your role does not allow that.", 403);
        }
        // Without entries.read.all a user sees their own time only.
        long? Reader(long? user) => Can(P.EntriesReadAll) ? user : me.Id;
        // Whose time a write is: anyone's with entries.write.all, one's own with entries.write.own.
        long Writer(long? user)
        {
            if (Can(P.EntriesWriteAll) && user is { } other && other != me.Id && FindUser(other) is null)
                throw new StoreException("There is no such user.", 400);
            if (Can(P.EntriesWriteAll) || Can(P.EntriesWriteOwn) && (user ?? me.Id) == me.Id) return user ?? me.Id;
            throw new StoreException(Can(P.EntriesWriteOwn) ? "You can only change your own time." : "Your role does not allow logging time.", 403);
        }
        long OwnerOf(string table) => Query<long?>($"SELECT user_id FROM {table} WHERE id=$id", r => r.GetInt64(0), ("$id", Id()))
            .FirstOrDefault() ?? throw new StoreException("There is no such record.", 404);
        EntryInput Input(long? user) => new(Need<long>(body, "project_id"), TimeSplit.ParseMoment(Need<string>(body, "start")),
            TimeSplit.ParseMoment(Need<string>(body, "end")), (string?)body["description"] ?? "", user);
        DateOnly Day(string key) => TimeSplit.ParseDate(query[key] ?? throw new StoreException($"The request needs {key}."));
        long? Number(string key) => query[key] is { } value ? long.Parse(value, CultureInfo.InvariantCulture) : null;
        var done = new JsonObject();

        switch (route)
        {
            case "GET me": return new JsonObject { ["user"] = Node(me), ["permissions"] = Node(permissions) };
            case "POST logout": Exec("DELETE FROM server_tokens WHERE hash=$h", ("$h", Sha(token!))); return done;
            case "PUT me/password":
                if (!Verify(Query("SELECT password FROM server_users WHERE id=$id", r => r.GetString(0), ("$id", me.Id)).Single(), Need<string>(body, "current")))
                    throw new StoreException("The current password is not right.", 403);
                SetPassword(me.Id, Need<string>(body, "password"));
                return done;

            case "GET users": return List("users", Can(P.UsersManage) || Can(P.EntriesReadAll) ? Users() : [me]);
            case "POST users" or "PUT users/{id}":
                Must(P.UsersManage);
                return One("user", SaveUser(Read<User>(body) with { Id = NewOrId() }, (string?)body["password"]));
            case "DELETE users/{id}": Must(P.UsersManage); DeleteUser(Id()); return done;

            case "GET settings": return (JsonObject)Node(await _store.SettingsAsync());
            case "PUT settings": Must(P.SettingsManage); return (JsonObject)Node(await _store.SaveSettingsAsync(Read<BusinessSettings>(body)));

            case "GET contracts": return List("contracts", await _store.ContractsAsync());
            case "POST contracts" or "PUT contracts/{id}":
                Must(P.ContractsManage);
                return One("contract", await _store.SaveContractAsync(Read<Contract>(body) with { Id = NewOrId() }));
            case "DELETE contracts/{id}": Must(P.ContractsManage); await _store.DeleteContractAsync(Id()); return done;

            // Projects, services and products are one permission, as the app's windows have it.
            case "GET projects": return List("projects", await _store.ProjectsAsync());
            case "POST projects" or "PUT projects/{id}":
                Must(P.ProjectsManage);
                return One("project", await _store.SaveProjectAsync(Read<Project>(body) with { Id = NewOrId() }));
            case "DELETE projects/{id}": Must(P.ProjectsManage); await _store.DeleteProjectAsync(Id()); return done;
            case "GET services": return List("services", await _store.ServicesAsync());
            case "POST services" or "PUT services/{id}":
                Must(P.ProjectsManage);
                return One("service", await _store.SaveServiceAsync(Read<Service>(body) with { Id = NewOrId() }));
            case "DELETE services/{id}": Must(P.ProjectsManage); await _store.DeleteServiceAsync(Id()); return done;
            case "GET products": return List("products", await _store.ProductsAsync());
            case "POST products" or "PUT products/{id}":
                Must(P.ProjectsManage);
                return One("product", await _store.SaveProductAsync(Read<Product>(body) with { Id = NewOrId() }));
            case "DELETE products/{id}": Must(P.ProjectsManage); await _store.DeleteProductAsync(Id()); return done;

            case "GET entries":
                return List("entries", await _store.EntriesAsync(Day("from"), Day("to"), Number("contract_id"),
                    Reader(Number("user_id")), query["uninvoiced"] == "1"));
            case "POST entries": return List("entries", await _store.AddEntryAsync(Input(Writer((long?)body["user_id"]))));
            case "PUT entries/{id}": return List("entries", await _store.UpdateEntryAsync(Id(), Input(Writer(OwnerOf("entries")))));
            case "DELETE entries/{id}": Writer(OwnerOf("entries")); await _store.DeleteEntryAsync(Id()); return done;

            case "GET items":
                return List("items", await _store.ItemsAsync(Day("from"), Day("to"), Number("contract_id"),
                    Reader(Number("user_id")), query["uninvoiced"] == "1"));
            case "POST items" or "PUT items/{id}":
                var item = Read<Item>(body) with { Id = NewOrId() };
                var owner = Writer(item.Id != 0 ? OwnerOf("items") : item.UserId == 0 ? null : item.UserId);
                return One("item", await _store.SaveItemAsync(item with { UserId = owner }));
            case "DELETE items/{id}": Writer(OwnerOf("items")); await _store.DeleteItemAsync(Id()); return done;

            case "GET holidays": return List("holidays", await _store.HolidaysAsync((int?)Number("year")));
            case "POST holidays": Must(P.HolidaysManage); return One("holiday", await _store.AddHolidayAsync(Read<Holiday>(body)));
            case "DELETE holidays/{id}": Must(P.HolidaysManage); await _store.DeleteHolidayAsync(Id()); return done;

            case "GET invoices": Must(P.InvoicesView, P.InvoicesManage); return List("invoices", await _store.InvoicesAsync(Number("contract_id")));
            case "GET invoices/{id}":
                Must(P.InvoicesView, P.InvoicesManage);
                var (invoice, entryIds) = await _store.InvoiceAsync(Id());
                return new JsonObject { ["invoice"] = Node(invoice), ["entry_ids"] = Node(entryIds) };
            case "POST invoices":
                Must(P.InvoicesManage);
                return One("invoice", await _store.CreateInvoiceAsync(Read<Invoice>(body), Ids(body["entry_ids"]), Ids(body["item_ids"])));
            case "PUT invoices/{id}":
                Must(P.InvoicesManage);
                return One("invoice", body.ContainsKey("status")
                    ? await _store.SetInvoiceStatusAsync(Id(), Need<string>(body, "status"))
                    : await _store.SetInvoiceSummaryAsync(Id(), (string?)body["summary"] ?? ""));
            case "DELETE invoices/{id}": Must(P.InvoicesManage); await _store.DeleteInvoiceAsync(Id()); return done;

            case "POST import": Must(P.Import); return new JsonObject { ["imported"] = await ImportAsync(body, me) };
        }
        throw new StoreException($"There is no {method} /{string.Join("/", path)} here.", 404);
    }

    // ---- users, passwords and tokens -------------------------------------------------

    private JsonObject Login(string email, string password)
    {
        var found = Query("SELECT id, password FROM server_users WHERE email=$e", r => (Id: r.GetInt64(0), Hash: r.GetString(1)),
            ("$e", email.Trim())).FirstOrDefault();
        if (found.Hash is null || !Verify(found.Hash, password))
            throw new StoreException("The e-mail address or the password is not right.", 401);
        var user = FindUser(found.Id)!;
        if (!user.Active) throw new StoreException("This account has been deactivated.", 403);
        var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        Exec("INSERT INTO server_tokens (hash, user_id, created_at) VALUES ($h, $u, $now)", ("$h", Sha(token)), ("$u", user.Id), ("$now", Now()));
        return new JsonObject { ["token"] = token, ["user"] = Node(user), ["permissions"] = Node(Roles.PermissionsOf(user.Role)) };
    }

    private User Authenticate(string? token) => token is null
        ? throw new StoreException("Sign in first.", 401)
        : Query("SELECT u.* FROM server_tokens t JOIN server_users u ON u.id = t.user_id WHERE t.hash=$h AND u.active=1",
            ReadUser, ("$h", Sha(token))).FirstOrDefault() ?? throw new StoreException("The sign-in is no longer valid. Sign in again.", 401);

    private List<User> Users() => Query("SELECT * FROM server_users ORDER BY name COLLATE NOCASE, id", ReadUser);

    private User? FindUser(long id) => Query("SELECT * FROM server_users WHERE id=$id", ReadUser, ("$id", id)).FirstOrDefault();

    private static User ReadUser(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(r.GetOrdinal("id")), Email = r.GetString(r.GetOrdinal("email")), Name = r.GetString(r.GetOrdinal("name")),
        Role = r.GetString(r.GetOrdinal("role")), Active = r.GetInt64(r.GetOrdinal("active")) != 0,
    };

    private User SaveUser(User user, string? password)
    {
        var email = user.Email.Trim();
        if (!email.Contains('@')) throw new StoreException("A user needs an e-mail address.");
        if (!Roles.All.Contains(user.Role)) throw new StoreException("A role is one of " + string.Join(", ", Roles.All) + ".");
        if (Scalar("SELECT COUNT(*) FROM server_users WHERE email=$e AND id<>$id", ("$e", email), ("$id", user.Id)) > 0)
            throw new StoreException($"There is a user with the address {email} already.", 409);
        var p = new (string, object?)[] { ("$e", email), ("$n", user.Name.Trim()), ("$r", user.Role), ("$a", user.Active ? 1 : 0), ("$id", user.Id) };
        var id = user.Id;
        if (id == 0)
        {
            Exec("INSERT INTO server_users (email, name, role, active, password, created_at) VALUES ($e, $n, $r, $a, $p, $now)",
                [.. p, ("$p", Hash(password ?? throw new StoreException("A new user needs a password."))), ("$now", Now())]);
            id = Scalar("SELECT last_insert_rowid()");
        }
        else
        {
            var old = FindUser(id) ?? throw new StoreException("There is no such user.", 404);
            if (user.Role != Roles.Admin || !user.Active) KeepAnAdmin(old);
            // The password is checked, and set, first, so that a refused one changes nothing.
            if (password is not null) SetPassword(id, password);
            Exec("UPDATE server_users SET email=$e, name=$n, role=$r, active=$a WHERE id=$id", p);
            // A deactivated user is signed out everywhere.
            if (!user.Active) Exec("DELETE FROM server_tokens WHERE user_id=$id", ("$id", id));
        }
        return FindUser(id)!;
    }

    private void DeleteUser(long id)
    {
        KeepAnAdmin(FindUser(id) ?? throw new StoreException("There is no such user.", 404));
        if (Scalar("SELECT (SELECT COUNT(*) FROM entries WHERE user_id=$id) + (SELECT COUNT(*) FROM items WHERE user_id=$id)", ("$id", id)) > 0)
            throw new StoreException("The user has logged time. Deactivate them instead.", 409);
        Exec("DELETE FROM server_tokens WHERE user_id=$id", ("$id", id));
        Exec("DELETE FROM server_users WHERE id=$id", ("$id", id));
    }

    private void KeepAnAdmin(User old)
    {
        if (old.Role == Roles.Admin && old.Active &&
            Scalar("SELECT COUNT(*) FROM server_users WHERE role=$r AND active=1 AND id<>$id", ("$r", Roles.Admin), ("$id", old.Id)) == 0)
            throw new StoreException("The server needs an active administrator: make another one first.", 409);
    }

    private void SetPassword(long id, string password) =>
        Exec("UPDATE server_users SET password=$p WHERE id=$id", ("$p", Hash(password)), ("$id", id));

    /// <summary>PBKDF2-SHA256 with a random salt, kept as "rounds$salt$hash".</summary>
    private static string Hash(string password, byte[]? salt = null, int rounds = 100_000)
    {
        if (salt is null && password.Length < 8) throw new StoreException("A password has at least 8 characters.");
        salt ??= RandomNumberGenerator.GetBytes(16);
        using var kdf = new Rfc2898DeriveBytes(password, salt, rounds, HashAlgorithmName.SHA256);
        return $"{rounds}${Convert.ToBase64String(salt)}${Convert.ToBase64String(kdf.GetBytes(32))}";
    }

    private static bool Verify(string stored, string password)
    {
        var parts = stored.Split('$');
        var again = Hash(password, Convert.FromBase64String(parts[1]), int.Parse(parts[0], CultureInfo.InvariantCulture));
        var difference = stored.Length ^ again.Length;
        for (var i = 0; i < Math.Min(stored.Length, again.Length); i++) difference |= stored[i] ^ again[i];
        return difference == 0;
    }

    /// <summary>Tokens are kept only as their SHA-256, so the file gives none away.</summary>
    private static string Sha(string token)
    {
        using var sha = SHA256.Create();
        return Convert.ToHexStringLower(sha.ComputeHash(Encoding.UTF8.GetBytes(token)));
    }

    // ---- import: every list of an export, its links kept under new ids ----------------

    private async Task<JsonObject> ImportAsync(JsonObject body, User me)
    {
        List<T> Of<T>(string key) => body[key]?.Deserialize<List<T>>(Json) ?? [];
        // The settings first: writing them twice does no harm, so a failed import can be tried again.
        if (body["settings"] is JsonObject given)
        {
            var settings = Read<BusinessSettings>(given);
            var next = Math.Max(settings.NextInvoiceNumber, (await _store.SettingsAsync()).NextInvoiceNumber);
            await _store.SaveSettingsAsync(settings with { NextInvoiceNumber = next });
        }
        var counts = new JsonObject();
        foreach (var key in new[] { "contracts", "projects", "holidays", "invoices", "entries", "services", "items", "products" }) counts[key] = 0;
        Dictionary<long, long> contracts = [], projects = [], invoices = [];
        long To(Dictionary<long, long> map, long id, string what) =>
            map.TryGetValue(id, out var to) ? to : throw new StoreException($"The data names a {what} ({id}) it does not hold.");
        void Count(string key, int n) => counts[key] = (int)counts[key]! + n;
        long Insert(string sql, params (string, object?)[] p) { Exec(sql, p); return Scalar("SELECT last_insert_rowid()"); }

        _tx = _db.BeginTransaction();
        try
        {
            foreach (var c in Of<Contract>("contracts"))
            {
                contracts[c.Id] = Insert("""
INSERT INTO contracts (name, contact, email, address, rate_cents, currency, taxes, terms_days, schedule, anchor_date, hours_per_day, workdays, invoice_notes, active, repositories, invoice_template, invoice_method)
VALUES ($name, $contact, $email, $address, $rate, $currency, $taxes, $terms, $schedule, $anchor, $hours, $workdays, $notes, $active, $repositories, $template, $method)
""", ("$name", c.Name), ("$contact", c.Contact), ("$email", c.Email), ("$address", c.Address), ("$rate", c.RateCents), ("$currency", c.Currency),
                    ("$taxes", JsonSerializer.Serialize(c.Taxes.Select(t => new { name = t.Name, percent = t.Percent }))), ("$terms", c.TermsDays),
                    ("$schedule", c.Schedule), ("$anchor", c.AnchorDate), ("$hours", (double)c.HoursPerDay), ("$workdays", c.Workdays),
                    ("$notes", c.InvoiceNotes), ("$active", c.Active ? 1 : 0), ("$repositories", JsonSerializer.Serialize(c.Repositories)),
                    ("$template", c.InvoiceTemplate), ("$method", c.InvoiceMethod));
                Count("contracts", 1);
            }
            foreach (var p in Of<Project>("projects"))
            {
                projects[p.Id] = Insert("INSERT INTO projects (contract_id, name, color, rate_cents, active) VALUES ($c, $n, $color, $rate, $a)",
                    ("$c", To(contracts, p.ContractId, "contract")), ("$n", p.Name), ("$color", p.Color), ("$rate", p.RateCents), ("$a", p.Active ? 1 : 0));
                Count("projects", 1);
            }
            // Holidays, services and products the server has already (by day or name) are kept as they are.
            foreach (var h in Of<Holiday>("holidays"))
                Count("holidays", Exec("INSERT OR IGNORE INTO holidays (date, name) VALUES ($d, $n)", ("$d", h.Date), ("$n", h.Name)));
            foreach (var s in Of<Service>("services"))
                Count("services", Exec("""
INSERT INTO services (name, rate_cents, tax_name, tax_percent) SELECT $n, $rate, $tn, $tp
WHERE NOT EXISTS (SELECT 1 FROM services WHERE name=$n COLLATE NOCASE)
""", ("$n", s.Name), ("$rate", s.RateCents), ("$tn", s.TaxName), ("$tp", s.TaxPercent)));
            foreach (var s in Of<Product>("products"))
                Count("products", Exec("""
INSERT INTO products (name, price_cents, tax_name, tax_percent) SELECT $n, $price, $tn, $tp
WHERE NOT EXISTS (SELECT 1 FROM products WHERE name=$n COLLATE NOCASE)
""", ("$n", s.Name), ("$price", s.PriceCents), ("$tn", s.TaxName), ("$tp", s.TaxPercent)));
            foreach (var i in Of<Invoice>("invoices"))
            {
                invoices[i.Id] = Insert("""
INSERT INTO invoices (number, contract_id, period_start, period_end, issue_date, due_date, status, currency, subtotal_cents, tax_cents, total_cents, data, sent_at, paid_at, created_at)
VALUES ($number, $c, $ps, $pe, $issue, $due, $status, $cur, $sub, $tax, $total, $data, $sent, $paid, $created)
""", ("$number", i.Number), ("$c", To(contracts, i.ContractId, "contract")), ("$ps", i.PeriodStart), ("$pe", i.PeriodEnd),
                    ("$issue", i.IssueDate), ("$due", i.DueDate), ("$status", i.Status), ("$cur", i.Currency), ("$sub", i.SubtotalCents),
                    ("$tax", i.TaxCents), ("$total", i.TotalCents), ("$data", (i.Data ?? new JsonObject()).ToJsonString()), ("$sent", i.SentAt),
                    ("$paid", i.PaidAt), ("$created", i.CreatedAt ?? Now()));
                Count("invoices", 1);
            }
            // The time was one person's, the one bringing it over.
            foreach (var e in Of<Entry>("entries"))
                Count("entries", Exec("""
INSERT INTO entries (user_id, project_id, work_date, start_minute, end_minute, description, part, group_id, invoice_id, created_at, updated_at)
VALUES ($u, $p, $d, $s, $e, $t, $part, $g, $i, $created, $updated)
""", ("$u", me.Id), ("$p", To(projects, e.ProjectId, "project")), ("$d", e.WorkDate), ("$s", e.StartMinute), ("$e", e.EndMinute),
                    ("$t", e.Description), ("$part", e.Part), ("$g", e.GroupId), ("$i", e.InvoiceId is { } ei ? To(invoices, ei, "invoice") : null),
                    ("$created", e.CreatedAt), ("$updated", e.UpdatedAt)));
            foreach (var i in Of<Item>("items"))
                Count("items", Exec("""
INSERT INTO items (user_id, contract_id, work_date, kind, name, rate_cents, minutes, quantity, tax_name, tax_percent, invoice_id, created_at, updated_at)
VALUES ($u, $c, $d, $k, $n, $rate, $m, $q, $tn, $tp, $i, $created, $updated)
""", ("$u", me.Id), ("$c", To(contracts, i.ContractId, "contract")), ("$d", i.WorkDate), ("$k", i.Kind), ("$n", i.Name), ("$rate", i.RateCents),
                    ("$m", i.Minutes), ("$q", (double)i.Quantity), ("$tn", i.TaxName), ("$tp", i.TaxPercent),
                    ("$i", i.InvoiceId is { } ii ? To(invoices, ii, "invoice") : null), ("$created", i.CreatedAt ?? Now()), ("$updated", i.UpdatedAt ?? Now())));
            _tx.Commit();
        }
        finally
        {
            _tx.Dispose();
            _tx = null;
        }
        return counts;
    }

    // ---- plumbing ----------------------------------------------------------------------

    private static JsonNode Node<T>(T value) => JsonSerializer.SerializeToNode(value, Json)!;
    private static JsonObject One<T>(string key, T value) => new() { [key] = Node(value) };
    private static JsonObject List<T>(string key, IEnumerable<T> values) => new() { [key] = Node(values.ToList()) };
    private static T Read<T>(JsonObject body) => body.Deserialize<T>(Json) ?? throw new StoreException("The request has no body.");
    private static List<long> Ids(JsonNode? node) => node is JsonArray a ? a.Select(n => n!.GetValue<long>()).ToList() : [];
    private static T Need<T>(JsonObject body, string key) =>
        body[key] is { } node ? node.GetValue<T>() : throw new StoreException($"The request needs {key}.");
    private static string Now() => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    private SqliteCommand Command(string sql, (string, object?)[] parameters)
    {
        var command = _db.CreateCommand();
        command.Transaction = _tx;
        command.CommandText = sql;
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }

    private int Exec(string sql, params (string, object?)[] parameters)
    {
        using var c = Command(sql, parameters);
        return c.ExecuteNonQuery();
    }

    private long Scalar(string sql, params (string, object?)[] parameters)
    {
        using var c = Command(sql, parameters);
        return Convert.ToInt64(c.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    private List<T> Query<T>(string sql, Func<SqliteDataReader, T> read, params (string, object?)[] parameters)
    {
        using var c = Command(sql, parameters);
        using var r = c.ExecuteReader();
        var list = new List<T>();
        while (r.Read()) list.Add(read(r));
        return list;
    }

    public void Dispose()
    {
        if (_http.IsListening) _http.Stop();
        _http.Close();
        _db.Dispose();
        _store.Dispose();
    }
}
