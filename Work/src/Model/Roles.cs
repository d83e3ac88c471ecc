namespace Work.Model;

/// <summary>The roles a <see cref="User"/> can be assigned.</summary>
public static class Roles
{
	/// <summary>
	/// Stored role values are these lowercase strings; the Permissions and PermissionsOf switches
	/// compare them exactly.
	/// </summary>
	public const string Admin = "admin";
	public const string Manager = "manager";
	public const string Worker = "worker";
	public const string Viewer = "viewer";

	/// <summary>Stable order for display, most to least privileged.</summary>
	public static readonly IReadOnlyList<string> All = [Admin, Manager, Worker, Viewer];

	/// <summary>
	/// Unknown roles fall through and are shown as their raw name.
	/// </summary>
	public static string Describe(string role) => role switch
	{
		Admin => "Administrator - everything",
		Manager => "Manager - contracts, projects, invoices, everybody's time",
		Worker => "Worker - logs their own time",
		Viewer => "Viewer - reads time and invoices",
		_ => role,
	};

	/// <summary>What an assigned role confers. Stored explicitly rather than
	/// derived on every request: it changes rarely, it is checked constantly,
	/// and an admin who grants someone <c>entries.write.all</c> ahead of time
	/// then gets what they configured rather than what the role would give.
	/// Roles remain as templates, applied to new users.</summary>
	public static IReadOnlyList<string> PermissionsOf(string role) => role switch
	{
		// Everything means everything, including permissions minted after
		// this file was last edited — enumerating would break that.
		Admin => Permissions.All,
		Manager => ["contracts.manage", "projects.manage", "holidays.manage",
			"invoices.manage", "invoices.view", "entries.read.all", "entries.write.all",
			"entries.write.own"],
		Worker => ["entries.write.own"],
		Viewer => ["invoices.view", "entries.read.all"],
		_ => [],
	};
}

/// <summary>What can be granted. Fine-grained by deliberate choice: the test is
/// "who sets overtime multipliers", not the job title, and a business whose
/// rules live in its head needs a small finger somewhere without everything
/// else.</summary>
public static class Permissions
{
	/// <summary>Create and reset accounts, change roles.</summary>
	public const string UsersManage = "users.manage";

	/// <summary>The invoice header.</summary>
	public const string SettingsManage = "settings.manage";

	/// <summary>The interpretation pipeline and its rules.</summary>
	public const string Import = "import";

	/// <summary>Rates, overtime, the schedule per contract.</summary>
	public const string ContractsManage = "contracts.manage";

	/// <summary>
	/// Manager's list spells these out as literals, so renaming a constant here does not change
	/// what Manager gets.
	/// </summary>
	public const string ProjectsManage = "projects.manage";
	public const string HolidaysManage = "holidays.manage";

	/// <summary>
	/// Managing invoices does not imply viewing them; Manager is granted both explicitly.
	/// </summary>
	public const string InvoicesManage = "invoices.manage";
	public const string InvoicesView = "invoices.view";

	/// <summary>See everyone's times.  Without it you see your own.</summary>
	public const string EntriesReadAll = "entries.read.all";

	/// <summary>Enter, correct or remove anyone's times.</summary>
	public const string EntriesWriteAll = "entries.write.all";

	/// <summary>Enter and change your own.</summary>
	public const string EntriesWriteOwn = "entries.write.own";

	/// <summary>
	/// Admin's grant returns this list itself, so a new permission gives admins access only once it
	/// is added here too.
	/// </summary>
	public static readonly IReadOnlyList<string> All =
	[
		UsersManage, SettingsManage, Import,
		ContractsManage, ProjectsManage, HolidaysManage,
		InvoicesManage, InvoicesView,
		EntriesReadAll, EntriesWriteAll, EntriesWriteOwn,
	];
}
