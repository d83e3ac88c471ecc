/*
 * Edits the invoice templates held in memory and writes them to the business settings on Save.
 * OnShown reads the settings and fills _templates, whose order matches the list box; choosing an
 * entry runs Fill, which copies that template into the fields while _filling is set. Every field's
 * change event runs Changed, which rebuilds the selected template from the fields through Read and
 * puts it back in place, so switching entries loses nothing. Save reads the settings again and
 * stores every template that differs from the program's standard. Without the settings permission
 * nothing can be added, deleted, edited or saved.
 */
using System.Drawing.Imaging;
using Work.Billing;
using Work.Model;
using Work.Pdf;
using Work.Storage;
using Work.Time;

namespace Work.App;

/// <summary>The invoice templates contracts choose from: made, changed and deleted here, kept in the business
/// settings when saved. Without the right to change the settings they are only shown.</summary>
internal sealed class InvoiceDesignerWindow : AppForm
{
    private readonly IWorkStore _store;
    /// <summary>
    /// The working copy of the templates; an index here is the same index in _list.
    /// </summary>
    private readonly List<InvoiceTemplate> _templates = [];
    private readonly ListBox _list = new() { IntegralHeight = false, Location = new Point(14, 14), Size = new Size(186, 538) };
    private readonly Panel _edit = new() { Location = new Point(206, 0), Size = new Size(694, 590) };
    private readonly TextBox _name, _accent, _ink, _muted, _band;
    private readonly ComboBox _page, _font, _place;
    private readonly NumericUpDown _size, _logoWidth;
    private readonly Label _logoNote;
    private readonly CheckBox _entries, _times, _taxNumber, _pageNumbers;
    private readonly CheckedListBox _parts = new() { Location = new Point(360, 36), Size = new Size(318, 134), CheckOnClick = true, IntegralHeight = false };
    private readonly DataGridView _labels = new()
    {
        Location = new Point(360, 232), Size = new Size(318, 350), AllowUserToAddRows = false, AllowUserToDeleteRows = false,
        AllowUserToResizeRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
    };
    private readonly Button _save;
    /// <summary>
    /// The logo as base64 JPEG text, as Logo makes it; empty means no logo.
    /// </summary>
    private string _logo = "";
    /// <summary>
    /// The settings as read when the window opened, used only for the sample invoice; SaveAsync
    /// reads them afresh.
    /// </summary>
    private BusinessSettings _business = new();
    /// <summary>
    /// Set while the code itself changes the list or the fields, so their change events neither
    /// refill the fields nor rewrite the template.
    /// </summary>
    private bool _filling;

