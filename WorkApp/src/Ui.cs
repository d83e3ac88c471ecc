using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Work.App;

/// Colours and controls. Everything the app draws goes through here.
internal static partial class Ui
{
    /// <summary>
    /// Lazy so the resource is read once; null when the icon is not embedded, and callers then keep
    /// the default icon.
    /// </summary>
    private static readonly Lazy<Icon?> AppIconOnce = new(() =>
    {
        using Stream? s = typeof(Ui).Assembly.GetManifestResourceStream("Work.App.work.ico");
        return s is null ? null : new Icon(s);
    });

    public static Icon? AppIcon => AppIconOnce.Value;

    /// The font every form starts from.
    public static readonly Font BaseFont = new("Segoe UI", 9f);

    /// <summary>
    /// Screen DPI is read once at first use; 144 DPI gives 1.5, so Px(10) is 15.
    /// </summary>
    private static readonly Lazy<float> ScaleOnce = new(() =>
    {
        using Graphics g = Graphics.FromHwnd(IntPtr.Zero);
        return g.DpiX / 96f;
    });

    /// Whether the app is painting with the dark palette.
    public static bool Dark => Application.IsDarkModeEnabled;

    /// A length that stays a length: rows, gaps, hairlines, glyph heights, icon
    /// insets. Not a font size, which has to stay in points to match the rest.
    public static int Px(int value)
        => (int)Math.Round(value * ScaleOnce.Value);

    /// The same for a drawn length kept fractional, so a 1.1 px stroke is a 1.65 px
    /// stroke at 150 % and not a 2px one.
    public static float Pxf(float value)
        => value * ScaleOnce.Value;

    // The colours below follow the colour mode the app started with
    // (Application.IsDarkModeEnabled).

    // A teal accent.
    public static Color Accent => Dark ? Color.FromArgb(45, 212, 191) : Color.FromArgb(15, 118, 110);
    public static Color DayOff => Dark ? Color.FromArgb(240, 138, 138) : Color.FromArgb(211, 79, 79);
    public static Color DayOffBand => Dark ? Color.FromArgb(51, 36, 38) : Color.FromArgb(253, 238, 238);
    public static Color HolidayText => Dark ? Color.FromArgb(242, 194, 92) : Color.FromArgb(168, 98, 8);
    public static Color HolidayBand => Dark ? Color.FromArgb(53, 45, 27) : Color.FromArgb(255, 246, 223);

    /// The square around today's date in the project calendar, tinted teal rather
    /// than grey so it reads as "this" and not as "nothing here".
    public static Color Today => Dark ? Color.FromArgb(31, 58, 55) : Color.FromArgb(230, 244, 242);

    public static Color Good => Dark ? Color.FromArgb(76, 195, 138) : Color.FromArgb(30, 142, 90);
    public static Color Bad => Dark ? Color.FromArgb(224, 108, 108) : Color.FromArgb(192, 57, 43);
    public static Color Muted => Dark ? Color.FromArgb(154, 160, 166) : Color.FromArgb(107, 114, 128);

    /// A panel that wants to read as a panel rather than as the page.
    public static Color Surface => Dark ? Color.FromArgb(37, 38, 40) : Color.FromArgb(241, 243, 245);

    /// Where a progress bar falls away.
    public static Color Track => Dark ? Color.FromArgb(46, 52, 58) : Color.FromArgb(221, 230, 238);

    /// The band behind the descriptions a person has ticked.
    public static Color Selected => Dark ? Color.FromArgb(36, 59, 57) : Color.FromArgb(213, 238, 235);

    /// A 1 px rule.
    public static Color Border => Dark ? Color.FromArgb(58, 60, 64) : Color.FromArgb(208, 213, 219);

    // The field surfaces, for anything that has to put them in gradient stops and so
    // cannot take SystemColors itself.

    /// The system window colour on the light theme, `#1e1f22` on the dark.
    public static Color Window => Dark ? Color.FromArgb(30, 31, 34) : SystemColors.Window;

    /// The system window text on the light theme, `#e8eaed` on the dark.
    public static Color Text => Dark ? Color.FromArgb(232, 234, 237) : SystemColors.WindowText;

    public static Color Hex(string hex)
    {
        // A malformed or empty stored colour falls back to the accent instead of throwing into a
        // paint.
        try { return string.IsNullOrEmpty(hex) ? Accent : ColorTranslator.FromHtml(hex); }
        catch (Exception ex) when (ex is ArgumentException or FormatException) { return Accent; }
    }

    /// <summary>
    /// Alpha is dropped, so a round trip through this string always gives an opaque colour.
    /// </summary>
    public static string Hex(Color color) => $"#{color.R:X2}{color.G:X2}{color.B:X2}";

    /// The theme to paint with: "light", "dark", or anything else to follow
    /// Windows. Under High Contrast the app always starts in the classic colours.
    public static void StartColorMode(string theme)
    {
        var mode = theme switch
        {
            "light" => SystemColorMode.Classic,
            "dark" => SystemColorMode.Dark,
            _ => WindowsPrefersDark() ? SystemColorMode.Dark : SystemColorMode.Classic,
        };

        // High Contrast overrides even an explicit "dark" choice.
        Application.SetColorMode(SystemInformation.HighContrast ? SystemColorMode.Classic : mode);
    }

