/*
 * Builds the project editor from rows for name, contract, color, own hourly rate and active state.
 * OK checks the entries, makes a changed copy of the project and passes it to the save callback.
 * The dialog closes with OK only when that callback returns true; otherwise it stays open as
 * typed.
 */
using Work.Billing;
using Work.Model;

namespace Work.App;

internal sealed partial class ProjectDialog
{
    private ProjectDialog(Project project, IReadOnlyList<Contract> contracts, IReadOnlyList<Project> existing,
        Func<Project, Task<bool>> save)
    {
        _save = save;
        _color = Ui.Hex(project.Color);
        Ui.BeginInit(this, project.Id == 0 ? "New project" : project.Name, 460, 250);
        var rows = new Rows(this, 110);
        var name = rows.Add("Name", Ui.NewText(text: project.Name), 300);
        var contract = rows.Add("Contract", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 300);
        contract.Items.AddRange(contracts.Select(c => (object)new ContractChoice(c)).ToArray());
        // With no contract matching project.ContractId nothing is selected, and OK then refuses
        // until one is chosen.
        contract.SelectedItem = contract.Items.Cast<ContractChoice>().FirstOrDefault(c => c.Contract.Id == project.ContractId);
        var color = rows.Add("Color", new Button { BackColor = _color, FlatStyle = FlatStyle.Flat }, 60);
        color.Click += (_, _) =>
        {
            using var dialog = new ColorDialog { Color = _color, FullOpen = true };
            if (dialog.ShowDialog(this) == DialogResult.OK) color.BackColor = _color = dialog.Color;
        };
        var rate = rows.Add("Own hourly rate", Ui.NewText(text: project.RateCents is { } cents ? Money.Plain(cents) : ""), 90);
        rows.Note("Empty: the contract's rate.", 20);
        var active = rows.Check("Active", project.Active);
        var (ok, _) = Ui.OkCancel(this, "Save", rows.Y);
        // None keeps OK from closing the dialog by itself, so a failed check or save leaves it
        // open.
        ok.DialogResult = DialogResult.None;
        ok.Click += async (_, _) =>
        {
            // Empty means no own rate, so the contract's rate applies. Unreadable text also gives
            // null, and the next check catches that because the text is not empty.
            long? cents = rate.Text.Trim().Length == 0 ? null : Money.Parse(rate.Text);
            if (rate.Text.Trim().Length > 0 && cents is null)
            {
                Dialogs.Warn(this, "The hourly rate is not an amount: 125.00.");
                return;
            }
            if (contract.SelectedItem is not ContractChoice chosen)
            {
                Dialogs.Warn(this, "Choose the contract the project belongs to.");
                return;
            }
            var changed = project with
            {
                Name = name.Text.Trim(), ContractId = chosen.Contract.Id, Color = Ui.Hex(_color), RateCents = cents,
                Active = active.Checked,
            };
            // A name clashes only within the same contract, trimmed and ignoring case, and never
            // with the project itself: "Website" and " website " clash.
            if (existing.Any(p => p.Id != changed.Id && p.ContractId == changed.ContractId
                && string.Equals(p.Name.Trim(), changed.Name, StringComparison.CurrentCultureIgnoreCase)))
            {
                Dialogs.Warn(this, "The contract has a project of that name already.");
                return;
            }
            // OK is disabled while the save is awaited, so a second click cannot save twice. The
            // finally block enables it again even if the save throws.
            ok.Enabled = false;
            try { if (await _save(changed)) DialogResult = DialogResult.OK; }
            finally { ok.Enabled = true; }
        };
        Ui.EndInit(this);
    }
}
