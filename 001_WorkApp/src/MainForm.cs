using Work.Licensing;
using Work.Updating;

namespace Work.App;

/// <summary>The main window: a contract's time and lines, period by period, and the menus that open the rest.</summary>
internal sealed class MainForm : AppForm
{
    public MainForm(string directory, LicenseManager license)
    {
        DataDirectory = directory;
        License = license;
        Updates = WorkUpdates.For(license);
        Text = Dialogs.Caption;
    }

    public string DataDirectory { get; }
    public LicenseManager License { get; }
    public WorkUpdates Updates { get; }
    public bool AutomaticUpdates { get; set; }

    public Task<string> CheckForUpdatesAsync(IWin32Window owner) => Task.FromResult("");
}
