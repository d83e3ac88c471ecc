/*
 * Shows the store's contracts as table rows with name, hourly rate, taxes, payment terms, billing
 * schedule and an inactive marker. Add and Delete need the "contracts.manage" permission. A
 * successful save or delete sets Changed and reloads the list.
 */
using System.Linq;
using Work.Model;
using Work.Storage;

namespace Work.App;

internal sealed class ContractsWindow : ListWindow<Contract>
{
    public ContractsWindow(IWorkStore store) : base("Contracts", 860, 420,
        ("Name", 220), ("Rate", 90), ("Taxes", 110), ("Terms", 70), ("Billed", 200), ("", 60))
    {
        _store = store;
        // The permission is read once here; without it the edit button is labelled Details.
        var canManage = store.Can("contracts.manage");
        AddButton("Add...", () => EditAsync(null), false, requires: canManage);
        AddButton(canManage ? "Change..." : "Details...", () => EditAsync(Selected), true);
        AddButton("Delete", DeleteAsync, true, requires: canManage);
        Done();
    }

    private readonly IWorkStore _store;

    protected override Task<IReadOnlyList<Contract>> LoadAsync() => _store.ContractsAsync();

    protected override string[] Cells(Contract c) =>
    [
        c.Name,
        Work.Billing.Money.Format(c.RateCents, c.Currency) + "/h",
        c.Taxes.Count == 0 ? "-" : string.Join(", ", c.Taxes.Select(t =>
            $"{t.Name} {t.Percent.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture)}%")),
        $"Net {c.TermsDays}",
        Work.Model.Schedules.Describe(c.Schedule) +
            (c.InvoiceMethod == "detailed" ? "" : ", " + c.InvoiceMethod),
        c.Active ? "" : "inactive"
    ];

    protected override Color? Colour(Contract item) => item.Active ? null : Ui.Muted;

    protected override bool Same(Contract a, Contract b) => a.Id == b.Id;

    // A new contract arrives with the install's own currency.
    private async Task EditAsync(Contract? contract)
    {
        var settings = await SettingsOrDefault();
        var work = contract ?? new Contract { Currency = settings.DefaultCurrency };
        using var dialog = new ContractDialog(work, _store.Can("contracts.manage"),
            Save, settings.InvoiceTemplates);
        dialog.ShowDialog(this);
    }

    private async Task<BusinessSettings> SettingsOrDefault()
    {
        // When settings fail to load, default settings are used so the dialog still opens.
        try { return await _store.SettingsAsync(); }
        catch (StoreException) { return new BusinessSettings(); }
    }

    private async Task DeleteAsync()
    {
        if (Selected is not { } contract || !Dialogs.Confirm(this,
            $"Delete the contract {contract.Name}?")) return;
        if (await Dialogs.Try(this, () => _store.DeleteContractAsync(contract.Id)))
        {
            Changed = true;
            await ReloadAsync();
        }
    }

    private async Task<bool> Save(Contract changed)
    {
        // Starts as the input so it is always assigned; on success it holds the contract the store
        // returned, whose Id the reload predicate matches.
        var saved = changed;
        // On failure it returns false and leaves Changed unset.
        if (!await Dialogs.Try(this, async () => saved = await _store.SaveContractAsync(changed)))
            return false;
        Changed = true;
        await ReloadAsync(c => c.Id == saved.Id);
        return true;
    }
}
