using System.Drawing.Drawing2D;
using System.Globalization;
using Work.Model;
using Work.Time;
#pragma warning disable CA1416 // GDI+ widgets here are Windows-only; this codebase targets Windows

namespace Work.App;

/// <summary>
/// The screen's main panel: every day of the pay period, one below the other,
/// each with a timeline bar and a table of its entries. Each day's place in the
/// layout is known up front, so the scrollbar moves through the whole period.
/// </summary>
sealed class DayView : ScrollableControl
{
    /// <summary>
    /// Layout records hold content coordinates, measured from the top of the whole page and not the
    /// visible area. Painting and hit-testing add the current scroll offset to them.
    /// </summary>
    sealed record RowLayout(Entry Entry, int Top, int Height, List<string> Lines);
    sealed record DayLayout(
        DateOnly Date, int Top, int Height, int RulerTop, int TableTop, List<RowLayout> Rows);

    readonly Font dayFont;
    readonly Font smallFont;
    readonly Font headFont;
    readonly Font rowFont;
    readonly Font boldRowFont;
    readonly List<DayLayout> layout = [];

    Period period;
    IReadOnlyList<Entry> entries = [];
    Dictionary<long, Project> projects = [];
    Dictionary<long, string> invoiceNumbers = [];
    Dictionary<long, string> userNames = [];
    WorkCalendar calendar = new(Array.Empty<Holiday>());
    Contract? contract;
    bool rendering;
    Entry? hoverRemove;

    public DayView()
    {
        SetStyle(
            ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.UserPaint
            | ControlStyles.ResizeRedraw
            | ControlStyles.Selectable,
            true);
        AutoScroll = true;
        TabStop = true;

        dayFont = new Font("Segoe UI", 12f);
        smallFont = new Font("Segoe UI", 7.5f);
        headFont = new Font("Segoe UI", 8f, FontStyle.Bold);
        rowFont = new Font("Segoe UI", 9f);
        boldRowFont = new Font("Segoe UI", 9f, FontStyle.Bold);
    }

    /// <summary>The date new time would be logged on (the day last selected).</summary>
    public DateOnly SelectedDay { get; private set; } = Clock.Today;

    /// <summary>Fired when the user asks to log time on a day.</summary>
    public event Action<DateOnly>? AddRequested;

    /// <summary>Fired when the user asks to change an entry.</summary>
    public event Action<Entry>? EditRequested;

    /// <summary>Fired when the user asks to remove an entry.</summary>
    public event Action<Entry>? DeleteRequested;

    /// <summary>Fired when the user asks to log the same entry again.</summary>
    public event Action<Entry>? CopyRequested;

    public Entry? SelectedEntry { get; private set; }

    /// <summary>
    /// Whether each row also names the user the entry belongs to.
    /// </summary>
    public bool ShowUsers { get; set; }

    public void Show(
        Period period,
        IReadOnlyList<Entry> entries,
        IEnumerable<Project> projects,
        WorkCalendar calendar,
        Contract? contract,
        IReadOnlyDictionary<long, string> invoiceNumbers,
        IReadOnlyDictionary<long, string> userNames)
    {
        // Remember the selection by Id, because the new list may hold different Entry objects for
        // the same entries.
        long? keep = SelectedEntry?.Id;
        // A new period starts at the top; the same one keeps its place.
        int scroll = this.period == period ? -AutoScrollPosition.Y : 0;

        this.period = period;
        this.entries = entries;
        this.projects = projects.ToDictionary(p => p.Id);
        this.calendar = calendar;
        this.contract = contract;
        this.invoiceNumbers = invoiceNumbers.ToDictionary(p => p.Key, p => p.Value);
        this.userNames = userNames.ToDictionary(p => p.Key, p => p.Value);
        // Look the selection up again in the new list so that later comparisons against rows
        // match. If the entry is gone, the selection clears.
        SelectedEntry = keep is null ? null : entries.FirstOrDefault(e => e.Id == keep);

        // Keep the selected day inside the period, today first.
        if (!period.Contains(SelectedDay))
            SelectedDay = period.Contains(Clock.Today) ? Clock.Today : period.Start;

        // Lay out first, so AutoScrollMinSize covers the new content before the old scroll
        // position is restored. Otherwise the position would be clamped to the previous extent.
        Relayout();
        // The setter takes a positive distance, while the getter returns a negative one. That is
        // why the value was negated when it was saved.
        AutoScrollPosition = new Point(0, scroll);
        Invalidate();
    }

