using System;
using System.Windows;
using System.Windows.Controls;
using PCCare.Core;
using PCCare.Execute;

namespace PCCare.App;

public sealed class CleanupRow : System.ComponentModel.INotifyPropertyChanged
{
    private readonly Action _onChanged;
    public CleanupRow(PCCare.Execute.CleanupItem item, Action onChanged) { Item = item; _onChanged = onChanged; }
    public PCCare.Execute.CleanupItem Item { get; }
    public bool Selected
    {
        get => Item.Selected;
        // Writes go straight to the underlying item so the cleaner sees the choice, and then the
        // page callback runs on every change, including a repeated value.
        set { Item.Selected = value; Raise(nameof(Selected)); _onChanged(); }
    }
    public string Name => Item.Target.Name;
    public string What => Item.Target.What;
    /// <summary>
    /// A target with a manual hint is never scanned, so a dash and a hint text replace its size and
    /// count.
    /// </summary>
    public string SizeText => Item.Target.ManualHint != null ? "—" : Item.SizeText;
    public string CountText => Item.Target.ManualHint != null ? "需手工处理" : (Item.Scanned ? $"{Item.FileCount} 个文件" : "未扫描");
    private string? ManualHint => Item.Target.ManualHint;
    /// <summary>
    /// When there is no note, the manual hint is shown in its place; with neither, the text is
    /// empty and the row hides the note.
    /// </summary>
    public string Note => Item.Target.Note ?? Item.Target.ManualHint ?? "";
    public Visibility NoteVisibility => string.IsNullOrWhiteSpace(Note) ? Visibility.Collapsed : Visibility.Visible;

    public string RiskText => Item.Target.Risk;
    /// <summary>
    /// Any risk value other than "高" or "中", including an unknown one, gets the low-risk colours.
    /// </summary>
    public string RiskBg => Item.Target.Risk switch { "高" => "#FDECEC", "中" => "#FDF3E3", _ => "#E6F6EF" };
    public string RiskFg => Item.Target.Risk switch { "高" => "#B4252A", "中" => "#9A6412", _ => "#0B7A55" };

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void Raise(string n) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
}
