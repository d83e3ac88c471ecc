/*
 * Shows a recorded ScreenCanvas as a vertical stack of pages in a scrolling control, fitting each
 * page to the control's width. Show takes ownership of the canvas and disposes of the previous
 * one. Relayout sets the scroll height from the current scale, and OnPaint renders page bitmaps on
 * demand, caching them until the page width changes. Resizing, scrolling and wheel movement each
 * trigger a repaint, and disposal releases both the bitmaps and the canvas.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Work.App;

/// <summary>
/// Shows every page of a document on a gray work surface,
/// re-rendering at the size the window is at so the text stays readable.
/// </summary>
internal sealed class PagePreview : ScrollableControl
{
    private ScreenCanvas? _canvas;
    /// <summary>
    /// Rendered bitmaps indexed by page number, filled in order and valid only for _renderedWidth;
    /// they are dropped whenever that width changes.
    /// </summary>
    private readonly List<Bitmap> _pages = new();
    private int _renderedWidth;

    public PagePreview()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
                 | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        AutoScroll = true;
        BackColor = Ui.Dark ? Color.FromArgb(43, 45, 49) : Color.FromArgb(213, 217, 222);
    }

    private int Gap => Ui.Px(14);

    public int PageCount => _canvas?.PageCount ?? 0;

    public void Show(ScreenCanvas canvas)
    {
        var keep = AutoScrollPosition;
        Clear();
        _canvas = canvas;
        _renderedWidth = 0;
        Relayout();
        // AutoScrollPosition reads back negative offsets, so they are negated when restored,
        // keeping the reader's place when a new canvas replaces the old one.
        AutoScrollPosition = new Point(-keep.X, -keep.Y);
        Invalidate();
    }

    /// <summary>
    /// Fits the page into the client width minus a gap on each side and half a scroll bar. With an
    /// 800-pixel client, a 14-pixel gap, a 17-pixel bar and a 612-point page, that is (800 - 28 -
    /// 8.5) / 612 ≈ 1.25. The scale never drops below 0.2.
    /// </summary>
    private float PageScale => _canvas is null
        ? 1
        : Math.Max(0.2f, (ClientSize.Width - 2 * Gap - SystemInformation.VerticalScrollBarWidth / 2f) / _canvas.Width);

    private void Relayout()
    {
        if (_canvas is null)
        {
            AutoScrollMinSize = Size.Empty;
            return;
        }
        var scale = PageScale;
        var height = (int)(_canvas.Height * scale);
        // Width 0 leaves horizontal scrolling off; the height is one gap above the pages plus each
        // page and the gap after it.
        AutoScrollMinSize = new Size(0, Gap + _canvas.PageCount * (height + Gap));
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        Relayout();
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        if (_canvas is null)
            return;

        var scale = PageScale;
        var width = (int)(_canvas.Width * scale);
        if (width != _renderedWidth)
        {
            foreach (var b in _pages) b.Dispose();
            _pages.Clear();
            _renderedWidth = width;
        }

        var height = (int)(_canvas.Height * scale);
        // AutoScrollPosition.Y is zero or negative, so scrolling down moves every page up.
        var top = Gap + AutoScrollPosition.Y;
        var left = (ClientSize.Width - width) / 2;

        using var shadow = new SolidBrush(Color.FromArgb(60, 0, 0, 0));

        for (var page = 0; page < _canvas.PageCount; page++, top += height + Gap)
        {
            if (top > ClientSize.Height || top + height < 0)
                continue; // off-screen pages are not drawn

            // Fills the cache up to this page, so skipped pages above a visible one are rendered
            // too.
            while (_pages.Count <= page)
                _pages.Add(_canvas.Render(_pages.Count, scale));

            e.Graphics.FillRectangle(shadow, left + 3, top + 3, width, height);
            e.Graphics.DrawImage(_pages[page], left, top, width, height);
        }
    }

    protected override void OnScroll(ScrollEventArgs se) { base.OnScroll(se); Invalidate(); }

    protected override void OnMouseWheel(MouseEventArgs e) { base.OnMouseWheel(e); Invalidate(); }

    private void Clear()
    {
        foreach (var bitmap in _pages)
            bitmap.Dispose();
        _pages.Clear();
        _canvas?.Dispose();
        _canvas = null;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) Clear();
        base.Dispose(disposing);
    }
}
