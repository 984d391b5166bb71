using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using PCCare.Execute;

namespace PCCare.App;

public sealed class OptRow : System.ComponentModel.INotifyPropertyChanged
{
    private bool _applied;
    /// <summary>
    /// The checkbox starts at the item's default, and the state comes from the live system rather
    /// than being stored.
    /// </summary>
    public OptRow(OptimizeItem item) { Item = item; Selected = item.DefaultChecked; Refresh(); }
    public OptimizeItem Item { get; }
    public string Name => Item.Name;
    public string Effect => Item.Effect;
    public string Note => Item.Note ?? "";
    public Visibility NoteVisibility => string.IsNullOrWhiteSpace(Note) ? Visibility.Collapsed : Visibility.Visible;
    public bool Selected { get; set; }
    public void Refresh()
    {
        // Refresh reads the system again each time, so call it after applying so the badge
        // matches.
        _applied = SystemOptimizer.IsApplied(Item.Id);
        Raise(nameof(StateText)); Raise(nameof(StateBg)); Raise(nameof(StateFg));
    }
    public string StateText => _applied ? "已开启" : "未开启";
    public string StateBg => _applied ? "#E6F6EF" : "#EEF2F7";
    public string StateFg => _applied ? "#0B7A55" : "#5F7288";
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void Raise(string n) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
}
