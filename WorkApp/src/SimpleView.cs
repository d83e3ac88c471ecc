/*
 * Shows a period's lines of one kind, time-billed services or fixed-price items, in an editable
 * grid. The grid sits under an add strip and above a footing with the count and the sum. Show is
 * the only place the rows are rebuilt: it takes the caller's data, keeps only lines of the chosen
 * kind and refills the add strip and the grid. Adding and removing only raise AddRequested,
 * DeleteRequested or ListRequested; an edit goes through Changed, which builds a changed copy of
 * the line, hands it to Save later on the message loop and writes back what is returned. The
 * _filling flag keeps rows written by code from counting as edits, and Render draws a list of
 * lines to a bitmap without using any of the view's state.
 */
using System.Globalization;
using Work.Billing;
using Work.Model;
using Work.Time;

namespace Work.App;

/// <summary>The lines of a period, by time or at a fixed price: what can be added, and a grid in which
/// they are changed in place.</summary>
sealed partial class SimpleView : Panel {
    /// <summary>
    /// Indices into _grid.Columns, in the order the constructor adds them. ItemColumn is the
    /// service or item, and in fixed-price mode TimeColumn holds the quantity and RateColumn the
    /// price.
    /// </summary>
    const int WhoColumn = 0, ContractColumn = 1, ItemColumn = 2, TimeColumn = 3, RateColumn = 4,
        TaxColumn = 5, TotalColumn = 6, RemoveColumn = 7;

