/*
 * Decides whether the FortuneKit look is in force for an application. Apply turns it on when the
 * application carries themed resources (merged dictionaries, as App.xaml's theme dictionaries)
 * and Windows is not in high-contrast mode; in high contrast the system colours are left alone.
 * The application applies its accent colour only while IsActive is true.
 */
using System.Windows;

namespace FortuneKit.Wpf;

public static class FortuneSkin
{
    public static bool IsActive { get; private set; }

    public static void Apply(System.Windows.Application application)
    {
        IsActive = application.Resources.MergedDictionaries.Count > 0 && !SystemParameters.HighContrast;
    }
}
