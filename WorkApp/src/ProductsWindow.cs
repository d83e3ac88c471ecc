/*
 * Lists products with price and tax columns and adds, changes or deletes them through the store.
 * All three buttons are enabled only when the store grants "projects.manage". LoadAsync reads the
 * default currency before the products, and Cells formats each price in it. PricedDialog is a form
 * for a name, an amount and a tax that checks the entries and passes the parsed values to a save
 * delegate.
 */
using System.Windows.Forms;
using Work.Billing;
using Work.Model;
using Work.Storage;

namespace Work.App;

internal sealed class ProductsWindow : ListWindow<Product>
{
    private readonly IWorkStore _store;
    /// <summary>
    /// Set by LoadAsync and read by Cells, so prices are formatted in the currency read at the last
    /// load.
    /// </summary>
    private string _currency = "";

    public ProductsWindow(IWorkStore store)
        : base("Products", 700, 420, ("Product", 280), ("Price", 110), ("Tax", 140))
    {
        _store = store;
        var edit = store.Can("projects.manage");
        AddButton("Add...", () => EditAsync(null), enabled: edit);
        AddButton("Change...", () => EditAsync(Selected), selectionRequired: true, enabled: edit);
        AddButton("Delete", DeleteAsync, selectionRequired: true, enabled: edit);
        Done();
    }

    protected override async Task<IReadOnlyList<Product>> LoadAsync()
    {
        _currency = (await _store.SettingsAsync()).DefaultCurrency;
        return await _store.ProductsAsync();
    }

    protected override string[] Cells(Product p) =>
        [p.Name, Money.Format(p.PriceCents, _currency), ServicesWindow.TaxCell(p.TaxName, p.TaxPercent)];

    protected override bool Same(Product a, Product b) => a.Id == b.Id;

    private async Task EditAsync(Product? product)
    {
        // A null product becomes a new Product whose Id of 0 marks it as new: its title reads "New
        // product" and its price box starts empty.
        var start = product ?? new Product();
        Product? saved = null;
        using var dialog = new PricedDialog(
            start.Id == 0 ? "New product" : start.Name, "Price",
            start.Id == 0 ? null : start.PriceCents, start.Name,
            start.TaxName, start.TaxPercent,
            "What one of it is billed at, in the currency of the contract it is on.",
            (name, cents, taxName, taxPercent) => Dialogs.Try(this, async () =>
            {
                saved = await _store.SaveProductAsync(start with { Name = name, PriceCents = cents, TaxName = taxName, TaxPercent = taxPercent });
            }));
        if (dialog.ShowDialog(this) == DialogResult.OK && saved is not null)
        {
            // Copied to a local that is known not to be null for the reload predicate, which
            // reselects the saved product by Id.
            var kept = saved;
            Changed = true;
            await ReloadAsync(p => p.Id == kept.Id);
        }
    }

    private async Task DeleteAsync()
    {
        // Binds Selected once to p, and returns if nothing is selected or the user does not
        // confirm.
        if (Selected is not { } p || !Dialogs.Confirm(this,
            $"Delete the product {p.Name}? The lines already made of it keep its name, price and tax."))
            return;
        if (await Dialogs.Try(this, () => _store.DeleteProductAsync(p.Id)))
        {
            Changed = true;
            await ReloadAsync();
        }
    }
}

internal sealed class PricedDialog : AppForm
{
    /// <summary>
    /// A null cents shows an empty amount box, as for a new item. The title, amount label and note
    /// vary with the caller.
    /// </summary>
    public PricedDialog(string title, string amountLabel, long? cents, string name, string? taxName, decimal? taxPercent, string note,
        Func<string, long, string?, decimal?, Task<bool>> save)
    {
        Ui.BeginInit(this, title, 440, 220, true);
        var rows = new Rows(this, label: 90);
        var nameBox = rows.Add("Name", Ui.NewText(text: name), 310);
        var amount = rows.Add(amountLabel, Ui.NewText(text: cents is { } c ? Money.Plain(c) : ""), width: 90);
        rows.Note(note);
        var tax = rows.Add("Tax", Ui.NewText(text: Taxes.Format(taxName, taxPercent)), width: 130);
        rows.Note("Empty: the contract's taxes. 0: not taxed. Or a tax of its own instead of the contract's: PST 7.", 34);
        var (ok, _) = Ui.OkCancel(this, "Save", rows.Y);
        ok.DialogResult = DialogResult.None;
        ok.Click += async (_, _) =>
        {
            // An amount Money.Parse cannot read gives a warning and leaves the dialog open.
            if (Money.Parse(amount.Text) is not { } cents)
            {
                Dialogs.Warn(this, "The " + amountLabel.ToLowerInvariant() + " is not an amount: 125.00.");
                return;
            }
            // The note above gives the accepted forms: empty for the contract's taxes, 0 for none,
            // or a name and percentage such as PST 7.
            if (!Taxes.TryParse(tax.Text, out var taxName, out var taxPercent))
            {
                Dialogs.Warn(this, "Write the tax as its name and its percentage (PST 7), 0 for none, or leave it empty for the contract's taxes.");
                return;
            }
            // Disabled while the save is awaited, and enabled again so a failed save can be
            // retried.
            ok.Enabled = false;
            if (await save(nameBox.Text.Trim(), cents, taxName, taxPercent))
                DialogResult = DialogResult.OK;
            ok.Enabled = true;
        };
        Ui.EndInit(this);
    }
}
