using Work.Licensing;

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
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // The licence gate: without a licence in force, and none ever seen, the program asks for one,
        // and ends when none is given.
        if (!license.MayRun)
        {
            using var activation = WorkAbout.Activation(license, first: true);
            if (activation.ShowDialog() != DialogResult.OK || !license.MayRun) return 1;
        }
        return Run(DataDirectory, license, args);
    }

    /// <summary>Everything after the licence gate.</summary>
    internal static int Run(string directory, LicenseManager license, IReadOnlyList<string> args)
    {
        using var main = new MainForm(directory, license);
        Application.Run(main);
        return 0;
    }
}
