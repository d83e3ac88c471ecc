namespace Work.Pdf;

public enum PdfFont { Helvetica, Courier }

/// <summary>
/// Drawing surface for PDF documents, in points.
/// </summary>
public interface IPageCanvas
{
    /// <summary>
    /// Sizes and coordinates are in points, one point being 1/72 inch.
    /// </summary>
    float Width { get; }
    float Height { get; }
    PdfFont Font { get; }
    int PageCount { get; }
    /// <summary>
    /// The returned number is what the optional page argument takes; drawing with a null page is
    /// left to the canvas to place.
    /// </summary>
    int NewPage();
    void Text(float x, float y, string text, float size, bool bold = false, Rgb? color = null, int? page = null);
    void Line(float x1, float y1, float x2, float y2, float width = 0.5f, Rgb? color = null, int? page = null);
    void Fill(float x, float y, float width, float height, Rgb color, int? page = null);

    /// <summary>An already-encoded JPEG, drawn into the given box in points.</summary>
    void Image(byte[] jpeg, float x, float y, float width, float height, int? page = null);
}