    /// <summary>
    /// The vertical position of each day's heading in the layout.
    /// </summary>
    public IReadOnlyList<int> DayTops => [.. layout.Select(d => d.Top)];

    /// <summary>Scroll the page so a day's heading is at the top.</summary>
    public void ScrollTo(DateOnly day)
    {
        var target = layout.FirstOrDefault(d => d.Date == day);
        if (target is null) return;
        AutoScrollPosition = new Point(0, target.Top);
        Invalidate();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // The width decides the columns, and the columns decide where details wrap, so every row's
        // height is measured again.
        Relayout();
    }

    int PageMargin => Ui.Px(16);

    /// <summary>
    /// The table's columns, shared by the measuring pass, the drawing pass and
    /// hit-testing, so they can never disagree. Widens with the page.
    /// </summary>
    (int start, int end, int project, int details, int hours, int remove, int right) Columns()
    {
        int left = PageMargin;
        // The table is never narrower than 500 scaled pixels. On a narrow window it runs past the
        // right edge instead of squashing the columns.
        int right = Math.Max(ClientSize.Width - PageMargin, left + Ui.Px(500));
        int start = left + Ui.Px(6);
        int end = start + Ui.Px(64);
        int project = end + Ui.Px(64);
        int details = project + Ui.Px(ShowUsers ? 260 : 200);
        int remove = right - Ui.Px(26);
        // The hours column begins 60 px left of the remove column. Example at 100% scale, 1000 px
        // wide: right = 984, remove = 958, hours = 898.
        int hours = remove - Ui.Px(60);
        return (start, end, project, details, hours, remove, right);
    }

    void Relayout()
    {
        layout.Clear();
        // With no period set, there is nothing to lay out and no scroll extent.
        if (period == default)
        {
            AutoScrollMinSize = Size.Empty;
            return;
        }

        var c = Columns();
        // The details column keeps at least 80 px, so wrapping always has room for some text.
        int descWidth = Math.Max(Ui.Px(80), c.hours - c.details - Ui.Px(12));

        var byDay = entries.GroupBy(e => e.WorkDate)
            .ToDictionary(g => g.Key, g =>
                g.OrderBy(e => e.StartMinute).ThenBy(e => e.Id).ToList());

        int rowHeight = rowFont.Height;
        int y = Ui.Px(8);
        // A Graphics is needed so text is measured with the same renderer that draws it.
        using var graphics = CreateGraphics();

        foreach (var date in period.Days())
        {
            int top = y;
            int ruler = top + Ui.Px(30);
            int table = ruler + Ui.Px(38);

            var rows = new List<RowLayout>();
            int rowTop = table + Ui.Px(24);
            // The lookup key must take the same form as WorkDate, which is why the date is
            // converted before the lookup. A day with no group gets an empty list.
            foreach (var entry in byDay.GetValueOrDefault(TimeSplit.Iso(date)) ?? [])
            {
                // An empty title still takes one line, so the row keeps a visible height.
                var lines = WrapText(graphics, entry.Title.Length == 0 ? "-" : entry.Title, descWidth);
                // Each row is its wrapped lines plus padding, and never less than 26 px. Example:
                // 3 lines at a 16 px font height give 58 px. An invoiced row also holds the
                // invoice's number that PaintTable draws one line down, under the hours.
                int textHeight = Math.Max(lines.Count * rowHeight, entry.InvoiceId is null ? 0 : rowHeight + smallFont.Height + 2);
                int height = Math.Max(Ui.Px(26), textHeight + Ui.Px(10));
                rows.Add(new RowLayout(entry, rowTop, height, lines));
                rowTop += height;
            }
            // An empty day reserves one row's height for the "No time logged" message that
            // PaintTable draws.
            if (rows.Count == 0) rowTop += Ui.Px(26);
            int bottom = rowTop + Ui.Px(14);

            layout.Add(new DayLayout(date, top, bottom - top, ruler, table, rows));
            y = bottom;
        }
        AutoScrollMinSize = new Size(0, y + Ui.Px(8));
    }

