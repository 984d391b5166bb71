/*
 * Ranks the largest folders on a chosen fixed drive using DiskAnalyzer and shows each one as a
 * SpaceRow with its rank, a kind badge and advice. The analysis runs on a background thread with a
 * cancellation token that the Cancel button triggers. A row's action button sends caches to the
 * cleanup page and user folders to the move page; other kinds just print their advice.
 */
using System.Windows;
using System.Windows.Controls;
using PCCare.Core;
using PCCare.Execute;

namespace PCCare.App;

/// <summary>包一层显示需要的东西。排名不用找 Grid，绑定上直接出。</summary>
public sealed class SpaceRow
{
    /// <summary>
    /// Rank is 1-based and comes from the row's position in the analyzer's list.
    /// </summary>
    public SpaceRow(SpaceItem item, int rank) { Item = item; Rank = rank; }
    public SpaceItem Item { get; }
    public int Rank { get; }
    public bool Selected { get; set; }
    /// <summary>只有用户自己的文件夹/软件数据可以搬；缓存可以清；系统目录两样都做不了。</summary>
    public bool CanMove => Item.Kind is "user" or "app";

    public string RankText => Rank.ToString();
    public string SizeText => Item.SizeText;
    public string CountText => $"{Item.FileCount:N0} 个文件";
    public string PathText => Item.Path;
    public string Advice => Item.Advice;
    /// <summary>
    /// The app name is appended in brackets only when the item has one.
    /// </summary>
    public string Title => Item.Name + (Item.AppName == null ? "" : "（" + Item.AppName + "）");

    /// <summary>
    /// Unknown kinds fall to the default branch and are styled like user folders.
    /// </summary>
    public string KindText => Item.Kind switch { "cache" => "可清理", "app" => "软件数据", "system" => "系统目录", _ => "可搬家" };
    public string KindBg  => Item.Kind switch { "cache" => "#E8F7EE", "app" => "#FFF3E0", "system" => "#F0F0F0", _ => "#E8F0FB" };
    public string KindFg  => Item.Kind switch { "cache" => "#1E7A45", "app" => "#9A5B00", "system" => "#666666", _ => "#1A4E85" };

    /// <summary>
    /// Ranks 1 to 3 get their own colours; every later rank shares one grey.
    /// </summary>
    public string RankBg  => Rank switch { 1 => "#FFE9E9", 2 => "#FFF4E0", 3 => "#F0F7E8", _ => "#F5F6F8" };
    public string RankFg  => Rank switch { 1 => "#C0392B", 2 => "#9A5B00", 3 => "#3E6B1F", _ => "#667085" };

    public string ActionLabel => Item.Kind switch { "cache" => "去清理", "user" => "去搬家", _ => "怎么处理？" };
    public Visibility ActionVisible => Visibility.Visible;
}

public partial class SpaceAnalyzerPage : Page
{
    private CancellationTokenSource? _cts;

    public SpaceAnalyzerPage()
    {
        InitializeComponent();
        try
        {
            // Only fixed drives that are ready are offered, so removable and network drives are
            // left out.
            DriveBox.ItemsSource = System.IO.DriveInfo.GetDrives().Where(d => d.DriveType == System.IO.DriveType.Fixed && d.IsReady).Select(d => d.Name).ToList();
            DriveBox.SelectedIndex = 0;
        }
        catch (Exception ex) { MsgText.Text = "❌ 读不到硬盘列表：" + ex.Message; Telemetry.TrackError("space.drives", ex); }
    }

    private async void Analyze_Click(object sender, RoutedEventArgs e)
    {
        if (DriveBox.SelectedItem is not string root) { MsgText.Text = "请先选择一个硬盘。"; return; }
        // A new token source is created for each run; Cancel acts on the most recent one.
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        AnalyzeButton.IsEnabled = false; CancelButton.IsEnabled = true;
        MsgText.Text = "";
        var progress = new Progress<string>(n => StatusText.Text = "已统计：" + n);
        try
        {
            // Cancellation surfaces as OperationCanceledException and is reported apart from
            // failures.
            var items = await Task.Run(() => DiskAnalyzer.Analyze(root, progress: progress, ct: token));
            // Rows are numbered by position, so the order DiskAnalyzer returns becomes the
            // ranking.
            RowList.ItemsSource = items.Select((x, i) => new SpaceRow(x, i + 1)).ToList();
            StatusText.Text = items.Count == 0 ? "没有统计到可读的文件夹" : $"分析完成，列出占用最大的 {items.Count} 个文件夹";
            Telemetry.Track("space.analyze", new() { ["outcome"] = "ok" });
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = "已取消";
            Telemetry.Track("space.analyze", new() { ["outcome"] = "cancelled" });
        }
        catch (Exception ex)
        {
            StatusText.Text = "";
            MsgText.Text = "❌ 分析失败：" + ex.Message;
            Telemetry.TrackError("space.analyze", ex);
        }
        finally { AnalyzeButton.IsEnabled = true; CancelButton.IsEnabled = false; }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => _cts?.Cancel();

    /// <summary>缓存 → 垃圾清理页；用户文件夹 → 文件搬家页；其余只说明怎么处理。</summary>
    private void RowAction_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button's DataContext is the row it sits in; any other sender is ignored.
        if ((sender as FrameworkElement)?.DataContext is not SpaceRow row) return;
        switch (row.Item.Kind)
        {
            case "cache": NavigationService?.Navigate(new CleanupPage()); break;
            case "user": NavigationService?.Navigate(new MoveFilesPage()); break;
            // Kinds other than cache and user, app data included, only show their advice text.
            default: MsgText.Text = row.Title + "：" + row.Advice; break;
        }
    }
}
