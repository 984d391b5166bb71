/*
 * Lists startup entries from StartupManager and lets the user toggle each one with its checkbox. A
 * tick first changes the entry in memory, and then the page tries to write it; if the write fails,
 * the row is put back and the reason is shown. A suppress flag keeps the row's own changes from
 * being treated as user clicks.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using PCCare.Execute;

namespace PCCare.App;

public sealed class StartupRow : System.ComponentModel.INotifyPropertyChanged
{
    private readonly Action<StartupRow> _onToggle;
    /// <summary>
    /// True while the row itself is changing Enabled, so re-entrant sets from the binding are
    /// ignored.
    /// </summary>
    private bool _suppress;
    public StartupRow(StartupEntry entry, Action<StartupRow> onToggle) { Entry = entry; _onToggle = onToggle; }
    public StartupEntry Entry { get; }
    public string Name => Entry.Name;
    public string Source => Entry.Source;
    /// <summary>
    /// The registry name is shown only when it differs from the display name. Commands longer than
    /// 70 characters are cut to 70 plus an ellipsis.
    /// </summary>
    public string Sub => (string.IsNullOrWhiteSpace(Entry.RegName) || Entry.RegName == Entry.Name ? "" : Entry.RegName + " · ")
                         + Entry.Publisher + " · " + (Entry.Command.Length > 70 ? Entry.Command.Substring(0, 70) + "…" : Entry.Command);
    /// <summary>绑定到复选框。只认"用户亲手点了复选框"，代码主动赋值不触发——否则刷新列表时会误报。</summary>
    public bool Enabled
    {
        get => Entry.Enabled;
        set
        {
            // Setting the current value again does nothing, so rebinding the checkbox with the
            // same state never triggers a write.
            if (_suppress || Entry.Enabled == value) return;
            _suppress = true;
            try { Entry.Enabled = value; Raise(nameof(Enabled)); _onToggle(this); }
            finally { _suppress = false; }
        }
    }
    /// <summary>
    /// Restores a value without calling the toggle callback; used when the write failed.
    /// </summary>
    public void Revert(bool original)
    {
        _suppress = true;
        try { Entry.Enabled = original; Raise(nameof(Enabled)); }
        finally { _suppress = false; }
    }
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void Raise(string n) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
}

public partial class StartupPage : Page
{
    public StartupPage()
    {
        InitializeComponent();
        // Loads only while the list has never been filled, so returning to the page keeps the
        // loaded list.
        Loaded += async (_, _) => { if (RowList.ItemsSource is null) await LoadAsync(); };
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    private async Task LoadAsync()
    {
        RefreshButton.IsEnabled = false;
        MsgText.Text = "";
        try
        {
            var entries = await Task.Run(StartupManager.List);
            RowList.ItemsSource = entries.Select(x => new StartupRow(x, OnToggle)).ToList();
            StatusText.Text = entries.Count == 0
                ? "没有读到启动项（可能是没有，也可能是没有权限读取）"
                : $"共 {entries.Count} 个，其中 {entries.Count(x => x.Enabled)} 个开机自启";
        }
        catch (Exception ex)
        {
            StatusText.Text = "读取启动项失败";
            MsgText.Text = "❌ " + ex.Message;
            Telemetry.TrackError("startup.list", ex);
        }
        finally { RefreshButton.IsEnabled = true; }
    }

    /// <summary>行里的勾选已经改了 Entry.Enabled；写不进去就退回原状态并说明原因。</summary>
    private void OnToggle(StartupRow row)
    {
        // The row has already stored the wanted value, so Entry.Enabled holds the target state
        // here.
        var want = row.Entry.Enabled;
        if (StartupManager.SetEnabled(row.Entry, want, out var error))
            MsgText.Text = $"✅ 已{(want ? "启用" : "禁用")}：{row.Name}";
        else
        {
            // Reverting to the opposite of want restores the state from before the click.
            row.Revert(!want);
            MsgText.Text = $"❌ {row.Name}：{error}";
        }
        // The outcome is judged after any revert: if the entry still differs from want, the write
        // failed.
        Telemetry.Track("startup.toggle", new() { ["outcome"] = row.Entry.Enabled == want ? "ok" : "failed", ["enabled"] = want });
    }
}
