/*
 * Shows a fixed image band cut from the logo art. The band is a 581×129 crop taken at offset
 * (424,193), and each pixel is passed with its coordinates through SettingsBandArt.Ink. The result
 * is PNG-encoded and loaded as an Avalonia bitmap. A Lazy builds it once, on first use, and every
 * instance shares it.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using ZalviTec.App.Controls;

namespace ZalviTec.AvaloniaMockup;

public sealed class SettingsBandImage : Image
{
    public SettingsBandImage() => Source = Band.Value;

    private static global::Avalonia.Media.Imaging.Bitmap CreateBand()
    {
        using var stream = Art.Open("RisingHubLogo.png");
        using var source = SkiaSharp.SKBitmap.Decode(stream);
        using var band = new SkiaSharp.SKBitmap(581, 129);
        for (int y = 0; y < band.Height; y++)
            for (int x = 0; x < band.Width; x++)
            {
                // Crop coordinates reach x 424+580=1004 and y 193+128=321, so the source needs at
                // least 1005×322 pixels.
                var pixel = source.GetPixel(424 + x, 193 + y);
                var (red, green, blue, alpha) = SettingsBandArt.Ink(pixel.Red, pixel.Green,
                    pixel.Blue, pixel.Alpha, x, y);
                band.SetPixel(x, y, new(red, green, blue, alpha));
            }
        // Encoding to PNG and reading it back is how the SkiaSharp pixels get into the
        // stream-based Avalonia Bitmap constructor.
        using var encoded = band.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
        using var png = encoded.AsStream();
        return new(png);
    }

    private static readonly System.Lazy<global::Avalonia.Media.Imaging.Bitmap> Band = new(CreateBand);
}
