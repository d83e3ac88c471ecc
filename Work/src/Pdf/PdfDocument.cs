using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace Work.Pdf;

/// <summary>
/// A PDF the program writes itself.
///
/// A PDF is a few thousand bytes of plain text: a header, text set as an absolute x and y,
/// and a cross-reference table pointing into it. Nothing clever. Two built-in fonts,
/// Helvetica and Courier, each given the WinAnsi encoding the codepage-1252 text already
/// is, so an accent is a byte and not a glyph that is missing.
/// </summary>
public sealed class PdfDocument : IPageCanvas
{
    // PostScript points, 1/72 of an inch: the one measure a PDF has.
    public const float LetterWidth = 612; public const float LetterHeight = 792;
    public const float A4Width = 595.28f; public const float A4Height = 841.89f;

    readonly float _width, _height;
    readonly List<StringBuilder> _pages = new();

    public PdfDocument(float width = LetterWidth, float height = LetterHeight, PdfFont font = PdfFont.Helvetica)
        { _width = width; _height = height; Font = font; }
    public float Width => _width;
    public float Height => _height;
    public PdfFont Font { get; }
    public int PageCount => _pages.Count;
    public int NewPage() { _pages.Add(new StringBuilder()); return _pages.Count - 1; }
    StringBuilder Page(int? page) => _pages[page ?? _pages.Count - 1];

    // Text is set by its TOP-left, not the PDF's bottom-left, because every layout in the
    // program was written against a screen and that is how it thinks.
    public void Text(float x, float y, string text, float size, bool bold = false, Rgb? color = null, int? page = null)
    {
        float baseline = _height - y - size * 0.76f;
        Rgb c = color ?? Rgb.Black;
        Page(page).Append(CultureInfo.InvariantCulture, $"BT {c} rg /{(bold ? "F2" : "F1")} {N(size)} Tf {N(x)} {N(baseline)} Td (")
            .Append(Escape(text)).Append(") Tj ET\n");
    }

    public void TextRight(float x, float y, string text, float size, bool bold = false, Rgb? color = null, int? page = null)
        => Text(x - Measure(text, size, bold, Font), y, text, size, bold, color, page);

    public void Line(float x1, float y1, float x2, float y2, float width = 0.5f, Rgb? color = null, int? page = null)
    {
        Rgb c = color ?? Rgb.Black;
        Page(page).Append(CultureInfo.InvariantCulture, $"{c} RG {N(width)} w {N(x1)} {N(_height - y1)} m {N(x2)} {N(_height - y2)} l S\n");
    }

    public void Fill(float x, float y, float width, float height, Rgb color, int? page = null)
        => Page(page).Append(CultureInfo.InvariantCulture, $"{color} rg {N(x)} {N(_height - y - height)} {N(width)} {N(height)} re f\n");

    // A picture may be a JPEG or a PNG. Each one is stored once, however often it is drawn.
    readonly List<(byte[] source, JpegInfo Jpeg, PngImage Png)> _images = new();

    /// <summary>Draw a picture, a JPEG or a PNG.</summary>
    public void Image(byte[] picture, float x, float y, float width, float height, int? page = null)
    {
        int slot = _images.FindIndex(i => i.source == picture);
        if (slot < 0)
        {
            var jpeg = JpegInfo.Read(picture);
            var png = jpeg == null ? PngImage.Read(picture) : null;
            if (jpeg == null && png == null)
                throw new ArgumentException("The picture is not a JPEG or PNG this PDF can hold.", nameof(picture));
            _images.Add((picture, jpeg, png));
            slot = _images.Count - 1;
        }
        Page(page).Append(CultureInfo.InvariantCulture, $"q {N(width)} 0 0 {N(height)} {N(x)} {N(_height - y - height)} cm /Im{slot + 1} Do Q\n");
    }

    // Helvetica metrics for the printable ASCII characters, in 1000ths of an em; anything
    // else counts as 556. Courier is a fixed 600 for every character.
    public static float Measure(string text, float size, bool bold = false, PdfFont font = PdfFont.Helvetica)
    {
        if (font == PdfFont.Courier)
            return text.Length * 600 * size / 1000f;
        var w = bold ? Metrics.HelveticaBold : Metrics.Helvetica;
        int u = 0;
        foreach (char ch in text) u += ch >= ' ' && ch <= '~' ? w[ch - 32] : 556;
        return u * size / 1000f;
    }

