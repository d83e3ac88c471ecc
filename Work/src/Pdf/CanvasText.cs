namespace Work.Pdf;

/// <summary>
/// Text on a page has a width, and three layout decisions — centring, right-alignment, and
/// wrapping — each need it.
/// </summary>
public static class CanvasText
{
    /// <summary>Width of <paramref name="text"/> in the canvas's own font.</summary>
    public static float Measure(this IPageCanvas canvas, string text, float size, bool bold = false) =>
        PdfDocument.Measure(text, size, bold, canvas.Font);

    /// <summary>
    /// <paramref name="text"/> broken into the lines that fit <paramref name="width"/> points,
    /// measured against the canvas's own font.
    /// </summary>
    public static List<string> Wrap(this IPageCanvas canvas, string text, float size, float width, bool bold = false) =>
        PdfDocument.Wrap(text, size, width, bold, canvas.Font);

    /// <summary>Right edge at <paramref name="x"/> — so a figure lines up with the one above it.</summary>
    public static void TextRight(this IPageCanvas canvas, float x, float y, string text,
        float size, bool bold = false, Rgb? color = null, int? onPage = null) =>
        canvas.Text(x - canvas.Measure(text, size, bold), y, text, size, bold, color, onPage);

    /// <summary>Centred on <paramref name="x"/>.</summary>
    public static void TextCentered(this IPageCanvas canvas, float x, float y, string text,
        float size, bool bold = false, Rgb? color = null, int? page = null) =>
        canvas.Text(x - canvas.Measure(text, size, bold) / 2, y, text, size, bold, color, page);
}
