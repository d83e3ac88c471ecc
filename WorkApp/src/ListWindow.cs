namespace Work.App;

/// <summary>One list of something with its own actions, in a window of its own. Whatever opened it can read
/// <see cref="Changed"/> afterwards.</summary>
abstract class ListWindow<T> : AppForm where T : class
{
    readonly ListView _list;
    /// <summary>
    /// The first flag marks buttons that stay disabled until exactly one row is selected; the
    /// second is false for a button never enabled (the user lacks the right), shown or hidden.
    /// </summary>
    readonly List<(Button Button, bool NeedsRow, bool Allowed)> _buttons = [];   // the buttons along the right, and if one wants a row selected
    int _buttonY = 12;
    List<T> _items = [];

    protected ListWindow(string title, int width, int height, params (string Text, int Width)[] columns)
    {
        Ui.BeginInit(this, title, width, height);
        MinimizeBox = false;
        ShowInTaskbar = false;
        MinimumSize = new Size(width / 2, height / 2);
        _list = new ListView
        {
            View = View.Details,
            FullRowSelect = true,
            MultiSelect = false,
            HideSelection = false,
            Location = new Point(12, 12),
            Size = new Size(width - 24 - 140, height - 24 - 44),
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
        };
        foreach (var (text, w) in columns)
        {
            _list.Columns.Add(text, Ui.Px(w));
        }
        _list.SelectedIndexChanged += (_, _) => Enable();
        _list.DoubleClick += async (_, _) =>
        {
            // A double-click or Enter runs the first enabled button that needs a row, in the order
            // the buttons were added.
            var first = _buttons.FirstOrDefault(b => b.NeedsRow && b.Button.Enabled).Button;
            if (first is not null)
            {
                await Run(first);
            }
        };
        _list.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                var first = _buttons.FirstOrDefault(b => b.NeedsRow && b.Button.Enabled).Button;
                if (first is not null)
                {
                    // Marked as handled only when a button actually runs, so Enter still reaches
                    // the form otherwise.
                    e.Handled = true;
                    await Run(first);
                }
            }
        };
        Controls.Add(_list);
        var close = Ui.NewButton("Close", width - 100, height - 40, 88, DialogResult.Cancel);
        close.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        Controls.Add(close);
        CancelButton = close;
    }

    /// <summary>Finishes setting up the window, once a subclass has added its buttons.</summary>
    protected void Done() => Ui.EndInit(this);

    public bool Changed { get; protected set; }

    protected ListView List => _list;

    /// <summary>The one item selected, if exactly one is.</summary>
    protected T? Selected => _list.SelectedItems.Count == 1 ? _list.SelectedItems[0].Tag as T : null;

    protected IReadOnlyList<T> Items => _items;

    protected virtual System.Drawing.Color? Colour(T item) => null;

    protected Button AddButton(string text, Func<Task> action, bool selectionRequired = false, bool requires = true, bool enabled = true)
    {
        // Buttons stack down the right edge in the order they are added. AddGap adds extra space
        // between groups.
        var button = Ui.NewButton(text, ClientSize.Width - 140, _buttonY, 128);
        button.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        button.Tag = action;
        button.Click += async (_, _) => await Run(button);
        button.Visible = requires;
        // A hidden button takes no vertical space, so the visible buttons below it move up. It
        // still stays in _buttons.
        if (requires)
        {
            _buttonY += 34;
        }
        Controls.Add(button);
        _buttons.Add((button, selectionRequired, enabled && requires));
        return button;
    }

    protected void AddGap() => _buttonY += 12;

    async Task Run(Button button)
    {
        if (button.Tag is not Func<Task> action) return;
        // Disabling the button stops a second click while the action runs. Enable then recomputes
        // every button's state, even if the action throws.
        button.Enabled = false;
        try
        {
            await action();
        }
        finally
        {
            Enable();
        }
    }

    protected virtual bool CanUse(Button button, T? selected) => true;

    void Enable()
    {
        var selected = Selected;
        foreach (var (button, needs, on) in _buttons)
        {
            // A button is on only when its row requirement is met and the subclass's CanUse allows
            // it.
            button.Enabled = on && (!needs || selected is not null) && CanUse(button, selected);
        }
    }

    /// <summary>
    /// This is async void because it is an event override. Errors from loading are handled inside
    /// ReloadAsync through Dialogs.Try.
    /// </summary>
    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        await ReloadAsync();
    }

    protected abstract Task<IReadOnlyList<T>> LoadAsync();
    protected abstract string[] Cells(T item);
    protected abstract bool Same(T a, T b);

    /// <summary>Loads the list again, selecting the rows <paramref name="select"/> picks, or else the one that was
    /// selected before.</summary>
    public async Task ReloadAsync(Func<T, bool>? select = null)
    {
        // The selection is captured before clearing, because Selected reads the live rows and is
        // null once they are gone.
        var keep = Selected;
        IReadOnlyList<T> items = [];
        if (!await Dialogs.Try(this, async () => items = await LoadAsync()))
        {
            // If loading fails, the old rows and item list are left unchanged.
            return;
        }
        _items = [.. items];
        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var item in _items)
        {
            var row = new ListViewItem(Cells(item))
            {
                Tag = item
            };
            var colour = Colour(item);
            if (colour is not null)
            {
                row.ForeColor = colour.Value;
            }
            _list.Items.Add(row);
            // When a select function is given, it replaces the keep-previous rule. Because
            // MultiSelect is off, only one row stays selected even if several match.
            if ((select ?? (i => keep is not null && Same(i, keep))) (item))
            {
                row.Selected = true;
                row.Focused = true;
            }
        }
        _list.EndUpdate();
        if (_list.SelectedItems.Count == 1)
        {
            _list.SelectedItems[0].EnsureVisible();
        }
        Enable();
    }
}
