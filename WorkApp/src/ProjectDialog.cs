using Work.Billing;
using Work.Model;
using Work.Storage;

namespace Work.App;

/// <summary>
/// Project creation and editing: the name, the contract, the colour, an
/// optional own hourly rate and the active flag.
/// </summary>
internal sealed partial class ProjectDialog : AppForm
{
    /// <summary>
    /// The colours handed to new projects in turn.
    /// </summary>
    public static readonly string[] Palette =
    {
        "#2196F3", "#4CAF50", "#FF9800", "#9C27B0", "#F44336", "#00BCD4",
        "#8BC34A", "#FFC107", "#3F51B5", "#E91E63", "#009688", "#795548",
    };

    private readonly Func<Project, Task<bool>> _save;

    private Color _color;

    /// <summary>
    /// Runs the dialog and returns the project as saved, or <c>null</c> when
    /// the dialog is cancelled or the save fails.
    /// </summary>
    /// <param name="contractId">
    /// When no <paramref name="project"/> is given, the contract the new
    /// project should start in instead of the first active one.
    /// </param>
    public static async Task<Project?> EditAsync(
        IWin32Window owner, IWorkStore store, Project? project,
        IReadOnlyList<Contract> contracts, IReadOnlyList<Project> existing,
        long? contractId
    )
    {
        Project? saved = null;
        // A new project gets the contract asked for, else the first active contract, else the
        // first contract; with an empty contract list this throws. Its colour cycles through the
        // palette by how many projects exist, so the thirteenth project gets the first colour
        // again.
        using var dialog = new ProjectDialog(
            project ?? new Project
            {
                ContractId = contractId ?? contracts.FirstOrDefault(c => c.Active)?.Id ?? contracts[0].Id,
                Color = Palette[existing.Count % Palette.Length],
            },
            contracts,
            existing,
            async changed =>
                await Dialogs.Try(owner, async () => saved = await store.SaveProjectAsync(changed))
        );

        // The save runs from inside the modal dialog; saved stays null unless a save completed, so
        // a cancel or a failed save returns null.
        dialog.ShowDialog(owner);
        await Task.CompletedTask;
        return saved;
    }

    /// <summary>
    /// Wraps a contract so a combo box lists it by name.
    /// </summary>
    private sealed record ContractChoice(Contract Contract)
    {
        public override string ToString() => Contract.Name;
    }
}
