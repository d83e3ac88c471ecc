using System.Globalization;

namespace Work.Pdf;

/// <summary>A colour as PDF takes it: each channel a fraction from 0 to 1.</summary>
public readonly record struct Rgb(float R, float G, float B)
{
    public static Rgb Black { get; } = new(0, 0, 0);

    public static Rgb Of(int r, int g, int b) => new(r / 255f, g / 255f, b / 255f);

    /// <summary>The three operands of the rg and RG operators.</summary>
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0:0.###} {1:0.###} {2:0.###}", R, G, B);
}
