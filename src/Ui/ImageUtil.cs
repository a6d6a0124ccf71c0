/*
 * Turns image files or in-memory bitmaps into a PreparedImage ready to send. FromFile decodes the
 * file and passes it to FromBitmap. FromBitmap shrinks the image with Downscale, encodes it with
 * Encode, and builds a thumbnail from the encoded bytes with Thumb. A PNG result larger than
 * MaxBytes is re-encoded as JPEG. OpenExternally writes bytes to a temp file and opens it in the
 * shell's default viewer.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Solsavik.Ui;

public static class ImageUtil
{
    const int MaxSide = 1600;
    const int MaxBytes = 3_500_000; // keep well under the api 5MB ceiling

    static readonly HashSet<string> Exts = new(StringComparer.OrdinalIgnoreCase)
        {".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp", ".tif", ".tiff"};

    public static bool IsImageFile(string path) => Exts.Contains(Path.GetExtension(path));

    public static PreparedImage FromFile(string path)
    {
        var bmp = new BitmapImage();
        using (var fs = File.OpenRead(path))
        {
            bmp.BeginInit();
            // OnLoad decodes every pixel during EndInit, so the bitmap stays usable after the
            // using block disposes the file stream.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            bmp.StreamSource = fs;
            bmp.EndInit();
        }
        bmp.Freeze();
        var ext = Path.GetExtension(path).ToLowerInvariant();
        // Only JPEG sources go straight to JPEG; every other format tries lossless PNG first.
        bool preferJpeg = ext is ".jpg" or ".jpeg";
        return FromBitmap(bmp, preferJpeg);
    }

    public static PreparedImage FromBitmap(BitmapSource src, bool preferJpeg = false)
    {
        var scaled = Downscale(src);
        byte[] data;
        string mime;

        if (preferJpeg)
        {
            data = Encode(scaled, png: false);
            mime = "image/jpeg";
        }
        else
        {
            data = Encode(scaled, png: true);
            mime = "image/png";
            // For example, a 4,000,000-byte PNG exceeds 3,500,000 and is re-encoded as JPEG.
            if (data.Length > MaxBytes)
            {
                data = Encode(scaled, png: false);
                mime = "image/jpeg";
            }
        }

        // The thumbnail is decoded from the final encoded bytes, so it shows the chosen format.
        return new PreparedImage(data, mime, Thumb(data), scaled.PixelWidth, scaled.PixelHeight);
    }

    public static BitmapSource Thumb(byte[] data, int width = 240)
    {
        var bmp = new BitmapImage();
        bmp.BeginInit();
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        // Only the width is set, so the decoder keeps the aspect ratio for the height.
        bmp.DecodePixelWidth = width;
        bmp.StreamSource = new MemoryStream(data);
        bmp.EndInit();
        bmp.Freeze();
        return bmp;
    }

    static BitmapSource Downscale(BitmapSource s)
    {
        int w = s.PixelWidth, h = s.PixelHeight;
        int m = Math.Max(w, h);
        BitmapSource r = s;
        if (m > MaxSide)
        {
            // Scales the longer side to MaxSide: 4000x3000 gives k 0.4 and becomes 1600x1200.
            // Images up to 1600 keep their size.
            double k = (double)MaxSide / m;
            r = new TransformedBitmap(s, new ScaleTransform(k, k));
        }
        // The three listed formats pass through unchanged; any other layout is converted to
        // Bgra32.
        if (r.Format != PixelFormats.Bgra32 && r.Format != PixelFormats.Bgr32 && r.Format != PixelFormats.Bgr24)
        {
            r = new FormatConvertedBitmap(r, PixelFormats.Bgra32, null, 0);
        }
        r.Freeze();
        return r;
    }

    static byte[] Encode(BitmapSource s, bool png)
    {
        BitmapEncoder enc = png ? new PngBitmapEncoder() : new JpegBitmapEncoder { QualityLevel = 86 };
        // JPEG has no alpha channel, so the source is flattened to Bgr24 before encoding.
        var toEncode = png ? s : new FormatConvertedBitmap(s, PixelFormats.Bgr24, null, 0);
        enc.Frames.Add(BitmapFrame.Create(toEncode));
        using var ms = new MemoryStream();
        enc.Save(ms);
        return ms.ToArray();
    }

    public static void OpenExternally(byte[] data, string mime)
    {
        // Any failure while writing or launching is swallowed, and the caller receives no error.
        try
        {
            var tmp = Path.GetTempPath();
            // A GUID name keeps each opened image in its own file. The extension follows the mime
            // so the shell picks a matching viewer.
            var file = Path.Combine(tmp, $"solsavik-img-{Guid.NewGuid():N}{(mime == "image/jpeg" ? ".jpg" : ".png")}");
            File.WriteAllBytes(file, data);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file) { UseShellExecute = true });
        }
        catch { }
    }
}
