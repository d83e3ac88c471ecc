using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using Work.Pdf;

namespace Work.App;

/// <summary>
/// Records drawing as delegates so that an interactive preview can repaint
/// the document at whatever zoom the window is showing, rather than scaling
/// a bitmap that was rendered once at a fixed resolution.
/// </summary>
internal sealed class ScreenCanvas : IPageCanvas, IDisposable
{
    private readonly List<List<Action<Graphics>>> _pages = new();
    /// <summary>
    /// Keyed by array reference, not content, so the same byte array passed for many pages is
    /// decoded once and shared by every recorded draw.
    /// </summary>
    private readonly Dictionary<byte[], Image> _images = new(ReferenceEqualityComparer.Instance);

    public ScreenCanvas(float width, float height, PdfFont font)
    {
        Width = width;
        Height = height;
        Font = font;
    }

    /// <summary>In points (1/72 inch).</summary>
    public float Width { get; }

    public float Height { get; }

    public PdfFont Font { get; }

    public int PageCount => _pages.Count;

    /// <summary>Start a new page, as PdfDocument.NewPage. Returns its number.</summary>
    public int NewPage()
    {
        _pages.Add(new List<Action<Graphics>>());
        return _pages.Count - 1;
    }

    /// <summary>
    /// A null page means the most recently started page; calling a drawing method before NewPage
    /// throws, since the list is empty.
    /// </summary>
    private List<Action<Graphics>> Page(int? page) => _pages[page ?? _pages.Count - 1];

    /// <summary>
    /// Rgb channels are taken as 0 to 1 fractions and scaled to 0 to 255; a null colour draws
    /// black.
    /// </summary>
    internal static Color Colour(Rgb? c) => c is null
        ? Color.Black
        : Color.FromArgb((int)(c.Value.R * 255), (int)(c.Value.G * 255), (int)(c.Value.B * 255));

    public void Text(float x, float y, string text, float size,
        bool bold = false, Rgb? color = null, int? page = null)
    {
        Page(page).Add(g =>
        {
            using var font = new Font(Font == PdfFont.Courier ? "Courier New" : "Arial",
                size, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
            using var brush = new SolidBrush(Colour(color));
            // Shifts the text so its baseline sits at 0.76 of the size below y, whatever the real
            // font's ascent is. For example, at size 10 with an ascent ratio of 0.9, the string is
            // drawn 1.4 points above y.
            var ascent = (float)font.FontFamily.GetCellAscent(font.Style) / font.FontFamily.GetEmHeight(font.Style);
            g.DrawString(text, font, brush, x, y + size * 0.76f - size * ascent, StringFormat.GenericTypographic);
        });
    }

    public void Line(float x1, float y1, float x2, float y2,
        float lineWidth = 0.5f, Rgb? color = null, int? page = null)
    {
        Page(page).Add(g =>
        {
            using var pen = new Pen(Colour(color), lineWidth);
            g.DrawLine(pen, x1, y1, x2, y2);
        });
    }

    public void Fill(float x, float y, float boxWidth, float boxHeight, Rgb color, int? page = null)
    {
        Page(page).Add(g =>
        {
            using var brush = new SolidBrush(Colour(color));
            g.FillRectangle(brush, x, y, boxWidth, boxHeight);
        });
    }

    public void Image(byte[] jpeg, float x, float y, float boxWidth, float boxHeight, int? page = null)
    {
        // An image that fails to decode is not cached and records nothing, so it is silently left
        // off the page; the next call with the same bytes tries again.
        if (!_images.ContainsKey(jpeg))
        {
            try
            {
                _images[jpeg] = System.Drawing.Image.FromStream(new MemoryStream(jpeg));
            }
            catch (ArgumentException)
            {
                return;
            }
        }
        var image = _images[jpeg];
        Page(page).Add(g => g.DrawImage(image, x, y, boxWidth, boxHeight));
    }

    /// <summary>
    /// Draws one recorded page into a bitmap. Called again with a different
    /// <paramref name="scale"/> whenever the preview changes size, which is why
    /// vectors and text are redrawn rather than enlarged.
    /// </summary>
    public Bitmap Render(int page, float scale)
    {
        // At scale 2 a 612 by 792 point page becomes a 1224 by 1584 pixel bitmap; the Max keeps a
        // tiny scale from asking for a zero-sized bitmap.
        var bitmap = new Bitmap(Math.Max(1, (int)(Width * scale)), Math.Max(1, (int)(Height * scale)));
        using var g = Graphics.FromImage(bitmap);
        // One document point is scale pixels: the drawing, text included, stays in PDF points (Mono's
        // GDI+ sets text apart from shapes under a point page unit, so a transform does it).
        g.ScaleTransform(scale, scale);
        g.Clear(Color.White);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;

        foreach (var draw in _pages[page])
            draw(g);

        return bitmap;
    }

    /// <summary>
    /// Only the decoded images are owned here; the bitmaps returned by Render belong to the caller.
    /// </summary>
    public void Dispose()
    {
        foreach (var image in _images.Values)
            image.Dispose();
    }
}
