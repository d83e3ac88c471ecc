/*
 * Builds a two-column modal editor for one contract: the left column for whom it bills, the right
 * for rate, taxes, billing period, workdays and invoice options. The constructor fills each
 * control from the given contract, turning stored forms (bare newlines, cents, day-digit strings,
 * an empty template id) into editable text. On Save, the click handler checks the rate and the
 * taxes and rebuilds the contract with those conversions reversed. It then awaits the supplied
 * save callback, and the form closes with OK only when that callback returns true.
 */
using System.Linq;
using Work.Model;

namespace Work.App;

/// <summary>
/// Who the work is done for, and at what: the people it bills, its rate, and how it is billed.
/// </summary>
internal sealed class ContractDialog : AppForm
{
    /// <summary>
    /// Edits a copy: the given contract is only replaced through a with-expression, and nothing is
    /// stored unless save returns true.
    /// </summary>
    public ContractDialog(Contract c, bool canSave, Func<Contract, Task<bool>> save,
        IReadOnlyList<Work.Pdf.InvoiceTemplate>? templates = null)
    {
        // Choices holds the templates offered under Invoice look, and a null argument is treated
        // as an empty list. Both the initial selection and the save index into this same list.
        var choices = Work.Pdf.InvoiceTemplate.All(templates ?? []);
        // An id of 0 marks a contract not yet stored, which gets a generic title instead of its
        // name.
        Ui.BeginInit(this, c.Id == 0 ? "New contract" : c.Name, 900, 500, resizable: true);
        var rows = new Rows(this, label: 90);

        rows.Heading("Billed to");
        var name = rows.Add("Name", Ui.NewText(text: c.Name));
        var contact = rows.Add("Contact", Ui.NewText(text: c.Contact));
        var email = rows.Add("E-mail", Ui.NewText(text: c.Email));
        rows.Note("Where its invoices are sent. Several addresses: separate them with commas.", margin: 380);
        // The model keeps bare "\n" line breaks; the text box needs "\r\n", and the save converts
        // them back.
        var address = rows.Add("Address", new TextBox
        {
            Multiline = true,
            AcceptsReturn = true,
            Text = c.Address.Replace("\n", "\r\n", StringComparison.Ordinal)
        }, height: 70);
        var notes = rows.Add("Invoice notes", new TextBox
        {
            Multiline = true,
            AcceptsReturn = true,
            ScrollBars = ScrollBars.Vertical,
            Text = c.InvoiceNotes.Replace("\n", "\r\n", StringComparison.Ordinal)
        }, height: 80);
        rows.Note("Printed on each of its invoices: a purchase order, how to pay.", 30, 380);
        var active = rows.Check("Active (new time can be logged to it)", c.Active);

        // A second column of rows to the right of the first, whose Y grows on its own; the buttons
        // later go below whichever column ends lower.
        var billing = new Rows(this, 110, 410);
        billing.Heading("Billing");
        // The rate is kept in whole cents and shown as plain text; the save reads it back with
        // Money.Parse, which may reject it.
        var rate = billing.Add("Hourly rate", Ui.NewText(text: Work.Billing.Money.Plain(c.RateCents)), 90);
        var currency = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown,
            Location = new Point(rate.Right + 8, rate.Top), Width = 70, Text = c.Currency };
        currency.Items.AddRange(["CAD", "USD", "EUR", "GBP", "AUD", "NZD"]);
        Controls.Add(currency);

        var taxes = billing.Add("Taxes", new TextBox
        {
            Multiline = true,
            AcceptsReturn = true,
            Text = string.Join("\r\n", c.Taxes.Select(t =>
                $"{t.Name} {t.Percent.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}"))
        }, 150, 54);
        Controls.Add(Ui.NewNote("One a line: GST 5\r\nPST 7", taxes.Right + 8, taxes.Top, width: 110, height: 40));
        var terms = billing.Add("Payment terms", new NumericUpDown
        {
            Minimum = 0,
            Maximum = 365,
            Value = c.TermsDays
        }, 70);
        Controls.Add(Ui.NewLabel("days after the invoice", terms.Right + 8, terms.Top));

