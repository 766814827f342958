/*
 * The shell window's code-behind. It takes the ShellViewModel as its data context and follows its
 * SelectedScreen: the live cockpit view exists only while its screen is shown (so the view's
 * Loaded/Unloaded timer starts and stops with the screen), the rule-set view opens the tab that
 * belongs to the screen, the chart details screen opens the details tab and the chart screen the
 * plate tab, and the presentation screen's clock is ticked once a second while that screen is
 * shown. The headless --render-ui mode picks tabs through the Request*Tab methods and saves the
 * laid-out window with RenderToPng.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using KyuseiPro.Desktop.Views;
using KyuseiPro.Presentation.Navigation;
using KyuseiPro.Presentation.ViewModels;

namespace KyuseiPro.Desktop;

public partial class MainWindow : Window
{
    /// <summary>Width of the off-screen layout RenderToPng saves.</summary>
    private const double RenderWidth = 1440;

    private readonly ShellViewModel _shell;
    private readonly DispatcherTimer _presentationTimer;

    public MainWindow(ShellViewModel shell)
    {
        InitializeComponent();
        _shell = shell;
        DataContext = shell;
        _presentationTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _presentationTimer.Tick += (_, _) => _shell.Presentation.Tick();
        shell.PropertyChanged += OnShellPropertyChanged;
        Closed += (_, _) =>
        {
            _presentationTimer.Stop();
            _shell.PropertyChanged -= OnShellPropertyChanged;
            LiveCockpitHost.Content = null;
        };
        // The screen may have been chosen before the window exists (--open-screen, --render-ui).
        ShowScreen(shell.SelectedScreen);
    }

    /// <summary>Selects a tab of the chart screen: 0 the direction plate, 1 the chart details, 2 the hour plate.</summary>
    public void RequestChartTab(int index) => ChartTabs.SelectedIndex = Math.Clamp(index, 0, ChartTabs.Items.Count - 1);

    /// <summary>Selects a tab of the practice screen: 0 appointments, 1 祐気取りナビ, 2 引越しナビ, 3 tools.</summary>
    public void RequestPracticeTab(int index) => PracticeScreen.SelectTab(index);

    /// <summary>Selects a tab of the compatibility screen: 0 one-to-one, 1 group.</summary>
    public void RequestCompatibilityTab(int index) => CompatibilityTabs.SelectedIndex = Math.Clamp(index, 0, CompatibilityTabs.Items.Count - 1);

    /// <summary>
    /// Lays the window's content out at 1440 × height without showing the window, lets the
    /// dispatcher finish the pending binding and layout work, and saves the result as a PNG.
    /// The content is lent out of the window for the rendering and put back afterwards.
    /// </summary>
    public void RenderToPng(string path, double height)
    {
        var root = (FrameworkElement)Content;
        Content = null;
        root.DataContext = DataContext;
        try
        {
            var size = new Size(RenderWidth, height);
            LayOut(root, size);
            Settle();
            LayOut(root, size);

            var bitmap = new RenderTargetBitmap((int)Math.Ceiling(RenderWidth), (int)Math.Ceiling(height), 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(root);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            var fullPath = Path.GetFullPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
            using var stream = File.Create(fullPath);
            encoder.Save(stream);
        }
        finally
        {
            root.ClearValue(DataContextProperty);
            Content = root;
        }
    }

    private static void LayOut(FrameworkElement root, Size size)
    {
        root.Measure(size);
        root.Arrange(new Rect(size));
        root.UpdateLayout();
    }

    /// <summary>Runs the dispatcher until everything queued above idle priority has been processed.</summary>
    private void Settle()
    {
        var frame = new DispatcherFrame();
        Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () => frame.Continue = false);
        Dispatcher.PushFrame(frame);
    }

    private void OnShellPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ShellViewModel.SelectedScreen))
        {
            ShowScreen(_shell.SelectedScreen);
        }
    }

    private void ShowScreen(AppScreen screen)
    {
        // A fresh cockpit view per visit; removing it unloads it, which stops its timer. Its own
        // data context outlives the removal, so its Unloaded handler still reaches the cockpit.
        if (screen == AppScreen.LiveCockpit)
        {
            LiveCockpitHost.Content ??= new LiveCockpitView { DataContext = _shell };
        }
        else
        {
            LiveCockpitHost.Content = null;
        }

        if (screen is AppScreen.RuleSetSettings or AppScreen.RuleSetComparison or AppScreen.MasterDataManagement)
        {
            RuleSetScreen.SelectTabFor(screen);
        }

        if (screen == AppScreen.ChartDetails)
        {
            ChartTabs.SelectedIndex = 1;
        }
        else if (screen == AppScreen.ChartWorkbench)
        {
            ChartTabs.SelectedIndex = 0;
        }

        if (screen == AppScreen.Presentation)
        {
            _presentationTimer.Start();
        }
        else
        {
            _presentationTimer.Stop();
        }
    }
}
