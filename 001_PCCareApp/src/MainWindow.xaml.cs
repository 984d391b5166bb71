/*
 * The window hosts the home health-check view and a navigation list whose index picks a page for
 * the frame; index 0 or any unmapped index shows the home view instead. A check runs collection,
 * startup counting, junk preview and diagnosis off the UI thread, then fills the score, dimension
 * and recommendation lists. Recommendation titles are kept for the optimize page, and card buttons
 * jump to the page for their module. The account text, sign-out with re-login and the telemetry
 * opt-in are handled here too.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PCCare.Collect;
using PCCare.Core;
using PCCare.Execute;

namespace PCCare.App;

public partial class MainWindow : Window
{
    /// <summary>最近一次体检的建议卡片标题；系统优化页的 AI 建议把它们当作已知问题发过去。</summary>
    private List<string> _lastIssues = new();

    public MainWindow()
    {
        InitializeComponent();
        // 先读出当前状态再挂事件，免得一打开窗口就把设置原样写一遍
        TelemetryCheck.IsChecked = Telemetry.Enabled;
        TelemetryCheck.Checked += Telemetry_Changed;
        TelemetryCheck.Unchecked += Telemetry_Changed;
        RefreshAccount();
        NavList.SelectedIndex = 0;
    }

    private void RefreshAccount()
    {
        var parts = new List<string> { "账号：" + (AuthState.Username ?? "未知") };
        if (!string.IsNullOrWhiteSpace(AuthState.ExpiresOn))
            parts.Add($"有效期至 {AuthState.ExpiresOn}" + (AuthState.DaysLeft is { } d ? $"（还有 {d} 天）" : ""));
        if (AuthState.OfflineMode) parts.Add("离线模式");
        AccountText.Text = string.Join("\n", parts);
    }

    private void Nav_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Each selection builds a fresh page instance, so page state is not kept between visits.
        Page? page = NavList.SelectedIndex switch
        {
            1 => new CleanupPage(),
            2 => new SpaceAnalyzerPage(),
            3 => new MoveFilesPage(),
            4 => new StartupPage(),
            5 => new OptimizePage(_lastIssues),
            6 => new ChatPage(),
            _ => null,
        };
        HomeView.Visibility = page is null ? Visibility.Visible : Visibility.Collapsed;
        PageFrame.Visibility = page is null ? Visibility.Collapsed : Visibility.Visible;
        if (page is not null) PageFrame.Navigate(page);
    }

    private async void Check_Click(object sender, RoutedEventArgs e)
    {
        CheckButton.IsEnabled = false;
        CheckStatus.Text = "正在体检，大约需要几十秒…";
        try
        {
            // All slow work runs on the thread pool; only the code after the await touches
            // controls.
            var r = await Task.Run(() =>
            {
                var profile = HardwareCollector.Collect();
                profile.EnabledStartupCount = StartupManager.List().Count(x => x.Enabled);
                // Bytes are divided by 1024 three times to get gigabytes, e.g. 2,147,483,648 bytes
                // gives 2.0.
                var junkGB = JunkCleaner.Preview().Sum(i => i.Bytes) / 1024.0 / 1024 / 1024;
                return Diagnosis.Run(profile, junkGB);
            });
            ShowResult(r);
            CheckStatus.Text = "体检完成";
            Telemetry.Track("health.check", new() { ["outcome"] = "ok", ["score_available"] = r.Report.ScoreAvailable });
        }
        catch (Exception ex)
        {
            CheckStatus.Text = "❌ 体检失败：" + ex.Message;
            Telemetry.TrackError("health.check", ex);
        }
        finally { CheckButton.IsEnabled = true; }
    }

    private void ShowResult(DiagnosisResult r)
    {
        var report = r.Report;
        ScoreText.Text = report.ScoreAvailable ? report.Total.ToString() : "数据不足";
        LevelText.Text = report.ScoreAvailable ? report.Level : "";
        // A colour string BrushConverter cannot parse leaves the previous foreground in place.
        try { LevelText.Foreground = (Brush)new BrushConverter().ConvertFromString(report.LevelColor)!; } catch { }
        SummaryText.Text = report.Summary;
        DimensionList.ItemsSource = report.Dimensions
            .Select(d => new { d.Name, ScoreText = d.Known ? $"{d.Score:0}" : "未读到", d.Detail }).ToList();
        // Each severity maps to a label and a background colour; any unrecognised severity gets
        // the generic fallback pair.
        RecList.ItemsSource = r.Recommendations.Select(x => new RecRow(x.Title, x.Reason, x.ActionLabel, x.ColorHex,
            x.Severity switch { "critical" => "严重", "high" => "重要", "medium" => "建议", "low" => "可选", "ok" => "良好", _ => "提示" },
            x.Severity switch { "critical" => "#FDECEC", "high" => "#FFF1E6", "medium" => "#FDF3E3", "low" => "#E8F0FB", "ok" => "#E6F6EF", _ => "#F0F2F5" },
            x.Module)).ToList();
        _lastIssues = r.Recommendations.Select(x => x.Title).ToList();
    }

    /// <summary>卡片按钮打开对应模块的页面；report / warning 留在体检页。</summary>
    private void RecAction_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not RecRow row) return;
        // Module names map to the same indexes as Nav_Changed: cleanup 1, startup 4, optimize 5.
        // Any other module gives 0, and nothing changes.
        var index = row.Target switch { "cleanup" => 1, "startup" => 4, "optimize" => 5, _ => 0 };
        if (index > 0) NavList.SelectedIndex = index;
    }

    private void SignOut_Click(object sender, RoutedEventArgs e)
    {
        AuthState.SignOut();
        Telemetry.Track("account.sign_out", new() { ["outcome"] = "ok" });
        Hide();
        // The window stays hidden during re-login, and cancelling the login ends the application.
        if (new LoginWindow().ShowDialog() != true) { Application.Current.Shutdown(); return; }
        RefreshAccount();
        Show();
    }

    private void Telemetry_Changed(object sender, RoutedEventArgs e)
    {
        // Because the handlers were attached after the initial state was set, this runs only on
        // user changes. If saving fails, the message is shown but the checkbox keeps its new
        // state.
        try { Telemetry.Enabled = TelemetryCheck.IsChecked == true; }
        catch (Exception ex) { MessageBox.Show(this, "设置没能保存：" + ex.Message, "设置"); }
    }

    private void PreviewTelemetry_Click(object sender, RoutedEventArgs e) =>
        MessageBox.Show(this, Telemetry.PreviewJson(), "会发送的匿名统计（不含任何个人信息）");
}
