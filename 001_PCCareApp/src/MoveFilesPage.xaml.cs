/*
 * Moves known user folders, or any folder the user picks, from the system disk to another drive
 * through FileRelocator. A scan first lists the candidate target drives and then measures each
 * relocatable folder. Moves run one folder at a time on a background thread with per-file
 * progress. Each move is followed by a full rescan, which also restores the buttons, and the move
 * buttons stay disabled whenever no target drive is listed.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using PCCare.Core;
using PCCare.Execute;

namespace PCCare.App;

public sealed class MoveRow
{
    /// <summary>
    /// Default tick goes only to folders that were measured and hold at least one file, so empty or
    /// unmeasured ones start unticked.
    /// </summary>
    public MoveRow(RelocatableFolder folder) { Folder = folder; Selected = folder.Scanned && folder.FileCount > 0; }
    public RelocatableFolder Folder { get; }
    public string Name => Folder.Name;
    public string What => Folder.What;
    public string PathText => "当前位置：" + (string.IsNullOrEmpty(Folder.CurrentPath) ? "（读不到）" : Folder.CurrentPath);
    public string SizeText  => Folder.Error != null ? "—" : (Folder.Scanned ? Folder.SizeText : "未扫描");
    /// <summary>
    /// When the folder has an error, the error text replaces the count and the size column shows a
    /// dash.
    /// </summary>
    public string CountText => Folder.Error != null ? Folder.Error : (Folder.Scanned ? $"{Folder.FileCount} 个文件" : "");
    public bool Selected { get; set; }
}

public partial class MoveFilesPage : Page
{
    private List<MoveRow> _rows = new();

    public MoveFilesPage()
    {
        InitializeComponent();
        // Scans on first load only; rows from a previous scan are kept when the page is shown
        // again.
        Loaded += async (_, _) => { if (_rows.Count == 0) await ScanAsync(); };
    }

    private async void Scan_Click(object sender, RoutedEventArgs e) => await ScanAsync();

    /// <summary>量一遍各文件夹，并重新列出目标盘。</summary>
    private async Task ScanAsync()
    {
        SetBusy(true);
        var progress = new Progress<string>(n => StatusText.Text = "正在统计：" + n);
        try
        {
            var targets = await Task.Run(FileRelocator.Targets);
            // Each drive becomes an anonymous item carrying its root and a display line with label
            // and free space.
            TargetBox.ItemsSource = targets.Select(t => new { t.Root, Text = $"{t.Root} {t.Label}（剩余 {t.FreeGB} GB）" }).ToList();
            TargetBox.SelectedIndex = 0;
            var folders = await Task.Run(() => FileRelocator.Preview(progress));
            _rows = folders.Select(f => new MoveRow(f)).ToList();
            RowList.ItemsSource = _rows;
            StatusText.Text = targets.Count == 0 ? "没有可以搬过去的硬盘：需要系统盘以外的另一块硬盘（或分区）。" : "统计完成";
        }
        catch (Exception ex)
        {
            StatusText.Text = "";
            MsgText.Text = "❌ 统计失败：" + ex.Message;
            Telemetry.TrackError("move.scan", ex);
        }
        finally { SetBusy(false); }
    }

    private void SetBusy(bool busy)
    {
        ScanButton.IsEnabled = !busy;
        // Both move buttons need an idle page and at least one listed drive; after a scan this is
        // decided again by SetBusy(false), once the new drive list is in place.
        MoveButton.IsEnabled = OtherButton.IsEnabled = !busy && TargetBox.Items.Count > 0;
    }

    /// <summary>
    /// Null when nothing is selected or the selected value is not a string; both move handlers
    /// refuse to run in that case.
    /// </summary>
    private string? Target => TargetBox.SelectedValue as string;

    /// <summary>
    /// Progress&lt;T&gt; captures the UI context when it is created here, so reports from the
    /// background move update StatusText on the UI thread.
    /// </summary>
    private IProgress<(int Done, int Total, string Current)> MoveProgress(string name) =>
        new Progress<(int Done, int Total, string Current)>(p => StatusText.Text = $"正在搬「{name}」：{p.Done}/{p.Total} {p.Current}");

    private async void Move_Click(object sender, RoutedEventArgs e)
    {
        var picked = _rows.Where(r => r.Selected).ToList();
        if (Target is not string target || picked.Count == 0) { MsgText.Text = "请先选择目标盘并勾选要搬的文件夹。"; return; }
        SetBusy(true);
        MsgText.Text = "";
        try
        {
            // Folders move one after another; an exception stops the remaining ones, while a
            // folder that reports failure in its result does not.
            foreach (var row in picked)
            {
                var progress = MoveProgress(row.Name);
                var r = await Task.Run(() => FileRelocator.Move(row.Folder, target, progress));
                MsgText.Text += $"【{row.Name}】已搬 {r.MovedFiles} 个文件（{r.MovedText}）\n" + string.Join("\n", r.Messages) + "\n\n";
                Telemetry.Track("move.folder", new() { ["outcome"] = r.Ok ? "ok" : "failed", ["location_changed"] = r.LocationChanged });
            }
        }
        catch (Exception ex)
        {
            MsgText.Text += "❌ 搬家失败：" + ex.Message;
            Telemetry.TrackError("move.folder", ex);
        }
        // The rescan re-enables the buttons through its own SetBusy(false) and refreshes folder
        // sizes and drive free space after the move.
        await ScanAsync();
    }

    private async void Other_Click(object sender, RoutedEventArgs e)
    {
        if (Target is not string target) { MsgText.Text = "请先选择目标盘。"; return; }
        var dlg = new OpenFolderDialog { Title = "选择要搬到别的盘的文件夹" };
        if (dlg.ShowDialog() != true) return;
        var source = dlg.FolderName;
        SetBusy(true);
        try
        {
            // Progress for a picked folder is labelled with the last segment of its path.
            var progress = MoveProgress(System.IO.Path.GetFileName(source));
            var r = await Task.Run(() => FileRelocator.MoveAny(source, target, 0, progress));
            MsgText.Text = $"已搬 {r.MovedFiles} 个文件（{r.MovedText}）\n" + string.Join("\n", r.Messages);
            Telemetry.Track("move.any", new() { ["outcome"] = r.Ok ? "ok" : "failed" });
        }
        catch (Exception ex)
        {
            MsgText.Text = "❌ 搬家失败：" + ex.Message;
            Telemetry.TrackError("move.any", ex);
        }
        await ScanAsync();
    }
}
