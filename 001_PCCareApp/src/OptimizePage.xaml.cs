/*
 * Shows the fixed optimizer items with their live on/off state and lets the user apply the ticked
 * ones. It also asks OptimizeAdvisor for advice about a typed problem. Both paths run on a
 * background thread and end in ShowApplied, which prints the log and re-reads every row's state.
 * Advice cards are held in _advice; applying them may also open the cleanup page with the advised
 * cleanup ids ticked.
 */
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using PCCare.Execute;

namespace PCCare.App;

public sealed class OptRow : System.ComponentModel.INotifyPropertyChanged
{
    private bool _applied;
    /// <summary>
    /// Starts ticked according to the item's default and reads the current state once.
    /// </summary>
    public OptRow(OptimizeItem item) { Item = item; Selected = item.DefaultChecked; Refresh(); }
    public OptimizeItem Item { get; }
    public string Name => Item.Name;
    public string Effect => Item.Effect;
    public string Note => Item.Note ?? "";
    public Visibility NoteVisibility => string.IsNullOrWhiteSpace(Note) ? Visibility.Collapsed : Visibility.Visible;
    public bool Selected { get; set; }
    /// <summary>
    /// Re-reads the applied state from the system and raises all three state properties, so the
    /// badge text and both colours change together.
    /// </summary>
    public void Refresh()
    {
        _applied = SystemOptimizer.IsApplied(Item.Id);
        Raise(nameof(StateText)); Raise(nameof(StateBg)); Raise(nameof(StateFg));
    }
    public string StateText => _applied ? "已开启" : "未开启";
    public string StateBg => _applied ? "#E6F6EF" : "#EEF2F7";
    public string StateFg => _applied ? "#0B7A55" : "#5F7288";
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void Raise(string n) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
}

public partial class OptimizePage : Page
{
    private readonly List<OptRow> _rows;
    private readonly List<string> _issues;
    private List<AdviceItem> _advice = new();

    /// <summary>issues：最近一次体检的建议卡片标题，AI 分析时一起发过去。</summary>
    public OptimizePage(IEnumerable<string>? issues = null)
    {
        InitializeComponent();
        // Issue titles are copied once here, so the same list is sent with every analysis from
        // this page.
        _issues = issues?.ToList() ?? new();
        _rows = SystemOptimizer.Items.Select(i => new OptRow(i)).ToList();
        OptList.ItemsSource = _rows;
        bool admin;
        // Any failure during the role check counts as not elevated; this only shows a warning and
        // blocks nothing.
        try { admin = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
        catch { admin = false; }
        AdminText.Text = admin ? "" : "⚠️ 当前没有以管理员身份运行，部分优化可能会失败。";
    }

    private async void Apply_Click(object sender, RoutedEventArgs e)
    {
        var ids = _rows.Where(r => r.Selected).Select(r => r.Item.Id).ToList();
        if (ids.Count == 0) { LogText.Text = "请先勾选要应用的优化项。"; return; }
        ApplyButton.IsEnabled = false;
        try
        {
            // The count sent to telemetry is the number of ticked ids, not the number that
            // succeeded.
            var (ok, fail, logs) = await Task.Run(() => SystemOptimizer.Apply(ids));
            ShowApplied(ok, fail, logs);
            Telemetry.Track("optimize.apply", new() { ["outcome"] = fail == 0 ? "ok" : "partial", ["count"] = ids.Count });
        }
        catch (Exception ex)
        {
            LogText.Text = "❌ " + ex.Message;
            Telemetry.TrackError("optimize.apply", ex);
        }
        finally { ApplyButton.IsEnabled = true; }
    }

    /// <summary>显示执行日志，并重新读取每个优化项的实际状态。</summary>
    private void ShowApplied(int ok, int fail, List<string> logs)
    {
        LogText.Text = string.Join("\n", logs) + $"\n成功 {ok} 项，失败 {fail} 项";
        // Each row shows what IsApplied reports after the run, not what the result counts suggest.
        foreach (var r in _rows) r.Refresh();
    }

    private async void Analyze_Click(object sender, RoutedEventArgs e)
    {
        var problem = ProblemBox.Text.Trim();
        // Apply-advice stays disabled until an analysis returns at least one card; after an
        // exception it stays off, and only Analyze is re-enabled.
        AnalyzeButton.IsEnabled = ApplyAdviceButton.IsEnabled = false;
        SummaryText.Text = "AI 正在分析…";
        AdviceList.ItemsSource = null;
        try
        {
            // A failed analysis is not an exception here: it arrives with Ok false, empty Items
            // and a message.
            var r = await Task.Run(() => OptimizeAdvisor.AnalyzeAsync(problem, _issues));
            // 被拒绝的 id 在 Rejected 里，不会出现在 Items 中，也就不会被当成动作显示
            _advice = r.Items;
            AdviceList.ItemsSource = _advice;
            // Blank summary or message lines are skipped, so a failed analysis shows only its
            // message.
            SummaryText.Text = string.Join("\n", new[] { r.Summary, r.Message }.Where(x => !string.IsNullOrWhiteSpace(x)));
            ApplyAdviceButton.IsEnabled = _advice.Count > 0;
            Telemetry.Track("optimize.advice", new() { ["outcome"] = r.Ok ? "ok" : "failed", ["items"] = _advice.Count });
        }
        catch (Exception ex) when (ex is System.Net.Http.HttpRequestException or TaskCanceledException)
        {
            // Network errors and HttpClient timeouts, which surface as TaskCanceledException, get
            // this connectivity message; any other exception shows its own text below.
            SummaryText.Text = "连不上 AI 服务（检查一下网络，或者稍后再试）";
            Telemetry.TrackError("optimize.advice", ex);
        }
        catch (Exception ex)
        {
            SummaryText.Text = "❌ 分析失败：" + ex.Message;
            Telemetry.TrackError("optimize.advice", ex);
        }
        finally { AnalyzeButton.IsEnabled = true; }
    }

    private async void ApplyAdvice_Click(object sender, RoutedEventArgs e)
    {
        var picked = _advice.Where(a => a.Selected).ToList();
        if (picked.Count == 0) { LogText.Text = "请先勾选要执行的建议。"; return; }
        ApplyAdviceButton.IsEnabled = false;
        try
        {
            var (ok, fail, logs) = await Task.Run(() => OptimizeAdvisor.Apply(picked));
            ShowApplied(ok, fail, logs);
            Telemetry.Track("optimize.advice_apply", new() { ["outcome"] = fail == 0 ? "ok" : "partial", ["count"] = picked.Count });
            // Cleanup advice is not run by Apply; its ids go to a new cleanup page, which ticks
            // only those targets after its scan.
            var cleanIds = OptimizeAdvisor.CleanIdsOf(picked);
            if (cleanIds.Count > 0) NavigationService?.Navigate(new CleanupPage(cleanIds));
        }
        catch (Exception ex)
        {
            LogText.Text = "❌ " + ex.Message;
            Telemetry.TrackError("optimize.advice_apply", ex);
        }
        finally { ApplyAdviceButton.IsEnabled = true; }
    }
}
