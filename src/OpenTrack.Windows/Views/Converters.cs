/*
 * WPF binding converters that invert booleans, map values to Visibility and turn hex colour
 * strings into frozen brushes; every one except NotConverter throws on ConvertBack.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace OpenTrack.Windows.Views;

public sealed class NotConverter : IValueConverter
{
    /// <summary>
    /// Anything but boolean true, including null, becomes true; ConvertBack applies the same rule.
    /// </summary>
    public object Convert(object? value, Type t, object? p, CultureInfo c) => !(value is true);
    public object ConvertBack(object? value, Type t, object? p, CultureInfo c) => !(value is true);
}

public sealed class NullToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Only null and the empty string collapse; whitespace, false or zero still show.
    /// </summary>
    public object Convert(object? value, Type t, object? p, CultureInfo c) =>
        value is null or string { Length: 0 } ? Visibility.Collapsed : Visibility.Visible;
    public object ConvertBack(object? value, Type t, object? p, CultureInfo c) => throw new NotSupportedException();
}

public sealed class InverseVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type t, object? p, CultureInfo c) =>
        value is true ? Visibility.Collapsed : Visibility.Visible;
    public object ConvertBack(object? value, Type t, object? p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>Parses a CSS hex colour ("#RRGGBB") into a frozen brush with the given opacity; anything else gives grey.</summary>
public sealed class HexBrushConverter : IValueConverter
{
    public double Opacity { get; set; } = 1.0;

    public static System.Windows.Media.Color Parse(string? hex)
    {
        var clean = (hex ?? "").TrimStart('#');
        // Leading # marks are trimmed and exactly six hex digits are required, so "#1A2B3C" gives
        // R 0x1A, G 0x2B, B 0x3C, while "#FFF" falls back.
        uint rgb = clean.Length == 6 && uint.TryParse(clean, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v
            : 0x8E8E93U;
        return System.Windows.Media.Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
    }

    public object Convert(object? value, Type t, object? p, CultureInfo c)
    {
        var brush = new SolidColorBrush(Parse(value as string));
        // Opacity is set before Freeze, which makes the brush read-only.
        brush.Opacity = Opacity;
        brush.Freeze();
        return brush;
    }

    public object ConvertBack(object? value, Type t, object? p, CultureInfo c) => throw new NotSupportedException();
}
