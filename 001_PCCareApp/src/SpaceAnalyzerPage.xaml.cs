using System.Windows;
using System.Windows.Controls;
using PCCare.Core;
using PCCare.Execute;

namespace PCCare.App;

/// <summary>包一层显示需要的东西。排名不用找 Grid，绑定上直接出。</summary>
public sealed class SpaceRow
{
    /// <summary>
    /// The rank is assigned by the caller, counting from 1; only ranks 1 to 3 get their own
    /// colours.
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
    public string Title => Item.Name + (Item.AppName == null ? "" : "（" + Item.AppName + "）");

    /// <summary>
    /// An unknown kind, including "user", falls to the default and shows as movable. CanMove itself
    /// only accepts "user" and "app".
    /// </summary>
    public string KindText => Item.Kind switch { "cache" => "可清理", "app" => "软件数据", "system" => "系统目录", _ => "可搬家" };
    public string KindBg  => Item.Kind switch { "cache" => "#E8F7EE", "app" => "#FFF3E0", "system" => "#F0F0F0", _ => "#E8F0FB" };
    public string KindFg  => Item.Kind switch { "cache" => "#1E7A45", "app" => "#9A5B00", "system" => "#666666", _ => "#1A4E85" };

    public string RankBg  => Rank switch { 1 => "#FFE9E9", 2 => "#FFF4E0", 3 => "#F0F7E8", _ => "#F5F6F8" };
    public string RankFg  => Rank switch { 1 => "#C0392B", 2 => "#9A5B00", 3 => "#3E6B1F", _ => "#667085" };

    /// <summary>
    /// Only cache and user rows name a direct action; app, system and anything else ask how to
    /// handle them.
    /// </summary>
    public string ActionLabel => Item.Kind switch { "cache" => "去清理", "user" => "去搬家", _ => "怎么处理？" };
    public Visibility ActionVisible => Visibility.Visible;
}
