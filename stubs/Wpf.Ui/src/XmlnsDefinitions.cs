/*
 * Stand-in for the WPF-UI library, which is not available as a package. Maps the WPF-UI XAML
 * namespace onto Wpf.Ui.Markup, so App.xaml's xmlns:ui="http://schemas.lepo.co/wpfui/2022/xaml"
 * finds ThemesDictionary and ControlsDictionary. The mapping only works from a separate assembly.
 */
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Markup")]
[assembly: XmlnsPrefix("http://schemas.lepo.co/wpfui/2022/xaml", "ui")]
