/*
 * Wraps a Work server's JSON api as an IWorkStore, turning each store call into one HTTP request
 * and reading the typed answer back. The static entry points (StatusAsync, SignInAsync,
 * ResumeAsync) each build their own HttpClient. The two sign-in paths hand that client, the token
 * and the signed-in user's permissions to a new store, which then sends every request with that
 * token. Every request goes through Send, which turns unreachable servers, timeouts, error
 * statuses and non-JSON answers into StoreException with an HTTP-style status. Records are written
 * and read with one shared snake_case JsonSerializerOptions.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Work.Model;
using Work.Time;

namespace Work.Storage;

/// <summary>
/// A server you work on through its api: its own data, sign-in and permissions.
/// </summary>
public sealed class ApiStore : IWorkStore, IDisposable
{
    /// <summary>
    /// Shared by every Call for the store's lifetime; requests from one store reuse its
    /// connections.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Both factories that build a store pass true, so Dispose releases the client they created.
    /// </summary>
    private readonly bool _ownsClient;

    /// <summary>
    /// Web defaults with snake_case_lower names, so a property like RateCents travels as
    /// rate_cents; numbers quoted as strings are still read. The key names passed to Body's without
    /// list must therefore be these wire names, not C# names.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString,
    };

    /// <summary>
    /// Private: a store exists only after the server has answered login or me, so CurrentUser and
    /// Permissions come from a real answer.
    /// </summary>
    private ApiStore(HttpClient http, bool ownsClient, Uri server, string token, User user,
        IReadOnlyList<string> permissions)
    {
        _http = http;
        _ownsClient = ownsClient;
        Server = server;
        Token = token;
        CurrentUser = user;
        Permissions = permissions;
    }

    /// <summary>The server, as it was written at sign-in (always ends in /).</summary>
    public Uri Server { get; }
    /// <summary>
    /// Bearer token sent with every Call; it is the one login returned or the one handed to
    /// ResumeAsync.
    /// </summary>
    public string Token { get; }
    /// <summary>Who this store is signed in as.</summary>
    public User CurrentUser { get; }
    /// <summary>What this user may do.</summary>
    public IReadOnlyList<string> Permissions { get; }

    /// <summary>
    /// Exact, case-sensitive match against the list the server sent; with no permissions array
    /// every check is false.
    /// </summary>
    public bool Can(string permission) => Permissions.Contains(permission);

    /// <summary>
    /// The normalized base address as text, with its trailing slash.
    /// </summary>
    public string Where => Server.ToString();

    // -- sign-in -----------------------------------------------------------

    /// <summary>
    /// An address typed by hand becomes a base address: a host alone is https,
    /// and a path names the folder the api lives in. Only http and https are accepted.
    /// </summary>
    public static Uri Normalize(string address)
    {
        // Surrounding spaces from hand typing are dropped before any scheme test.
        address = address.Trim();
        if (!address.Contains("://", StringComparison.Ordinal)) address = "https://" + address;
        // The trailing slash is forced because new Uri(server, path) in Send replaces the last
        // segment of a base without one: host/work plus status would become host/status instead of
        // host/work/status. Schemes such as ftp parse but are refused here.
        if (Uri.TryCreate(address.TrimEnd('/') + "/", UriKind.Absolute, out var server)
            && server.Scheme is "http" or "https")
        {
            return server;
        }
        // Status 400 marks this as bad input rather than a server failure.
        throw new StoreException("That is not the address of a server: https://example.com/work/.", 400);
    }

    /// <summary>
    /// With a supplied handler, disposeHandler is false, so disposing the client leaves the handler
    /// usable by the caller who owns it. The 60-second timeout is what Send reports as 504.
    /// </summary>
    private static HttpClient NewClient(HttpMessageHandler? handler) => handler is null
        ? new HttpClient { Timeout = TimeSpan.FromSeconds(60) }
        : new HttpClient(handler, disposeHandler: false) { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>Asks a server for its status. Anonymous.</summary>
    public static async Task<JsonObject> StatusAsync(Uri server, HttpMessageHandler? handler = null)
    {
        // This client lives for one request only and is disposed when the method returns; no token
        // is sent.
        using var http = NewClient(handler);
        return await Send(http, server, null, HttpMethod.Get, "status", null);
    }

    /// <summary>
    /// Signs in with e-mail and password.
    /// </summary>
    public static async Task<ApiStore> SignInAsync(Uri server, string email, string password,
        HttpMessageHandler? handler = null)
    {
        // Not in a using: on success the client passes to the store, which disposes it in Dispose.
        var http = NewClient(handler);
        try
        {
            var answer = await Send(http, server, null, HttpMethod.Post, "login",
                new JsonObject { ["email"] = email.Trim(), ["password"] = password });
            // The answer must carry token and user; a missing token fails the cast and lands in
            // the catch below, which still frees the client.
            return new ApiStore(http, ownsClient: true, server,
                (string)answer["token"]!, ReadUser(answer["user"]!), ReadPermissions(answer["permissions"]));
        }
        catch
        {
            // No store was built, so nothing else would ever dispose this client.
            http.Dispose();
            throw;
        }
    }

    /// <summary>A sign-in remembered from before, with the token it was given.</summary>
    public static async Task<ApiStore> ResumeAsync(Uri server, string token,
        HttpMessageHandler? handler = null)
    {
        var http = NewClient(handler);
        try
        {
            // The me endpoint checks the remembered token and returns the current user and
            // permissions, which may differ from those seen at the earlier sign-in.
            var answer = await Send(http, server, token, HttpMethod.Get, "me", null);
            return new ApiStore(http, ownsClient: true, server, token,
                ReadUser(answer["user"]!), ReadPermissions(answer["permissions"]));
        }
        catch
        {
            http.Dispose();
            throw; // unreachable or refusing this token: the caller decides what is next
        }
    }

    public async Task SignOutAsync()
    {
        // Failures to reach the server, error statuses and timeouts are all swallowed, so signing
        // out completes locally whatever the server does; other exceptions still propagate.
        try { await Call(HttpMethod.Post, "logout", new JsonObject()); }
        catch (Exception e) when (e is StoreException or HttpRequestException or TaskCanceledException) { }
    }

    /// <summary>
    /// A JSON null user deserializes to null and is reported as a 502 bad answer.
    /// </summary>
    private static User ReadUser(JsonNode node) =>
        JsonSerializer.Deserialize<User>(node, Json) ?? throw new StoreException("The server's answer had no user.", 502);

    /// <summary>
    /// Null array entries become empty strings that match no permission; a missing or non-array
    /// value gives no permissions at all.
    /// </summary>
    private static IReadOnlyList<string> ReadPermissions(JsonNode? node) => node is JsonArray a
        ? a.Select(p => (string?)p ?? "").ToList()
        : Array.Empty<string>();

    /// <summary>
    /// Instance requests always use this store's client, server and token.
    /// </summary>
    private Task<JsonObject> Call(HttpMethod method, string path, JsonNode? body = null) =>
        Send(_http, Server, Token, method, path, body);

    /// <summary>
    /// One request and its answer, or a <see cref="StoreException"/> carrying the reason
    /// the server gave (<c>{"error": …}</c>) beside the status the user needs to see.
    /// </summary>
    private static async Task<JsonObject> Send(HttpClient http, Uri server, string? token,
        HttpMethod method, string path, JsonNode? body)
    {
        // Path is relative, resolved under the slash-terminated Server; a path that carries a
        // query string keeps it.
        using var request = new HttpRequestMessage(method, new Uri(server, path));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // Anonymous calls (status, login) pass a null token and send no Authorization header.
        if (token is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body is not null)
            request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");

        HttpResponseMessage response;
        // Only transport failures are caught here; an HTTP error status still returns a response
        // and is handled below.
        try { response = await http.SendAsync(request); }
        catch (HttpRequestException e)
        {
            throw new StoreException($"The server {server} could not be reached: {e.Message}", 503);
        }
        catch (TaskCanceledException)
        {
            // HttpClient reports its own timeout as a TaskCanceledException; the minute in the
            // message matches the 60-second timeout set in NewClient.
            throw new StoreException($"The server {server} did not answer within a minute.", 504);
        }

        // Disposing the response frees its connection whether the method returns or throws.
        using (response)
        {
            var text = await response.Content.ReadAsStringAsync();
            JsonNode? node = null;
            // An empty body or unparsable text leaves node null instead of throwing, so error
            // statuses still report their own status code.
            try { node = text.Length > 0 ? JsonNode.Parse(text) : null; }
            catch (JsonException) { /* handled below */ }

            // The server's status code is kept in the exception, e.g. a 403 refusal surfaces as
            // StoreException with 403.
            if (!response.IsSuccessStatusCode)
            {
                // Only an object with an error member supplies the server's own reason.
                var message = node is JsonObject o ? o["error"]?.GetValue<string>() : null;
                // Without a reason the status is quoted; a body that was not JSON at all adds the
                // hint that the address may be wrong, e.g. a web page answering 404.
                message ??= $"The server answered {(int)response.StatusCode} {response.ReasonPhrase}" +
                    (node is null ? " - is this the address of a Work server?" : ".");
                throw new StoreException(message, (int)response.StatusCode);
            }
            // A success whose body is empty, unparsable or a JSON array is treated as a 502 bad
            // answer.
            return node as JsonObject ?? throw new StoreException(
                "The server's answer was not JSON. Is this the address of a Work server?", 502);
        }
    }

    /// <summary>
    /// A missing or non-array key yields an empty list rather than an error.
    /// </summary>
    private static List<T> List<T>(JsonObject answer, string key) =>
        answer[key] is JsonArray a ? a.Select(n => JsonSerializer.Deserialize<T>(n, Json)!).ToList() : new();

    /// <summary>
    /// Reads the one record a save or create wraps under its key, e.g. user or invoice; a missing
    /// or null key becomes a 502.
    /// </summary>
    private static T One<T>(JsonObject answer, string key) =>
        JsonSerializer.Deserialize<T>(answer[key], Json) ?? throw new StoreException("The server's answer was not complete.", 502);

    /// <summary>
    /// Serializes a record and strips members the server assigns itself; T must serialize to a JSON
    /// object or the cast fails.
    /// </summary>
    private static JsonObject Body<T>(T value, params string[] without)
    {
        var node = (JsonObject)JsonSerializer.SerializeToNode(value, Json)!;
        // Removing a key that is not present does nothing, so extra names are harmless.
        foreach (var key in without) node.Remove(key);
        return node;
    }

    /// <summary>
    /// Builds a query string from pairs, dropping null values; numbers and other values are
    /// formatted with the invariant culture so decimal separators do not depend on the user's
    /// locale.
    /// </summary>
    private static string Query(params (string Key, object? Value)[] parts)
    {
        // Only values are escaped; keys are written as given. With contractId 7 and no user,
        // EntriesAsync sends ?from=…&to=…&contract_id=7, and uninvoiced is added only when true.
        var pairs = parts
            .Where(p => p.Value is not null)
            .Select(p => p.Key + "=" + Uri.EscapeDataString(Convert.ToString(p.Value, CultureInfo.InvariantCulture)!))
            .ToList();
        // When every value is null the path is sent without a question mark.
        return pairs.Count == 0 ? "" : "?" + string.Join("&", pairs);
    }

    // -- users & business --------------------------------------------------

    public async Task<IReadOnlyList<User>> UsersAsync() =>
        List<User>(await Call(HttpMethod.Get, "users"), "users");

    /// <summary>
    /// Id 0 means a new user, posted to the collection; any other id updates that user.
    /// </summary>
    public async Task<User> SaveUserAsync(User user, string? password)
    {
        // Id and created_at are left out of the body; the id still chooses the address.
        var body = Body(user, "id", "created_at");
        // A null or empty password sends no password member at all.
        if (password is { Length: > 0 }) body["password"] = password;
        var answer = user.Id == 0
            ? await Call(HttpMethod.Post, "users", body)
            : await Call(HttpMethod.Put, $"users/{user.Id}", body);
        return One<User>(answer, "user");
    }

    public async Task DeleteUserAsync(long id) =>
        await Call(HttpMethod.Delete, $"users/{id}");

    public async Task ChangePasswordAsync(string current, string password) =>
        await Call(HttpMethod.Put, "me/password",
            new JsonObject { ["current"] = current, ["password"] = password });

    public async Task<BusinessSettings> SettingsAsync() =>
        JsonSerializer.Deserialize<BusinessSettings>(await Call(HttpMethod.Get, "settings"), Json)!;

    public async Task<BusinessSettings> SaveSettingsAsync(BusinessSettings settings) =>
        JsonSerializer.Deserialize<BusinessSettings>(
            await Call(HttpMethod.Put, "settings", Body(settings)), Json)!;

    // -- contracts & projects ----------------------------------------------

    public async Task<IReadOnlyList<Contract>> ContractsAsync() =>
        List<Contract>(await Call(HttpMethod.Get, "contracts"), "contracts");

    /// <summary>
    /// Validation runs before any request, so an invalid contract never reaches the server.
    /// </summary>
    public async Task<Contract> SaveContractAsync(Contract contract)
    {
        Validate.Contract(contract);
        // The record copy carries the repositories as Validate.Repositories returns them, and this
        // copy is what gets sent.
        contract = contract with { Repositories = Validate.Repositories(contract.Repositories) };
        var body = Body(contract, "id");
        var answer = contract.Id == 0
            ? await Call(HttpMethod.Post, "contracts", body)
            : await Call(HttpMethod.Put, $"contracts/{contract.Id}", body);
        return One<Contract>(answer, "contract");
    }

    public async Task DeleteContractAsync(long id) =>
        await Call(HttpMethod.Delete, $"contracts/{id}");

    public async Task<IReadOnlyList<Project>> ProjectsAsync() =>
        List<Project>(await Call(HttpMethod.Get, "projects"), "projects");

    /// <summary>
    /// Same pattern as SaveContractAsync: validate first, id 0 posts a new project, otherwise put
    /// to its address.
    /// </summary>
    public async Task<Project> SaveProjectAsync(Project project)
    {
        Validate.Project(project);
        var body = Body(project, "id");
        var answer = project.Id == 0
            ? await Call(HttpMethod.Post, "projects", body)
            : await Call(HttpMethod.Put, $"projects/{project.Id}", body);
        return One<Project>(answer, "project");
    }

    public async Task DeleteProjectAsync(long id) =>
        await Call(HttpMethod.Delete, $"projects/{id}");

    // -- time --------------------------------------------------------------

    public async Task<IReadOnlyList<Entry>> EntriesAsync(DateOnly from, DateOnly to,
        long? contractId = null, long? userId = null, bool uninvoicedOnly = false) =>
        List<Entry>(await Call(HttpMethod.Get, "entries" + Query(
            ("from", TimeSplit.Iso(from)), ("to", TimeSplit.Iso(to)),
            ("contract_id", contractId), ("user_id", userId),
            ("uninvoiced", uninvoicedOnly ? 1 : null))), "entries");

    /// <summary>
    /// Entries are sent as project, start, end and description, each moment formatted by
    /// TimeSplit.Moment; a null description is sent as an empty string and others are trimmed.
    /// </summary>
    private static JsonObject EntryBody(EntryInput input)
    {
        var body = new JsonObject
        {
            ["project_id"] = input.ProjectId,
            ["start"] = TimeSplit.Moment(input.Start),
            ["end"] = TimeSplit.Moment(input.End),
            ["description"] = input.Description?.Trim() ?? "",
        };
        // User id is only sent when the input names one; otherwise the member is absent.
        if (input.UserId is { } userId) body["user_id"] = userId;
        return body;
    }

    /// <summary>
    /// The answer is read as an entries list, not one entry, so one input can come back as several
    /// entries.
    /// </summary>
    public async Task<IReadOnlyList<Entry>> AddEntryAsync(EntryInput input) =>
        List<Entry>(await Call(HttpMethod.Post, "entries", EntryBody(input)), "entries");

    public async Task<IReadOnlyList<Entry>> UpdateEntryAsync(long id, EntryInput input) =>
        List<Entry>(await Call(HttpMethod.Put, $"entries/{id}", EntryBody(input)), "entries");

    public async Task DeleteEntryAsync(long id) => await Call(HttpMethod.Delete, $"entries/{id}");

    public async Task<IReadOnlyList<Service>> ServicesAsync() =>
        List<Service>(await Call(HttpMethod.Get, "services"), "services");

    /// <summary>
    /// Services follow the same validate, then post or put by id pattern.
    /// </summary>
    public async Task<Service> SaveServiceAsync(Service service)
    {
        Validate.Service(service);
        var body = Body(service, "id");
        var answer = service.Id == 0
            ? await Call(HttpMethod.Post, "services", body)
            : await Call(HttpMethod.Put, $"services/{service.Id}", body);
        return One<Service>(answer, "service");
    }

    public async Task DeleteServiceAsync(long id) => await Call(HttpMethod.Delete, $"services/{id}");

    public async Task<IReadOnlyList<Product>> ProductsAsync() =>
        List<Product>(await Call(HttpMethod.Get, "products"), "products");

    /// <summary>
    /// Products follow the same validate, then post or put by id pattern.
    /// </summary>
    public async Task<Product> SaveProductAsync(Product product)
    {
        Validate.Product(product);
        var body = Body(product, "id");
        var answer = product.Id == 0
            ? await Call(HttpMethod.Post, "products", body)
            : await Call(HttpMethod.Put, $"products/{product.Id}", body);
        return One<Product>(answer, "product");
    }

    public async Task DeleteProductAsync(long id) => await Call(HttpMethod.Delete, $"products/{id}");

    public async Task<IReadOnlyList<Item>> ItemsAsync(DateOnly from, DateOnly to,
        long? contractId = null, long? userId = null, bool uninvoicedOnly = false) =>
        List<Item>(await Call(HttpMethod.Get, "items" + Query(
            ("from", TimeSplit.Iso(from)), ("to", TimeSplit.Iso(to)), ("contract_id", contractId),
            ("user_id", userId), ("uninvoiced", uninvoicedOnly ? 1 : null))), "items");

    /// <summary>
    /// The item body is built by hand rather than with Body, so only these members are sent.
    /// </summary>
    public async Task<Item> SaveItemAsync(Item item)
    {
        Validate.Item(item);
        // Fixed items send minutes 0 and their own quantity; timed items send their minutes and
        // quantity 1. A fixed item with quantity 3 sends 0 and 3; a timed item of 90 minutes sends
        // 90 and 1.
        var body = new JsonObject
        {
            ["contract_id"] = item.ContractId, ["work_date"] = item.WorkDate,
            ["kind"] = item.Kind, ["name"] = item.Name.Trim(), ["rate_cents"] = item.RateCents,
            ["minutes"] = item.IsFixed ? 0 : item.Minutes,
            ["quantity"] = item.IsFixed ? item.Quantity : 1m,
            ["tax_name"] = item.TaxName.Trim(), ["tax_percent"] = item.TaxPercent,
        };
        // A user id of 0 leaves the member out.
        if (item.UserId != 0) body["user_id"] = item.UserId;
        var answer = item.Id == 0
            ? await Call(HttpMethod.Post, "items", body)
            : await Call(HttpMethod.Put, $"items/{item.Id}", body);
        return One<Item>(answer, "item");
    }

    public async Task DeleteItemAsync(long id) => await Call(HttpMethod.Delete, $"items/{id}");

    /// <summary>
    /// With no year the request has no query string.
    /// </summary>
    public async Task<IReadOnlyList<Holiday>> HolidaysAsync(int? year = null) =>
        List<Holiday>(await Call(HttpMethod.Get, "holidays" + Query(("year", year))), "holidays");

    public async Task<Holiday> AddHolidayAsync(Holiday holiday) =>
        One<Holiday>(await Call(HttpMethod.Post, "holidays",
            new JsonObject { ["date"] = holiday.Date, ["name"] = holiday.Name }), "holiday");

    public async Task DeleteHolidayAsync(long id) => await Call(HttpMethod.Delete, $"holidays/{id}");

    // -- invoices ----------------------------------------------------------

    public async Task<IReadOnlyList<Invoice>> InvoicesAsync(long? contractId = null) =>
        List<Invoice>(await Call(HttpMethod.Get, "invoices" + Query(("contract_id", contractId))), "invoices");

    /// <summary>
    /// The answer holds the invoice and, separately, the ids of the entries billed on it.
    /// </summary>
    public async Task<(Invoice Invoice, IReadOnlyList<long> EntryIds)> InvoiceAsync(long id)
    {
        var node = await Call(HttpMethod.Get, $"invoices/{id}");
        // A missing or non-array entry_ids gives an empty list.
        var entries = node["entry_ids"] is JsonArray a ? a.Select(n => n!.GetValue<long>()).ToList() : new List<long>();
        return (One<Invoice>(node, "invoice"), entries);
    }

    public async Task<Invoice> CreateInvoiceAsync(Invoice invoice, IReadOnlyList<long> entryIds,
        IReadOnlyList<long>? itemIds = null)
    {
        // Number, status and the sent/paid days are left for the server to give.
        var body = Body(invoice, "id", "number", "status", "sent_at", "paid_at", "created_at");
        body["entry_ids"] = new JsonArray(entryIds.Select(id => (JsonNode)id).ToArray());
        // Item ids default to an empty array, so item_ids is always present in the body.
        body["item_ids"] = new JsonArray((itemIds ?? Array.Empty<long>()).Select(id => (JsonNode)id).ToArray());
        return One<Invoice>(await Call(HttpMethod.Post, "invoices", body), "invoice");
    }

    public async Task<Invoice> SetInvoiceStatusAsync(long id, string status) =>
        One<Invoice>(await Call(HttpMethod.Put, $"invoices/{id}", new JsonObject { ["status"] = status }), "invoice");

    /// <summary>
    /// A null summary is sent as JSON null.
    /// </summary>
    public async Task<Invoice> SetInvoiceSummaryAsync(long id, string? summary) =>
        One<Invoice>(await Call(HttpMethod.Put, $"invoices/{id}", new JsonObject { ["summary"] = summary }), "invoice");

    public async Task DeleteInvoiceAsync(long id) => await Call(HttpMethod.Delete, $"invoices/{id}");

    // -- moving data in ----------------------------------------------------

    public async Task<ImportResult> ImportAsync(ImportData data)
    {
        // Everything goes in one request; null services, items or products are sent as empty
        // arrays, while the other lists are serialized as given.
        var body = new JsonObject
        {
            ["settings"] = Body(data.Settings),
            ["contracts"] = JsonSerializer.SerializeToNode(data.Contracts, Json),
            ["projects"] = JsonSerializer.SerializeToNode(data.Projects, Json),
            ["holidays"] = JsonSerializer.SerializeToNode(data.Holidays, Json),
            ["invoices"] = JsonSerializer.SerializeToNode(data.Invoices, Json),
            ["entries"] = JsonSerializer.SerializeToNode(data.Entries, Json),
            ["services"] = JsonSerializer.SerializeToNode(data.Services ?? Array.Empty<Service>(), Json),
            ["items"] = JsonSerializer.SerializeToNode(data.Items ?? Array.Empty<Item>(), Json),
            ["products"] = JsonSerializer.SerializeToNode(data.Products ?? Array.Empty<Product>(), Json),
        };
        var answer = await Call(HttpMethod.Post, "import", body);
        // A missing imported object counts as nothing imported.
        var counts = answer["imported"] as JsonObject ?? new JsonObject();
        // Each kind missing from the counts is reported as 0.
        int Imported(string key) => counts[key]?.GetValue<int>() ?? 0;
        return new ImportResult(Imported("contracts"), Imported("projects"), Imported("holidays"), Imported("invoices"), Imported("entries"),
            Imported("services"), Imported("items"), Imported("products"));
    }

    public void Dispose()
    {
        // Only the client this store created is disposed; the handler passed to a factory stays
        // with its owner.
        if (_ownsClient) _http.Dispose();
    }
}
