/*
 * Asks for the current password and the new one twice. The match check runs before the store is
 * called, and the dialog closes with OK only after the store's change succeeds.
 */
using System.Windows.Forms;
using Work.Storage;

namespace Work.App;

internal sealed class PasswordDialog : AppForm
{
    public PasswordDialog(IWorkStore store)
    {
        Ui.BeginInit(this, "Change password", 420, 180, true);
        var rows = new Rows(this, label: 120);
        var current = rows.Add("Current password", Ui.NewText(secret: true), 260);
        var next = rows.Add("New password", Ui.NewText(secret: true), 260);
        var again = rows.Add("Again", Ui.NewText(secret: true), 260);
        var (ok, _) = Ui.OkCancel(this, "Change", rows.Y);
        // None keeps the dialog open after a mismatch or a failed change, so the user can correct
        // the entries.
        ok.DialogResult = DialogResult.None;
        ok.Click += async (_, _) =>
        {
            if (next.Text != again.Text)
            {
                Dialogs.Warn(this, "The two new passwords are not the same.");
                return;
            }

            // Dialogs.Try runs the change and returns false on failure, so only a successful
            // change reaches the message and closes the dialog.
            if (await Dialogs.Try(this, () => store.ChangePasswordAsync(current.Text, next.Text)))
            {
                Dialogs.Info(this, "The password is changed. Your other computers sign in again with it.");
                DialogResult = DialogResult.OK;
            }
        };
        Ui.EndInit(this);
    }
}
