using System.Drawing.Imaging;
using Work.Storage;

namespace Work.App;

/// <summary>The invoice templates contracts choose from: made, changed and deleted here.</summary>
internal sealed class InvoiceDesignerWindow : AppForm
{
    public InvoiceDesignerWindow(IWorkStore store)
    {
        Ui.BeginInit(this, "Invoice designer", 900, 640);
        Ui.EndInit(this);
    }

    /// <summary>The picture as JPEG bytes, at a quality from 0 to 100.</summary>
    public static byte[] Jpeg(Bitmap picture, int quality)
    {
        var codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
        using var options = new EncoderParameters(1);
        options.Param[0] = new EncoderParameter(Encoder.Quality, (long)quality);
        using var memory = new MemoryStream();
        picture.Save(memory, codec, options);
        return memory.ToArray();
    }
}