    /// <summary>
    /// Names what the add strip adds; Show sets it for the mode.
    /// </summary>
    readonly Label _label = new() { AutoSize = true, Margin = new(0, 7, 6, 0) };
    /// <summary>
    /// The contract new lines go to; Show makes it visible only when no single contract is given.
    /// </summary>
    readonly ComboBox _for = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220, Visible = false };
    /// <summary>
    /// The services or the products to add, depending on the mode.
    /// </summary>
    readonly ComboBox _choice = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 280 };
    readonly Button _add = new() { Text = "Add", Width = 90 };
    /// <summary>
    /// Adds a blank fixed-price line; Show shows it in fixed-price mode only.
    /// </summary>
    readonly Button _other = new() { Text = "Add other", Width = 110 };
    /// <summary>
    /// Guidance text set by Show, empty once there are lines and something to choose.
    /// </summary>
    readonly Label _note = new() { AutoSize = true, ForeColor = Ui.Muted, Margin = new(14, 7, 0, 0) };
    /// <summary>
    /// Raises ListRequested; its text names services or products by mode.
    /// </summary>
    readonly LinkLabel _list = new() { AutoSize = true, Margin = new(10, 7, 0, 0) };
    /// <summary>
    /// Users cannot add or delete rows through the grid itself: both go through the add strip, the
    /// remove column, the menu or the keys, which raise events.
    /// </summary>
    readonly DataGridView _grid = new() {
        Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
        AllowUserToResizeRows = false, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.CellSelect,
        MultiSelect = false, BorderStyle = BorderStyle.None, EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2,
        ShowCellToolTips = true, ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
    };
    /// <summary>
    /// The tip under a cell being typed, saying how its text reads.
    /// </summary>
    readonly ToolTip _hint = new();
    readonly Label _total = new() {
        Dock = DockStyle.Right, AutoSize = true, Font = new("Segoe UI", 10, FontStyle.Bold),
        Padding = new(0, 9, 14, 0),
    };
    /// <summary>
    /// The editing box the tip was last shown on, so HideHint can hide it there.
    /// </summary>
    Control? _hinted;
    const string TimeHelp = "Minutes (45), or hours and minutes (130 is 1:30, 1:30, 1.5). Alt+Down to choose it.";
    /// <summary>
    /// Only the lines of the current mode; Changed replaces entries here after a save, by Id.
    /// </summary>
    List<Item> _items = [];
    IReadOnlyList<Service> _services = [];
    IReadOnlyList<Product> _products = [];
    /// <summary>
    /// The one contract the view is for, or null when lines of several contracts are shown.
    /// </summary>
    Contract? _contract;
    /// <summary>
    /// Every contract passed to Show, by Id, used where a line has no tax of its own and takes its
    /// contract's.
    /// </summary>
    Dictionary<long, Contract> _contracts = [];
    string _currency = "";
    Dictionary<long, string> _invoiceNumbers = [];
    Dictionary<long, string> _userNames = [];
    /// <summary>
    /// Denies every line until Show supplies the caller's rule.
    /// </summary>
    Func<Item, bool> _mayWrite = _ => false;
    /// <summary>
    /// True while rows are written by code, so that CellValueChanged is not taken for an edit and
    /// saved.
    /// </summary>
    bool _filling;
    const string TaxHelp = "Empty: the contract's taxes. 0: not taxed. Or a tax of its own: PST 7.";

    /// <summary>
    /// Raised with a new line and its contract; the grid shows it only once Show is called again
    /// with it.
    /// </summary>
    public event Action<Item, Contract>? AddRequested;
    /// <summary>
    /// Raised with the line to remove; the row stays until Show is called again.
    /// </summary>
    public event Action<Item>? DeleteRequested;
    public event Action? ListRequested;
    /// <summary>
    /// Saves a changed line and returns it as stored. When it is null or returns null, the row
    /// shows the old line again and the edit is lost.
    /// </summary>
    public Func<Item, Task<Item?>>? Save { get; set; }
    /// <summary>
    /// The line in the current row, kept in the row's Tag.
    /// </summary>
    public Item? Selected => _grid.CurrentRow?.Tag as Item;
    public IReadOnlyList<Item> Items => _items;
    public bool ShowUsers { get; set; }
    public bool FixedMode { get; private set; }
    /// <summary>
    /// The contract the add buttons use: the view's own one, else the one chosen in _for, else
    /// null, in which case nothing is added.
    /// </summary>
    Contract? Target => _contract ?? (_for.SelectedItem as ContractChoice)?.Contract;

    /// <summary>
    /// Builds the add strip, the grid and the footing and wires the grid's events; the grid stays
    /// empty until Show.
    /// </summary>
    public SimpleView() {
        BackColor = Ui.Window;

        // The add line: the contract, what to add, and the buttons.
        var add = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, WrapContents = false,
            Padding = new(12, 9, 12, 0), BackColor = Ui.Window };
        _choice.Margin = _for.Margin = new(0, 3, 6, 0);
        _add.Margin = new(0, 2, 6, 0);
        _other.Margin = new(0, 2, 0, 0);
        add.Controls.AddRange([_label, _for, _choice, _add, _other, _list, _note]);
        // Keeps both buttons two pixels taller than the combo box at each layout of the strip.
        add.Layout += (_, _) => _add.Height = _other.Height = _choice.Height + 2;

        var footing = new Panel { Dock = DockStyle.Bottom, Height = 38, BackColor = Ui.Surface };
        footing.Controls.Add(_total);

        _grid.Columns.Add(TextColumn("Who", 140, readOnly: true));
        _grid.Columns.Add(TextColumn("Contract", 220, readOnly: true));
        _grid.Columns.Add(new DataGridViewComboBoxColumn {
            HeaderText = "Service", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
            DisplayStyle = DataGridViewComboBoxDisplayStyle.Nothing, FlatStyle = FlatStyle.Flat,
            SortMode = DataGridViewColumnSortMode.NotSortable,
        });
        _grid.Columns.Add(TextColumn("Time billed (h:mm)", 160, right: true));
        _grid.Columns.Add(TextColumn("Rate", 130, right: true));
        _grid.Columns.Add(TextColumn("Tax", 150));
        _grid.Columns.Add(TextColumn("Total", 140, readOnly: true, right: true));
        // The remove column: narrow, fixed width and read-only, as its cells are acted on by
        // clicks only.
        _grid.Columns.Add(new DataGridViewTextBoxColumn {
            HeaderText = "", Width = Ui.Px(34), ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable,
            Resizable = DataGridViewTriState.False,
            DefaultCellStyle = new() { Alignment = DataGridViewContentAlignment.MiddleCenter, ForeColor = Ui.Muted },
        });
        _grid.Columns[TotalColumn].DefaultCellStyle.Font = new("Segoe UI", 9, FontStyle.Bold);
        // Hidden until Show, which shows Who when ShowUsers is set and Contract when no single
        // contract is given.
        _grid.Columns[WhoColumn].Visible = _grid.Columns[ContractColumn].Visible = false;
        // Headers take the alignment of their cells, so right-aligned numbers sit under
        // right-aligned headings.
        foreach (DataGridViewColumn column in _grid.Columns)
            column.HeaderCell.Style.Alignment = column.DefaultCellStyle.Alignment;
        ApplyColors();

        // Docking runs from the last control added, so the add strip takes the top, the footing
        // the bottom, and the grid, added first, fills what is left.
        Controls.Add(_grid);
        Controls.Add(footing);
        Controls.Add(add);
        _add.Click += (_, _) => {
            // A service gives a time line at its rate and tax; a product gives a fixed line of one
            // at its price and tax; anything else gives no line.
            Item? item = _choice.SelectedItem switch {
                ServiceChoice s => new Item { Kind = "time", Name = s.Service.Name,
                    RateCents = s.Service.RateCents, TaxName = s.Service.TaxName, TaxPercent = s.Service.TaxPercent },
                ProductChoice s => new Item { Kind = "fixed", Name = s.Product.Name,
                    RateCents = s.Product.PriceCents, Quantity = 1,
                    TaxName = s.Product.TaxName, TaxPercent = s.Product.TaxPercent },
                _ => null,
            };
            // Nothing is raised without both a line and a contract to put it on.
            if (item != null && Target is { } contract) AddRequested?.Invoke(item, contract);
        };
        // A blank fixed-price line of one, with rate and tax left at the Item defaults, put on the
        // target contract.
        _other.Click += (_, _) => { if (Target is { } contract) AddRequested?.Invoke(new Item {
            Kind = "fixed", Name = "New item", Quantity = 1 }, contract); };
        _list.LinkClicked += (_, _) => ListRequested?.Invoke();

        // The grid: the time is typed, or chosen from a picker opened by the arrow in its cell, by F4 or
        // Alt+Down, or by the menu.
        _grid.CurrentCellDirtyStateChanged += (_, _) => {
            // A combo box cell is committed as soon as it changes, so picking a service reaches
            // Changed at once rather than when the cell is left.
            if (_grid.IsCurrentCellDirty && _grid.CurrentCell is DataGridViewComboBoxCell)
                _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        _grid.CellValidating += (_, e) => {
            // Only text being typed is checked; a problem marks the row with its message and keeps
            // the editor in the cell.
            if (_grid.IsCurrentCellInEditMode && Problem(e.ColumnIndex, Convert.ToString(e.FormattedValue) ?? "") is { } problem) {
                _grid.Rows[e.RowIndex].ErrorText = problem;
                e.Cancel = true;
            }
        };
        // The error mark and the tip go with the edit.
        _grid.CellEndEdit += (_, e) => { _grid.Rows[e.RowIndex].ErrorText = ""; HideHint(); };
        _grid.EditingControlShowing += (_, e) => {
            // The grid can hand the same editing box from cell to cell, so every handler is taken
            // off first and only those for this column put back; otherwise they would pile up or
            // follow the box into another column.
            if (e.Control is not TextBox box) return;
            box.KeyPress -= NumberKeyPress;
            box.KeyDown -= TimeKeyDown;
            box.TextChanged -= Typed;
            int? column = _grid.CurrentCell?.ColumnIndex;
            // Time and rate cells take only digits and a little punctuation.
            if (column is TimeColumn or RateColumn) box.KeyPress += NumberKeyPress;
            // F4 and Alt+Down open the picker while typing a time, not a quantity.
            if (column == TimeColumn && !FixedMode) box.KeyDown += TimeKeyDown;
            if (column is TimeColumn or TaxColumn) box.TextChanged += Typed;
            // The tax cell, shown as the contract's taxes when the line has none of its own, opens
            // on the line's own tax text, with its hint at once.
            if (column == TaxColumn && _grid.CurrentRow?.Tag is Item item) {
                box.Text = Taxes.Format(item.TaxName, item.TaxPercent);
                Typed(box, EventArgs.Empty);
            }
        };
        _grid.CellFormatting += (_, e) => {
            if (e.ColumnIndex == TaxColumn && e.RowIndex >= 0 && _grid.Rows[e.RowIndex].Tag is Item item
                && item.TaxPercent == null) {
                // Blank means whatever the contract says, so show that: you cannot see the field's
                // default the way you can see a time's.
                var taxes = _contracts.GetValueOrDefault(item.ContractId)?.Taxes ?? [];
                // A contract missing from _contracts gives an empty list of taxes to describe.
                e.Value = Taxes.Describe(taxes);
                e.CellStyle.ForeColor = Ui.Muted;
                e.FormattingApplied = true;
            }
        };
        _grid.CellPainting += (_, e) => {
            // Only writable rows in time mode get the arrow, and headers, at row -1, are left to
            // the grid.
            if (FixedMode || e.ColumnIndex != TimeColumn || e.RowIndex < 0
                || _grid.Rows[e.RowIndex].ReadOnly || e.Graphics == null) return;
            // The cell is painted as usual and the arrow drawn over it; Handled stops the grid
            // painting it again.
            e.Paint(e.CellBounds, DataGridViewPaintParts.All);
            TextRenderer.DrawText(e.Graphics, "▾", _grid.DefaultCellStyle.Font, Arrow(e.CellBounds), Ui.Muted,
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.HorizontalCenter);
            e.Handled = true;
        };
        _grid.CellMouseClick += (_, e) => {
            // A left click within 24 scaled pixels of the cell's right edge opens the picker; that
            // is the area Arrow draws in and Show pads the text away from, and e.X is measured
            // from the cell's left.
            if (!FixedMode && e.Button == MouseButtons.Left && e.RowIndex >= 0
                && e.ColumnIndex == TimeColumn && e.X >= _grid.Columns[TimeColumn].Width - Ui.Px(24))
                OpenPicker(e.RowIndex);
        };
        _grid.CellClick += (_, e) => {
            // Read-only rows are not removed.
            if (e.RowIndex >= 0 && e.ColumnIndex == RemoveColumn && !_grid.Rows[e.RowIndex].ReadOnly
                && _grid.Rows[e.RowIndex].Tag is Item removed)
                // Not while a cell is still closing: removing the row under the edited cell is a hard
                // crash in WinForms.
                BeginInvoke(() => DeleteRequested?.Invoke(removed));
            // One click on the Service column opens its list, rather than only starting the edit.
            else if (e.RowIndex >= 0 && e.ColumnIndex == ItemColumn && !FixedMode && !_grid.Rows[e.RowIndex].ReadOnly
                     && _grid.BeginEdit(false) && _grid.EditingControl is ComboBox box) box.DroppedDown = true;
        };
        // The remove mark turns red, with a hand cursor, under the mouse.
        _grid.CellMouseEnter += (_, e) => HoverRemove(e.RowIndex, e.ColumnIndex, true);
        _grid.CellMouseLeave += (_, e) => HoverRemove(e.RowIndex, e.ColumnIndex, false);
        _grid.CellMouseDown += (_, e) => {
            // A right click first makes the clicked cell current, so the menu acts on that row and
            // not the one selected before.
            if (e.Button == MouseButtons.Right && e.RowIndex >= 0 && e.ColumnIndex >= 0)
                _grid.CurrentCell = _grid.Rows[e.RowIndex].Cells[e.ColumnIndex];
        };
        var menu = new ContextMenuStrip();
        var delete = menu.Items.Add("Delete", null, (_, _) => { if (Selected is { } item) DeleteRequested?.Invoke(item); });
        var pick = menu.Items.Add("Choose the time...", null,
            (_, _) => OpenPicker(_grid.CurrentCell?.RowIndex ?? -1));
        menu.Items.Add("Add", null, (_, _) => FocusAdd());
        // Delete and picking need a current line that is not read-only; picking is hidden in
        // fixed-price mode.
        menu.Opening += (_, _) => { delete.Enabled = pick.Enabled = Selected != null && _grid.CurrentRow?.ReadOnly != true; pick.Visible = !FixedMode; };
        _grid.ContextMenuStrip = menu;
        // Every value change, typed, chosen or written by the picker, goes to Changed, which skips
        // those made while filling.
        _grid.CellValueChanged += (_, e) => Changed(e.RowIndex, e.ColumnIndex);
        // Errors from the grid's own value handling are swallowed rather than thrown.
        _grid.DataError += (_, e) => e.ThrowException = false;
        // Not opening the time picker on selection: clicking a row would throw it up.
        _grid.KeyDown += (_, e) => {
            // Delete in the tax cell, outside an edit, clears a line's own tax instead of removing
            // the line. Writing the empty text runs Changed, and TaxHelp reads an empty tax as the
            // contract's.
            if (e.KeyCode == Keys.Delete && !_grid.IsCurrentCellInEditMode && _grid.CurrentCell?.ColumnIndex == TaxColumn) {
                e.Handled = true;
                if (_grid.CurrentRow is { ReadOnly: false } row && row.Tag is Item item && item.TaxPercent != null) {
                    row.Cells[TaxColumn].Value = "";
                }
            } else if (e.KeyCode == Keys.Delete && !_grid.IsCurrentCellInEditMode && Selected is { } chosen) {
                e.Handled = true;
                // Put off, like the remove column's click, so the row is not removed while the
                // grid is still handling the key. Only rows that may be written, as there.
                if (_grid.CurrentRow?.ReadOnly != true) BeginInvoke(() => DeleteRequested?.Invoke(chosen));
            } else if (e.KeyCode == Keys.Insert) { e.Handled = true; FocusAdd(); }
            else if (!FixedMode && IsDropDownKey(e) && _grid.CurrentCell?.ColumnIndex == TimeColumn) {
                e.Handled = true;
                OpenPicker(_grid.CurrentCell.RowIndex);
            }
        };
    }

    /// <summary>
    /// The grid's and footing's colors and fonts from Ui, called from the constructor. The row
    /// template's height applies to rows added after it is set.
    /// </summary>
    void ApplyColors() {
        _grid.BackgroundColor = Ui.Window;
        _grid.GridColor = Ui.Border;
        _grid.EnableHeadersVisualStyles = false;
        _grid.ColumnHeadersDefaultCellStyle.BackColor = Ui.Surface;
        _grid.ColumnHeadersDefaultCellStyle.ForeColor = Ui.Muted;
        _grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = Ui.Surface;
        _grid.ColumnHeadersDefaultCellStyle.Font = new("Segoe UI", 8.5f, FontStyle.Bold);
        _grid.ColumnHeadersDefaultCellStyle.Padding = new(4, 6, 4, 6);
        _grid.DefaultCellStyle.BackColor = Ui.Window;
        _grid.DefaultCellStyle.ForeColor = Ui.Text;
        _grid.DefaultCellStyle.SelectionBackColor = Ui.Selected;
        _grid.DefaultCellStyle.SelectionForeColor = Ui.Text;
        _grid.DefaultCellStyle.Font = new("Segoe UI", 10);
        _grid.DefaultCellStyle.Padding = new(4, 0, 4, 0);
        _grid.RowTemplate.Height = Ui.Px(30);
        _total.ForeColor = Ui.Text;
        _list.ActiveLinkColor = _list.VisitedLinkColor = _list.LinkColor = Ui.Accent;
    }

    /// <summary>Show the lines, with what can be added or changed.</summary>
    public void Show(bool fixedPrice, IReadOnlyList<Item> items, IReadOnlyList<Service> services,
        IReadOnlyList<Product> products, Contract? contract, IReadOnlyList<Contract> contracts,
        string currency, IReadOnlyDictionary<long, string> invoiceNumbers,
        IReadOnlyDictionary<long, string> userNames, Func<Item, bool> mayWrite, bool canAdd) {
        // The selected line and column are remembered, by Id and index, so the cursor can return
        // to them after the rows are rebuilt.
        long? keep = Selected?.Id;
        int focused = _grid.CurrentCell?.ColumnIndex ?? TimeColumn;
        // Switching mode drops the old choice, as a service choice cannot match a product one.
        bool changedMode = FixedMode != fixedPrice;
        FixedMode = fixedPrice;
        // Items may hold both kinds; only those of this mode are kept.
        _items = items.Where(i => i.IsFixed == fixedPrice).ToList();
        _services = services;
        _products = products;
        _contract = contract;
        _contracts = contracts.ToDictionary(c => c.Id);
        // A single contract's currency wins over the one passed in; with several contracts the
        // passed one is used.
        _currency = contract?.Currency ?? currency;
        // Copied into the view's own dictionaries, so later changes to the caller's do not reach
        // it.
        _invoiceNumbers = invoiceNumbers.ToDictionary(p => p.Key, p => p.Value);
        _userNames = userNames.ToDictionary(p => p.Key, p => p.Value);
        _mayWrite = mayWrite;
        _label.Text = fixedPrice ? "Add an item:" : "Add a service:";
        _list.Text = fixedPrice ? "Products..." : "Services...";
        _other.Visible = fixedPrice;
        _grid.Columns[ItemColumn].HeaderText = fixedPrice ? "Item" : "Service";
        _grid.Columns[TimeColumn].HeaderText = fixedPrice ? "Quantity" : "Time billed (h:mm)";
        _grid.Columns[RateColumn].HeaderText = fixedPrice ? "Price" : "Rate";
        // Room on the right of the time for the picker's arrow.
        _grid.Columns[TimeColumn].DefaultCellStyle.Padding = new(4, 0, fixedPrice ? 4 : Ui.Px(24), 0);

        // The contract chosen before is chosen again if it is still active. Otherwise the first by
        // name, ignoring case, is chosen, and none when no contract is active.
        long? target = (_for.SelectedItem as ContractChoice)?.Contract.Id;
        _for.Items.Clear();
        _for.Items.AddRange(contracts.Where(c => c.Active).OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(c => new ContractChoice(c)).ToArray());
        _for.SelectedItem = _for.Items.Cast<ContractChoice>().FirstOrDefault(c => c.Contract.Id == target)
            ?? _for.Items.Cast<object>().FirstOrDefault();
        _for.Visible = contract == null;

        // Choices are records, so a new one equals the old when its fields do; when none matches,
        // the first is chosen.
        var chosen = changedMode ? null : _choice.SelectedItem;
        _choice.Items.Clear();
        _choice.Items.AddRange(fixedPrice
            ? products.Select(p => (object)new ProductChoice(p, _currency)).ToArray()
            : services.Select(s => (object)new ServiceChoice(s, _currency)).ToArray());
        _choice.SelectedItem = _choice.Items.Cast<object>().FirstOrDefault(c => c.Equals(chosen))
            ?? _choice.Items.Cast<object>().FirstOrDefault();
        // Adding needs the caller's canAdd and a contract to add to, the view's own or one in
        // _for; the list and Add also need something to choose.
        bool canAddHere = canAdd && (contract != null || _for.Items.Count > 0);
        _choice.Enabled = _add.Enabled = canAddHere && _choice.Items.Count > 0;
        _other.Enabled = _for.Enabled = canAddHere;
        // The note depends on the mode, on whether anything can be chosen and on whether there are
        // lines. For example, time mode with services but no lines explains how to type the time,
        // and with lines and something to choose it is empty.
        _note.Text = fixedPrice
            ? _choice.Items.Count == 0 ? (_items.Count == 0 ? "Add other for a thing of your own, or keep the ones you bill often under Products." : "")
                : _items.Count == 0 ? "Choose a product and add it, or Add other; then type how many." : ""
            : _choice.Items.Count == 0 ? "There are no services yet: add them under Services, each with its rate."
            : _items.Count == 0 ? "Choose a service and add it, then type the time billed: 45 is minutes, 130 is 1:30." : "";

        // Adding and filling rows raises CellValueChanged; _filling keeps Changed from taking
        // these for edits.
        _filling = true;
        _grid.Columns[WhoColumn].Visible = ShowUsers;
        _grid.Columns[ContractColumn].Visible = contract == null;
        _grid.Rows.Clear();
        foreach (var item in _items) {
            int at = _grid.Rows.Add();
            Fill(_grid.Rows[at], item);
        }
        _filling = false;

        // The remembered line gets the cursor back in the same column, unless it is gone or that
        // column is now hidden; with no line selected before, the index is -1.
        int focusAt = _items.FindIndex(i => i.Id == keep);
        if (focusAt >= 0 && _grid.Columns[focused].Visible) _grid.CurrentCell = _grid.Rows[focusAt].Cells[focused];
        ShowTotal();
    }

    void ShowTotal() {
        // "before taxes" is added when any line has a positive tax of its own, or has none of its
        // own and a contract with at least one tax.
        bool maybeTaxed = _items.Any(i => i.TaxPercent > 0
            || i.TaxPercent == null && _contracts.GetValueOrDefault(i.ContractId)?.Taxes is { Count: > 0 });
        string what = $"{_items.Count} {(FixedMode ? "item" : "service")}{(_items.Count == 1 ? "" : "s")}";
        // Minutes are summed as long; fixed-price lines have no hours.
        string hours = FixedMode ? "" : $"    {TimeSplit.Duration(_items.Sum(i => (long)i.Minutes))} h";
        // For example, three services of 30, 45 and 75 minutes give "3 services", 150 minutes in
        // TimeSplit.Duration's form, and the summed amount in _currency.
        _total.Text = $"{what}{hours}    {Money.Format(_items.Sum(i => i.AmountCents), _currency)}{(maybeTaxed ? " before taxes" : "")}";
    }

    /// <summary>For the list's "go to that line": put the editor there.</summary>
    public void FocusLine(long itemId, bool name = false) {
        // An Id not among the lines does nothing; name puts the editor on the service or item
        // column instead of the time.
        int at = _items.FindIndex(i => i.Id == itemId);
        if (at < 0) return;
        _grid.Focus();
        _grid.CurrentCell = _grid.Rows[at].Cells[name ? ItemColumn : TimeColumn];
        // true selects the cell's text, so typing replaces it.
        _grid.BeginEdit(true);
    }

    public void FocusAdd() {
        // The service or product list when usable, else Add other when shown and enabled, else
        // nothing.
        if (_choice.Enabled) _choice.Focus();
        else if (_other.Visible && _other.Enabled) _other.Focus();
    }

    void HoverRemove(int rowIndex, int columnIndex, bool over) {
        // Only the remove column of writable rows reacts.
        if (columnIndex != RemoveColumn || rowIndex < 0 || _grid.Rows[rowIndex].ReadOnly) return;
        _grid.Rows[rowIndex].Cells[RemoveColumn].Style.ForeColor = over ? Ui.Bad : Ui.Muted;
        _grid.Cursor = over ? Cursors.Hand : Cursors.Default;
    }

    /// <summary>
    /// The message for text typed in a column, or null when it reads. Only the time or quantity, a
    /// fixed line's price (a "/h" suffix is ignored), the tax, and a fixed line's name, which must
    /// not be blank, are checked.
    /// </summary>
    string? Problem(int column, string text) => column switch {
        TimeColumn when !FixedMode && TimeSplit.ParseDuration(text) is null => TimeHelp,
        TimeColumn when FixedMode && ParseQuantity(text) is null => "How many: 3, or 2.5.",
        RateColumn when FixedMode && Money.Parse(text.Replace("/h", "", StringComparison.Ordinal)) is null => "The price is an amount: 40.00.",
        TaxColumn when Taxes.TryParse(text, out _, out _) is false => TaxHelp,
        ItemColumn when FixedMode && text.Trim().Length == 0 => "Its name.",
        _ => null,
    };

    static decimal? ParseQuantity(string text) {
        // Invariant culture, a decimal point but no sign or thousands separator, so "2,5" and "-1"
        // fail, as does anything over a million. The result is rounded to four places: "0.123456"
        // gives 0.1235.
        if (!decimal.TryParse(text.Trim(), NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite,
            CultureInfo.InvariantCulture, out decimal quantity) || quantity > 1_000_000) return null;
        return decimal.Round(quantity, 4);
    }

    /// <summary>Which way a time typed in the cell is read, for the hint beside it:
    /// "45" minutes, "130" hours and minutes, "1.5" hours.</summary>
    internal static string ReadAs(string text) {
        // The kind is read from the shape of the text, the minutes from TimeSplit. "45" is
        // minutes, "130" (three digits or more) hours and minutes, "1.5" hours, and "1:30" gets no
        // label.
        text = text.Trim();
        if (text.Length == 0) return "Minutes, or hours and minutes: 45, 130 (1:30), 1:30";
        if (TimeSplit.ParseDuration(text) is not { } minutes)
            return "Not a time: " + TimeHelp;
        string kind = text.All(char.IsAsciiDigit) ? (text.Length <= 2 ? " (minutes)" : " (hours and minutes)")
            : text.Contains('.') ? " (hours)" : "";
        return $"{text} = {TimeSplit.Duration(minutes)}{kind}";
    }

    /// <summary>What a tax typed in the cell means, for the hint beside it (and the empty cell, too).</summary>
    string ReadTax(string text) => !Taxes.TryParse(text, out var name, out var percent)
        ? "Not a tax: " + TaxHelp
        : percent is { } p
            ? p == 0 ? "Not taxed" : $"{Taxes.Format(name, percent)} instead of the contract's taxes"
            : "The contract's: " + (Taxes.Describe(_contracts.GetValueOrDefault((Selected ?? new Item()).ContractId)?.Taxes ?? [])) + ". 0 for none, or its own: PST 7.";

    /// <summary>
    /// Keys other than control keys are refused unless they are digits or allowed punctuation: '.'
    /// and ':' for a time in time mode, '.' alone for a quantity or price.
    /// </summary>
    void NumberKeyPress(object? sender, KeyPressEventArgs e) {
        bool punctuation = _grid.CurrentCell?.ColumnIndex == TimeColumn && !FixedMode
            ? e.KeyChar is '.' or ':' : e.KeyChar == '.';
        if (!char.IsControl(e.KeyChar) && !char.IsAsciiDigit(e.KeyChar) && !punctuation) e.Handled = true;
    }

    /// <summary>F4 or Alt+Down opens the picker from the cell being typed, too.</summary>
    void TimeKeyDown(object? sender, KeyEventArgs e) {
        // SuppressKeyPress keeps the key out of the box. The picker opens after the key is
        // handled, as OpenPicker ends the edit of the box the key came from.
        if (IsDropDownKey(e) && _grid.CurrentCell is { } cell) {
            e.SuppressKeyPress = true;
            BeginInvoke(() => OpenPicker(cell.RowIndex));
        }
    }

    /// <summary>While typing, show what the cell will say when you leave it.</summary>
    void Typed(object? sender, EventArgs e) {
        // Nothing while the box is hidden. The tax cell is read by ReadTax and a time by ReadAs; a
        // quantity gets no hint, and the tip sits just under the box.
        if (sender is not TextBox box || !box.Visible) return;
        string? hint = _grid.CurrentCell?.ColumnIndex == TaxColumn ? ReadTax(box.Text) : FixedMode ? null : ReadAs(box.Text);
        if (hint == null) return;
        _hinted = box;
        _hint.Show(hint, box, 0, box.Height + Ui.Px(2));
    }

    void HideHint() {
        // Under Mono the grid disposes its editing box before CellEndEdit; the tip is hidden all the same.
        if (_hinted is { } box) _hint.Hide(box.IsDisposed ? _grid : box);
        _hinted = null;
    }

    static bool IsDropDownKey(KeyEventArgs e) =>
        e.KeyCode == Keys.F4 || e.Alt && e.KeyCode == Keys.Down;

    /// <summary>
    /// The arrow is drawn 22 scaled pixels wide, inside the 24 kept free on the cell's right.
    /// </summary>
    const int ArrowWidth = 22;

    /// <summary>
    /// Starts 24 scaled pixels from the cell's right, where the click area starts.
    /// </summary>
    static Rectangle Arrow(Rectangle cell) => new(cell.Right - Ui.Px(24), cell.Top, Ui.Px(ArrowWidth), cell.Height);

    /// <summary>Let the time of a row be chosen from a list under its cell; the choice is written into
    /// the cell as hours and minutes.</summary>
    void OpenPicker(int rowIndex) {
        // Only writable rows with a line, in time mode, get a picker.
        if (FixedMode || rowIndex < 0 || rowIndex >= _grid.Rows.Count || _grid.Rows[rowIndex].ReadOnly
            || _grid.Rows[rowIndex].Tag is not Item item) return;
        // The line's stored minutes, unless the text being typed reads as a time.
        int minutes = item.Minutes;
        // A time being typed, if it reads, is what the choice starts from.
        if (_grid.IsCurrentCellInEditMode && _grid.EditingControl is TextBox box && TimeSplit.ParseDuration(box.Text) is { } typed) minutes = typed;
        // The typed text is thrown away, not committed, so it is not saved on its own; the picker
        // writes the chosen time instead.
        _grid.CancelEdit();
        _grid.EndEdit();
        HideHint();
        _grid.CurrentCell = _grid.Rows[rowIndex].Cells[TimeColumn];
        var picker = new DurationPicker(minutes, value => {
            // The grid may have been rebuilt while the picker was open, so the time is written
            // only if that row still holds the same line by Id. Writing the value runs Changed,
            // which saves it.
            if (_grid.Rows.Count <= rowIndex || _grid.Rows[rowIndex].Tag is not Item current || current.Id != item.Id) return;
            _grid.Rows[rowIndex].Cells[TimeColumn].Value = TimeSplit.Duration(value);
        });
        // Disposed once it has closed: after the closing has finished while this view is alive,
        // at once otherwise.
        picker.Closed += (_, _) => { if (IsHandleCreated && !IsDisposed) BeginInvoke(picker.Dispose); else picker.Dispose(); };
        // The picker opens against the time cell's displayed rectangle.
        picker.Open(_grid, _grid.GetCellDisplayRectangle(TimeColumn, rowIndex, false));
    }

    void Changed(int rowIndex, int columnIndex) {
        // Skips rows written by code and rows without a line.
        if (_filling || rowIndex < 0 || _grid.Rows[rowIndex].Tag is not Item item) return;
        var row = _grid.Rows[rowIndex];
        // A null value reads as empty text. For a tax, a new name counts only with a positive
        // percent: "PST 7" over "GST 7" changes the line, while two zero taxes with different
        // names do not.
        string text = Convert.ToString(row.Cells[columnIndex].Value) ?? "";
        // The changed item, or null when the cell does not read or changes nothing: then the row shows
        // the item again.
        Item? changed = columnIndex switch {
            ItemColumn when item.IsFixed && text.Trim().Length > 0 && text.Trim() != item.Name => item with { Name = text.Trim() },
            ItemColumn when !item.IsFixed && text != item.Name && _services.FirstOrDefault(s => s.Name == text) is { } service
                => item with { Name = service.Name, RateCents = service.RateCents,
                    TaxName = service.TaxName, TaxPercent = service.TaxPercent },
            TimeColumn when !item.IsFixed && TimeSplit.ParseDuration(text) is { } minutes && minutes != item.Minutes
                => item with { Minutes = minutes },
            TimeColumn when item.IsFixed && ParseQuantity(text) is { } count && count != item.Quantity
                => item with { Quantity = count },
            RateColumn when item.IsFixed && Money.Parse(text) is { } rate && rate != item.RateCents
                => item with { RateCents = rate },
            TaxColumn when Taxes.TryParse(text, out string name, out decimal? percent) && (percent != item.TaxPercent || (percent > 0 && name != item.TaxName))
                => item with { TaxName = name, TaxPercent = percent },
            _ => null,
        };
        // With nothing to save, the row is written again from the line, later on the loop, so its
        // text returns to the line's own form. For example, "1.5" typed over 90 minutes changes
        // nothing, and the row shows the line's time again.
        if (changed == null) { BeginInvoke(() => Refill(row, item)); return; }
        // Saved later on the loop and awaited. The result replaces the line in _items, found again
        // by Id since Show may have replaced the list meanwhile, and the row and total show it;
        // without Save or with a null result the old line is shown.
        BeginInvoke(async () => {
            var saved = Save == null ? null : await Save(changed);
            int at = _items.FindIndex(i => i.Id == item.Id);
            if (saved != null && at >= 0) _items[at] = saved;
            Refill(row, saved ?? item);
            ShowTotal();
        });
    }

    void Refill(DataGridViewRow row, Item item) {
        // The row may have left the grid, through Show rebuilding it, before this runs.
        if (row.DataGridView == null) return;
        _filling = true;
        Fill(row, item);
        _filling = false;
    }

    /// <summary>
    /// The text each choice shows: a service with its hourly rate, a product with its price, both
    /// in the view's currency. As records they compare by value, which Show uses to choose the same
    /// entry again.
    /// </summary>
    sealed record ServiceChoice(Service Service, string Currency) {
        public override string ToString() => Service.Name + "  (" + Money.Format(Service.RateCents, Currency) + "/h)";
    }

    sealed record ProductChoice(Product Product, string Currency) {
        public override string ToString() => Product.Name + "  (" + Money.Format(Product.PriceCents, Currency) + ")";
    }

    /// <summary>
    /// A contract is listed by its name.
    /// </summary>
    sealed record ContractChoice(Contract Contract) {
        public override string ToString() => Contract.Name;
    }

    /// <summary>The lines drawn as an image, with the top of each line's row.</summary>
    public static (Bitmap Image, IReadOnlyList<int> Blocks) Render(IReadOnlyList<Item> items,
        IReadOnlyDictionary<long, Contract> contracts, string currency, int width,
        IReadOnlyDictionary<long, string>? userNames, bool showContracts, bool fixedPrice) {
        // Draws without any view. The fonts, the pen and the Graphics are disposed here; the
        // returned bitmap is not.
        using var body = new Font("Segoe UI", 10);
        using var bold = new Font("Segoe UI", 10, FontStyle.Bold);
        using var small = new Font("Segoe UI", 8.5f, FontStyle.Bold);
        // Columns are laid out from the right: amounts end at total, rates 150 scaled pixels left
        // of that, and times 140 further, with the name ending 140 before the times' right edge.
        // If Ui.Px returned its argument, a width of 800 gives total 784, rate 634 and time 494,
        // so times fill 364 to 494 and the name ends at 354.
        int rowHeight = Ui.Px(30), pad = Ui.Px(16), total = width - pad, rate = total - Ui.Px(150),
            time = rate - Ui.Px(140), who = userNames == null ? 0 : Ui.Px(150);
        // One row for the headings, one per line (or one for the note that there are none), and
        // one for the summary, plus 12 scaled pixels: six above the summary and six below.
        var image = new Bitmap(width, rowHeight * (Math.Max(items.Count, 1) + 2) + Ui.Px(12));
        // The top of each line's row, in the order of items; the heading and summary rows are not
        // in it.
        var blocks = new List<int>();
        using var g = Graphics.FromImage(image);
        g.Clear(Ui.Window);
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        using var rule = new Pen(Ui.Border);
        using (var head = new SolidBrush(Ui.Surface)) g.FillRectangle(head, 0, 0, width, rowHeight);
        // WHO is drawn only when user names were given.
        Row(0, small, Ui.Muted, "WHO", fixedPrice ? "ITEM" : "SERVICE", fixedPrice ? "QUANTITY" : "TIME BILLED", fixedPrice ? "PRICE" : "RATE", "TOTAL");
        int y = rowHeight;
        foreach (var item in items) {
            blocks.Add(y);
            // Invoiced lines are drawn muted.
            var color = item.InvoiceId == null ? Ui.Text : Ui.Muted;
            var customer = contracts.GetValueOrDefault(item.ContractId);
            // Each line is in its contract's currency, or the one passed when its contract is
            // unknown.
            string lineCurrency = customer?.Currency ?? currency;
            string name = showContracts && customer != null ? item.Name + " - " + customer.Name : item.Name;
            string rateText = Money.Format(item.RateCents, lineCurrency) + (item.IsFixed ? "" : "/h");
            // A quantity shows up to four decimals with no trailing zeros: 2.5000 as 2.5.
            string volume = item.IsFixed ? item.Quantity.ToString("0.####", CultureInfo.InvariantCulture) : TimeSplit.Duration(item.Minutes);
            Row(y, body, color, userNames?.GetValueOrDefault(item.UserId) ?? "", name, volume, rateText,
                Money.Format(item.AmountCents, lineCurrency), bold);
            y += rowHeight;
            // A rule under each line, inset by pad on both sides.
            g.DrawLine(rule, pad, y - 1, width - pad, y - 1);
        }
        // With no lines, a single muted note takes the place of the rows.
        if (items.Count == 0) {
            TextRenderer.DrawText(g, fixedPrice ? "No items in this period." : "No services in this period.", body,
                new Rectangle(pad, y, width - 2 * pad, rowHeight), Ui.Muted,
                TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
            y += rowHeight;
        }

        // The summary line, a little below the rows.
        y += Ui.Px(6);
        // The summary counts the lines and sums their minutes, in time mode only, and their
        // amounts in the currency passed.
        string summary = $"{items.Count} {(fixedPrice ? "item" : "service")}{(items.Count == 1 ? "" : "s")}";
        Row(y, bold, Ui.Text, "", summary, fixedPrice ? "" : TimeSplit.Duration(items.Sum(i => (long)i.Minutes)),
            "", Money.Format(items.Sum(i => i.AmountCents), currency));
        return (image, blocks);

        // Draws one row's texts into the columns fixed above. The Who text is drawn only when
        // there is a Who column, and the amount may take its own font, bold for lines.
        void Row(int y, Font face, Color color, string whoText, string name, string billed, string at, string amount, Font? amountFace = null) {
            if (who > 0) TextRenderer.DrawText(g, whoText, face,
                new Rectangle(pad, y, who - Ui.Px(8), rowHeight), color,
                TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, name, face, new Rectangle(pad + who, y, time - Ui.Px(140) - pad - who, rowHeight), color,
                TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, billed, face, new Rectangle(time - Ui.Px(130), y, Ui.Px(130), rowHeight), color,
                TextFormatFlags.VerticalCenter | TextFormatFlags.Right | TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, at, face, new Rectangle(rate - Ui.Px(130), y, Ui.Px(130), rowHeight), color,
                TextFormatFlags.VerticalCenter | TextFormatFlags.Right | TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, amount, amountFace ?? face, new Rectangle(total - Ui.Px(140), y, Ui.Px(140), rowHeight), color,
                TextFormatFlags.VerticalCenter | TextFormatFlags.Right | TextFormatFlags.NoPadding);
        }
    }

    /// <summary>
    /// A text column with a scaled width, no sorting, and its cells aligned right or left.
    /// </summary>
    internal static DataGridViewTextBoxColumn TextColumn(string header, int width, bool readOnly = false, bool right = false) => new() {
        HeaderText = header, Width = Ui.Px(width), ReadOnly = readOnly, SortMode = DataGridViewColumnSortMode.NotSortable,
        DefaultCellStyle = new() { Alignment = right ? DataGridViewContentAlignment.MiddleRight : DataGridViewContentAlignment.MiddleLeft },
    };
}
