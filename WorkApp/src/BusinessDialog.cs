/*
 * Edits the business details in a form and, on Save, builds an edited copy of the given settings
 * record and hands it to the caller's save delegate. The dialog closes with OK only when that
 * delegate returns true, so a failed save leaves the form open with the user's edits. The
 * invoice-number note is kept current from the prefix and number controls as they change.
 */
using System.Windows.Forms;
using Work.Billing;
using Work.Model;

namespace Work.App;

internal sealed class BusinessDialog : AppForm
{
    public BusinessDialog(BusinessSettings s, bool canSave, Func<BusinessSettings, Task<bool>> save)
    {
        Ui.BeginInit(this, "Business details", 540, 520, true);
        var rows = new Rows(this, label: 120);
        var name = rows.Add("Business name", Ui.NewText(text: s.BusinessName), 370);
        // Stored text uses "\n", but a multiline TextBox shows a line break only for "\r\n", so it
        // is converted here and converted back when saving.
        var address = rows.Add("Address", new TextBox
        {
            Multiline = true, AcceptsReturn = true, Text = s.BusinessAddress.Replace("\n", "\r\n", StringComparison.Ordinal),
        }, 370, 66);
        var email = rows.Add("E-mail", Ui.NewText(text: s.BusinessEmail), 370);
        var phone = rows.Add("Phone", Ui.NewText(text: s.BusinessPhone), 200);
        var taxLabel = rows.Add("Tax number is a", Ui.NewText(text: s.TaxNumberLabel), 140);
        // Placed to the right of the label field rows.Add returned, so both tax fields share that
        // row.
        var tax = new TextBox { Text = s.TaxNumber, Location = new Point(taxLabel.Right + 8, taxLabel.Top), Width = 220 };
        Controls.Add(tax);
        rows.Note("GST/HST No. 123456789RT0001, VAT No. ...: printed under your address.");
        var prefix = rows.Add("Invoice numbers", Ui.NewText(text: s.InvoicePrefix), 80);
        // NumericUpDown throws when Value is set below Minimum, so a stored number of 0 or less is
        // shown as 1.
        var next = new NumericUpDown { Minimum = 1, Maximum = 99999999, Value = Math.Max(1, s.NextInvoiceNumber), Location = new Point(prefix.Right + 8, prefix.Top), Width = 100 };
        Controls.Add(next);
        var example = Ui.NewNote("", next.Right + 10, next.Top + 3, 150, 20);
        Controls.Add(example);
        // With prefix "INV-" and number 42 the note reads "the next is INV-0042". The "0000"
        // format pads to at least four digits, so 123456 is shown unpadded.
        void Example() => example.Text = "the next is " + prefix.Text +
            ((long)next.Value).ToString("0000", System.Globalization.CultureInfo.InvariantCulture);
        prefix.TextChanged += (_, _) => Example();
        next.ValueChanged += (_, _) => Example();
        // Run once so the note is filled before any edit raises an event.
        Example();
        var currency = rows.Add("Currency", new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, Text = s.DefaultCurrency },
            80);
        // DropDown style also accepts a code typed outside this list. Save trims and upper-cases
        // it, so " usd" is stored as "USD".
        currency.Items.AddRange(["CAD", "USD", "EUR", "GBP", "AUD", "NZD"]);
        rows.Note("The currency a new contract starts with.");
        var footer = rows.Add("Invoice footer", new TextBox
        {
            Multiline = true, AcceptsReturn = true, Text = s.InvoiceFooter.Replace("\n", "\r\n", StringComparison.Ordinal),
        }, 370, 50);
        // When saving is not allowed, the buttons move 26 lower to leave room for the note added
        // below.
        var (ok, _) = Ui.OkCancel(this, "Save", rows.Y + (canSave ? 0 : 26));
        ok.Visible = canSave;
        // None keeps the click from closing the form; the handler sets DialogResult itself after a
        // successful save.
        ok.DialogResult = DialogResult.None;
        if (!canSave)
            rows.Note("Only an administrator changes these.");

        ok.Click += async (_, _) =>
        {
            // Disabled while the save is awaited so a second click cannot start another. It is
            // enabled again afterwards so a failed save can be retried.
            ok.Enabled = false;
            var edited = s with
            {
                BusinessName = name.Text.Trim(),
                BusinessAddress = address.Text.Replace("\r\n", "\n", StringComparison.Ordinal).Trim(),
                BusinessEmail = email.Text.Trim(),
                BusinessPhone = phone.Text.Trim(),
                TaxNumberLabel = taxLabel.Text.Trim(),
                TaxNumber = tax.Text.Trim(),
                InvoicePrefix = prefix.Text,
                NextInvoiceNumber = (long)next.Value,
                DefaultCurrency = currency.Text.Trim().ToUpperInvariant(),
                InvoiceFooter = footer.Text.Replace("\r\n", "\n", StringComparison.Ordinal).Trim(),
            };
            if (await save(edited)) DialogResult = DialogResult.OK;
            ok.Enabled = true;
        };
        Ui.EndInit(this);
    }
}