    public InvoiceDesignerWindow(IWorkStore store)
    {
        _store = store;
        // Read once here for the buttons; OnShown asks again before enabling the editor and Save.
        bool canSave = store.Can(Permissions.SettingsManage);
        Ui.BeginInit(this, "Invoice designer", 900, 640);
        Controls.Add(_list);
        Controls.Add(_edit);
        Button add = Ui.NewButton("Add", 14, 560, 90), delete = Ui.NewButton("Delete", 110, 560, 90);
        add.Enabled = delete.Enabled = canSave;
        Controls.AddRange([add, delete]);

        var rows = new Rows(_edit, 90);
        _name = rows.Add("Name", Ui.NewText(), 220);
        _page = rows.Add("Page", Choice("Letter", "A4"), 100);
        _font = rows.Add("Font", Choice("Helvetica", "Courier"), 100);
        _size = rows.Add("Text size", new NumericUpDown { Minimum = 7, Maximum = 14, DecimalPlaces = 1, Increment = 0.5m }, 60);
        // Each colour box is given the standard colour so its swatch can show what prints when the
        // text is not a colour.
        _accent = Colour(rows, "Accent", InvoiceTemplate.Standard.Accent);
        _ink = Colour(rows, "Text", InvoiceTemplate.Standard.Ink);
        _muted = Colour(rows, "Muted text", InvoiceTemplate.Standard.Muted);
        _band = Colour(rows, "Bands", InvoiceTemplate.Standard.Band);
        Button picture = rows.Add("Logo", Ui.NewButton("Picture...", 0, 0), 90), none = Ui.NewButton("None", picture.Right + 6, picture.Top, 60);
        // Narrow enough to end before the wording grid; a longer note takes two lines beside the buttons.
        _logoNote = Ui.NewNote("", none.Right + 8, picture.Top - 1, 80, 30);
        _logoNote.TextAlign = ContentAlignment.MiddleLeft;
        _edit.Controls.AddRange([none, _logoNote]);
        _logoWidth = rows.Add("Logo width", new NumericUpDown { Minimum = 20, Maximum = 300 }, 60);
        // Not one of the rows: it sits beside the logo width, on the same line.
        _place = Choice("At the left", "At the right");
        _place.Location = new Point(_logoWidth.Right + 8, _logoWidth.Top);
        _place.Width = 110;
        _edit.Controls.Add(_place);
        rows.Y += 4;
        _entries = rows.Check("Show each entry under its project", true);
        _times = rows.Check("Show the entries' clock times", true);
        _taxNumber = rows.Check("Show the tax number", true);
        _pageNumbers = rows.Check("Number the pages", true);
        rows.Note("Colours are written #RRGGBB. A logo is kept as a JPEG in the template; any width is at most a "
            + "third of the page.", 48, 330);

        _edit.Controls.Add(Ui.NewLabel("Parts, in their order (ticked ones are printed)", 360, 12));
        _edit.Controls.Add(_parts);
        Button up = Ui.NewButton("Up", 360, 176, 70), down = Ui.NewButton("Down", 436, 176, 70);
        _edit.Controls.AddRange([up, down]);
        _edit.Controls.Add(Ui.NewLabel("Wording (blank keeps the standard words)", 360, 208));
        _labels.Columns.Add("standard", "Standard");
        _labels.Columns.Add("own", "On this template");
        _labels.Columns[0].ReadOnly = true;
        // Each row carries its label key in Tag; Fill and Read find the template's wording through
        // it, column 0 showing the standard words and column 1 the template's own.
        foreach (var (key, text) in InvoiceTemplate.DefaultLabels)
            _labels.Rows[_labels.Rows.Add(text, "")].Tag = key;
        _edit.Controls.Add(_labels);
        // Stays off until OnShown has loaded the templates and confirmed the permission.
        _edit.Enabled = false;

        var preview = Ui.NewButton("Preview", 220, 600, 100);
        Controls.Add(preview);
        (_save, _) = Ui.OkCancel(this, "Save");
        _save.DialogResult = DialogResult.None;
        _save.Enabled = false;
        _save.Visible = canSave;

        _list.SelectedIndexChanged += (_, _) =>
        {
            // Relist clears and refills the list under _filling, then sets the selection with the
            // flag off, so Fill runs once, for the final selection.
            if (!_filling && _list.SelectedIndex >= 0) Fill(_templates[_list.SelectedIndex]);
        };
        _name.TextChanged += (_, _) => Changed();
        foreach (var combo in new[] { _page, _font, _place }) combo.SelectedIndexChanged += (_, _) => Changed();
        foreach (var number in new[] { _size, _logoWidth }) number.ValueChanged += (_, _) => Changed();
        foreach (var box in new[] { _entries, _times, _taxNumber, _pageNumbers }) box.CheckedChanged += (_, _) => Changed();
        // The box is ticked after the event, so the template is read once it has been.
        _parts.ItemCheck += (_, _) => BeginInvoke(new Action(Changed));
        // This fires only when a cell edit is committed, which is why Preview and SaveAsync call
        // EndEdit first.
        _labels.CellValueChanged += (_, _) => Changed();
        up.Click += (_, _) => Move(-1);
        down.Click += (_, _) => Move(1);
        picture.Click += (_, _) => PickLogo();
        // Clears the logo; Read then stores an empty Logo and LogoNote shows none.
        none.Click += (_, _) => { _logo = ""; Changed(); };
        add.Click += (_, _) =>
        {
            // A new template starts as a copy of the one shown, under a new name and id.
            var copied = _list.SelectedIndex >= 0 ? _templates[_list.SelectedIndex] : InvoiceTemplate.Standard;
            // The id is "t" followed by the first ten hex digits of a new Guid; every other
            // setting is kept from the copied template, and the copy is added last and selected.
            _templates.Add(copied with { Id = "t" + Guid.NewGuid().ToString("N")[..10], Name = "New template" });
            Relist(_templates.Count - 1);
        };
        delete.Click += (_, _) =>
        {
            if (_list.SelectedIndex < 0) return;
            int at = _list.SelectedIndex;
            _templates.RemoveAt(at);
            // Deleting the standard after changing it brings back the program's own.
            if (!_templates.Any(t => t.Id == InvoiceTemplate.StandardId)) _templates.Insert(0, InvoiceTemplate.Standard);
            // Deleting the last entry selects the one that is now last.
            Relist(Math.Min(at, _templates.Count - 1));
        };
        preview.Click += (_, _) =>
        {
            // Commits a wording cell still being typed in, so Changed has taken it into the
            // template before it is read.
            _labels.EndEdit();
            if (_list.SelectedIndex < 0) return;
            var template = _templates[_list.SelectedIndex];
            // The sample uses the business header read when the window opened.
            var (invoice, data) = Sample(_business);
            using var window = new InvoicePreviewWindow(template.Name + " - a sample invoice", invoice, data, template);
            window.ShowDialog(this);
        };
        _save.Click += async (_, _) => await SaveAsync();
        Ui.EndInit(this);
    }

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // When Try does not report success the list stays empty and the editor stays disabled.
        if (!await Dialogs.Try(this, async () => _business = await _store.SettingsAsync())) return;
        _templates.AddRange(InvoiceTemplate.All(_business.InvoiceTemplates));
        Relist(0);
        // Asked again here so the editor opens only once the templates are loaded.
        _edit.Enabled = _save.Enabled = _store.Can(Permissions.SettingsManage);
    }

    private static ComboBox Choice(params string[] items)
    {
        // DropDownList allows only the listed items, so Fill and Read can treat index 0 and 1 as
        // the two stored values.
        var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        box.Items.AddRange(items);
        return box;
    }

    /// <summary>A colour's #RRGGBB box, with a swatch beside it that opens the colour picker. The swatch shows
    /// the colour as the template reads it, so what does not read as one shows the standard colour it prints.</summary>
    private TextBox Colour(Rows rows, string label, string standard)
    {
        var text = rows.Add(label, Ui.NewText(), 80);
        var swatch = Ui.NewButton("", text.Right + 6, text.Top - 2, 40);
        swatch.FlatStyle = FlatStyle.Flat;
        _edit.Controls.Add(swatch);
        text.TextChanged += (_, _) =>
        {
            // The text is parsed with the standard colour as its fallback, and that standard
            // itself falls back to black if it does not parse.
            swatch.BackColor = ScreenCanvas.Colour(InvoiceTemplate.Color(text.Text, InvoiceTemplate.Color(standard, Rgb.Black)));
            Changed();
        };
        swatch.Click += (_, _) =>
        {
            using var pick = new ColorDialog { Color = Ui.Hex(text.Text.Trim()), FullOpen = true };
            // Only an OK writes the box, and its TextChanged then updates the swatch and the
            // template.
            if (pick.ShowDialog(this) == DialogResult.OK) text.Text = Ui.Hex(pick.Color);
        };
        return text;
    }

    private void Relist(int select)
    {
        // Clearing the items moves the selection, and without the flag that would run Fill on an
        // index that no longer matches.
        _filling = true;
        _list.Items.Clear();
        _list.Items.AddRange([.. _templates.Select(t => (object)t.Name)]);
        _filling = false;
        // The list was just cleared, so this always changes the selection and runs Fill.
        _list.SelectedIndex = select;
    }

    private void Fill(InvoiceTemplate t)
    {
        _filling = true;
        _name.Text = t.Name;
        // Any page size other than "a4" shows as Letter, and any font other than "courier" as
        // Helvetica.
        _page.SelectedIndex = t.PageSize == "a4" ? 1 : 0;
        _font.SelectedIndex = t.Font == "courier" ? 1 : 0;
        // NumericUpDown.Value throws outside its Minimum and Maximum, so stored values are
        // clamped: a size of 20 shows as 14, and Read then writes 14 once any field changes.
        _size.Value = (decimal)Math.Clamp(t.TextSize, 7f, 14f);
        (_accent.Text, _ink.Text, _muted.Text, _band.Text) = (t.Accent, t.Ink, t.Muted, t.Band);
        _logo = t.Logo;
        _logoWidth.Value = (decimal)Math.Clamp(t.LogoWidth, 20f, 300f);
        _place.SelectedIndex = t.LogoPlace == "right" ? 1 : 0;
        (_entries.Checked, _times.Checked, _taxNumber.Checked, _pageNumbers.Checked) = (t.ShowEntries, t.ShowEntryTimes, t.ShowTaxNumber, t.ShowPageNumbers);
        // The template's parts first, in its order, then the ones it leaves out.
        // Mono does not repaint the ticks of a refilled list unless the refill is one update.
        _parts.BeginUpdate();
        _parts.Items.Clear();
        // Repeats and unknown keys are dropped, then the remaining parts follow in their standard
        // order. Example: Blocks [b, a, b, x] with parts [a, b, c] lists b, a, c.
        foreach (var part in t.Blocks.Distinct().Where(InvoiceTemplate.Parts.All.Contains).Concat(InvoiceTemplate.Parts.All.Except(t.Blocks)))
            _parts.Items.Add(new Part(part), t.Has(part));
        _parts.EndUpdate();
        foreach (DataGridViewRow row in _labels.Rows)
            row.Cells[1].Value = t.Labels.GetValueOrDefault((string)row.Tag, "");
        _filling = false;
        LogoNote();
    }

    /// <summary>The template as the fields have it.</summary>
    private InvoiceTemplate Read() => _templates[_list.SelectedIndex] with
    {
        Name = _name.Text.Trim(),
        PageSize = _page.SelectedIndex == 1 ? "a4" : "letter",
        Font = _font.SelectedIndex == 1 ? "courier" : "helvetica",
        TextSize = (float)_size.Value,
        Accent = _accent.Text.Trim(),
        Ink = _ink.Text.Trim(),
        Muted = _muted.Text.Trim(),
        Band = _band.Text.Trim(),
        Logo = _logo,
        LogoWidth = (float)_logoWidth.Value,
        LogoPlace = _place.SelectedIndex == 1 ? "right" : "left",
        Blocks = [.. _parts.CheckedItems.Cast<Part>().Select(p => p.Key)],
        ShowEntries = _entries.Checked,
        ShowEntryTimes = _times.Checked,
        ShowTaxNumber = _taxNumber.Checked,
        ShowPageNumbers = _pageNumbers.Checked,
        Labels = _labels.Rows.Cast<DataGridViewRow>().Where(r => $"{r.Cells[1].Value}".Trim().Length > 0)
            .ToDictionary(r => (string)r.Tag, r => $"{r.Cells[1].Value}".Trim()),
    };

    /// <summary>Every change is kept in the list at once; nothing is stored until Save.</summary>
    private void Changed()
    {
        // Ignores changes the code makes itself and changes made while nothing is selected.
        if (_filling || _list.SelectedIndex < 0) return;
        int at = _list.SelectedIndex;
        _templates[at] = Read();
        LogoNote();
        // The list text is rewritten only when the name really changed.
        if ((string)_list.Items[at] == _templates[at].Name) return;
        // Replacing a list item can move the selection; the flag keeps that from refilling the
        // fields halfway.
        _filling = true;
        _list.Items[at] = _templates[at].Name;
        _filling = false;
    }

    /// <summary>
    /// Three results: "none" with no logo; the pixel size when the bytes decode and
    /// PdfDocument.PictureSize reads them; otherwise the warning text. The standard template is
    /// used only as a carrier for LogoBytes.
    /// </summary>
    private void LogoNote() => _logoNote.Text = _logo.Length == 0 ? "none"
        : (InvoiceTemplate.Standard with { Logo = _logo }).LogoBytes() is { } bytes && PdfDocument.PictureSize(bytes) is { } size
            ? $"{size.Width} x {size.Height} px" : "not a picture it prints";

    private void Move(int by)
    {
        int at = _parts.SelectedIndex, to = at + by;
        // Moving the top part up (to = -1) or the bottom one down does nothing.
        if (at < 0 || to < 0 || to >= _parts.Items.Count) return;
        // Removing an item loses its tick, so it is read first and set again at the new place.
        bool on = _parts.GetItemChecked(at);
        object part = _parts.Items[at];
        _filling = true;
        _parts.Items.RemoveAt(at);
        _parts.Items.Insert(to, part);
        _parts.SetItemChecked(to, on);
        _parts.SelectedIndex = to;
        _filling = false;
        // One Changed after the move stores the new order in the template.
        Changed();
    }

    /// <summary>A picture file, flattened on white and made at most 600 pixels wide, kept as a JPEG.</summary>
    private void PickLogo()
    {
        using var dialog = new OpenFileDialog { Filter = "Pictures (*.png;*.jpg;*.jpeg;*.bmp;*.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            _logo = Logo(dialog.FileName);
            Changed();
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or OutOfMemoryException or UnauthorizedAccessException)
        {
            Dialogs.Error(this, "That picture could not be read: " + ex.Message);
        }
    }

    private static string Logo(string file)
    {
        using var source = Image.FromFile(file);
        // The scale never exceeds 1, so narrow pictures keep their size: 1200 x 400 becomes 600 x
        // 200, while 300 x 100 stays as it is.
        float scale = Math.Min(1f, 600f / source.Width);
        // At least one pixel each way, so a very flat picture (6000 x 5 scaled by 0.1 gives height
        // 0) still makes a bitmap.
        using var flat = new Bitmap(Math.Max(1, (int)(source.Width * scale)), Math.Max(1, (int)(source.Height * scale)));
        using (var g = Graphics.FromImage(flat))
        {
            // JPEG keeps no transparency, so transparent areas are painted white first rather than
            // left to the encoder.
            g.Clear(Color.White);
            g.DrawImage(source, 0, 0, flat.Width, flat.Height);
        }
        return Convert.ToBase64String(Jpeg(flat, 90));
    }

    private async Task SaveAsync()
    {
        _labels.EndEdit();
        // Read trims the name, so a name of spaces counts as empty too.
        if (_templates.Any(t => t.Name.Length == 0))
        {
            Dialogs.Warn(this, "Give each template a name: contracts choose them by it.");
            return;
        }
        // Kept off while saving so a second click cannot start another save.
        _save.Enabled = false;
        // The standard in its stored JSON form, to compare each template against.
        string standard = InvoiceTemplate.Standard.ToJson().ToJsonString();
        // The settings are read again so the invoice numbering, which may have moved on since the window
        // opened, is not set back. The program's own standard, unchanged, is not stored.
        if (await Dialogs.Try(this, async () => await _store.SaveSettingsAsync((await _store.SettingsAsync()) with
            {
                InvoiceTemplates = [.. _templates.Where(t => t.ToJson().ToJsonString() != standard)],
            })))
            DialogResult = DialogResult.OK;
        // Turned back on whether or not storing worked; after a success DialogResult OK closes the
        // window.
        _save.Enabled = true;
    }

    /// <summary>An invoice to show a template with: two days of work, an item and a tax, from the business's
    /// own header.</summary>
    internal static (Invoice Invoice, InvoiceData Data) Sample(BusinessSettings business)
    {
        // A fourteen-day period ending today, e.g. the 1st to the 14th.
        var period = new Period(Clock.Today.AddDays(-13), Clock.Today);
        var contract = new Contract
        {
            Id = 1, Name = "Sample Client Ltd.", Contact = "Pat Lee", Address = "88 Harbour Road\nHalifax NS  B3H 1A1",
            Email = "accounts@client.example", RateCents = 9500, Currency = business.DefaultCurrency, Taxes = [new Tax("GST", 5m)],
            InvoiceNotes = "Payment by e-transfer.",
        };
        // Minutes count from midnight: 540 to 780 is 9:00 to 13:00, four hours, and 570 to 1020 is
        // 9:30 to 17:00, seven and a half.
        Entry Day(int day, int start, int end, string text)
            => new() { Id = day, ProjectId = 1, WorkDate = TimeSplit.Iso(period.Start.AddDays(day)), StartMinute = start, EndMinute = end, Description = text };
        // The rate is 9500 cents an hour, the item two at 18900 cents each, with 5% GST, all in
        // the business's default currency.
        var draft = InvoiceBuilder.Build(contract, [new Project { Id = 1, ContractId = 1, Name = "Website" }],
            [Day(1, 540, 780, "Planned the new checkout pages with the sales team."), Day(2, 570, 1020, "Built the checkout pages and tried the payment provider's callbacks.")],
            business, period, Clock.Today,
            [new Item { Id = 1, ContractId = 1, WorkDate = TimeSplit.Iso(period.End), Kind = "fixed", Name = "Barcode scanner", RateCents = 18900, Quantity = 2 }]);
        // The invoice is numbered with the business's own prefix followed by "0001", and given a
        // summary to show.
        return (draft.Invoice with { Number = business.InvoicePrefix + "0001" },
            draft.Data with { Summary = "The new checkout went live in the second week, and orders now reach the warehouse within a minute." });
    }

    /// <summary>The picture as JPEG bytes, at a quality from 0 to 100.</summary>
    public static byte[] Jpeg(Bitmap picture, int quality)
    {
        // First throws InvalidOperationException if no JPEG encoder is installed.
        var codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
        using var options = new EncoderParameters(1);
        // The quality parameter takes a long, hence the cast.
        options.Param[0] = new EncoderParameter(Encoder.Quality, (long)quality);
        using var memory = new MemoryStream();
        picture.Save(memory, codec, options);
        return memory.ToArray();
    }

    /// <summary>
    /// Wraps a part key so the checked list shows its description while Read gets the key back.
    /// </summary>
    private sealed record Part(string Key)
    {
        public override string ToString() => InvoiceTemplate.Parts.Describe(Key);
    }
}
