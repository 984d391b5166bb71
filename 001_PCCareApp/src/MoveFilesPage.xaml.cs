using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using PCCare.Core;
using PCCare.Execute;

namespace PCCare.App;

public sealed class MoveRow
{
    /// <summary>
    /// Folders are ticked by default only if they were scanned and hold at least one file, so empty
    /// or unread folders start unticked.
    /// </summary>
    public MoveRow(RelocatableFolder folder) { Folder = folder; Selected = folder.Scanned && folder.FileCount > 0; }
    public RelocatableFolder Folder { get; }
    public string Name => Folder.Name;
    public string What => Folder.What;
    public string PathText => "当前位置：" + (string.IsNullOrEmpty(Folder.CurrentPath) ? "（读不到）" : Folder.CurrentPath);
    /// <summary>
    /// An error takes priority over the scan state, and the error text is shown in the count
    /// column.
    /// </summary>
    public string SizeText  => Folder.Error != null ? "—" : (Folder.Scanned ? Folder.SizeText : "未扫描");
    public string CountText => Folder.Error != null ? Folder.Error : (Folder.Scanned ? $"{Folder.FileCount} 个文件" : "");
    public bool Selected { get; set; }
}
