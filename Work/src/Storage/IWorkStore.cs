using Work.Model;

namespace Work.Storage;

/// <summary>Thrown for predictable, user-facing failures (e.g. duplicate username).</summary>
public sealed class StoreException(string message, int status = 400) : Exception(message)
{
    /// <summary>
    /// Carried with the message so callers can report the failure as a status; defaults to 400 when
    /// not given.
    /// </summary>
    public int Status { get; } = status;
}

/// <summary>Everything needed to replace the database contents — part of a backup.</summary>
public sealed record ImportData(
    BusinessSettings Settings,
    IReadOnlyList<Contract> Contracts,
    IReadOnlyList<Project> Projects,
    IReadOnlyList<Holiday> Holidays,
    IReadOnlyList<Invoice> Invoices,
    IReadOnlyList<Entry> Entries,
    IReadOnlyList<Service>? Services = null,
    IReadOnlyList<Item>? Items = null,
    IReadOnlyList<Product>? Products = null);

/// <summary>
/// Counts of the rows written per kind by an import, one field per list in the import data.
/// </summary>
public sealed record ImportResult(
    int Contracts,
    int Projects,
    int Holidays,
    int Invoices,
    int Entries,
    int Services = 0,
    int Items = 0,
    int Products = 0);

/// <summary>Creating or updating an entry.</summary>
public sealed record EntryInput(
    long ProjectId,
    DateTime Start,
    DateTime End,
    string? Description,
    long? UserId = null);

/// <summary>
/// Common façade over the API and direct SQLite mode, so all view-models talk to one
/// live interface.
/// </summary>
public interface IWorkStore : IDisposable
{
    User? CurrentUser { get; }

    IReadOnlyList<string> Permissions { get; }

    /// <summary>
    /// Describes where the data lives, which differs between the API and direct SQLite modes.
    /// </summary>
    string Where { get; }

    /// <summary>
    /// Matches by exact, case-sensitive string equality against the list; an empty list grants
    /// nothing.
    /// </summary>
    bool Can(string permission);

    // ---- users -------------------------------------------------------------------------------
    Task<IReadOnlyList<User>> UsersAsync();
    /// <summary>
    /// The password is nullable, so an existing user can be saved without changing it.
    /// </summary>
    Task<User> SaveUserAsync(User user, string? password);
    Task DeleteUserAsync(long id);
    Task ChangePasswordAsync(string current, string password);

    // ---- settings ----------------------------------------------------------------------------
    Task<BusinessSettings> SettingsAsync();
    Task<BusinessSettings> SaveSettingsAsync(BusinessSettings settings);

    // ---- contracts ---------------------------------------------------------------------------
    Task<IReadOnlyList<Contract>> ContractsAsync();
    Task<Contract> SaveContractAsync(Contract contract);
    Task DeleteContractAsync(long id);

    // ---- projects ----------------------------------------------------------------------------
    Task<IReadOnlyList<Project>> ProjectsAsync();
    Task<Project> SaveProjectAsync(Project project);
    Task DeleteProjectAsync(long id);

    // ---- entries -----------------------------------------------------------------------------
    Task<IReadOnlyList<Entry>> EntriesAsync(DateOnly from, DateOnly to, long? contractId = null,
        long? userId = null, bool uninvoicedOnly = false);

    /// <summary>Returns the generated series (the input entry plus repeated copies, if any).</summary>
    Task<IReadOnlyList<Entry>> AddEntryAsync(EntryInput input);

    /// <summary>Updates the touched entry only, or the whole series when it is recurring.</summary>
    Task<IReadOnlyList<Entry>> UpdateEntryAsync(long id, EntryInput input);

    /// <summary>
    /// Deleting one entry of a recurring series is not stated to remove the rest; only updates are
    /// documented as series-wide.
    /// </summary>
    Task DeleteEntryAsync(long id);

    // ---- services (predefined entry descriptions) -------------------------------------------
    Task<IReadOnlyList<Service>> ServicesAsync();
    Task<Service> SaveServiceAsync(Service service);
    Task DeleteServiceAsync(long id);

    // ---- products (item catalogue, billable at a price) -------------------------------------
    Task<IReadOnlyList<Product>> ProductsAsync();
    Task<Product> SaveProductAsync(Product product);
    Task DeleteProductAsync(long id);

    // ---- items (product sales) ---------------------------------------------------------------
    Task<IReadOnlyList<Item>> ItemsAsync(DateOnly from, DateOnly to, long? contractId = null,
        long? userId = null, bool uninvoicedOnly = false);
    Task<Item> SaveItemAsync(Item item);
    Task DeleteItemAsync(long id);

    // ---- holidays ----------------------------------------------------------------------------
    Task<IReadOnlyList<Holiday>> HolidaysAsync(int? year = null);
    Task<Holiday> AddHolidayAsync(Holiday holiday);
    Task DeleteHolidayAsync(long id);

    // ---- invoices ----------------------------------------------------------------------------
    Task<IReadOnlyList<Invoice>> InvoicesAsync(long? contractId = null);
    /// <summary>
    /// Returns the invoice together with the ids of the entries it covers, so callers need no
    /// separate lookup of linked entries.
    /// </summary>
    Task<(Invoice Invoice, IReadOnlyList<long> EntryIds)> InvoiceAsync(long id);

    /// <summary>No numbers in the payload — numbers are assigned atomically.</summary>
    Task<Invoice> CreateInvoiceAsync(Invoice invoice, IReadOnlyList<long> entryIds,
        IReadOnlyList<long>? itemIds = null);

    /// <summary>
    /// Status is a free string here; which values are accepted is up to the implementation.
    /// </summary>
    Task<Invoice> SetInvoiceStatusAsync(long id, string status);
    Task<Invoice> SetInvoiceSummaryAsync(long id, string? summary);
    Task DeleteInvoiceAsync(long id);

    // ---- backup ------------------------------------------------------------------------------
    Task<ImportResult> ImportAsync(ImportData data);
}
