/*
 * Stand-in for the WPF-UI library (not served here). Puts an accent colour into the running
 * application's resources: SystemAccentColor, three shades of it (lighter ones for a dark theme,
 * darker ones for a light theme, so text on them stays readable) and the matching brushes,
 * AccentFillColorDefaultBrush among them. A colour taken from the system glass (DWM) carries
 * transparency and is made opaque first.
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

        if (systemGlassColor)
        {
            systemAccent = Color.FromRgb(systemAccent.R, systemAccent.G, systemAccent.B);
        }

        var toward = applicationTheme == ApplicationTheme.Dark ? Colors.White : Colors.Black;
        var primary = Blend(systemAccent, toward, 0.15);
        var secondary = Blend(systemAccent, toward, 0.30);
        var tertiary = Blend(systemAccent, toward, 0.45);

        resources["SystemAccentColor"] = systemAccent;
        resources["SystemAccentColorPrimary"] = primary;
        resources["SystemAccentColorSecondary"] = secondary;
        resources["SystemAccentColorTertiary"] = tertiary;
        resources["SystemAccentBrush"] = Frozen(systemAccent);
        resources["AccentFillColorDefaultBrush"] = Frozen(primary);
        resources["AccentFillColorSecondaryBrush"] = Frozen(secondary);
        resources["AccentFillColorTertiaryBrush"] = Frozen(tertiary);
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