    /// What Windows's own app theme says: `AppsUseLightTheme` under
    /// `HKCU\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize`, 0 for
    /// dark, 1 for light. Anything we cannot read is Classic.
    private static bool WindowsPrefersDark()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // A missing key or a non-integer value reads as not dark.
            return key?.GetValue("AppsUseLightTheme") is int light && light == 0;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// Apply the shared look and place a form. `dialog` gives it a fixed border, no
    /// maximise box and keeps it off the taskbar; the main window passes false.
    public static void BeginInit(Form form, string title, int width, int height, bool dialog = true, bool resizable = false)
    {
        // Layout is suspended until EndInit, so controls added in between are laid out once.
        form.SuspendLayout();
        // Designed at 96 DPI; AutoScaleMode.Dpi scales the coordinates callers pass for the actual
        // screen.
        form.AutoScaleDimensions = new SizeF(96, 96);
        form.AutoScaleMode = AutoScaleMode.Dpi;
        form.Font = BaseFont;
        form.Text = title;
        form.ClientSize = new Size(width, height);
        // With no owner passed to Show, CenterParent falls back to the default position.
        form.StartPosition = FormStartPosition.CenterParent;

        Icon? icon = AppIcon;
        if (icon is not null) form.Icon = icon;

        if (dialog)
        {
            form.FormBorderStyle = resizable ? FormBorderStyle.Sizable : FormBorderStyle.FixedDialog;
            form.MaximizeBox = false;
            form.MinimizeBox = false;
            form.ShowInTaskbar = false;
        }
    }

    public static void EndInit(Form form)
    {
        form.ResumeLayout(false);
        form.PerformLayout();
    }

    public static Label NewLabel(string text, int x, int y, int width = 0)
        => new() { Text = text, Location = new Point(x, y + 3), AutoSize = width == 0, Size = new Size(width, 20) };

    public static TextBox NewText(int x, int y, int width, string value = "", bool password = false)
        => new() { Location = new Point(x, y), Width = width, Text = value, UseSystemPasswordChar = password };

    /// A text box for <see cref="Rows.Add"/>, which places it; a password or a secret is not shown.
    public static TextBox NewText(string text = "", bool password = false, bool secret = false)
        => new() { Text = text, UseSystemPasswordChar = password || secret };

    public static Button NewButton(string text, int x, int y, int width = 88, DialogResult result = DialogResult.None)
        => new() { Text = text, Location = new Point(x, y), Size = new Size(width, 28), DialogResult = result };

    /// Bottom of a form that ends in OK and Cancel: the row sits on client height
    /// minus 40. Both are anchored to the right.
    /// `fit` first resizes the form to hold any fields that are already laid out
    /// above it (height plus 52), so no caller has to redo the arithmetic.
    public static (Button ok, Button cancel) OkCancel(Form form, string ok = "OK", int fit = 0)
    {
        if (fit > 0)
            form.ClientSize = new Size(form.ClientSize.Width, fit + 52);
        Button cancel = NewButton("Cancel", form.ClientSize.Width - 100, form.ClientSize.Height - 40, 88, DialogResult.Cancel);
        // Sits 96 px left of Cancel: 88 px button plus an 8 px gap.
        Button confirm = NewButton(ok, form.ClientSize.Width - 196, form.ClientSize.Height - 40, 88, DialogResult.OK);
        cancel.Anchor = confirm.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        form.Controls.Add(confirm);
        form.Controls.Add(cancel);
        form.AcceptButton = confirm;
        form.CancelButton = cancel;
        return (confirm, cancel);
    }

    public static CheckBox NewCheck(string text, int x, int y, bool value = false)
        => new() { Text = text, Location = new Point(x, y), AutoSize = true, Checked = value };

    public static Label NewNote(string text, int x, int y, int width, int height)
        => new() { Text = text, Location = new Point(x, y), Size = new Size(width, height), ForeColor = Muted };

    /// Attribute 20 asks DWM for a dark or a light title bar.
    // No DWM under X11 (Mono): the title bar stays as it is.
    private static int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size) => 0;

    public static void TitleBar(Form form)
    {
        // Without a handle there is no window to tell; AppForm calls this again once the handle
        // exists.
        if (!form.IsHandleCreated) return;

        int dark = Dark ? 1 : 0;
        // The return code is ignored; on Windows versions without attribute 20 the title bar
        // simply stays as it is.
        DwmSetWindowAttribute(form.Handle, 20, ref dark, sizeof(int));
    }

    public static bool Open(string target)
    {
        // Shell execute opens files, folders and links in their associated program; the returned
        // process, if any, is released at once.
        try { using Process? p = Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); return true; }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { return false; }
    }

    /// A string safe to use as a file name.
    public static string FileName(string text)
    {
        char[] bad = Path.GetInvalidFileNameChars();
        // Characters are removed, not replaced, so "A/B" becomes "AB".
        string clean = new string(text.Where(c => !bad.Contains(c)).ToArray()).Trim();
        // A name that is empty, or only invalid characters and spaces, becomes "invoice".
        return clean.Length == 0 ? "invoice" : clean;
    }
}

/// A window that knows how to look. Forms in the app derive from this, so their
/// title bar follows the theme.
internal class AppForm : Form
{
    /// <summary>
    /// Runs for every handle, including one recreated after a style change, so the title bar colour
    /// is reapplied each time.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Ui.TitleBar(this);
    }
}
