using Welradex.Licensing;
using Work.Licensing;
using Work.Storage;
using Work.Updating;

namespace Work.App;

internal static class Program
{
    /// <summary>The folder of this user's settings, data and licence.</summary>
    public static string DataDirectory { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Welradex Work");

    [STAThread]
    private static int Main(string[] args)
    {
        Directory.CreateDirectory(DataDirectory);
        var license = new LicenseManager(DataDirectory);
        // A Windows program has no console of its own: the answers go to the one it was started from.
        if ((args.Contains("--activate") || args.Contains("--license-status")) && Environment.OSVersion.Platform == PlatformID.Win32NT)
            AttachConsole(-1);
        if (args.Contains("--activate")) return Activate(license, Value(args, "--email"), Value(args, "--license-key"));
        if (args.Contains("--license-status")) return Status(license, args.Contains("--refresh"));
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // The licence gate: without a licence in force, and none ever seen, the program asks for one,
        // and ends when none is given.
        if (!license.MayRun)
        {
            using var activation = WorkAbout.Activation(license, first: true);
            if (activation.ShowDialog() != DialogResult.OK || !license.MayRun) return 1;
        }
        return Run(DataDirectory, license, Value(args, WorkUpdates.UpdatedFromSwitch));
    }

    /// <summary>Everything after the licence gate: the settings, the data, and the main window.</summary>
    internal static int Run(string directory, LicenseManager license, string? updatedFrom)
    {
        var settings = AppSettings.Load(directory);
        Ui.StartColorMode(settings.Theme);
        var (store, opened) = Open(directory, license, settings);
        if (store is null) return 1;
        using var main = new MainForm(directory, license, opened, store, updatedFrom);
        Application.Run(main);
        main.Settings.Save(directory);
        main.Store.Dispose();
        return 0;
    }

    /// <summary>The data the settings name: the file on this computer, or the server resumed with the saved
    /// token; when that cannot be, the user is asked where the data is, with the problem.</summary>
    internal static (IWorkStore? Store, AppSettings Settings) Open(string directory, LicenseManager license, AppSettings settings)
    {
        if (settings.Mode != AppSettings.Server) return (new LocalStore(Path.Combine(directory, "work.db")), settings);
        string problem = WorkLicensing.ServerNeedsPaid;
        if (license.Entitlements.Server)
        {
            try
            {
                string token = Secrets.Unprotect(settings.ServerToken) ?? throw new StoreException("Sign in to the server again.", 401);
                return (Task.Run(() => ApiStore.ResumeAsync(ApiStore.Normalize(settings.ServerAddress), token)).GetAwaiter().GetResult(), settings);
            }
            catch (StoreException e) { problem = e.Message; }
        }
        using var dialog = new ConnectionDialog(directory, settings, license, problem);
        if (dialog.ShowDialog() != DialogResult.OK) return (null, settings);
        dialog.Settings.Save(directory);
        // No message loop runs yet, and the dialog left the window context behind: blocking on the move would
        // wait forever for its continuations, so they are pumped here.
        var move = OfferMoveAsync(null, dialog.Store, directory);
        while (!move.IsCompleted) { Application.DoEvents(); Thread.Sleep(10); }
        move.GetAwaiter().GetResult();
        return (dialog.Store, dialog.Settings);
    }

    /// <summary>Offers to bring this computer's data to a server it has not been brought to yet.</summary>
    internal static async Task OfferMoveAsync(IWin32Window? owner, IWorkStore store, string directory)
    {
        string file = Path.Combine(directory, "work.db");
        if (store is not ApiStore || !File.Exists(file)) return;
        using var local = new LocalStore(file);
        if (local.IsEmpty || local.Migrated is not null
            || !Dialogs.Confirm(owner!, "This computer has data of its own. Bring it to the server " + store.Where + "? It stays here too."))
            return;
        if (await Dialogs.Try(owner!, () => Migration.MoveAsync(local, store)))
            Dialogs.Info(owner!, "The data of this computer is on the server now.");
    }

    /// <summary>work.exe --activate --email ADDRESS --license-key KEY</summary>
    private static int Activate(LicenseManager license, string? email, string? key)
    {
        if (email is null || key is null)
        {
            Console.Error.WriteLine("work.exe --activate --email ADDRESS --license-key KEY");
            return 2;
        }
        try
        {
            var activated = license.ActivateAsync(email, key, "").GetAwaiter().GetResult();
            Console.WriteLine("Activated: " + activated.Entitlements.TierName
                + (activated.Valid ? "" : " - not in force: " + WorkLicensing.Explain(activated)));
            return activated.Valid ? 0 : 1;
        }
        catch (LicenseException e)
        {
            Console.Error.WriteLine("Not activated: " + e.Message + (WorkLicensing.Advice(e.Code) is { } advice ? " " + advice : ""));
            return 1;
        }
    }

    /// <summary>work.exe --license-status [--refresh]</summary>
    private static int Status(LicenseManager license, bool refresh)
    {
        int status = 0;
        if (refresh)
        {
            bool had = license.Current.Licensed;
            try
            {
                if (had && !license.RefreshAsync().GetAwaiter().GetResult().Licensed)
                    Console.WriteLine("The license server no longer licenses this computer: its license was removed.");
            }
            catch (LicenseException e)
            {
                Console.Error.WriteLine("The license could not be checked: " + e.Message + (WorkLicensing.Advice(e.Code) is { } advice ? " " + advice : ""));
                status = 1;
            }
        }
        var current = license.Current;
        Console.WriteLine("License: " + (current.Valid ? current.Entitlements.TierName
            : current.Licensed ? "not in force, " + WorkLicensing.Explain(current) + "; the free license applies"
            : license.MayRun ? "none activated; the free license applies" : "none activated; the next start asks for one"));
        if (current.Signed is { } signed) Console.WriteLine($"Activation {signed.ActivationId}, valid until {signed.Expiry:yyyy-MM-dd HH:mm} UTC");
        var check = license.CheckState;
        Console.WriteLine($"Last check: {check.LastSuccess?.ToString("yyyy-MM-dd HH:mm") ?? "never"}; next: {check.Due?.ToString("yyyy-MM-dd HH:mm") ?? (current.Licensed ? "at the next start" : "-")}");
        return status;
    }

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int processId);

    private static string? Value(string[] args, string name)
    {
        int at = Array.IndexOf(args, name);
        return at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
    }
}