        var schedule = billing.Add("Billing period", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 260);
        foreach (var s in Work.Model.Schedules.All)
            schedule.Items.Add(Work.Model.Schedules.Describe(s));
        // An unknown schedule falls back to the first entry rather than leaving the list
        // unselected.
        schedule.SelectedIndex = Math.Max(0, Work.Model.Schedules.All.ToList().IndexOf(c.Schedule));
        var anchor = billing.Add("Periods begin", new DateTimePicker
        {
            Format = DateTimePickerFormat.Short,
            Value = DateTime.ParseExact(c.AnchorDate, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture)
        }, 120);
        var anchorNote = Ui.NewNote("the first day of one of them", anchor.Right + 8, anchor.Top + 3,
            width: 230, height: 20);
        Controls.Add(anchorNote);
        // Only the first two billing periods are anchored to a start date; the rest ignore it.
        void EnableAnchor() => anchor.Enabled = anchorNote.Enabled = schedule.SelectedIndex is 0 or 1;
        schedule.SelectedIndexChanged += (_, _) => EnableAnchor();
        EnableAnchor();

        var hours = billing.Add("Hours a day", new NumericUpDown
        {
            Minimum = 0.25M,
            Maximum = 24,
            DecimalPlaces = 2,
            Increment = 0.25M,
            Value = Math.Clamp(c.HoursPerDay, 0.25M, 24)
        }, 70);
        var days = new List<CheckBox>();
        // The day boxes are placed by hand at the column's current Y rather than through Add, so
        // the column's Y has to be advanced by hand afterward.
        var dayTop = billing.Y;
        Controls.Add(Ui.NewLabel("Workdays", billing.Left, dayTop, 110));
        for (var d = 0; d < 7; d++)
        {
            var box = new CheckBox
            {
                Text = DayNames[d],
                Location = new Point(billing.Field + d * 52, dayTop),
                AutoSize = true,
                Checked = c.Workdays.Contains((char)('1' + d))
            };
            Controls.Add(box);
            days.Add(box);
        }
        // Steps past the hand-placed row of day boxes so the following note does not overlap it.
        billing.Y += 30;
        billing.Note("The workdays and the hours a day make the hours a period has available; the holidays are left out.", margin: 476);

        var template = billing.Add("Invoice look", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 260);
        template.Items.AddRange(choices.Select(t => (object)t.Name).ToArray());
        // An empty stored template means the built-in "standard" one, and an id not found in
        // choices falls back to the first entry.
        template.SelectedIndex = Math.Max(0, choices.ToList().FindIndex(t =>
            t.Id == (c.InvoiceTemplate.Length == 0 ? "standard" : c.InvoiceTemplate)));
        billing.Note("The template of its invoices, made in Invoices, Invoice designer.", 20, 476);
        var method = billing.Add("Opens in", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 260);
        method.Items.AddRange(InvoiceMethods.All.Select(InvoiceMethods.Describe).ToArray());
        // An unknown method falls back to the first entry, as the billing period does.
        method.SelectedIndex = Math.Max(0, InvoiceMethods.All.ToList().IndexOf(c.InvoiceMethod));
        billing.Note("The view the window shows it in, as the switch at the top chooses it. Its invoices bill the time, the services and the items alike.", margin: 476);
        var repositories = billing.Add("Repositories", new TextBox
        {
            Multiline = true,
            AcceptsReturn = true,
            ScrollBars = ScrollBars.Vertical,
            WordWrap = false,
            Text = string.Join("\r\n", c.Repositories)
        }, 260, 70);
        billing.Note("One a line: the git repositories of the work, https://github.com/owner/repo or any git address. Their changes are shown on its invoices.", 52, 476);

