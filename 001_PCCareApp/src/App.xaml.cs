/*
 * Startup runs in a fixed order. The login dialog gates everything. Then extra cleaning rules are
 * fetched and added, a start event is tracked and the main window is shown. Only after that does
 * the update check run, which may offer a download or close the app. On exit, the app waits up to
 * five seconds on a thread pool thread for telemetry to flush.
 */
using System.Windows;
using PCCare.Execute;

namespace PCCare.App;

public partial class App : Application
{
    /// <summary>先过登录（授权检查），没通过就退出，什么都不能绕过它。</summary>
    private async void OnStartup(object sender, StartupEventArgs e)
    {
        if (new LoginWindow().ShowDialog() != true) { Shutdown(); return; }

        JunkCleaner.AddExtraRules(await RuleUpdater.FetchExtraAsync());
        Telemetry.Track("app_start", new() { ["version"] = UpdateChecker.CurrentVersion });
        var main = new MainWindow();
        MainWindow = main;
        // Closing the main window ends the whole application.
        main.Closed += (_, _) => Shutdown();
        main.Show();

        var info = await UpdateChecker.CheckAsync();
        if (info is not { HasUpdate: true }) return;
        var text = $"发现新版本 {info.Latest}（当前 {info.Current}）\n\n{string.Join("\n", info.Notes)}\n{info.Message}\n\n现在去下载吗？";
        if (MessageBox.Show(main, text, "有新版本", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            UpdateChecker.OpenDownload(info.DownloadUrl);
        // A forced update closes the app whether or not the user chose to download.
        if (info.ForceUpdate)
        {
            MessageBox.Show(main, "这个版本已停止使用，请更新到新版本后再打开。", "需要更新");
            Shutdown();
        }
    }

    /// <summary>退出前把遥测发出去（在线程池上等，最多 5 秒，不卡住退出）。</summary>
    private void OnExit(object sender, ExitEventArgs e) => Task.Run(Telemetry.FlushAsync).Wait(TimeSpan.FromSeconds(5));
}
