/*
 * Keeps the contracts, projects, time entries, items, services, products, holidays, invoices and
 * business settings of one local user in a single SQLite file, behind the same store interface
 * that a server-backed store would offer. The constructor opens one connection, brings the schema
 * up to date and fixes the one user. Every public method takes the shared lock and then goes
 * through Exec, Scalar and Query. Begin stores a transaction in _tx, and every command built while
 * it is open joins it. Invoices lock the entries and items they take in by setting invoice_id, and
 * voiding or deleting an invoice releases them again. User management and importing are refused
 * with a 409, because those belong to a server.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using Work.Model;
using Work.Time;

namespace Work.Storage;

/// <summary>The data is on this computer, in one SQLite file, for its Windows user.
/// Invoices keep their finished <em>data</em> document: numbered and sent, an invoice
/// says what it said when it was made.</summary>
public sealed class LocalStore : IWorkStore, IDisposable
{
    /// <summary>
    /// The highest schema version that Migrate knows. Only the last migration step writes it, so
    /// adding a step means raising this number and giving the new step the old final place.
    /// </summary>
    private const int Schema = 4;

    /// <summary>
    /// One connection for the life of the store. Each read and write goes through it, under _lock.
    /// </summary>
    private readonly SqliteConnection _db;
    /// <summary>
    /// Guards the connection and _tx. Public methods hold it across several statements, and the
    /// Exec, Scalar and Query helpers take it again on the same thread, which re-enters it.
    /// </summary>
    private readonly Lock _lock = new();
    /// <summary>
    /// The transaction open at the moment, or null. Command attaches it to each new command, so
    /// statements issued between Begin and Commit or Dispose run inside it.
    /// </summary>
    private SqliteTransaction? _tx;

    public LocalStore(string path)
    {
        Path = path;
        // GetFullPath turns a relative path into a full one first, so GetDirectoryName has a
        // folder to create even for a bare file name such as "work.db".
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))!);
        // Pooling off: once the store is disposed, no pooled connection keeps the file open.
        _db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        // The connection stays open until Dispose; none of the methods open or close it.
        _db.Open();
        // Write-ahead logging is the journal mode. Links between tables are kept by the COUNT
        // checks in the save and delete methods, not by SQLite.
        Exec("PRAGMA journal_mode=WAL; PRAGMA foreign_keys=OFF;");
        // Runs before anything else reads a table, so every later query can assume the newest
        // columns exist.
        Migrate();

        // The only user this store knows. Entries and items saved without a user get its id 1, and
        // Permissions grants it everything.
        CurrentUser = new User { Id = 1, Email = "", Name = Environment.UserName, Role = "admin", Active = true };
    }

    public string Path { get; }
    public User CurrentUser { get; }
    public IReadOnlyList<string> Permissions => Model.Permissions.All;
    public string Where => "This computer";
    /// <summary>
    /// Checks against the full permission list, so this is true for any permission that
    /// Model.Permissions.All contains.
    /// </summary>
    public bool Can(string permission) => Permissions.Contains(permission);

    // ---- schema, and moving the data to a server -------------------------------------

    private void Migrate()
    {
        // The meta table has to exist before the version can be read from it; on a new file
        // Meta("schema") returns null and current becomes 0.
        Exec("CREATE TABLE IF NOT EXISTS meta (key TEXT PRIMARY KEY, value TEXT NOT NULL)");
        // A missing or unreadable version counts as 0, which runs every step. A file at version 2,
        // for example, runs only steps 3 and 4.
        var current = int.TryParse(Meta("schema"), out var s) ? s : 0;
        if (current < 1)
        {
            Exec("""
CREATE TABLE IF NOT EXISTS contracts (
  id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL, contact TEXT NOT NULL DEFAULT '', email TEXT NOT NULL DEFAULT '',
  address TEXT NOT NULL DEFAULT '', rate_cents INTEGER NOT NULL DEFAULT 0, currency TEXT NOT NULL DEFAULT 'CAD',
  taxes TEXT NOT NULL DEFAULT '[]', terms_days INTEGER NOT NULL DEFAULT 15, schedule TEXT NOT NULL DEFAULT 'semimonthly',
  anchor_date TEXT NOT NULL DEFAULT '2026-01-05', hours_per_day REAL NOT NULL DEFAULT 8, workdays TEXT NOT NULL DEFAULT '12345',
  invoice_notes TEXT NOT NULL DEFAULT '', active INTEGER NOT NULL DEFAULT 1);
CREATE TABLE IF NOT EXISTS projects (
  id INTEGER PRIMARY KEY AUTOINCREMENT, contract_id INTEGER NOT NULL, name TEXT NOT NULL, color TEXT NOT NULL DEFAULT '#2196F3',
  rate_cents INTEGER NULL, active INTEGER NOT NULL DEFAULT 1);
CREATE TABLE IF NOT EXISTS entries (
  id INTEGER PRIMARY KEY AUTOINCREMENT, user_id INTEGER NOT NULL, project_id INTEGER NOT NULL, work_date TEXT NOT NULL,
  start_minute INTEGER NOT NULL, end_minute INTEGER NOT NULL, description TEXT NOT NULL DEFAULT '', part INTEGER NOT NULL DEFAULT 1,
  group_id TEXT NOT NULL, invoice_id INTEGER NULL, created_at TEXT NOT NULL, updated_at TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS entries_date ON entries (work_date, start_minute);
CREATE INDEX IF NOT EXISTS entries_invoice ON entries (invoice_id);
CREATE TABLE IF NOT EXISTS holidays (id INTEGER PRIMARY KEY AUTOINCREMENT, date TEXT NOT NULL UNIQUE, name TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS invoices (
  id INTEGER PRIMARY KEY AUTOINCREMENT, number TEXT NOT NULL, contract_id INTEGER NOT NULL, period_start TEXT NOT NULL,
  period_end TEXT NOT NULL, issue_date TEXT NOT NULL, due_date TEXT NOT NULL, status TEXT NOT NULL DEFAULT 'draft',
  currency TEXT NOT NULL, subtotal_cents INTEGER NOT NULL, tax_cents INTEGER NOT NULL, total_cents INTEGER NOT NULL,
  data TEXT NOT NULL, sent_at TEXT NULL, paid_at TEXT NULL, created_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS settings (key TEXT PRIMARY KEY, value TEXT NOT NULL);
""");
            // Each step records its version as soon as it finishes, so a later start resumes after
            // the last step that completed.
            SetMeta("schema", "1");
            current = 1;
        }
        // The steps from here on use ALTER TABLE ADD COLUMN, which fails if the column is already
        // there. They rely on the version check to run only once per file.
        if (current < 2)
        {
            Exec("""
ALTER TABLE contracts ADD COLUMN repositories TEXT NOT NULL DEFAULT '[]';
ALTER TABLE contracts ADD COLUMN invoice_template TEXT NOT NULL DEFAULT '';
""");
            SetMeta("schema", "2");
            current = 2;
        }
        if (current < 3)
        {
            Exec("""
ALTER TABLE contracts ADD COLUMN invoice_method TEXT NOT NULL DEFAULT 'detailed';
CREATE TABLE IF NOT EXISTS services (id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL, rate_cents INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS items (
  id INTEGER PRIMARY KEY AUTOINCREMENT, user_id INTEGER NOT NULL, contract_id INTEGER NOT NULL, work_date TEXT NOT NULL, name TEXT NOT NULL,
  rate_cents INTEGER NOT NULL, minutes INTEGER NOT NULL, invoice_id INTEGER NULL, created_at TEXT NOT NULL, updated_at TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS items_date ON items (work_date, id);
CREATE INDEX IF NOT EXISTS items_invoice ON items (invoice_id);
""");
            SetMeta("schema", "3");
            current = 3;
        }
        // Adds the tax fields to services and items and the kind/quantity pair to items. Existing
        // items become kind 'time' with quantity 1.
        if (current < 4)
        {
            Exec("""
ALTER TABLE services ADD COLUMN tax_name TEXT NOT NULL DEFAULT '';
ALTER TABLE services ADD COLUMN tax_percent REAL NULL;
ALTER TABLE items ADD COLUMN kind TEXT NOT NULL DEFAULT 'time';
ALTER TABLE items ADD COLUMN quantity REAL NOT NULL DEFAULT 1;
ALTER TABLE items ADD COLUMN tax_name TEXT NOT NULL DEFAULT '';
ALTER TABLE items ADD COLUMN tax_percent REAL NULL;
CREATE TABLE IF NOT EXISTS products (
  id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL, price_cents INTEGER NOT NULL DEFAULT 0, tax_name TEXT NOT NULL DEFAULT '', tax_percent REAL NULL);
""");
            // Written from Schema, so the stored number and the constant agree once migration
            // ends.
            SetMeta("schema", Schema.ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>Whether the data has been moved onto a server, when, and to which
    /// address.</summary>
    public (string at, string to)? Migrated
    {
        get
        {
            // MarkMigrated always writes migrated_at, so its presence alone decides whether the
            // data counts as moved. A missing migrated_to becomes an empty string.
            var at = Meta("migrated_at");
            return at is null ? null : (at, Meta("migrated_to") ?? "");
        }
    }

    public void MarkMigrated(string server)
    {
        // Stamped in UTC in the Now() format.
        SetMeta("migrated_at", Now());
        SetMeta("migrated_to", server);
    }

    /// <summary>Everything, in exactly the shape the import takes.</summary>
    public async Task<ImportData> ExportAsync()
    {
        // Entries, invoices and items come in id order, so the rows arrive in the order they were
        // made. The other lists come from their own methods and keep those methods' ordering.
        var entries = Query("SELECT * FROM entries ORDER BY id", ReadEntry);
        var invoices = Query("SELECT * FROM invoices ORDER BY id", ReadInvoice);
        var items = Query("SELECT * FROM items ORDER BY id", ReadItem);
        return new ImportData(
            await SettingsAsync(), await ContractsAsync(), await ProjectsAsync(),
            await HolidaysAsync(), invoices, entries, await ServicesAsync(), items, await ProductsAsync());
    }

    /// <summary>Whether the file has anything in it: a new, empty data file does not offer
    /// to bring data over to a server.</summary>
    public bool IsEmpty =>
        Scalar("SELECT (SELECT COUNT(*) FROM contracts) + (SELECT COUNT(*) FROM entries) + (SELECT COUNT(*) FROM invoices)\n  + (SELECT COUNT(*) FROM services) + (SELECT COUNT(*) FROM products)") == 0;

    // ---- users: the one user ---------------------------------------------------------

    public Task<IReadOnlyList<User>> UsersAsync() => Task.FromResult<IReadOnlyList<User>>([CurrentUser]);

    /// <summary>
    /// Always throws, so the local user can never be changed or added to. The 409 signals a
    /// conflict with where the data lives, not bad input.
    /// </summary>
    public Task<User> SaveUserAsync(User user, string? password) => throw new StoreException(
        "Users and their permissions are kept on a Work server. This program keeps its data on this computer, for its owner.", 409);

    /// <summary>
    /// Passes to SaveUserAsync only to throw the same exception and message.
    /// </summary>
    public Task DeleteUserAsync(long id) => SaveUserAsync(new User(), null);

    public Task ChangePasswordAsync(string current, string password) => throw new StoreException(
        "There is no password: the data is on this computer, for its Windows user.", 409);

    // ---- the one business ------------------------------------------------------------

    public Task<BusinessSettings> SettingsAsync()
    {
        // Loads all settings rows at once into a key/value map. Keys with no row fall back through
        // S to the defaults of a fresh BusinessSettings.
        var values = Query("SELECT key, value FROM settings", r => (r.GetString(0), r.GetString(1))).ToDictionary(p => p.Item1, p => p.Item2);
        // A key with no row falls back to the default. A row holding an empty string is kept as
        // empty, not replaced.
        string S(string key, string fallback) => values.GetValueOrDefault(key) ?? fallback;
        var d = new BusinessSettings();
        return Task.FromResult(new BusinessSettings
        {
            BusinessName = S("business_name", d.BusinessName),
            BusinessAddress = S("business_address", d.BusinessAddress),
            BusinessEmail = S("business_email", d.BusinessEmail),
            BusinessPhone = S("business_phone", d.BusinessPhone),
            TaxNumberLabel = S("tax_number_label", d.TaxNumberLabel),
            TaxNumber = S("tax_number", d.TaxNumber),
            InvoicePrefix = S("invoice_prefix", d.InvoicePrefix),
            NextInvoiceNumber = long.TryParse(S("next_invoice_number", "1"), out var n) ? n : 1,
            InvoiceFooter = S("invoice_footer", d.InvoiceFooter),
            DefaultCurrency = S("default_currency", d.DefaultCurrency),
            InvoiceTemplates = ParseTemplates(S("invoice_templates", "[]")),
        });
    }

    /// <summary>The shapes an invoice can be drawn as, from the one place they are kept.
    /// A document this version does not know about is left out of the list rather than
    /// taken for one it does.</summary>
    internal static IReadOnlyList<Pdf.InvoiceTemplate> ParseTemplates(string json)
    {
        // Any malformed JSON, or a JSON value that is not an array, gives an empty list instead of
        // an error.
        try
        {
            // InvoiceTemplate.FromJson may return null for an element; OfType drops those nulls,
            // so one unreadable template does not hide the others.
            return JsonNode.Parse(json) is not JsonArray array ? []
                : [.. array.Select(Pdf.InvoiceTemplate.FromJson).OfType<Pdf.InvoiceTemplate>()];
        }
        catch (JsonException) { return []; }
    }

    /// <summary>
    /// The inverse of ParseTemplates: each template's own ToJson output, collected into one JSON
    /// array string.
    /// </summary>
    internal static string TemplatesJson(IEnumerable<Pdf.InvoiceTemplate> templates) =>
        new JsonArray(templates.Select(t => t.ToJson()).ToArray()).ToJsonString();

    /// <summary>
    /// Writes every setting in one transaction, so a failure part-way leaves the stored settings as
    /// they were. It then reads them back through SettingsAsync.
    /// </summary>
    public async Task<BusinessSettings> SaveSettingsAsync(BusinessSettings s)
    {
        lock (_lock)
        using (var tx = Begin())
        {
            (string Key, string Value)[] pairs =
            [
                ("business_name", s.BusinessName), ("business_address", s.BusinessAddress), ("business_email", s.BusinessEmail),
                ("business_phone", s.BusinessPhone), ("tax_number_label", s.TaxNumberLabel), ("tax_number", s.TaxNumber),
                ("invoice_prefix", s.InvoicePrefix), ("next_invoice_number", Math.Max(1, s.NextInvoiceNumber).ToString(CultureInfo.InvariantCulture)),
                ("invoice_footer", s.InvoiceFooter), ("default_currency", s.DefaultCurrency),
                ("invoice_templates", TemplatesJson(s.InvoiceTemplates)),
            ];
            // Each key is upserted, so a setting missing from the table is inserted and an
            // existing one is replaced. The list is exhaustive: any other keys already in the
            // table are left alone.
            foreach (var (key, value) in pairs)
                Exec("INSERT INTO settings (key, value) VALUES ($k, $v) ON CONFLICT(key) DO UPDATE SET value = excluded.value",
                    ("$k", key), ("$v", value));
            // Commit before SettingsAsync runs, so the reread sees the new values. An exception
            // before this line disposes the transaction and rolls every pair back.
            tx.Commit();
        }
        return await SettingsAsync();
    }

    // ---- contracts -------------------------------------------------------------------

    public Task<IReadOnlyList<Contract>> ContractsAsync() => Task.FromResult<IReadOnlyList<Contract>>(
        Query("SELECT * FROM contracts ORDER BY name COLLATE NOCASE", ReadContract));

    /// <summary>
    /// Validate.Contract throws before anything is written. Id 0 means a new contract; any other id
    /// must match an existing row.
    /// </summary>
    public Task<Contract> SaveContractAsync(Contract c)
    {
        Validate.Contract(c);
        // One parameter array serves both SQL texts; Command adds only the names each text
        // contains, so $id is skipped for the insert. Taxes are written with lowercase name and
        // percent keys, the shape ParseTaxes reads back.
        var p = new (string, object?)[]
        {
            ("$name", c.Name.Trim()), ("$contact", c.Contact), ("$email", c.Email.Trim()), ("$address", c.Address),
            ("$rate", c.RateCents), ("$currency", c.Currency.Trim().ToUpperInvariant()),
            ("$taxes", JsonSerializer.Serialize(c.Taxes.Select(t => new { name = t.Name, percent = t.Percent }))),
            ("$terms", c.TermsDays), ("$schedule", c.Schedule), ("$anchor", c.AnchorDate),
            ("$hours", (double)c.HoursPerDay), ("$workdays", c.Workdays), ("$notes", c.InvoiceNotes), ("$active", c.Active ? 1 : 0),
            ("$id", c.Id), ("$repositories", JsonSerializer.Serialize(Validate.Repositories(c.Repositories))),
            ("$template", c.InvoiceTemplate.Trim()), ("$method", c.InvoiceMethod),
        };
        // Set inside the lock by either branch, then used after the lock to read the saved row
        // back.
        long id;
        lock (_lock)
        {
            if (c.Id == 0)
            {
                Exec("""
INSERT INTO contracts (name, contact, email, address, rate_cents, currency, taxes, terms_days, schedule, anchor_date, hours_per_day, workdays, invoice_notes, active, repositories, invoice_template, invoice_method)
VALUES ($name, $contact, $email, $address, $rate, $currency, $taxes, $terms, $schedule, $anchor, $hours, $workdays, $notes, $active, $repositories, $template, $method)
""", p);
                // last_insert_rowid belongs to this connection, and the lock keeps another insert
                // from coming between.
                id = LastId();
            }
            else
            {
                // Zero rows changed means no contract has this id, which becomes a 404 instead of
                // a silent no-op.
                if (Exec("""
UPDATE contracts SET name=$name, contact=$contact, email=$email, address=$address, rate_cents=$rate, currency=$currency, taxes=$taxes,
  terms_days=$terms, schedule=$schedule, anchor_date=$anchor, hours_per_day=$hours, workdays=$workdays, invoice_notes=$notes, active=$active,
  repositories=$repositories, invoice_template=$template, invoice_method=$method
WHERE id=$id
""", p) == 0) throw new StoreException("There is no such contract.", 404);
                id = c.Id;
            }
        }
        // Returns the row as stored, with trimming and upper-casing applied, not the object passed
        // in.
        return Task.FromResult(Query("SELECT * FROM contracts WHERE id=$id", ReadContract, ("$id", id)).Single());
    }

    /// <summary>
    /// A contract can be deleted only while nothing refers to it. Projects, invoices and items are
    /// each checked in turn, and the first one found stops the delete.
    /// </summary>
    public Task DeleteContractAsync(long id)
    {
        lock (_lock)
        {
            // These checks and the delete run under one hold of the lock, so no other call can add
            // a reference between the checks and the delete.
            if (Scalar("SELECT COUNT(*) FROM projects WHERE contract_id=$id", ("$id", id)) > 0)
                throw new StoreException("The contract has projects. Make it inactive instead, or delete its projects first.", 409);
            if (Scalar("SELECT COUNT(*) FROM invoices WHERE contract_id=$id", ("$id", id)) > 0)
                throw new StoreException("The contract has invoices. Make it inactive instead.", 409);
            if (Scalar("SELECT COUNT(*) FROM items WHERE contract_id=$id", ("$id", id)) > 0)
                throw new StoreException("The contract has items. Make it inactive instead.", 409);
            // Deleting an id that does not exist is not an error here.
            Exec("DELETE FROM contracts WHERE id=$id", ("$id", id));
        }
        return Task.CompletedTask;
    }

    // ---- projects --------------------------------------------------------------------

    public Task<IReadOnlyList<Project>> ProjectsAsync() => Task.FromResult<IReadOnlyList<Project>>(
        Query("SELECT * FROM projects ORDER BY name COLLATE NOCASE", ReadProject));

    /// <summary>
    /// Checks run in order under the lock: the contract must exist (400), then the name must be
    /// free within that contract (409), and only then is the row written.
    /// </summary>
    public Task<Project> SaveProjectAsync(Project project)
    {
        Validate.Project(project);
        // Shared by the insert and the update; Command skips $id for the insert.
        var p = new (string, object?)[] { ("$c", project.ContractId), ("$n", project.Name.Trim()), ("$color", project.Color),
            ("$rate", project.RateCents), ("$active", project.Active ? 1 : 0), ("$id", project.Id) };
        long id;
        lock (_lock)
        {
            if (Scalar("SELECT COUNT(*) FROM contracts WHERE id=$c", ("$c", project.ContractId)) == 0)
                throw new StoreException("There is no such contract.", 400);
            // Names are compared without case, and id<>$id leaves out the project being saved. A
            // new project has id 0, so every existing project is compared. For example, "Design"
            // clashes with "design" on the same contract but not on another contract.
            if (Scalar("SELECT COUNT(*) FROM projects WHERE contract_id=$c AND name=$n COLLATE NOCASE AND id<>$id",
                    ("$c", project.ContractId), ("$n", project.Name.Trim()), ("$id", project.Id)) > 0)
                throw new StoreException($"The contract has a project called {project.Name.Trim()} already.", 409);
            if (project.Id == 0)
            {
                Exec("INSERT INTO projects (contract_id, name, color, rate_cents, active) VALUES ($c, $n, $color, $rate, $active)", p);
                id = LastId();
            }
            else
            {
                // Zero rows updated means no such project exists, which gives a 404.
                if (Exec("UPDATE projects SET contract_id=$c, name=$n, color=$color, rate_cents=$rate, active=$active WHERE id=$id", p) == 0)
                    throw new StoreException("There is no such project.", 404);
                id = project.Id;
            }
        }
        return Task.FromResult(Query("SELECT * FROM projects WHERE id=$id", ReadProject, ("$id", id)).Single());
    }

    /// <summary>
    /// Refused once any entry points at the project, whether invoiced or not. Making the project
    /// inactive keeps its time.
    /// </summary>
    public Task DeleteProjectAsync(long id)
    {
        lock (_lock)
        {
            // Counts entries of every user and every date.
            if (Scalar("SELECT COUNT(*) FROM entries WHERE project_id=$id", ("$id", id)) > 0)
                throw new StoreException("Time is logged to the project. Make it inactive instead.", 409);
            Exec("DELETE FROM projects WHERE id=$id", ("$id", id));
        }
        return Task.CompletedTask;
    }

    // ---- time entries ----------------------------------------------------------------

    public Task<IReadOnlyList<Entry>> EntriesAsync(DateOnly from, DateOnly to, long? contractId = null, long? userId = null, bool uninvoicedOnly = false)
    {
        // Both ends of the date range are included. The inner join with projects leaves out
        // entries whose project row is gone, and it supplies the contract id for the contract
        // filter.
        var sql = "SELECT e.* FROM entries e JOIN projects p ON p.id = e.project_id WHERE e.work_date >= $from AND e.work_date <= $to";
        // Optional filters are appended only when given. Their parameters are still passed, but
        // Command adds a parameter only if its name appears in the SQL.
        if (contractId is not null) sql += " AND p.contract_id = $contract";
        if (userId is not null) sql += " AND e.user_id = $user";
        // An entry counts as free if it has no invoice or is still tied to a voided one.
        if (uninvoicedOnly) sql += " AND (e.invoice_id IS NULL OR e.invoice_id IN (SELECT id FROM invoices WHERE status = 'void'))";
        // The id breaks ties between entries that share a date and start minute, so the order is
        // stable.
        sql += " ORDER BY e.work_date, e.start_minute, e.id";
        return Task.FromResult<IReadOnlyList<Entry>>(Query(sql, ReadEntry,
            ("$from", TimeSplit.Iso(from)), ("$to", TimeSplit.Iso(to)), ("$contract", contractId), ("$user", userId)));
    }

    /// <summary>
    /// The input is checked and split before the lock is taken. All pieces share one new group id
    /// and are numbered as parts 1, 2 and so on, in one transaction.
    /// </summary>
    public Task<IReadOnlyList<Entry>> AddEntryAsync(EntryInput input)
    {
        // Throws a 400 for an unknown project or for a start and end that TimeSplit rejects, so
        // nothing is written in those cases.
        var pieces = Pieces(input);
        var group = NewGroup();
        var ids = new List<long>();
        lock (_lock)
        using (var tx = Begin())
        {
            // Parts are 1-based; EntriesById later returns the pieces sorted by part.
            for (var i = 0; i < pieces.Count; i++) ids.Add(InsertEntry(input, pieces[i], i + 1, group));
            tx.Commit();
        }
        // Read after the lock and transaction end, so it sees the committed rows.
        return Task.FromResult(EntriesById(ids));
    }

    /// <summary>
    /// The edited row takes the first piece. Any further pieces become new rows in the same group,
    /// placed directly after it.
    /// </summary>
    public Task<IReadOnlyList<Entry>> UpdateEntryAsync(long id, EntryInput input)
    {
        // Validation and splitting happen before the lock, as in AddEntryAsync.
        var pieces = Pieces(input);
        var ids = new List<long> { id };
        lock (_lock)
        {
            var current = Query("SELECT * FROM entries WHERE id=$id", ReadEntry, ("$id", id)).SingleOrDefault()
                ?? throw new StoreException("There is no such entry.", 404);
            // An entry tied to a sent, paid or draft invoice cannot change; only a void invoice
            // releases it.
            EnsureUnlocked(current);
            using (var tx = Begin())
            {
                // The existing row keeps its id, user, part and group and takes the first piece's
                // date and minutes.
                var first = pieces[0];
                Exec("""
UPDATE entries SET project_id=$p, work_date=$d, start_minute=$s, end_minute=$e, description=$t, updated_at=$now WHERE id=$id
""", ("$p", input.ProjectId), ("$d", TimeSplit.Iso(first.Date)), ("$s", first.StartMinute), ("$e", first.EndMinute),
                     ("$t", input.Description.Trim()), ("$now", Now()), ("$id", id));
                if (pieces.Count > 1)
                {
                    // Later parts of the group shift up to make room. For example, if part 2 of
                    // parts 1, 2, 3 now splits into three pieces, the old part 3 becomes 5 and the
                    // new pieces take parts 3 and 4.
                    Exec("UPDATE entries SET part = part + $n WHERE group_id=$g AND part > $part",
                        ("$n", pieces.Count - 1), ("$g", current.GroupId), ("$part", current.Part));
                    // The new pieces are written for the entry's own user, not whoever is named in
                    // the input.
                    for (var i = 1; i < pieces.Count; i++)
                        ids.Add(InsertEntry(input with { UserId = current.UserId }, pieces[i], current.Part + i, current.GroupId));
                }
                tx.Commit();
            }
        }
        return Task.FromResult(EntriesById(ids));
    }

    /// <summary>
    /// Deletes only this row. Other parts of the same group stay.
    /// </summary>
    public Task DeleteEntryAsync(long id)
    {
        lock (_lock)
        {
            var current = Query("SELECT * FROM entries WHERE id=$id", ReadEntry, ("$id", id)).SingleOrDefault()
                ?? throw new StoreException("There is no such entry.", 404);
            // Refuses while the entry is on an invoice that is not void.
            EnsureUnlocked(current);
            Exec("DELETE FROM entries WHERE id=$id", ("$id", id));
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Checks the project before splitting, so an unknown project is reported before any problem
    /// with the times.
    /// </summary>
    private IReadOnlyList<DayPiece> Pieces(EntryInput input)
    {
        if (Scalar("SELECT COUNT(*) FROM projects WHERE id=$p", ("$p", input.ProjectId)) == 0)
            throw new StoreException("Choose the project the time is for.", 400);
        // TimeSplit's ArgumentException message is passed through as a 400 StoreException, so the
        // caller sees the splitter's own reason.
        try { return TimeSplit.Split(input.Start, input.End); } catch (ArgumentException ex) { throw new StoreException(ex.Message, 400); }
    }

    /// <summary>
    /// New rows are never on an invoice. Created and updated times are the same moment, and a
    /// missing user id falls back to the local user.
    /// </summary>
    private long InsertEntry(EntryInput input, DayPiece piece, int part, string group)
    {
        var now = Now();
        Exec("""
INSERT INTO entries (user_id, project_id, work_date, start_minute, end_minute, description, part, group_id, invoice_id, created_at, updated_at)
VALUES ($u, $p, $d, $s, $e, $t, $part, $g, NULL, $now, $now)
""", ("$u", input.UserId ?? CurrentUser.Id), ("$p", input.ProjectId), ("$d", TimeSplit.Iso(piece.Date)), ("$s", piece.StartMinute),
            ("$e", piece.EndMinute), ("$t", input.Description.Trim()), ("$part", part), ("$g", group), ("$now", now));
        return LastId();
    }

    private void EnsureUnlocked(Entry entry) => EnsureUnlocked(entry.InvoiceId, "entry");

    /// <summary>
    /// Locked means pointing at an invoice that exists and is not void. A null invoice id, a void
    /// invoice or an invoice row that is gone all leave the record free.
    /// </summary>
    private void EnsureUnlocked(long? invoiceId, string what)
    {
        if (invoiceId is not null && Scalar("SELECT COUNT(*) FROM invoices WHERE id=$i AND status <> 'void'", ("$i", invoiceId)) > 0)
            throw new StoreException($"The {what} is on an invoice. Void the invoice to change it.", 409);
    }

    /// <summary>
    /// The ids come from this class as longs, so they are joined straight into the IN list.
    /// Ordering by part returns split pieces in time order.
    /// </summary>
    private IReadOnlyList<Entry> EntriesById(List<long> ids) => Query(
        "SELECT * FROM entries WHERE id IN (" + string.Join(',', ids) + ") ORDER BY part", ReadEntry);

    /// <summary>
    /// Eight random bytes as sixteen lowercase hex characters, which tie together the pieces of one
    /// logged span.
    /// </summary>
    private static string NewGroup() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));

    // ---- services and the products -----------------------------------------------------

    public Task<IReadOnlyList<Service>> ServicesAsync() =>
        Task.FromResult<IReadOnlyList<Service>>(Query("SELECT * FROM services ORDER BY name COLLATE NOCASE, id", ReadService));

    /// <summary>
    /// Services and products share SaveListed for the duplicate-name check and the
    /// insert-or-update. Only their columns and messages differ.
    /// </summary>
    public Task<Service> SaveServiceAsync(Service service)
    {
        Validate.Service(service);
        // The tax name is stored only when a positive percent comes with it. Otherwise it is
        // blanked, so a name with no rate is not kept.
        var p = new (string, object?)[] { ("$n", service.Name.Trim()), ("$rate", service.RateCents), ("$tn", OwnTaxName(service.TaxName, service.TaxPercent)), ("$tp", service.TaxPercent), ("$id", service.Id) };
        var id = SaveListed("services", "service", service.Id, service.Name, p,
            "INSERT INTO services (name, rate_cents, tax_name, tax_percent) VALUES ($n, $rate, $tn, $tp)", "UPDATE services SET name=$n, rate_cents=$rate, tax_name=$tn, tax_percent=$tp WHERE id=$id");
        return Task.FromResult(Query("SELECT * FROM services WHERE id=$id", ReadService, ("$id", id)).Single());
    }

    public Task DeleteServiceAsync(long id) { DeleteListed("services", "service", id); return Task.CompletedTask; }

    public Task<IReadOnlyList<Product>> ProductsAsync() =>
        Task.FromResult<IReadOnlyList<Product>>(Query("SELECT * FROM products ORDER BY name COLLATE NOCASE, id", ReadProduct));

    public Task<Product> SaveProductAsync(Product product)
    {
        Validate.Product(product);
        var p = new (string, object?)[] { ("$n", product.Name.Trim()), ("$price", product.PriceCents), ("$tn", OwnTaxName(product.TaxName, product.TaxPercent)), ("$tp", product.TaxPercent), ("$id", product.Id) };
        var id = SaveListed("products", "product", product.Id, product.Name, p,
            "INSERT INTO products (name, price_cents, tax_name, tax_percent) VALUES ($n, $price, $tn, $tp)", "UPDATE products SET name=$n, price_cents=$price, tax_name=$tn, tax_percent=$tp WHERE id=$id");
        return Task.FromResult(Query("SELECT * FROM products WHERE id=$id", ReadProduct, ("$id", id)).Single());
    }

    public Task DeleteProductAsync(long id) { DeleteListed("products", "product", id); return Task.CompletedTask; }

    /// <summary>
    /// Runs under the lock: a case-insensitive name clash within the table gives a 409. Id 0
    /// inserts and returns the new id; any other id updates, and a missing row gives a 404.
    /// </summary>
    private long SaveListed(string table, string what, long id, string name, (string, object?)[] p, string insert, string update)
    {
        lock (_lock)
        {
            // table comes only from the fixed names passed by the callers above. The name is
            // compared trimmed, as it is stored.
            if (Scalar($"SELECT COUNT(*) FROM {table} WHERE name=$n COLLATE NOCASE AND id<>$id", ("$n", name.Trim()), ("$id", id)) > 0)
                throw new StoreException($"There is a {what} called {name.Trim()} already.", 409);
            if (id == 0) { Exec(insert, p); return LastId(); }
            if (Exec(update, p) == 0) throw new StoreException($"There is no such {what}.", 404);
            return id;
        }
    }

    /// <summary>
    /// A delete that removes nothing reports a 404. Unlike contracts and projects, nothing else is
    /// checked first.
    /// </summary>
    private void DeleteListed(string table, string what, long id)
    {
        lock (_lock)
            if (Exec($"DELETE FROM {table} WHERE id=$id", ("$id", id)) == 0) throw new StoreException($"There is no such {what}.", 404);
    }

    /// <summary>
    /// For example, percent 5 keeps the normalised name, while percent 0 or null gives "".
    /// </summary>
    private static string OwnTaxName(string name, decimal? percent) => percent is > 0 ? Billing.Taxes.NameOf(name) : "";

    // ---- items --------------------------------------------------------------------------

    public Task<IReadOnlyList<Item>> ItemsAsync(DateOnly from, DateOnly to, long? contractId = null, long? userId = null, bool uninvoicedOnly = false)
    {
        // Same filters as EntriesAsync. Items carry their own contract_id, so no join is needed.
        var sql = "SELECT * FROM items WHERE work_date >= $from AND work_date <= $to";
        if (contractId is not null) sql += " AND contract_id = $contract";
        if (userId is not null) sql += " AND user_id = $user";
        if (uninvoicedOnly) sql += " AND (invoice_id IS NULL OR invoice_id IN (SELECT id FROM invoices WHERE status = 'void'))";
        sql += " ORDER BY work_date, id";
        return Task.FromResult<IReadOnlyList<Item>>(Query(sql, ReadItem,
            ("$from", TimeSplit.Iso(from)), ("$to", TimeSplit.Iso(to)), ("$contract", contractId), ("$user", userId)));
    }

    /// <summary>
    /// Checks the contract exists and, for an existing item, that it is not locked by a live
    /// invoice. Then it inserts or updates and returns the stored row.
    /// </summary>
    public Task<Item> SaveItemAsync(Item item)
    {
        Validate.Item(item);
        long id;
        lock (_lock)
        {
            if (Scalar("SELECT COUNT(*) FROM contracts WHERE id=$c", ("$c", item.ContractId)) == 0)
                throw new StoreException("Choose the contract the item is for.", 400);
            var now = Now();
            // User id 0 means the local user. Fixed items store 0 minutes and their quantity; time
            // items store their minutes and a quantity of 1. The quantity is cast to double for
            // the REAL column.
            var p = new (string, object?)[] { ("$u", item.UserId == 0 ? CurrentUser.Id : item.UserId), ("$c", item.ContractId), ("$d", item.WorkDate),
                ("$k", item.Kind), ("$n", item.Name.Trim()), ("$rate", item.RateCents), ("$m", item.IsFixed ? 0 : item.Minutes),
                ("$q", item.IsFixed ? (double)item.Quantity : 1d), ("$tn", OwnTaxName(item.TaxName, item.TaxPercent)), ("$tp", item.TaxPercent), ("$now", now), ("$id", item.Id) };
            if (item.Id == 0)
            {
                Exec("""
INSERT INTO items (user_id, contract_id, work_date, kind, name, rate_cents, minutes, quantity, tax_name, tax_percent, invoice_id, created_at, updated_at)
VALUES ($u, $c, $d, $k, $n, $rate, $m, $q, $tn, $tp, NULL, $now, $now)
""", p);
                id = LastId();
            }
            else
            {
                // The current row is read first so its invoice, not the incoming one, decides
                // whether the change is allowed.
                var current = Query("SELECT * FROM items WHERE id=$id", ReadItem, ("$id", item.Id)).SingleOrDefault()
                    ?? throw new StoreException("There is no such item.", 404);
                EnsureUnlocked(current.InvoiceId, "item");
                // user_id is left out, so an item keeps the user it was made for.
                Exec("""
UPDATE items SET contract_id=$c, work_date=$d, kind=$k, name=$n, rate_cents=$rate, minutes=$m, quantity=$q, tax_name=$tn, tax_percent=$tp, updated_at=$now
WHERE id=$id
""", p);
                id = item.Id;
            }
        }
        return Task.FromResult(Query("SELECT * FROM items WHERE id=$id", ReadItem, ("$id", id)).Single());
    }

    /// <summary>
    /// Refused while the item is on an invoice that is not void.
    /// </summary>
    public Task DeleteItemAsync(long id)
    {
        lock (_lock)
        {
            var current = Query("SELECT * FROM items WHERE id=$id", ReadItem, ("$id", id)).SingleOrDefault()
                ?? throw new StoreException("There is no such item.", 404);
            EnsureUnlocked(current.InvoiceId, "item");
            Exec("DELETE FROM items WHERE id=$id", ("$id", id));
        }
        return Task.CompletedTask;
    }

    // ---- holidays --------------------------------------------------------------------

    public Task<IReadOnlyList<Holiday>> HolidaysAsync(int? year = null) =>
        Task.FromResult<IReadOnlyList<Holiday>>(year is null
            ? Query("SELECT * FROM holidays ORDER BY date", ReadHoliday)
            : Query("SELECT * FROM holidays WHERE date LIKE $y ORDER BY date", ReadHoliday, ("$y", $"{year:0000}-%")));

    /// <summary>
    /// The date must be exactly yyyy-MM-dd and the name must not be blank. Each date can hold one
    /// holiday; a second one gives a 409.
    /// </summary>
    public Task<Holiday> AddHolidayAsync(Holiday holiday)
    {
        if (!DateOnly.TryParseExact(holiday.Date, "yyyy-MM-dd", out _) || holiday.Name.Trim().Length == 0)
            throw new StoreException("A holiday needs a day and a name.", 400);
        lock (_lock)
        {
            if (Scalar("SELECT COUNT(*) FROM holidays WHERE date=$d", ("$d", holiday.Date)) > 0)
                throw new StoreException($"{holiday.Date} is a holiday already.", 409);
            Exec("INSERT INTO holidays (date, name) VALUES ($d, $n)", ("$d", holiday.Date), ("$n", holiday.Name.Trim()));
            // Returns the input with the new id and trimmed name instead of reading the row back.
            return Task.FromResult(holiday with { Id = LastId(), Name = holiday.Name.Trim() });
        }
    }

    public Task DeleteHolidayAsync(long id)
    {
        // No row count is checked, so deleting a missing id succeeds quietly.
        lock (_lock) Exec("DELETE FROM holidays WHERE id=$id", ("$id", id));
        return Task.CompletedTask;
    }

    // ---- invoices --------------------------------------------------------------------

    public Task<IReadOnlyList<Invoice>> InvoicesAsync(long? contractId = null) => Task.FromResult<IReadOnlyList<Invoice>>(
        contractId is null
            ? Query("SELECT * FROM invoices ORDER BY issue_date DESC, id DESC", ReadInvoice)
            : Query("SELECT * FROM invoices WHERE contract_id=$c ORDER BY issue_date DESC, id DESC", ReadInvoice, ("$c", contractId)));

    /// <summary>
    /// Returns the invoice with the ids of the entries it holds, in time order. Items on the
    /// invoice are not listed here.
    /// </summary>
    public Task<(Invoice Invoice, IReadOnlyList<long> EntryIds)> InvoiceAsync(long id)
    {
        var invoice = Query("SELECT * FROM invoices WHERE id=$id", ReadInvoice, ("$id", id)).SingleOrDefault()
            ?? throw new StoreException("There is no such invoice.", 404);
        var entries = Query("SELECT id FROM entries WHERE invoice_id=$id ORDER BY work_date, start_minute",
            r => r.GetInt64(0), ("$id", id));
        return Task.FromResult<(Invoice, IReadOnlyList<long>)>((invoice, entries));
    }

    /// <summary>The invoice and the locking of the entries and items it takes in are one
    /// thing: a failure in either rolls the other back, and the number handed out is the
    /// next one from the settings, never one typed.</summary>
    public Task<Invoice> CreateInvoiceAsync(Invoice invoice, IReadOnlyList<long> entryIds, IReadOnlyList<long>? itemIds = null)
    {
        // Without item ids, only entries are invoiced.
        itemIds ??= [];
        long id;
        lock (_lock)
        using (var tx = Begin())
        {
            // The checks run inside the transaction. Any throw here disposes it, so nothing is
            // written and the invoice number is not used up.
            if (Scalar("SELECT COUNT(*) FROM contracts WHERE id=$c", ("$c", invoice.ContractId)) == 0)
                throw new StoreException("There is no such contract.", 400);
            foreach (var entryId in entryIds)
            {
                var entry = Query("SELECT * FROM entries WHERE id=$id", ReadEntry, ("$id", entryId)).SingleOrDefault()
                    ?? throw new StoreException("An entry of the invoice is not there any more.", 409);
                EnsureUnlocked(entry);
            }
            foreach (var itemId in itemIds)
            {
                // An item must belong to the invoice's contract as well as exist. An item of
                // another contract is reported as no longer there.
                var item = Query("SELECT * FROM items WHERE id=$id AND contract_id=$c", ReadItem, ("$id", itemId), ("$c", invoice.ContractId)).SingleOrDefault()
                    ?? throw new StoreException("An item of the invoice is not there any more.", 409);
                EnsureUnlocked(item.InvoiceId, "item");
            }
            // The number comes from the stored settings, not from the invoice passed in. An absent
            // or unreadable value starts at 1.
            var next = long.TryParse(Query("SELECT value FROM settings WHERE key='next_invoice_number'", r => r.GetString(0)).FirstOrDefault(), out var n) ? n : 1;
            var prefix = Query("SELECT value FROM settings WHERE key='invoice_prefix'", r => r.GetString(0)).FirstOrDefault() ?? new BusinessSettings().InvoicePrefix;
            // The counter is padded to at least four digits. With prefix "INV-", for example, 7
            // gives "INV-0007" and 12345 gives "INV-12345".
            var number = prefix + next.ToString("0000", CultureInfo.InvariantCulture);

            // Every new invoice starts as a draft, and its data document is stored as given. A
            // null document becomes {}.
            Exec("""
INSERT INTO invoices (number, contract_id, period_start, period_end, issue_date, due_date, status, currency, subtotal_cents, tax_cents, total_cents, data, sent_at, paid_at, created_at)
VALUES ($number, $c, $ps, $pe, $issue, $due, 'draft', $cur, $sub, $tax, $total, $data, NULL, NULL, $now)
""", ("$number", number), ("$c", invoice.ContractId), ("$ps", invoice.PeriodStart), ("$pe", invoice.PeriodEnd),
                ("$issue", invoice.IssueDate), ("$due", invoice.DueDate), ("$cur", invoice.Currency),
                ("$sub", invoice.SubtotalCents), ("$tax", invoice.TaxCents), ("$total", invoice.TotalCents),
                ("$data", (invoice.Data ?? new JsonObject()).ToJsonString()), ("$now", Now()));
            id = LastId();

            // The rows are tied to the invoice only after its id exists. From then on
            // EnsureUnlocked refuses to change them.
            foreach (var entryId in entryIds)
                Exec("UPDATE entries SET invoice_id=$i WHERE id=$e", ("$i", id), ("$e", entryId));
            foreach (var itemId in itemIds)
                Exec("UPDATE items SET invoice_id=$i WHERE id=$e", ("$i", id), ("$e", itemId));
            // The counter moves on in the same transaction as the insert, so two invoices never
            // get the same number from this file.
            Exec("INSERT INTO settings (key, value) VALUES ('next_invoice_number', $n) ON CONFLICT(key) DO UPDATE SET value = excluded.value",
                ("$n", (next + 1).ToString(CultureInfo.InvariantCulture)));
            tx.Commit();
        }
        return Task.FromResult(Query("SELECT * FROM invoices WHERE id=$id", ReadInvoice, ("$id", id)).Single());
    }

    /// <summary>
    /// Only the four known statuses are accepted. Voiding is one-way: a void invoice cannot return
    /// to any other status.
    /// </summary>
    public Task<Invoice> SetInvoiceStatusAsync(long id, string status)
    {
        if (status is not ("draft" or "sent" or "paid" or "void"))
            throw new StoreException("An invoice is a draft, sent, paid or void.", 400);
        lock (_lock)
        {
            var current = Query("SELECT * FROM invoices WHERE id=$id", ReadInvoice, ("$id", id)).SingleOrDefault()
                ?? throw new StoreException("There is no such invoice.", 404);
            if (current.Status == "void" && status != "void")
                throw new StoreException("A void invoice stays void. Make a new one for the period.", 409);
            using (var tx = Begin())
            {
                // sent_at is stamped the first time the invoice becomes sent or paid and then
                // kept. paid_at is stamped on the first move to paid and cleared on a move back to
                // draft or sent. Void leaves both as they were.
                Exec("""
UPDATE invoices SET status=$s,
  sent_at = CASE WHEN $s IN ('sent','paid') AND sent_at IS NULL THEN $now ELSE sent_at END,
  paid_at = CASE WHEN $s = 'paid' AND paid_at IS NULL THEN $now WHEN $s IN ('draft','sent') THEN NULL ELSE paid_at END
WHERE id=$id
""", ("$s", status), ("$now", Now()), ("$id", id));
                // Voiding frees the entries and items in the same transaction, so they can be
                // invoiced again.
                if (status == "void")
                {
                    Exec("UPDATE entries SET invoice_id=NULL WHERE invoice_id=$id", ("$id", id));
                    Exec("UPDATE items SET invoice_id=NULL WHERE invoice_id=$id", ("$id", id));
                }
                tx.Commit();
            }
            return Task.FromResult(Query("SELECT * FROM invoices WHERE id=$id", ReadInvoice, ("$id", id)).Single());
        }
    }

    public Task<Invoice> SetInvoiceSummaryAsync(long id, string summary)
    {
        // The length is checked on the raw text before trimming.
        if (summary.Length > 20000) throw new StoreException("The summary is at most 20,000 characters.", 400);
        lock (_lock)
        {
            var current = Query("SELECT * FROM invoices WHERE id=$id", ReadInvoice, ("$id", id)).SingleOrDefault()
                ?? throw new StoreException("There is no such invoice.", 404);
            // Only a draft can change; sent, paid and void invoices keep the document they were
            // issued with.
            if (current.Status != "draft")
                throw new StoreException("Only a draft's summary can be changed: the invoice says what it said when it was sent.", 409);
            // Works on a copy of the stored document, or an empty one. Only the summary key
            // changes; every other field stays as it was.
            var data = current.Data?.DeepClone().AsObject() ?? new JsonObject();
            // A blank summary removes the key instead of storing an empty string.
            if (summary.Trim().Length == 0) data.Remove("summary");
            else data["summary"] = summary.Trim();
            Exec("UPDATE invoices SET data=$d WHERE id=$id", ("$d", data.ToJsonString()), ("$id", id));
            return Task.FromResult(Query("SELECT * FROM invoices WHERE id=$id", ReadInvoice, ("$id", id)).Single());
        }
    }

    /// <summary>The entries and items on the invoice are released: the invoice is gone,
    /// the work it described is not.</summary>
    public Task DeleteInvoiceAsync(long id)
    {
        lock (_lock)
        {
            var current = Query("SELECT * FROM invoices WHERE id=$id", ReadInvoice, ("$id", id)).SingleOrDefault()
                ?? throw new StoreException("There is no such invoice.", 404);
            // Sent and paid invoices are refused; they must be voided first.
            if (current.Status is not "draft" and not "void")
                throw new StoreException("Only a draft or a void invoice can be deleted. Void a sent one first.", 409);
            // The using declaration keeps the transaction until the end of the lock block.
            // Releasing the rows and deleting the invoice commit together or not at all.
            using var tx = Begin();
            Exec("UPDATE entries SET invoice_id=NULL WHERE invoice_id=$id", ("$id", id));
            Exec("UPDATE items SET invoice_id=NULL WHERE invoice_id=$id", ("$id", id));
            Exec("DELETE FROM invoices WHERE id=$id", ("$id", id));
            tx.Commit();
        }
        return Task.CompletedTask;
    }

    // data is brought into a server, not into this file
    public Task<ImportResult> ImportAsync(ImportData data) =>
        throw new StoreException("Data is brought into a Work server, not into the database of this computer.", 409);

    // ---- reading ---------------------------------------------------------------------

    private static Contract ReadContract(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(r.GetOrdinal("id")), Name = Str(r, "name"), Contact = Str(r, "contact"), Email = Str(r, "email"),
        Address = Str(r, "address"), RateCents = r.GetInt64(r.GetOrdinal("rate_cents")), Currency = Str(r, "currency"),
        Taxes = ParseTaxes(Str(r, "taxes")), TermsDays = r.GetInt32(r.GetOrdinal("terms_days")), Schedule = Str(r, "schedule"),
        AnchorDate = Str(r, "anchor_date"), HoursPerDay = (decimal)r.GetDouble(r.GetOrdinal("hours_per_day")),
        Workdays = Str(r, "workdays"), InvoiceNotes = Str(r, "invoice_notes"), Active = r.GetInt64(r.GetOrdinal("active")) != 0,
        Repositories = ParseStrings(Str(r, "repositories")),
        InvoiceTemplate = Str(r, "invoice_template"),
        InvoiceMethod = Str(r, "invoice_method"),
    };

    /// <summary>The repositories are stored as a JSON array of strings, so nothing about
    /// them — newlines, tabs, escapes — can break the table the way a delimited list
    /// would.</summary>
    internal static IReadOnlyList<string> ParseStrings(string json)
    {
        try
        {
            return JsonNode.Parse(json) is not JsonArray array
                ? []
                : [.. array.Select(n => n is JsonValue v && v.GetValueKind() == JsonValueKind.String ? (string?)n : null).OfType<string>()];
        }
        catch (JsonException) { return []; }
    }

    /// <summary>
    /// Reads the taxes column written by SaveContractAsync. Elements that are not objects are
    /// skipped, a missing name becomes "" and a missing percent becomes 0.
    /// </summary>
    internal static IReadOnlyList<Tax> ParseTaxes(string json)
    {
        try
        {
            return JsonNode.Parse(json) is not JsonArray array ? []
                : [.. array.OfType<JsonObject>().Select(t => new Tax((string?)t["name"] ?? "", t["percent"]?.GetValue<decimal>() ?? 0m))];
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException) { return []; }
    }

    private static Project ReadProject(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(r.GetOrdinal("id")), ContractId = r.GetInt64(r.GetOrdinal("contract_id")), Name = Str(r, "name"),
        Color = Str(r, "color"), RateCents = r.IsDBNull(r.GetOrdinal("rate_cents")) ? null : r.GetInt64(r.GetOrdinal("rate_cents")),
        Active = r.GetInt64(r.GetOrdinal("active")) != 0,
    };

    private static Entry ReadEntry(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(r.GetOrdinal("id")), UserId = r.GetInt64(r.GetOrdinal("user_id")), ProjectId = r.GetInt64(r.GetOrdinal("project_id")),
        WorkDate = Str(r, "work_date"), StartMinute = r.GetInt32(r.GetOrdinal("start_minute")), EndMinute = r.GetInt32(r.GetOrdinal("end_minute")),
        Description = Str(r, "description"), Part = r.GetInt32(r.GetOrdinal("part")), GroupId = Str(r, "group_id"),
        InvoiceId = r.IsDBNull(r.GetOrdinal("invoice_id")) ? null : r.GetInt64(r.GetOrdinal("invoice_id")),
        CreatedAt = Str(r, "created_at"), UpdatedAt = Str(r, "updated_at"),
    };

    private static Service ReadService(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(r.GetOrdinal("id")), Name = Str(r, "name"), RateCents = r.GetInt64(r.GetOrdinal("rate_cents")),
        TaxName = Str(r, "tax_name"), TaxPercent = NullableDecimal(r, "tax_percent"),
    };

    private static Product ReadProduct(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(r.GetOrdinal("id")), Name = Str(r, "name"), PriceCents = r.GetInt64(r.GetOrdinal("price_cents")),
        TaxName = Str(r, "tax_name"), TaxPercent = NullableDecimal(r, "tax_percent"),
    };

    /// <summary>
    /// REAL columns come back as doubles. Rounding to four places drops binary noise from the cast
    /// to decimal, and NULL stays null rather than 0.
    /// </summary>
    private static decimal? NullableDecimal(SqliteDataReader r, string column) =>
        r.IsDBNull(r.GetOrdinal(column)) ? null : Math.Round((decimal)r.GetDouble(r.GetOrdinal(column)), 4);

    private static Item ReadItem(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(r.GetOrdinal("id")), UserId = r.GetInt64(r.GetOrdinal("user_id")), ContractId = r.GetInt64(r.GetOrdinal("contract_id")),
        WorkDate = Str(r, "work_date"), Kind = Str(r, "kind"), Name = Str(r, "name"),
        RateCents = r.GetInt64(r.GetOrdinal("rate_cents")), Minutes = r.GetInt32(r.GetOrdinal("minutes")),
        Quantity = Math.Round((decimal)r.GetDouble(r.GetOrdinal("quantity")), 4),
        TaxName = Str(r, "tax_name"), TaxPercent = NullableDecimal(r, "tax_percent"),
        InvoiceId = r.IsDBNull(r.GetOrdinal("invoice_id")) ? null : r.GetInt64(r.GetOrdinal("invoice_id")),
        CreatedAt = Str(r, "created_at"), UpdatedAt = Str(r, "updated_at"),
    };

    /// <summary>
    /// Uses ordinal 0 for id, which relies on id being the first column of the holidays table that
    /// SELECT * returns.
    /// </summary>
    private static Holiday ReadHoliday(SqliteDataReader r) => new() { Id = r.GetInt64(0), Date = Str(r, "date"), Name = Str(r, "name") };

    private static Invoice ReadInvoice(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(r.GetOrdinal("id")), Number = Str(r, "number"), ContractId = r.GetInt64(r.GetOrdinal("contract_id")),
        PeriodStart = Str(r, "period_start"), PeriodEnd = Str(r, "period_end"), IssueDate = Str(r, "issue_date"), DueDate = Str(r, "due_date"),
        Status = Str(r, "status"), Currency = Str(r, "currency"), SubtotalCents = r.GetInt64(r.GetOrdinal("subtotal_cents")),
        TaxCents = r.GetInt64(r.GetOrdinal("tax_cents")), TotalCents = r.GetInt64(r.GetOrdinal("total_cents")),
        Data = JsonNode.Parse(Str(r, "data")) as JsonObject, SentAt = NullableStr(r, "sent_at"), PaidAt = NullableStr(r, "paid_at"),
        CreatedAt = Str(r, "created_at"),
    };

    /// <summary>
    /// NULL reads as an empty string, so the string properties of the models are never null.
    /// </summary>
    private static string Str(SqliteDataReader r, string column) => r.IsDBNull(r.GetOrdinal(column)) ? "" : r.GetString(r.GetOrdinal(column));
    private static string? NullableStr(SqliteDataReader r, string column) => r.IsDBNull(r.GetOrdinal(column)) ? null : r.GetString(r.GetOrdinal(column));

    /// <summary>
    /// UTC to the second, with a trailing Z. Every value has the same fixed width, so these text
    /// stamps sort in time order.
    /// </summary>
    internal static string Now() => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    // ---- database plumbing -----------------------------------------------------------

    private Transaction Begin()
    {
        _tx = _db.BeginTransaction();
        return new Transaction(this);
    }

    /// <summary>
    /// Builds the command inside the current transaction, if one is open.
    /// </summary>
    private SqliteCommand Command(string sql, params (string, object?)[] parameters)
    {
        var command = _db.CreateCommand();
        command.Transaction = _tx;
        command.CommandText = sql;
        // A parameter is added only if its name appears in the SQL text. This lets one array serve
        // an insert and an update, and lets optional filters pass values that their SQL leaves
        // out. The match is by substring, so a name that begins a longer name in the SQL is also
        // added. A null value is sent as DBNull.
        foreach (var (name, value) in parameters)
            if (sql.Contains(name, StringComparison.Ordinal)) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }

    /// <summary>
    /// Returns the number of rows changed, which the update paths use to detect a missing id.
    /// </summary>
    private int Exec(string sql, params (string, object?)[] parameters)
    {
        lock (_lock)
        using (var c = Command(sql, parameters)) return c.ExecuteNonQuery();
    }

    /// <summary>
    /// A null result counts as 0, and any numeric result is converted to long for the COUNT checks.
    /// </summary>
    private long Scalar(string sql, params (string, object?)[] parameters)
    {
        lock (_lock)
        using (var c = Command(sql, parameters)) return Convert.ToInt64(c.ExecuteScalar() ?? 0L, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Reads the whole result into a list before the lock is released, so callers never hold an
    /// open reader.
    /// </summary>
    private List<T> Query<T>(string sql, Func<SqliteDataReader, T> read, params (string, object?)[] parameters)
    {
        lock (_lock)
        using (var c = Command(sql, parameters))
        using (var r = c.ExecuteReader())
        {
            var list = new List<T>();
            while (r.Read()) list.Add(read(r));
            return list;
        }
    }

    /// <summary>
    /// Valid only right after an insert on this connection, under the same hold of the lock as that
    /// insert.
    /// </summary>
    private long LastId() => Scalar("SELECT last_insert_rowid()");

    /// <summary>
    /// Null when the key has no row, which Migrate and Migrated both treat as "not set".
    /// </summary>
    private string? Meta(string key) => Query("SELECT value FROM meta WHERE key=$k", r => r.GetString(0), ("$k", key)).FirstOrDefault();

    /// <summary>
    /// An upsert, so it serves both the first write of a key and later changes.
    /// </summary>
    private void SetMeta(string key, string value) => Exec(
        "INSERT INTO meta (key, value) VALUES ($k, $v) ON CONFLICT(key) DO UPDATE SET value = excluded.value", ("$k", key), ("$v", value));

    /// <summary>
    /// Pooling is off for this connection, and all pools are cleared, so no handle keeps the
    /// database file open after the store is disposed.
    /// </summary>
    public void Dispose()
    {
        _db.Dispose();
        SqliteConnection.ClearAllPools();
    }

    /// <summary>
    /// Wraps the transaction held in _tx so that a using block ends it. Commit commits and then
    /// clears _tx. Dispose without Commit disposes the transaction, which rolls it back.
    /// </summary>
    private sealed class Transaction(LocalStore store) : IDisposable
    {
        public void Commit()
        {
            store._tx!.Commit();
            // Clears _tx once committed, so later commands run outside any transaction.
            Dispose();
        }

        public void Dispose()
        {
            // Safe to call after Commit or more than once: _tx is null by then, and the call does
            // nothing.
            store._tx?.Dispose();
            store._tx = null;
        }
    }
}
