/*
 * Provides an IWorkStore that answers its user questions from fixed in-memory data and refuses
 * everything else, so the manual shots can draw user screens without a connection. The signed-in
 * user is built once in the constructor and handed back as the first element of every UsersAsync
 * list, so it is the same object in both places. Every other operation throws
 * NotSupportedException, which is not among the exceptions Dialogs.Try turns into a message.
 */
using Work.Model;
using Work.Storage;

namespace Work.App;

/// What the manual shots need to run without a server.
internal static partial class ManualShots
{
    private sealed partial class TeamStore : IWorkStore, IDisposable
    {
        /// <summary>
        /// The signed-in user has the admin role, which matches the role Permissions asks Roles
        /// for.
        /// </summary>
        public TeamStore() => CurrentUser = new User { Id = 1, Name = "Sam Rivera", Email = "sam@northwind.example", Role = "admin" };

        /// <summary>
        /// Recomputed from Roles on every read rather than stored.
        /// </summary>
        public IReadOnlyList<string> Permissions => Roles.PermissionsOf("admin");

        /// <summary>
        /// A fixed text only; no request is ever made to it.
        /// </summary>
        public string Where => "https://work.northwind.example/";

        /// <summary>
        /// A fresh six-user list on each call, covering the admin, manager, worker and viewer
        /// roles, with Id 6 marked inactive so an inactive row can be shown.
        /// </summary>
        public Task<IReadOnlyList<User>> UsersAsync()
            => Task.FromResult<IReadOnlyList<User>>([CurrentUser,
                new User { Id = 2, Name = "Jordan Lee", Email = "jordan@northwind.example", Role = "manager" },
                new User { Id = 3, Name = "Priya Shah", Email = "priya@northwind.example", Role = "worker" },
                new User { Id = 4, Name = "Chris Novak", Email = "chris@northwind.example", Role = "worker" },
                new User { Id = 5, Name = "Morgan Bell", Email = "books@northwind.example", Role = "viewer" },
                new User { Id = 6, Name = "Alex Kim", Email = "alex@northwind.example", Role = "worker", Active = false }]);

        /// <summary>
        /// Nothing is held, so there is nothing to release.
        /// </summary>
        public void Dispose() { }

        /// <summary>
        /// A new exception per call, so no instance is shared between throws.
        /// </summary>
        private static NotSupportedException No() => new("The pictures' stand-in for a server does not do this.");
        /// <summary>
        /// Each of these throws as soon as it is called, before any Task exists, so a caller that
        /// does not await it inside an async lambda sees the exception at the call itself.
        /// </summary>
        public Task<User> SaveUserAsync(User user, string password) => throw No();
        public Task DeleteUserAsync(long id) => throw No();
        public Task ChangePasswordAsync(string current, string password) => throw No();
        public Task<BusinessSettings> SettingsAsync() => throw No();
        public Task<BusinessSettings> SaveSettingsAsync(BusinessSettings settings) => throw No();
        public Task<IReadOnlyList<Contract>> ContractsAsync() => throw No();
        public Task<Contract> SaveContractAsync(Contract contract) => throw No();
        public Task DeleteContractAsync(long id) => throw No();
        public Task<IReadOnlyList<Project>> ProjectsAsync() => throw No();
        public Task<Project> SaveProjectAsync(Project project) => throw No();
        public Task DeleteProjectAsync(long id) => throw No();
        public Task<IReadOnlyList<Entry>> EntriesAsync(DateOnly from, DateOnly to, long? contractId = null, long? userId = null, bool uninvoicedOnly = false) => throw No();
        public Task<IReadOnlyList<Entry>> AddEntryAsync(EntryInput input) => throw No();
        public Task<IReadOnlyList<Entry>> UpdateEntryAsync(long id, EntryInput input) => throw No();
        public Task DeleteEntryAsync(long id) => throw No();
        public Task<IReadOnlyList<Service>> ServicesAsync() => throw No();
        public Task<Service> SaveServiceAsync(Service service) => throw No();
        public Task DeleteServiceAsync(long id) => throw No();
        public Task<IReadOnlyList<Product>> ProductsAsync() => throw No();
        public Task<Product> SaveProductAsync(Product product) => throw No();
        public Task DeleteProductAsync(long id) => throw No();
        public Task<IReadOnlyList<Item>> ItemsAsync(DateOnly from, DateOnly to, long? contractId = null, long? userId = null, bool uninvoicedOnly = false) => throw No();
        public Task<Item> SaveItemAsync(Item item) => throw No();
        public Task DeleteItemAsync(long id) => throw No();
        public Task<IReadOnlyList<Holiday>> HolidaysAsync(int? year = null) => throw No();
        public Task<Holiday> AddHolidayAsync(Holiday holiday) => throw No();
        public Task DeleteHolidayAsync(long id) => throw No();
        public Task<IReadOnlyList<Invoice>> InvoicesAsync(long? contractId = null) => throw No();
        public Task<(Invoice, IReadOnlyList<long>)> InvoiceAsync(long id) => throw No();
        public Task<Invoice> CreateInvoiceAsync(Invoice invoice, IReadOnlyList<long> entryIds, IReadOnlyList<long>? itemIds = null) => throw No();
        public Task<Invoice> SetInvoiceStatusAsync(long id, string status) => throw No();
        public Task<Invoice> SetInvoiceSummaryAsync(long id, string summary) => throw No();
        public Task DeleteInvoiceAsync(long id) => throw No();
        public Task<ImportResult> ImportAsync(ImportData data) => throw No();
    }
}