    List<string> WrapText(Graphics graphics, string text, int width)
    {
        var lines = new List<string>();
        // CRLF is folded to LF first, so no stray '\r' is left on a line.
        foreach (string paragraph in text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            string line = "";
            foreach (string word in paragraph.Split(' '))
            {
                string candidate = line.Length == 0 ? word : line + " " + word;
                // The first word on a line is always taken, even when it is wider than the column.
                // This means a long word never produces an empty line, and every pass of the loop
                // moves forward.
                if (line.Length == 0 || TextRenderer.MeasureText(
                        graphics, candidate, rowFont, Size.Empty, TextFormatFlags.NoPadding).Width <= width)
                    line = candidate;
                else
                {
                    lines.Add(line);
                    line = word;
                }
            }
            // The last line of each paragraph is always added. An empty paragraph therefore
            // becomes a blank line, and text that was blank stays blank.
            lines.Add(line);
        }
        return lines;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(Ui.Window);
        PaintDays(e.Graphics, AutoScrollPosition.Y, ClientSize.Height, Clock.Today);
    }

    /// <summary>
    /// The whole report as one tall image: every day, from its heading down,
    /// whether or not it is on screen.
    /// </summary>
    public Bitmap RenderAll()
    {
        // Rendering goes through the on-screen paint path; the selection and the
        // per-row controls are left off the printout.
        var selected = SelectedEntry;
        // The selection is restored in finally, so a failed render does not lose it.
        SelectedEntry = null;
        rendering = true;
        try
        {
            // The image is at least 700 px wide and 40 px tall. Its height covers the whole
            // layout, not only the visible part.
            var size = new Size(Math.Max(ClientSize.Width, Ui.Px(700)), Math.Max(AutoScrollMinSize.Height, Ui.Px(40)));
            var bitmap = new Bitmap(size.Width, size.Height);
            using var graphics = Graphics.FromImage(bitmap);
            graphics.Clear(Ui.Window);
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            // An offset of 0 draws from the top of the page. MinValue as "today" means no day on
            // the printout gets the today highlight or tag.
            PaintDays(graphics, 0, size.Height, DateOnly.MinValue);
            return bitmap;
        }
        finally
        {
            SelectedEntry = selected;
            rendering = false;
        }
    }

    void PaintDays(Graphics g, int offset, int height, DateOnly today)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var c = Columns();

