using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace ZalviTec.AvaloniaMockup;

/// <summary>
/// A label in the launcher's bitmap font: printable ASCII, the Latin-1 and Latin Extended-A
/// letters (À to ſ) and the basic Cyrillic alphabet with Ё and ё. Every launcher text must stay
/// inside that set, which CanRender checks.
/// </summary>
public sealed class BitmapLabel : Control
{
    public static readonly StyledProperty<string?> TextProperty =
        AvaloniaProperty.Register<BitmapLabel, string?>(nameof(Text));

    private static readonly Typeface Font = new(FontFamily.Default, FontStyle.Normal, FontWeight.Bold);
    private static readonly IBrush Ink = new ImmutableSolidColorBrush(4294964446u);
    private FormattedText? _layout;

    static BitmapLabel()
    {
        AffectsMeasure<BitmapLabel>(TextProperty);
        AffectsRender<BitmapLabel>(TextProperty);
    }

    public string? Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public double FontSize { get; set; } = 17;

    /// <summary>
    /// Draws the text smaller when it is wider than the space given, keeping its proportions.
    /// </summary>
    public bool ShrinkToFit { get; set; }

    public static bool CanRender(string text)
        => text.All(c => c is >= ' ' and <= '~' or >= 'À' and <= 'ſ' or >= 'А' and <= 'я' or 'Ё' or 'ё');

    private FormattedText Layout(double size)
        => new(Text ?? "", CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Font, size, Ink);

    protected override Size MeasureOverride(Size availableSize)
    {
        var layout = Layout(FontSize);
        // A 300-wide text given 240 is laid out again at 0.8 of the font size.
        if (ShrinkToFit && layout.Width > availableSize.Width)
            layout = Layout(FontSize * availableSize.Width / layout.Width);
        _layout = layout;
        return new Size(layout.Width, layout.Height);
    }

    public override void Render(DrawingContext context)
    {
        if (_layout is not null)
            context.DrawText(_layout, new Point(0, (Bounds.Height - _layout.Height) / 2));
    }
}
