/*
 * Stand-in for the WPF-UI library, which is not available as a package. The theme's base
 * colours: setting Theme fills the dictionary with the background, text, control and stroke
 * colours of the light or the dark scheme, each as a frozen SolidColorBrush ("...Brush"). Merged
 * twice in App.xaml, the later dictionary's keys win.
 */
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Appearance;

namespace Wpf.Ui.Markup;

public class ThemesDictionary : ResourceDictionary
{
    private ApplicationTheme _theme;

    public ThemesDictionary()
    {
        Theme = ApplicationTheme.Light;
    }

    public ApplicationTheme Theme
    {
        get => _theme;
        set
        {
            _theme = value;
            var dark = value == ApplicationTheme.Dark;
            Put("ApplicationBackground", dark ? "#202020" : "#FAFAFA");
            Put("SolidBackgroundFillColorBase", dark ? "#202020" : "#F3F3F3");
            Put("CardBackgroundFillColorDefault", dark ? "#2B2B2B" : "#FFFFFF");
            Put("TextFillColorPrimary", dark ? "#FFFFFF" : "#1B1B1B");
            Put("TextFillColorSecondary", dark ? "#C5C5C5" : "#5F5F5F");
            Put("ControlFillColorDefault", dark ? "#2D2D2D" : "#FBFBFB");
            Put("ControlStrokeColorDefault", dark ? "#3A3A3A" : "#E5E5E5");
        }
    }

    private void Put(string name, string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        this[name + "Brush"] = brush;
    }
}