        // The buttons go below the lower of the two columns.
        var (ok, _) = Ui.OkCancel(this, "Save", Math.Max(rows.Y, billing.Y));
        // Without save permission only the button disappears; the fields can still be edited, but
        // nothing can be stored.
        ok.Visible = canSave;
        // None keeps the form open while saving; it closes only once save reports success.
        ok.DialogResult = DialogResult.None;
        ok.Click += async (_, _) =>
        {
            // A null amount means the rate text could not be read; the warning leaves the form
            // open with every entry kept.
            var amount = Work.Billing.Money.Parse(rate.Text);
            if (amount is null)
            {
                Dialogs.Warn(this, "The hourly rate is not an amount: 125.00.");
                return;
            }
            var taxList = ParseTaxes(taxes.Text);
            if (taxList is null)
            {
                Dialogs.Warn(this, "Write each tax on a line of its own, its name and its percentage: GST 5.");
                return;
            }
            // Fields the expression does not list, such as the id, carry over from the original.
            // Line breaks return to bare "\n", and the checked days become digits in day order, so
            // Mon, Wed and Fri give "135" and none gives "". The standard template is stored as an
            // empty string, and blank repository lines are dropped.
            var changed = c with
            {
                Name = name.Text.Trim(),
                Contact = contact.Text.Trim(),
                Email = email.Text.Trim(),
                Address = address.Text.Replace("\r\n", "\n", StringComparison.Ordinal).Trim(),
                InvoiceNotes = notes.Text.Replace("\r\n", "\n", StringComparison.Ordinal).Trim(),
                Active = active.Checked,
                RateCents = amount.Value,
                Currency = currency.Text.Trim().ToUpperInvariant(),
                Taxes = taxList,
                TermsDays = (int)terms.Value,
                Schedule = Work.Model.Schedules.All[schedule.SelectedIndex],
                AnchorDate = anchor.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                HoursPerDay = hours.Value,
                Workdays = string.Concat(days.Select((d, i) => d.Checked ? ((char)('1' + i)).ToString() : "")),
                InvoiceTemplate = choices[Math.Max(0, template.SelectedIndex)].Id
                    == "standard" ? "" : choices[Math.Max(0, template.SelectedIndex)].Id,
                InvoiceMethod = InvoiceMethods.All[Math.Max(0, method.SelectedIndex)],
                Repositories = [.. repositories.Lines.Select(l => l.Trim()).Where(l => l.Length > 0)]
            };
            // Disabled during the await so a second click cannot save twice.
            ok.Enabled = false;
            // Setting DialogResult closes a modal form, so it closes only on a true result; on
            // false the form stays open for another try, and the finally re-enables Save either
            // way.
            try { if (await save(changed)) DialogResult = DialogResult.OK; }
            finally { ok.Enabled = true; }
        };
        Ui.EndInit(this);
    }

    // One tax a line: a name, a space, and its percentage.
    internal static List<Tax>? ParseTaxes(string text)
    {
        var taxes = new List<Tax>();
        // Splitting on '\n' alone also handles the box's "\r\n" text, because the Trim below
        // removes each line's trailing '\r'.
        foreach (var raw in text.Split('\n'))
        {
            // "PST 7 %" becomes "PST 7": the percent sign is optional.
            var line = raw.Trim().TrimEnd('%').Trim();
            if (line.Length == 0) continue;
            // The last space splits name from percentage, so names may hold spaces: "City tax 1.5"
            // is "City tax" at 1.5.
            var space = line.LastIndexOf(' ');
            // A line with no name or an unreadable percentage rejects the whole list with null; an
            // empty text gives an empty list.
            if (space <= 0 || !decimal.TryParse(line[(space + 1)..].TrimEnd('%'),
                    System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture, out var percent))
                return null;
            // For "GST 5%", the line trims to "GST 5", the last space is at index 3, and GST is
            // added at 5. A line of " 7" trims to "7", has no space, and rejects the whole list.
            taxes.Add(new(line[..space].Trim(), percent));
        }
        return taxes;
    }

    /// <summary>
    /// Labels for the seven boxes, in the order that matches the stored digits '1' through '7'.
    /// </summary>
    private static readonly string[] DayNames = ["Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun"];
}