    /// <summary>Break a paragraph into lines no wider than <paramref name="width"/>.</summary>
    public static List<string> Wrap(string text, float size, float width, bool bold = false, PdfFont font = PdfFont.Helvetica)
    {
        var lines = new List<string>();
        foreach (string paragraph in text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            string current = "";
            foreach (string word in paragraph.Split(' '))
            {
                string probe = current.Length == 0 ? word : current + " " + word;
                if (Measure(probe, size, bold, font) <= width) { current = probe; continue; }
                if (current.Length > 0) lines.Add(current);
                // A word longer than the whole line is cut down, rather than left to overrun.
                current = word;
                while (Measure(current, size, bold, font) > width && current.Length > 1)
                {
                    int cut = current.Length - 1;
                    while (cut > 1 && Measure(current[..cut], size, bold, font) > width) cut--;
                    lines.Add(current[..cut]);
                    current = current[cut..];
                }
            }
            lines.Add(current);
        }
        return lines;
    }

    static byte[] Deflate(byte[] bytes)
    {
        using var memory = new MemoryStream();
        using (var zlib = new ZLibStream(memory, CompressionLevel.Optimal, leaveOpen: true))
            zlib.Write(bytes);
        return memory.ToArray();
    }

    public byte[] ToBytes()
    {
        if (_pages.Count == 0) NewPage();
        var output = new MemoryStream();
        var offsets = new List<long>(); // byte position of each object, for the cross-reference table
        int firstPage = 5 + _images.Count; // 1 catalogue, 2 pages, 3 and 4 the fonts, then the pictures

        void Emit(string s) => output.Write(Encoding.Latin1.GetBytes(s));
        void Object(int number)
        {
            while (offsets.Count < number) offsets.Add(0);
            offsets[number - 1] = output.Position;
            Emit($"{number} 0 obj\n");
        }
        void StreamObject(byte[] bytes, string dictionary)
        {
            Emit($"<< {dictionary} /Length {bytes.Length} >>\nstream\n");
            output.Write(bytes);
            Emit("\nendstream\nendobj\n");
        }

        Emit("%PDF-1.4\n");
        output.Write(new byte[] { (byte)'%', 0xE2, 0xE3, 0xCF, 0xD3, (byte)'\n' }); // binary comment

        Object(1); Emit("<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
        string kids = string.Join(" ", Enumerable.Range(0, _pages.Count).Select(i => $"{firstPage + 2 * i} 0 R"));
        Object(2); Emit($"<< /Type /Pages /Kids [{kids}] /Count {_pages.Count} >>\nendobj\n");
        // The BASE-14 names, in the WinAnsi encoding the codepage-1252 text already is.
        (string regular, string bold) = Font switch
        {
            PdfFont.Courier => ("Courier", "Courier-Bold"),
            _ => ("Helvetica", "Helvetica-Bold"),
        };
        Object(3); Emit("<< /Type /Font /Subtype /Type1 /BaseFont /" + regular + " /Encoding /WinAnsiEncoding >>\nendobj\n");
        Object(4); Emit("<< /Type /Font /Subtype /Type1 /BaseFont /" + bold + " /Encoding /WinAnsiEncoding >>\nendobj\n");

        // A PNG's transparency travels as a soft mask of its own, an object written after the pages.
        var extraAlpha = new List<(int Number, PngImage Png)>();
        int nextObject = firstPage + 2 * _pages.Count;        // the soft masks, numbered after the pages
        for (int slot = 0; slot < _images.Count; slot++)
        {
            var (_, jpeg, png) = _images[slot];
            Object(5 + slot);
            if (jpeg != null)
            {
                // CMYK is stored INVERTED in Adobe JPEGs (255 means no ink), so a Decode array flips it back or the page prints a negative.
                bool cmyk = jpeg.ColorSpace == "DeviceCMYK";
                StreamObject(jpeg.Bytes, $"/Type /XObject /Subtype /Image /Width {jpeg.Width} /Height {jpeg.Height} /ColorSpace /{jpeg.ColorSpace} /BitsPerComponent 8 {(cmyk ? "/Decode [1 0 1 0 1 0 1 0] " : "")}/Filter /DCTDecode");
            }
            else
            {
                string alpha = "";
                if (png.Alpha != null) { extraAlpha.Add((nextObject, png)); alpha = $" /SMask {nextObject++} 0 R"; }
                StreamObject(Deflate(png.Rgb), $"/Type /XObject /Subtype /Image /Width {png.Width} /Height {png.Height} /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /FlateDecode{alpha}");
            }
        }
        string xobjects = _images.Count == 0 ? "" : " /XObject << " + string.Join(" ", Enumerable.Range(0, _images.Count).Select(i => $"/Im{i + 1} {5 + i} 0 R")) + " >>";

        for (int p = 0; p < _pages.Count; p++)
        {
            int page = firstPage + 2 * p, content = page + 1;
            Object(page);
            Emit($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {N(_width)} {N(_height)}] /Resources << /Font << /F1 3 0 R /F2 4 0 R >>{xobjects} >> /Contents {content} 0 R >>\nendobj\n");
            var compressed = new MemoryStream();
            using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, leaveOpen: true))
                zlib.Write(Encoding.Latin1.GetBytes(_pages[p].ToString()));
            Object(content);
            Emit($"<< /Length {compressed.Length} /Filter /FlateDecode >>\nstream\n");
            compressed.Position = 0;
            compressed.CopyTo(output);
            Emit("\nendstream\nendobj\n");
        }
        foreach (var (id, png) in extraAlpha)
        {
            Object(id);
            StreamObject(Deflate(png.Alpha!), $"/Type /XObject /Subtype /Image /Width {png.Width} /Height {png.Height} /ColorSpace /DeviceGray /BitsPerComponent 8 /Filter /FlateDecode");
        }

