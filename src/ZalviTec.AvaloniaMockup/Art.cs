using Avalonia.Platform;

namespace ZalviTec.App.Controls;

/// <summary>
/// The window's drawn art, shipped as Avalonia resources under Assets/Art.
/// </summary>
public static class Art
{
    public static Stream Open(string name)
        => AssetLoader.Open(new Uri("avares://ZalviTec.AvaloniaMockup/Assets/Art/" + name));
}

public static class SettingsBandArt
{
    /// <summary>
    /// Keeps the art's light and shade but gives it the band's green, darkening towards the
    /// band's bottom row (y 128) so the title stands clear of the card below.
    /// </summary>
    public static (byte Red, byte Green, byte Blue, byte Alpha) Ink(byte red, byte green, byte blue, byte alpha, int x, int y)
    {
        var light = (red * 299 + green * 587 + blue * 114) / 255000d * (1 - 0.3 * y / 128d);
        return ((byte)(32 + 96 * light), (byte)(36 + 120 * light), (byte)(28 + 88 * light), alpha);
    }
}
