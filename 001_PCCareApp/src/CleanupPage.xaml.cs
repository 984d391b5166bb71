/*
 * Lists cleanup candidates from JunkCleaner.Preview in a checkable list and runs JunkCleaner.Clean
 * on them, either as a dry run or for real, with optional quarantine. Each CleanupRow wraps a
 * CleanupItem and writes its tick straight into the item, so the list handed to Clean carries the
 * user's choices. The ticked total is recomputed on every tick. An optional set of target ids,
 * given when another page sends the user here, decides which items start ticked after each scan.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using PCCare.Core;
using PCCare.Execute;

namespace PCCare.App;

public sealed class CleanupRow : System.ComponentModel.INotifyPropertyChanged
{
    private readonly Action _onChanged;
    /// <summary>
    /// onChanged runs after every tick change; the page passes UpdateTotal so the total follows the
    /// ticks.
    /// </summary>
    public CleanupRow(PCCare.Execute.CleanupItem item, Action onChanged) { Item = item; _onChanged = onChanged; }
    public PCCare.Execute.CleanupItem Item { get; }
    public bool Selected
    {
        get => Item.Selected;
        set { Item.Selected = value; Raise(nameof(Selected)); _onChanged(); }
    }
    public string Name => Item.Target.Name;
    public string What => Item.Target.What;
    /// <summary>
    /// Targets with a manual hint are not cleaned automatically, so the size shows a dash and the
    /// count column shows a manual-handling label instead of a file count.
    /// </summary>
    public string SizeText => Item.Target.ManualHint != null ? "—" : Item.SizeText;
    public string CountText => Item.Target.ManualHint != null ? "需手工处理" : (Item.Scanned ? $"{Item.FileCount} 个文件" : "未扫描");
    private string? ManualHint => Item.Target.ManualHint;
    /// <summary>
    /// The target's note takes precedence over the manual hint; the row hides its note line when
    /// both are null or blank.
    /// </summary>
    public string Note => Item.Target.Note ?? Item.Target.ManualHint ?? "";
    public Visibility NoteVisibility => string.IsNullOrWhiteSpace(Note) ? Visibility.Collapsed : Visibility.Visible;

    public string RiskText => Item.Target.Risk;
    /// <summary>
    /// Any risk label other than high or medium, including unknown ones, gets the green low-risk
    /// colours.
    /// </summary>
    public string RiskBg => Item.Target.Risk switch { "高" => "#FDECEC", "中" => "#FDF3E3", _ => "#E6F6EF" };
    public string RiskFg => Item.Target.Risk switch { "高" => "#B4252A", "中" => "#9A6412", _ => "#0B7A55" };

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void Raise(string n) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
}

public partial class CleanupPage : Page
{
    private readonly HashSet<string>? _tickIds;
    private List<CleanupRow> _rows = new();

    /// <summary>tickIds：扫描完以后只勾选这些目标（AI 建议跳过来时用）。</summary>
    public CleanupPage(IEnumerable<string>? tickIds = null)
    {
        InitializeComponent();
        _tickIds = tickIds?.ToHashSet();
        // Scans on first load only; when the page is shown again with rows present, the earlier
        // result is kept. A failed scan leaves the list empty, so the next load retries.
        Loaded += async (_, _) => { if (_rows.Count == 0) await ScanAsync(); };
    }

    private async void Scan_Click(object sender, RoutedEventArgs e) => await ScanAsync();

    private async Task ScanAsync()
    {
        ScanButton.IsEnabled = CleanButton.IsEnabled = false;
        MsgText.Text = "";
        var progress = new Progress<string>(n => StatusText.Text = "正在扫描：" + n);
        try
        {
            var items = await Task.Run(() => JunkCleaner.Preview(progress));
            // With an id set, it overrides the item defaults: any item whose target id is not in
            // the set is unticked. This runs before the rows exist, so no UpdateTotal callbacks
            // fire here; the total is computed once below.
            if (_tickIds is not null)
                foreach (var i in items) i.Selected = _tickIds.Contains(i.Target.Id);
            _rows = items.Select(i => new CleanupRow(i, UpdateTotal)).ToList();
            RowList.ItemsSource = _rows;
            UpdateTotal();
            StatusText.Text = $"扫描完成，共 {items.Count} 项";
            Telemetry.Track("cleanup.scan", new() { ["outcome"] = "ok" });
        }
        catch (Exception ex)
        {
            StatusText.Text = "";
            MsgText.Text = "❌ 扫描失败：" + ex.Message;
            Telemetry.TrackError("cleanup.scan", ex);
        }
        finally { ScanButton.IsEnabled = CleanButton.IsEnabled = true; }
    }

    private void UpdateTotal()
    {
        // Manual-hint targets are left out of both count and size even when ticked. Example:
        // ticked rows of 300 and 200 bytes plus one ticked manual row give 2 items and
        // FormatSize(500).
        var picked = _rows.Where(r => r.Selected && r.Item.Target.ManualHint is null).ToList();
        TotalText.Text = $"已选 {picked.Count} 项，共 {CleanupItem.FormatSize(picked.Sum(r => r.Item.Bytes))}";
    }

    private async void Clean_Click(object sender, RoutedEventArgs e)
    {
        // This guard also counts ticked manual rows, so a selection made only of manual targets
        // still reaches Clean.
        if (!_rows.Any(r => r.Selected)) { MsgText.Text = "请先勾选要清理的项目。"; return; }
        bool dryRun = DryRunCheck.IsChecked == true, quarantine = QuarantineCheck.IsChecked == true;
        ScanButton.IsEnabled = CleanButton.IsEnabled = false;
        var progress = new Progress<string>(n => StatusText.Text = "正在清理：" + n);
        try
        {
            // Every item is passed, ticked or not; each one carries its own Selected flag.
            var items = _rows.Select(r => r.Item).ToList();
            var r = await Task.Run(() => JunkCleaner.Clean(items, dryRun, progress, default, quarantine));
            // The audit log is written after dry runs too; the text WriteAuditLog returns follows
            // the record label in the message.
            var log = JunkCleaner.WriteAuditLog(r);
            MsgText.Text = string.Join("\n", r.Messages)
                + $"\n{(r.DryRun ? "预计可释放" : "共释放")} {r.FreedText}" + (r.QuarantinedFiles > 0 ? $"，{r.QuarantinedFiles} 个文件已移入检疫区" : "")
                + "\n清理记录：" + log;
            StatusText.Text = r.DryRun ? "预演完成" : "清理完成";
            // Any failed file marks the run as partial in telemetry rather than failed.
            Telemetry.Track("cleanup.clean", new() { ["outcome"] = r.FailedFiles == 0 ? "ok" : "partial", ["dry_run"] = r.DryRun });
        }
        catch (Exception ex)
        {
            MsgText.Text = "❌ 清理失败：" + ex.Message;
            Telemetry.TrackError("cleanup.clean", ex);
        }
        finally { ScanButton.IsEnabled = CleanButton.IsEnabled = true; }
    }
}