        long xref = output.Position;
        Emit("xref\n0 " + (offsets.Count + 1) + "\n0000000000 65535 f \n");
        foreach (long offset in offsets) Emit($"{offset:D10} 00000 n \n");
        Emit("trailer\n<< /Size " + (offsets.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
        return output.ToArray();
    }

    // The pixel size of a JPEG or a PNG, or none of either.
    public static (int Width, int Height)? PictureSize(byte[] bytes)
    {
        var jpeg = JpegInfo.Read(bytes);
        return jpeg != null ? (jpeg.Width, jpeg.Height) : PngImage.Size(bytes);
    }

    // Whether a picture is one the program can hold, checked before it is drawn.
    public static bool CanHold(byte[] bytes)
        => JpegInfo.Read(bytes) != null
        || PngImage.Size(bytes) is { } size && bytes[24] == 8
           && bytes[25] is 2 or 6 && bytes[28] == 0; // a colour PNG that PngImage.Read accepts

    // PDF numbers want a point for the decimal, whatever the culture, and two places at most.
    static string N(float value) => Math.Round(value, 2).ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// The PDF expects one byte per character in the WinAnsi encoding. An en-dash, a curly
    /// apostrophe or a euro sign is moved to its WinAnsi byte; a character with no place
    /// there is shown as a question mark. Parentheses and backslashes are escaped.
    /// </summary>
    static string Escape(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (char c in text)
        {
            char b = WinAnsi(c);
            if (b == '(' || b == ')' || b == '\\') sb.Append('\\');
            sb.Append(b);
        }
        return sb.ToString();
    }

    // Printable ASCII and Latin-1 pass through, a tab becomes a space, the typographic
    // characters below move to their WinAnsi byte, and anything else is a question mark.
    static char WinAnsi(char ch) => ch switch
    {
        >= ' ' and <= '~' => ch,
        >= '\u00A0' and <= '\u00FF' => ch,
        '€' => '\u0080',
        '‚' => '\u0082',
        '„' => '\u0084',
        '…' => '\u0085',
        '‘' => '\u0091',
        '’' => '\u0092',
        '“' => '\u0093',
        '”' => '\u0094',
        '•' => '\u0095',
        '–' => '\u0096',
        '—' => '\u0097',
        '™' => '\u0099',
        '\t' => ' ',
        _ => '?',
    };

    // A JPEG's size and colour space, read from its frame header; its bytes go into the PDF as they are.
    public sealed record JpegInfo(byte[] Bytes, int Width, int Height, string ColorSpace)
    {
        public static JpegInfo? Read(byte[] bytes)
        {
            if (bytes.Length < 4 || bytes[0] != 0xFF || bytes[1] != 0xD8) return null;
            int i = 2;
            while (i + 9 < bytes.Length)
            {
                // A marker is 0xFF followed by its code; a fill byte or a marker without a length is stepped over.
                if (bytes[i] != 0xFF) { i++; continue; }
                byte marker = bytes[i + 1];
                if (marker == 0xFF || marker == 0x01 || marker >= 0xD0 && marker <= 0xD7
                    || marker == 0xD8)
                {
                    i += marker == 0xFF ? 1 : 2;
                    continue;
                }
                int length = (bytes[i + 2] << 8) | bytes[i + 3];
                // The frame headers SOF0–SOF15, less C4, C8 and CC, which are not frames.
                if (marker is >= 0xC0 and <= 0xCF && marker is not (0xC4 or 0xC8 or 0xCC))
                {
                    int height = (bytes[i + 5] << 8) | bytes[i + 6];
                    int width = (bytes[i + 7] << 8) | bytes[i + 8];
                    byte components = bytes[i + 9];
                    string space = components switch { 1 => "DeviceGray", 4 => "DeviceCMYK", _ => "DeviceRGB" };
                    return width > 0 && height > 0 ? new JpegInfo(bytes, width, height, space) : null;
                }
                i += 2 + length;
            }
            return null;
        }
    }

    /// <summary>
    /// A PNG the program can carry into a PDF — reading the colour image and its
    /// transparency as two streams, since a PDF stores the two apart.
    ///
    /// Not every PNG: interlacing, and the colour types that are not 8-bit RGB or RGBA,
    /// are declined rather than being carried wrongly.
    /// </summary>
    public sealed record PngImage(byte[] Bytes, int Width, int Height, byte[] Rgb, byte[]? Alpha)
    {
        // The eight bytes every PNG begins with.
        static readonly byte[] Signature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

        /// <summary>The pixel size of a PNG, or none of one.</summary>
        public static (int Width, int Height)? Size(byte[] bytes)
            => bytes.Length >= 24 && bytes.AsSpan(0, 8).SequenceEqual(Signature)
               && Encoding.ASCII.GetString(bytes, 12, 4) == "IHDR"
                ? (BigEndian(bytes, 16), BigEndian(bytes, 20)) : null;

        public static PngImage? Read(byte[] bytes)
        {
            if (Size(bytes) is not var (width, height) || width <= 0 || height <= 0 || (long)width * height > 16_000_000)
                return null;
            byte depth = bytes[24], colour = bytes[25]; bool interlaced = bytes[28] != 0;
            int perPixel = colour == 6 ? 4 : colour == 2 ? 3 : 0, rowBytes = width * perPixel;
            if (depth != 8 || perPixel == 0 || interlaced) return null;

            var deflated = new MemoryStream();
            for (int at = 8; at + 12 <= bytes.Length;)
            {
                int length = BigEndian(bytes, at);
                string type = Encoding.ASCII.GetString(bytes, at + 4, 4);
                if (length < 0 || at + 12 + length > bytes.Length) return null;
                if (type == "IDAT") deflated.Write(bytes, at + 8, length);
                else if (type == "IEND") break;
                at += 12 + length;
            }
            byte[] raw = new byte[(rowBytes + 1) * height];
            try
            {
                deflated.Position = 0;
                using var inflate = new ZLibStream(deflated, CompressionMode.Decompress);
                inflate.ReadExactly(raw);
            }
            catch (Exception ex) when (ex is InvalidDataException or EndOfStreamException) { return null; }

            // Each scanline is stored as a difference from its neighbours, by one of five rules. The filter byte says which.
            byte[] pixels = new byte[rowBytes * height];
            for (int row = 0; row < height; row++)
            {
                byte filter = raw[row * (rowBytes + 1)];
                var line = raw.AsSpan(row * (rowBytes + 1) + 1, rowBytes);
                var current = pixels.AsSpan(row * rowBytes, rowBytes);
                var above = row == 0 ? new byte[rowBytes] : pixels.AsSpan((row - 1) * rowBytes, rowBytes);
                for (int i = 0; i < rowBytes; i++)
                {
                    int left = i >= perPixel ? current[i - perPixel] : 0, up = above[i], upLeft = i >= perPixel ? above[i - perPixel] : 0;
                    current[i] = (byte)(line[i] + filter switch
                    {
                        1 => left, 2 => up, 3 => (left + up) / 2,
                        4 => Paeth(left, up, upLeft), _ => 0,
                    });
                }
            }
            // The colour samples and the transparency are interleaved in the file but the PDF image object takes them as separate planes.
            byte[] rgb = new byte[width * height * 3], alpha = perPixel == 4 ? new byte[width * height] : null!;
            for (int p = 0; p < width * height; p++)
            {
                rgb[p * 3] = pixels[p * perPixel]; rgb[p * 3 + 1] = pixels[p * perPixel + 1]; rgb[p * 3 + 2] = pixels[p * perPixel + 2];
                if (alpha != null) alpha[p] = pixels[p * 4 + 3];
            }
            return new PngImage(bytes, width, height, rgb, alpha != null && alpha.All(a => a == 255) ? null : alpha);
        }

        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        static int BigEndian(byte[] bytes, int at) => (bytes[at] << 24) | (bytes[at + 1] << 16) | (bytes[at + 2] << 8) | bytes[at + 3];
    }
}
