/*
 * Ticks the live cockpit once a second on the UI thread, through the ShellViewModel data context,
 * but only while the view is loaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using KyuseiPro.Presentation.ViewModels;

namespace KyuseiPro.Desktop.Views;

public partial class LiveCockpitView : UserControl
{
    private readonly DispatcherTimer _timer;

    public LiveCockpitView()
    {
        InitializeComponent();
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => (DataContext as ShellViewModel)?.LiveCockpit.Tick();
        Loaded += (_, _) => _timer.Start();
        // Unloading stops the view's timer and also runs the cockpit's stop-timer command.
        Unloaded += (_, _) =>
        {
            _timer.Stop();
            (DataContext as ShellViewModel)?.LiveCockpit.StopTimerCommand.Execute(null);
        };
    }
}
