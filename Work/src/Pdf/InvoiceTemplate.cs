using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Work.Pdf;

/// <summary>
/// What a bill looks like. A template decides which parts of the document are printed — a
/// client may want it without the itemised time journal — and which colours, fonts and layout.
/// A bill that names none, or one that is no longer there, falls back on the standard.
/// </summary>
public sealed record InvoiceTemplate
{
    /// <summary>The identifier of the standard template.</summary>
    public const string StandardId = "standard";

    /// <summary>
    /// The words PelveZa prints, in English. A template may rename any of them — in the language
    /// its client works in — and <see cref="Label"/> falls back to these when it does not.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> DefaultLabels = new Dictionary<string, string>
    {
        ["title"] = "INVOICE", ["invoice"] = "Invoice", ["issued"] = "Issued", ["due"] = "Due",
        ["period"] = "Period", ["bill_to"] = "BILL TO", ["summary"] = "SUMMARY OF THE WORK",
        ["date"] = "DATE", ["time"] = "TIME", ["description"] = "DESCRIPTION", ["hours"] = "HOURS",
        ["amount"] = "AMOUNT", ["service"] = "SERVICE", ["item"] = "ITEM", ["billed"] = "TIME BILLED",
        ["rate"] = "RATE", ["quantity"] = "QTY", ["price"] = "PRICE", ["tax"] = "TAX",
        ["line_total"] = "SUBTOTAL", ["subtotal"] = "Subtotal", ["total"] = "Total",
        ["page"] = "page", ["of"] = "of",
    };

    /// <summary>What to call <paramref name="key"/> on this bill — its own name for it, else PelveZa's.</summary>
    public string Label(string key) =>
        Labels.TryGetValue(key, out var own) && own.Trim().Length > 0
            ? own
            : DefaultLabels.GetValueOrDefault(key, key);

    /// <summary>Parts a layout may ask for by name.</summary>
    public static class Parts
    {
        public const string BillTo = "bill_to";
        public const string Summary = "summary";
        public const string Time = "time";
        public const string Totals = "totals";
        public const string Terms = "terms";
        public const string Notes = "notes";
        public const string Footer = "footer";

        /// <summary>
        /// This order is the default for Blocks, so it is the order a new template lists its parts
        /// in.
        /// </summary>
        public static readonly IReadOnlyList<string> All =
            [BillTo, Summary, Time, Totals, Terms, Notes, Footer];

        /// <summary>The section's name, the way a template editor writes it.</summary>
        public static string Describe(string part) => part switch
        {
            BillTo => "Bill to",
            Summary => "Executive summary",
            Time => "Time by project, services and items",
            Totals => "Subtotal, taxes and total",
            Terms => "Payment terms",
            Notes => "The contract's notes",
            Footer => "Footer",
            _ => part,
        };
    }

    /// <summary>The standard bill — every part, PelveZa's own colours.</summary>
    public static InvoiceTemplate Standard { get; } = new();

    /// <summary>
    /// Web defaults read property names case-insensitively, and snake case turns PageSize into
    /// page_size and ShowEntryTimes into show_entry_times, so renaming a property changes the
    /// stored JSON key and old saved templates lose that setting.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    public string Id { get; init; } = StandardId;
    public string Name { get; init; } = "Standard";
    /// <summary><c>letter</c> or <c>a4</c>.</summary>
    public string PageSize { get; init; } = "letter";
    /// <summary><c>helvetica</c> or <c>courier</c>.</summary>
    public string Font { get; init; } = "helvetica";
    /// <summary>
    /// In points; the default of 9 is the body size a template starts with.
    /// </summary>
    public float TextSize { get; init; } = 9;
    /// <summary>
    /// Colours are stored as hex strings and turned into Rgb through Color, which falls back when a
    /// string cannot be read.
    /// </summary>
    public string Accent { get; init; } = "#0F766E";
    public string Ink { get; init; } = "#1F2937";
    public string Muted { get; init; } = "#6B7280";
    /// <summary>The colour behind the totals.</summary>
    public string Band { get; init; } = "#EEF4F3";
    /// <summary>Base64 image. Empty shows none.</summary>
    public string Logo { get; init; } = "";
    /// <summary>Logo width on the page, in points.</summary>
    public float LogoWidth { get; init; } = 110;
    /// <summary><c>left</c> or <c>right</c>.</summary>
    public string LogoPlace { get; init; } = "left";
    /// <summary>The parts drawn on this bill.</summary>
    public List<string> Blocks { get; init; } = Parts.All.ToList();
    /// <summary>Show the journal's entries themselves, not just the hours it worked out to.</summary>
    public bool ShowEntries { get; init; } = true;
    public bool ShowEntryTimes { get; init; } = true;
    public bool ShowTaxNumber { get; init; } = true;
    public bool ShowPageNumbers { get; init; } = true;

