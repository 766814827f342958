/*
 * Stand-in for the WPF-UI library, which is not available as a package. Default looks for the
 * common input controls: implicit styles whose colours refer dynamically to the keys a
 * ThemesDictionary fills and to the accent brush ApplicationAccentColorManager.Apply puts into the
 * application's resources.
 */
using System.Windows;
using System.Windows.Controls;

namespace Wpf.Ui.Markup;

public class ControlsDictionary : ResourceDictionary
{
    public ControlsDictionary()
    {
        Add(typeof(Button), ControlStyle(typeof(Button), "ControlFillColorDefaultBrush"));
        Add(typeof(TextBox), ControlStyle(typeof(TextBox), "ControlFillColorDefaultBrush"));
        Add(typeof(ComboBox), ControlStyle(typeof(ComboBox), "ControlFillColorDefaultBrush"));
        Add(typeof(ListBox), ControlStyle(typeof(ListBox), "CardBackgroundFillColorDefaultBrush"));

        var progress = new Style(typeof(ProgressBar));
        progress.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("AccentFillColorDefaultBrush")));
        Add(typeof(ProgressBar), progress);
    }

    private static Style ControlStyle(Type type, string backgroundKey)
    {
        var style = new Style(type);
        style.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension(backgroundKey)));
        style.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("TextFillColorPrimaryBrush")));
        style.Setters.Add(new Setter(Control.BorderBrushProperty, new DynamicResourceExtension("ControlStrokeColorDefaultBrush")));
        return style;
    }
}
