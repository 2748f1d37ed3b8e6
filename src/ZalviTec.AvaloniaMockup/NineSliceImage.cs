using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ZalviTec.App.Controls;

namespace ZalviTec.AvaloniaMockup;

/// <summary>
/// Draws art by the nine-slice rule: the corners keep their shape, the edges stretch along one
/// axis and the middle stretches both ways.
/// </summary>
public sealed class NineSliceImage : Control
{
    private Bitmap? _bitmap;
    private string? _asset;

    /// <summary>
    /// The name of the art, opened through Art.
    /// </summary>
    public string? Asset
    {
        get => _asset;
        set
        {
            _asset = value;
            using (var stream = value is null ? null : Art.Open(value))
                _bitmap = stream is null ? null : new Bitmap(stream);
            InvalidateVisual();
        }
    }

    /// <summary>
    /// The border of the source art, in its pixels, that is cut off as corners and edges.
    /// </summary>
    public Thickness Slice { get; set; }

    /// <summary>
    /// The size the corners and edges are drawn at.
    /// </summary>
    public Thickness Edge { get; set; }

    public override void Render(DrawingContext context)
    {
        if (_bitmap is null) return;
        var size = _bitmap.Size;
        double[] sourceX = [0, Slice.Left, size.Width - Slice.Right, size.Width];
        double[] sourceY = [0, Slice.Top, size.Height - Slice.Bottom, size.Height];
        double[] targetX = [0, Edge.Left, Bounds.Width - Edge.Right, Bounds.Width];
        double[] targetY = [0, Edge.Top, Bounds.Height - Edge.Bottom, Bounds.Height];
        for (int row = 0; row < 3; row++)
            for (int column = 0; column < 3; column++)
                context.DrawImage(_bitmap,
                    new Rect(sourceX[column], sourceY[row], sourceX[column + 1] - sourceX[column], sourceY[row + 1] - sourceY[row]),
                    new Rect(targetX[column], targetY[row], targetX[column + 1] - targetX[column], targetY[row + 1] - targetY[row]));
    }
}

/// <summary>
/// The launcher's banner at the top of the window.
/// </summary>
public sealed class ClassicBannerImage : Image
{
    public ClassicBannerImage()
    {
        using var stream = Art.Open("ClassicBanner.png");
        Source = new Bitmap(stream);
    }
}
