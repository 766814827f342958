/*
 * The start-up prompt for the local AI model, shown only when the GUI starts. When the model file
 * is missing and a download address is configured (LocalAiOptions.ModelDownloadUrl), the user is
 * asked whether to fetch it; on Yes a small modal window shows the progress of
 * LocalModelDownloader and can cancel it, and a closing message tells the outcome. With the model
 * in place, or no address, nothing is shown and the AI features use their offline text. While the
 * window is open the application is kept from shutting down on its closing, since it is the first
 * window of the process.
 */
using System.Windows;
using System.Windows.Controls;
using FortuneKit.LocalAi;

namespace FortuneKit.Wpf;

public static class ModelDownloadDialog
{
    private const string Caption = "ローカルAIモデル";

    public static void EnsureModel(LocalAiOptions options)
    {
        var downloader = new LocalModelDownloader(options);
        if (downloader.IsModelPresent() || string.IsNullOrWhiteSpace(options.ModelDownloadUrl))
        {
            return;
        }

        var answer = MessageBox.Show(
            "文章の整文・AIチャットに使うローカルAIモデルがまだありません。今ダウンロードしますか？"
                + Environment.NewLine + "保存先: " + downloader.TargetPath
                + Environment.NewLine + Environment.NewLine + "「いいえ」でも、AIを使わない定型の文章で利用できます。",
            Caption, MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (answer != MessageBoxResult.Yes)
        {
            return;
        }

        var app = System.Windows.Application.Current;
        var shutdownMode = app?.ShutdownMode;
        if (app is not null) app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        string outcome;
        try
        {
            outcome = RunProgressWindow(downloader, app);
        }
        finally
        {
            if (app is not null && shutdownMode is { } mode) app.ShutdownMode = mode;
        }

        MessageBox.Show(outcome, Caption, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private static string RunProgressWindow(LocalModelDownloader downloader, System.Windows.Application? app)
    {
        using var cancel = new CancellationTokenSource();
        var status = new TextBlock { Text = "ダウンロードしています…", Margin = new Thickness(0, 0, 0, 8), TextWrapping = TextWrapping.Wrap };
        var bar = new ProgressBar { Height = 18, Minimum = 0, Maximum = 1, IsIndeterminate = true };
        var cancelButton = new Button { Content = "キャンセル", Width = 96, Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(status);
        panel.Children.Add(bar);
        panel.Children.Add(cancelButton);
        var window = new Window
        {
            Title = Caption,
            Content = panel,
            Width = 440,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
        };

        var outcome = "ダウンロードを中止しました。AIを使わない定型の文章で利用します。";
        var finished = false;
        cancelButton.Click += (_, _) => cancel.Cancel();
        window.Closing += (_, e) =>
        {
            // 閉じる操作はキャンセル扱い。ダウンロードの終了を待ってから閉じる。
            if (!finished)
            {
                cancel.Cancel();
                e.Cancel = true;
            }
        };
        window.Loaded += async (_, _) =>
        {
            var progress = new Progress<double>(p =>
            {
                bar.IsIndeterminate = false;
                bar.Value = p;
                status.Text = $"ダウンロードしています… {p:P0}";
            });
            try
            {
                var ok = await downloader.DownloadAsync(progress, cancel.Token);
                outcome = ok
                    ? "ローカルAIモデルを配置しました: " + downloader.TargetPath
                    : "ダウンロードできませんでした（配布元が応答しません）。AIを使わない定型の文章で利用します。";
            }
            catch (OperationCanceledException)
            {
                // outcome は中止のまま。
            }
            catch (Exception ex)
            {
                outcome = "ダウンロードに失敗しました: " + ex.Message;
            }

            finished = true;
            window.Close();
        };

        window.ShowDialog();
        if (app is not null && ReferenceEquals(app.MainWindow, window))
        {
            app.MainWindow = null;
        }

        return outcome;
    }
}
