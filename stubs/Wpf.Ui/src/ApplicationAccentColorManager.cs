/*
 * Stand-in for the WPF-UI library, which is not available as a package. Puts a shade of an
 * accent colour (lighter for a dark theme, darker for a light theme, so text on it stays readable)
 * into the running application's resources as AccentFillColorDefaultBrush.
 */
using System.Windows;
using System.Windows.Media;

namespace Wpf.Ui.Appearance;

public static class ApplicationAccentColorManager
{
    public static void Apply(Color systemAccent, ApplicationTheme applicationTheme = ApplicationTheme.Light, bool systemGlassColor = false)
    {
        var resources = Application.Current?.Resources;
        if (resources is null)
        {
            return;
        }

        var toward = applicationTheme == ApplicationTheme.Dark ? Colors.White : Colors.Black;
        resources["AccentFillColorDefaultBrush"] = Frozen(Blend(systemAccent, toward, 0.15));
    }

    private static Color Blend(Color from, Color to, double amount) => Color.FromRgb(
        (byte)Math.Round(from.R + (to.R - from.R) * amount),
        (byte)Math.Round(from.G + (to.G - from.G) * amount),
        (byte)Math.Round(from.B + (to.B - from.B) * amount));

    private static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