    /// <summary>
    /// Headings a template renames into the language a client works in — anything left out,
    /// or empty, is PelveZa's own (<see cref="DefaultLabels"/>).
    /// </summary>
    public Dictionary<string, string> Labels { get; init; } = new();

    /// <summary>Whether a part is drawn on this bill at all.</summary>
    public bool Has(string part) => Blocks.Contains(part);

    /// <summary>
    /// Any font value other than "courier" falls back to Helvetica, so a misspelt or unknown font
    /// still prints.
    /// </summary>
    public PdfFont PdfFont => Font == "courier" ? PdfFont.Courier : PdfFont.Helvetica;

    /// <summary>Page width and height, in points (72 to the inch).</summary>
    public (float Width, float Height) Page =>
        PageSize == "a4" ? (PdfDocument.A4Width, PdfDocument.A4Height) : (PdfDocument.LetterWidth, PdfDocument.LetterHeight);

    /// <summary>
    /// The logo's bytes, or <c>null</c> when there is none to show — either never set, not base64,
    /// or a format <see cref="PdfDocument.CanHold"/> cannot put in the file.
    /// </summary>
    public byte[]? LogoBytes()
    {
        if (Logo.Length == 0) return null;
        try
        {
            // Whitespace or a data-URI prefix in the stored string makes it invalid base64, which
            // ends in the catch below and shows no logo.
            var bytes = Convert.FromBase64String(Logo);
            // Bytes that decode but are not a format the PDF can embed are dropped here, so
            // drawing code never receives an image it cannot place.
            return PdfDocument.CanHold(bytes) ? bytes : null;
        }
        catch (FormatException) { return null; }
    }

    /// <summary>A colour from its hex string — <c>#0F766E</c>.</summary>
    public static Rgb Color(string hex, Rgb fallback)
    {
        // The leading '#' is optional, and surrounding spaces are ignored, so "0F766E" and "
        // #0F766E " read the same.
        hex = hex.Trim().TrimStart('#');
        // Only a six-digit form is accepted; a three-digit shorthand like "#FFF", a name or an
        // alpha channel all give the fallback rather than a wrong colour.
        if (hex.Length != 6 ||
            !int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
            return fallback;

        // Each byte comes from its own pair of hex digits: "0F766E" is 0x0F766E, so red 15, green
        // 118 and blue 110.
        return Rgb.Of((value >> 16) & 0xFF, (value >> 8) & 0xFF, value & 0xFF);
    }

    public JsonObject ToJson() => JsonSerializer.SerializeToNode(this, Json)!.AsObject();

    public static InvoiceTemplate? FromJson(JsonNode? json)
    {
        try
        {
            // Anything other than a JSON object, a null node included, yields null rather than an
            // error; properties missing from the object keep their defaults.
            return json is JsonObject obj ? JsonSerializer.Deserialize<InvoiceTemplate>(obj, Json) : null;
        }
        catch (JsonException)
        {
            // Malformed or mistyped JSON gives null, leaving the caller to fall back, for instance
            // on the standard through Find.
            return null;
        }
    }

    /// <summary>
    /// The saved templates, with the standard put first unless one of them already carries its id.
    /// </summary>
    public static IReadOnlyList<InvoiceTemplate> All(IEnumerable<InvoiceTemplate> saved)
    {
        // The list is copied before the standard is inserted, so the caller's collection is left
        // unchanged.
        var offered = saved.ToList();
        // A saved template with the standard id takes the standard's place in the list, so a
        // customised standard is never offered twice.
        if (!offered.Any(t => t.Id == StandardId))
            offered.Insert(0, Standard);
        return offered;
    }

    /// <summary>
    /// The bill's own template when it still names one we have, PelveZa's standard otherwise —
    /// so a contract pointing at a template you have since deleted prints as it always did,
    /// rather than not at all.
    /// </summary>
    public static InvoiceTemplate Find(IEnumerable<InvoiceTemplate> saved, string? id) =>
        saved.FirstOrDefault(t => t.Id == (string.IsNullOrEmpty(id) ? StandardId : id))
        ?? saved.FirstOrDefault(t => t.Id == StandardId)
        ?? Standard;
}
