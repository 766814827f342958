/*
 * Stand-in for the WPF-UI library, which is not available as a package. The colour scheme a theme
 * dictionary or an accent is made for; App.xaml sets it by name ("Light", "Dark").
 */
namespace Wpf.Ui.Appearance;

public enum ApplicationTheme
{
    Dark,
    Light,
}
