/*
 * Moves a file into a per-session folder under local application data instead of deleting it, and
 * returns false on any failure.
 */
namespace PCCare.Execute;

/// <summary>
/// 检疫区：清理时先把文件移到 %LocalAppData%\Galridex\quarantine\&lt;本次清理&gt;\ 下，
/// 按原路径（去掉盘符冒号）存放，想找回时照着目录就能找到原位置。
/// </summary>
public static class Quarantine
{
    public static bool TryQuarantine(string file, string session)
    {
        try
        {
            // "C:\Temp\a.log" becomes "C\Temp\a.log". Trimming leading slashes keeps Path.Combine
            // from treating rel as rooted and dropping the base folder.
            var rel = file.Replace(":", "").TrimStart('\\', '/');
            var dst = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Galridex", "quarantine", session, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
            // File.Move throws if the destination already exists, which ends in false.
            File.Move(file, dst);
            return true;
        }
        catch { return false; }
    }
}
