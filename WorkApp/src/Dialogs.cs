using Work.Mail;
using Work.Storage;

namespace Work.App;

/// Message boxes, with one caption and no surprises.
internal static class Dialogs
{
    public const string Caption = "Welradex Work";

    public static void Info(IWin32Window owner, string text)
        => Show(owner, text, MessageBoxButtons.OK, MessageBoxIcon.Information);

    public static void Warn(IWin32Window owner, string text)
        => Show(owner, text, MessageBoxButtons.OK, MessageBoxIcon.Warning);

    public static void Error(IWin32Window owner, string text)
        => Show(owner, text, MessageBoxButtons.OK, MessageBoxIcon.Error);

    public static bool Confirm(IWin32Window owner, string text, bool warning = false)
        => Show(owner, text, MessageBoxButtons.YesNo, warning ? MessageBoxIcon.Warning : MessageBoxIcon.Question) == DialogResult.Yes;

    /// When set, nothing is shown, the text is kept here, and a confirmation reads
    /// as if the user answered No.
    public static bool Headless { get; set; }

    /// Every message that would have been shown. The manual shots check this instead
    /// of trying to capture a dialog that is deliberately not being drawn.
    public static List<string> Suppressed { get; } = new();

    private static DialogResult Show(IWin32Window owner, string text, MessageBoxButtons buttons, MessageBoxIcon icon)
    {
        if (Headless)
        {
            Suppressed.Add(text);
            // An OK box answers OK; YesNo answers No, so Confirm returns false and nothing
            // destructive runs unattended.
            return buttons == MessageBoxButtons.OK ? DialogResult.OK : DialogResult.No;
        }

        // A form that has not been shown yet cannot own a message box.
        if (owner is Control c && (!c.IsHandleCreated || c.IsDisposed))
        {
            // A null owner lets MessageBox pick the active window instead of failing on a handle
            // that does not exist.
            owner = null;
        }

        return MessageBox.Show(owner, text, Caption, buttons, icon);
    }

    /// Run an action that may throw for an ordinary reason (the server refused it,
    /// they have no connection), and turn that into a message instead of a crash.
    public static async Task<bool> Try(IWin32Window owner, Func<Task> action)
    {
        try
        {
            await action();
            return true;
        }
        catch (StoreException ex)
        {
            Warn(owner, ex.Message);
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is IOException or UnauthorizedAccessException or SmtpException)
        {
            Error(owner, ex.Message);
        }

        // Reached only after one of the caught exceptions has been shown.
        return false;
    }
}