        foreach (var day in layout)
        {
            int y = day.Top + offset;
            // Days that lie wholly above or below the visible area are skipped. With an offset of
            // 0 and the full height, every day is drawn.
            if (y > height || y + day.Height < 0) continue;

            string? holiday = calendar.HolidayOn(day.Date);
            bool dayOff = calendar.IsDayOff(day.Date, contract);
            var band = new Rectangle(
                PageMargin - Ui.Px(8), y, c.right - PageMargin + Ui.Px(16), day.Height - Ui.Px(6));
            // Holiday colouring wins over day-off colouring, which wins over today's highlight.
            // Ordinary days get no band.
            var backColor = holiday is not null ? Ui.HolidayBand
                : dayOff ? Ui.DayOffBand
                : day.Date == today ? Ui.Today
                : (Color?)null;
            if (backColor is { } bg)
            {
                using var brush = new SolidBrush(bg);
                g.FillRectangle(brush, band);
            }

            var dateColor = holiday is not null ? Ui.HolidayText : dayOff ? Ui.DayOff : Ui.Muted;
            string label = day.Date.ToString("dddd, MMMM d, yyyy", CultureInfo.CurrentCulture).ToUpper(CultureInfo.CurrentCulture);
            TextRenderer.DrawText(g, label, dayFont, new Point(PageMargin, y + Ui.Px(4)),
                dateColor, TextFormatFlags.NoPadding);
            int labelRight = PageMargin + TextRenderer.MeasureText(
                g, label, dayFont, Size.Empty, TextFormatFlags.NoPadding).Width + Ui.Px(12);
            if (holiday is not null)
            {
                // The holiday's own mark, before its name.
                HolidayIcons.Draw(g, holiday,
                    new Rectangle(labelRight, y + Ui.Px(2), Ui.Px(22), Ui.Px(22)));
                labelRight += Ui.Px(28);
            }
            string? tag = holiday ?? (WorkCalendar.IsWeekend(day.Date) ? "Weekend"
                : dayOff ? "Not a workday" : null);
            // Today's tag is put in front of any holiday or weekend tag, for example "Today -
            // Weekend".
            if (day.Date == today) tag = tag is null ? "Today" : "Today - " + tag;
            if (tag is not null)
                TextRenderer.DrawText(g, tag, holiday is null ? rowFont : boldRowFont,
                    new Point(labelRight, y + Ui.Px(8)),
                    holiday is not null ? Ui.HolidayText : dayOff ? Ui.DayOff : Ui.Accent,
                    TextFormatFlags.NoPadding);

            // The day total counts only the entries laid out for that day. Nothing is drawn when
            // the total is zero.
            long total = day.Rows.Sum(r => r.Entry.Minutes);
            if (total > 0)
                TextRenderer.DrawText(g, TimeSplit.Duration(total), boldRowFont,
                    new Rectangle(c.hours - Ui.Px(40), y + Ui.Px(8), c.right - c.hours + Ui.Px(40), Ui.Px(20)),
                    Ui.Text, TextFormatFlags.NoPadding | TextFormatFlags.Right);

            PaintRuler(g, day, offset, c.right);
            PaintTable(g, day, offset, c);
        }
    }

    int TrackOffset => Ui.Px(19);
    int TrackHeight => Ui.Px(12);

    void PaintRuler(Graphics g, DayLayout day, int offset, int right)
    {
        int left = PageMargin, width = right - left;
        int rulerTop = day.RulerTop + offset;
        int track = rulerTop + TrackOffset;

        using (var brush = new SolidBrush(Ui.Track))
            g.FillRectangle(brush, left, track, width, TrackHeight);

        foreach (var row in day.Rows)
        {
            var color = projects.TryGetValue(row.Entry.ProjectId, out var p) ? Ui.Hex(p.Color) : Ui.Accent;
            // The bar spans the whole day, 1440 minutes. Example: with a 1440 px wide ruler, an
            // entry starting at minute 540 (09:00) begins 540 px from the left edge.
            float x1 = left + width * row.Entry.StartMinute / (float)TimeSplit.DayMinutes;
            float x2 = left + width * row.Entry.EndMinute / (float)TimeSplit.DayMinutes;
            using var brush = new SolidBrush(color);
            // Every entry gets at least 1 px, so zero-length or very short entries stay visible.
            g.FillRectangle(brush, x1, track, Math.Max(1, x2 - x1), TrackHeight);
        }

        // Ruled in both theme colours, so the divisions read over a dark bar too.
        using var ink = new Pen(Ui.Muted, Ui.Pxf(1));
        using var chalk = new Pen(
            Color.FromArgb(Ui.Dark ? 90 : 110, Ui.Dark ? Color.Black : Color.White), Ui.Pxf(1));
        int labelWidth = Ui.Px(24);
        // Hours 1 to 23 only. Midnight falls on the ruler's two ends and gets no division.
        for (int h = 1; h < 24; h++)
        {
            float x = left + width * h / 24f;
            // The scale's numbers on their own line, above the ruler.
            TextRenderer.DrawText(g, h.ToString(CultureInfo.InvariantCulture), smallFont,
                new Rectangle((int)Math.Round(x) - labelWidth / 2, rulerTop, labelWidth, smallFont.Height),
                Ui.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
            g.DrawLine(ink, x, rulerTop + smallFont.Height + Ui.Px(1), x, track + Ui.Px(3));
            // Chalk, not ink, where the line crosses the bar.
            g.DrawLine(chalk, x, track + Ui.Px(3), x, track + TrackHeight);
        }

        // This outline marks the selected entry on the ruler as well as in its table row.
        if (day.Rows.FirstOrDefault(r => r.Entry == SelectedEntry) is { } selected)
        {
            float x1 = left + width * selected.Entry.StartMinute / (float)TimeSplit.DayMinutes;
            float x2 = left + width * selected.Entry.EndMinute / (float)TimeSplit.DayMinutes;
            using var pen = new Pen(Ui.Text, Ui.Pxf(1.5f));
            g.DrawRectangle(pen, x1, track - 1, Math.Max(2, x2 - x1), TrackHeight + 1);
        }
    }

    void PaintTable(Graphics g, DayLayout day, int offset, (int start, int end, int project, int details, int hours, int remove, int right) c)
    {
        int y = day.TableTop + offset;
        foreach (var (label, x) in new[]
            { ("Start", c.start), ("End", c.end), ("Project", c.project), ("Details", c.details) })
            TextRenderer.DrawText(g, label, headFont, new Point(x, y + Ui.Px(4)),
                Ui.Muted, TextFormatFlags.NoPadding);
        // The hours column's heading, right-aligned over its figures.
        TextRenderer.DrawText(g, "Hours", headFont,
            new Rectangle(c.hours, y + Ui.Px(4), c.remove - c.hours - Ui.Px(6), Ui.Px(16)),
            Ui.Muted, TextFormatFlags.NoPadding | TextFormatFlags.Right);

        using var rule = new Pen(Ui.Border);
        g.DrawLine(rule, PageMargin, y + Ui.Px(22), c.right, y + Ui.Px(22));

        if (day.Rows.Count == 0)
        {
            TextRenderer.DrawText(g, "No time logged on this day.", rowFont,
                new Point(c.start, y + Ui.Px(29)), Ui.Muted, TextFormatFlags.NoPadding);
            return;
        }

        foreach (var row in day.Rows)
        {
            int rowTop = row.Top + offset;
            if (row.Entry == SelectedEntry)
                using (var brush = new SolidBrush(Ui.Selected))
                    g.FillRectangle(brush, PageMargin, rowTop, c.right - PageMargin, row.Height);

            int textY = rowTop + Ui.Px(5);
            var entry = row.Entry;

            TextRenderer.DrawText(g, TimeSplit.Clock(entry.StartMinute), rowFont,
                new Point(c.start, textY), Ui.Text, TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, TimeSplit.Clock(entry.EndMinute), rowFont,
                new Point(c.end, textY), Ui.Text, TextFormatFlags.NoPadding);

            var project = projects.GetValueOrDefault(entry.ProjectId);
            using (var brush = new SolidBrush(project is not null ? Ui.Hex(project.Color) : Ui.Muted))
                g.FillEllipse(brush, c.project, textY + Ui.Px(4), Ui.Px(8), Ui.Px(8));
            string who = project?.Name ?? "(project removed)";
            if (ShowUsers && userNames.TryGetValue(entry.UserId, out var person))
                who += "  ·  " + person;
            TextRenderer.DrawText(g, who, rowFont,
                new Rectangle(c.project + Ui.Px(14), textY, c.details - c.project - Ui.Px(20), rowFont.Height),
                Ui.Text, TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);

            for (int i = 0; i < row.Lines.Count; i++)
                TextRenderer.DrawText(g, row.Lines[i], rowFont,
                    new Point(c.details, textY + i * rowFont.Height), Ui.Text, TextFormatFlags.NoPadding);

            // The hours alone, right-aligned.
            TextRenderer.DrawText(g, TimeSplit.Hours(entry.Minutes), rowFont,
                new Rectangle(c.hours, textY, c.remove - c.hours - Ui.Px(6), rowFont.Height),
                Ui.Text, TextFormatFlags.NoPadding | TextFormatFlags.Right);

            // Printed views carry no per-row controls — nothing to hover or click.
            if (!rendering)
            {
                // The in-grid remove control, on every row not yet invoiced;
                // it turns to the warning colour under the mouse.
                if (entry.InvoiceId is null)
                    TextRenderer.DrawText(g, "✕", rowFont, RemoveBox(row, offset, c.remove, c.right),
                        entry == hoverRemove ? Ui.Bad : Ui.Muted,
                        TextFormatFlags.NoPadding | TextFormatFlags.HorizontalCenter);
            }
            // Under the hours: the invoice's number, or "invoiced".
            if (entry.InvoiceId is { } invoiceId)
                TextRenderer.DrawText(g, invoiceNumbers.GetValueOrDefault(invoiceId, "invoiced"), smallFont,
                    new Rectangle(c.hours - Ui.Px(40), textY + rowFont.Height, c.remove - c.hours + Ui.Px(34), smallFont.Height + 2),
                    Ui.Muted, TextFormatFlags.NoPadding | TextFormatFlags.Right);

            g.DrawLine(rule, PageMargin, rowTop + row.Height - 1, c.right, rowTop + row.Height - 1);
        }
    }

    /// <summary>The remove control's hit box, from its column to the right edge,
    /// so it is clickable without being pixel-perfect.</summary>
    Rectangle RemoveBox(RowLayout row, int offset, int remove, int right)
        => new(remove, row.Top + offset + Ui.Px(5), right - remove, rowFont.Height);

    /// The entry whose remove control sits under point, or null — the one place
    /// for the hit box, the hover test and the delete request.
    Entry? RemoveAt(Point point)
    {
        var (_, row) = HitTest(point);
        // Invoiced rows have no control to hit, matching what PaintTable draws.
        if (row is null || row.Entry.InvoiceId is not null) return null;
        // The box is built with the live scroll offset, so it lines up with where the control was
        // painted.
        return RemoveBox(row, AutoScrollPosition.Y, Columns().remove, Columns().right).Contains(point)
            ? row.Entry : null;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var hit = RemoveAt(e.Location);
        // Hand cursor only over a remove control.
        Cursor = hit is null ? Cursors.Default : Cursors.Hand;
        // Repaint only when the hovered control changes, not on every mouse move.
        if (hit != hoverRemove) { hoverRemove = hit; Invalidate(); }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (hoverRemove is not null) { hoverRemove = null; Invalidate(); }
    }

    (DayLayout? Day, RowLayout? Row) HitTest(Point point)
    {
        // Turn the window point into page coordinates so it can be compared against the layout.
        int y = point.Y - AutoScrollPosition.Y;
        var day = layout.FirstOrDefault(d => y >= d.Top && y < d.Top + d.Height);
        var row = day?.Rows.FirstOrDefault(r => y >= r.Top && y < r.Top + r.Height);
        // Outside the table, a click on the ruler hits the entry under it.
        row ??= BarAt(day, point.X, y);
        return (day, row);
    }

    /// The entry whose timespan the cursor sits over on this day's ruler, give
    /// or take five minutes, or null.
    RowLayout? BarAt(DayLayout? day, int x, int y)
    {
        if (day is null || y < day.RulerTop + TrackOffset - Ui.Px(4)
            || y > day.RulerTop + TrackOffset + TrackHeight + Ui.Px(4))
            return null;
        int left = PageMargin, width = Columns().right - left;
        // This is the inverse of the ruler mapping. Example: 720 px into a 1440 px ruler is minute
        // 720. The 5-minute slack lets very short bars be hit. Where spans overlap, the
        // earliest-starting entry wins.
        float minute = (x - left) * (float)TimeSplit.DayMinutes / width;
        return day.Rows.FirstOrDefault(r =>
            minute >= r.Entry.StartMinute - 5 && minute <= r.Entry.EndMinute + 5);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Take focus so the keyboard commands that follow reach this control.
        Focus();
        var (day, row) = HitTest(e.Location);
        if (day is not null) SelectedDay = day.Date;
        SelectedEntry = row?.Entry;
        Invalidate();

        if (e.Button == MouseButtons.Right && day is not null)
            ShowMenu(e.Location, day.Date, row?.Entry);
        else if (e.Button == MouseButtons.Left && RemoveAt(e.Location) is { } hit)
            // The hit box fires the delete directly, as a right-click's menu item
            // does. Next message, not this one: a modal step inside the mouse-down
            // would leave Windows tracking a mouse-up that never comes.
            BeginInvoke(() => DeleteRequested?.Invoke(hit));
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        var (day, row) = HitTest(e.Location);
        if (row is not null) EditRequested?.Invoke(row.Entry);
        else if (day is not null) AddRequested?.Invoke(day.Date);
    }

    void ShowMenu(Point at, DateOnly day, Entry? entry)
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Log time on " + day.ToString("ddd MMM d", CultureInfo.CurrentCulture) + "...", null, (_, _) => AddRequested?.Invoke(day));
        if (entry is not null)
        {
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Change...", null, (_, _) => EditRequested?.Invoke(entry));
            menu.Items.Add("Log the same again...", null, (_, _) => CopyRequested?.Invoke(entry));
            menu.Items.Add("Delete", null, (_, _) => DeleteRequested?.Invoke(entry));
        }
        // Disposal waits for the next message, so the menu is not disposed while it is still
        // finishing its own close and item-click handling.
        menu.Closed += (_, _) => BeginInvoke(menu.Dispose);
        menu.Show(this, at);
    }

    /// <summary>
    /// Without this, the arrow keys, Home and End would go to focus navigation and never reach
    /// OnKeyDown.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) =>
        keyData is Keys.Down or Keys.Up
            or Keys.Home or Keys.End || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        var rows = layout.SelectMany(d => d.Rows).ToList();
        int index = SelectedEntry is null ? -1 : rows.FindIndex(r => r.Entry == SelectedEntry);

        switch (e.KeyCode)
        {
            case Keys.Down:
                // With nothing selected, the index is -1, so Down selects the first row. At the
                // last row, Down stays where it is.
                if (rows.Count > 0) Select(rows[Math.Min(rows.Count - 1, index + 1)]); break;
            case Keys.Up:
                // With nothing selected, Up also lands on the first row. At the first row, it
                // stays.
                if (rows.Count > 0) Select(rows[Math.Max(0, index - 1)]); break;
            case Keys.Enter:
                if (SelectedEntry is { } enter) EditRequested?.Invoke(enter); break;
            case Keys.Delete:
                if (SelectedEntry is { } del) DeleteRequested?.Invoke(del); break;
            case Keys.Insert:
                AddRequested?.Invoke(SelectedDay); break;
            case Keys.PageDown:
                // A page is 90% of the view, so a tenth stays in sight for context. Windows Forms
                // clamps the value at the bottom.
                AutoScrollPosition = new Point(0, -AutoScrollPosition.Y + ClientSize.Height * 9 / 10);
                Invalidate(); break;
            case Keys.PageUp:
                AutoScrollPosition = new Point(0, Math.Max(0, -AutoScrollPosition.Y - ClientSize.Height * 9 / 10));
                Invalidate(); break;
            default:
                return;
        }
        e.Handled = true;
    }

    void Select(RowLayout row)
    {
        SelectedEntry = row.Entry;
        SelectedDay = row.Entry.Date;
        int y = row.Top + AutoScrollPosition.Y;
        // Scroll only when the row is partly out of view. It then lands about a third of the way
        // down, not at the very edge.
        if (y < 0 || y + row.Height > ClientSize.Height)
            AutoScrollPosition = new Point(0, Math.Max(0, row.Top - ClientSize.Height / 3));
        Invalidate();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // Everything is painted relative to the scroll position, so the whole view must be redrawn
        // after scrolling.
        Invalidate();
    }

    protected override void OnScroll(ScrollEventArgs se)
    {
        base.OnScroll(se);
        Invalidate();
    }

    protected override void Dispose(bool disposing)
    {
        // The control creates these fonts and owns them, so it releases them only when disposing.
        if (disposing)
        {
            dayFont.Dispose();
            smallFont.Dispose();
            headFont.Dispose();
            rowFont.Dispose();
            boldRowFont.Dispose();
        }
        base.Dispose(disposing);
    }
}
#pragma warning restore CA1416
