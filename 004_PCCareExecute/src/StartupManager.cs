/*
 * Startup programs are listed from the Run key of the current user and the local machine, and from
 * the user's startup folder. When the program file exists, its version info supplies the display
 * name and publisher. The enabled state is read from the matching StartupApproved subkey, Run or
 * StartupFolder, by the entry's value or file name. SetEnabled writes only that approval value and
 * reuses the Hive and ApprovedKey recorded at listing time, so the write lands where the read came
 * from.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace PCCare.Execute;

/// <summary>一个开机启动项。</summary>
public sealed class StartupEntry
{
    public required string Name { get; init; }
    /// <summary>注册表里的值名（启动文件夹里是文件名）。</summary>
    public required string RegName { get; init; }
    public string Publisher { get; init; } = "";
    public string Command { get; init; } = "";
    public required string Source { get; init; }
    public bool Enabled { get; set; }
    internal RegistryHive Hive { get; init; }
    internal string ApprovedKey { get; init; } = "";
}

/// <summary>
/// 启动项管理：列出注册表 Run（当前用户 / 所有用户）和启动文件夹里的程序。
/// 启用/禁用只改 Explorer\StartupApproved 下的标记（和任务管理器一样），什么都不删，随时能改回来。
/// </summary>
public static class StartupManager
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Approved = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

    /// <summary>读不出来的部分跳过；整个读不了时返回空列表。</summary>
    public static List<StartupEntry> List()
    {
        var list = new List<StartupEntry>();
        // Each hive has its own try, so an access failure in one still lets the other be listed.
        foreach (var (hive, source) in new[] { (RegistryHive.CurrentUser, "注册表（当前用户）"), (RegistryHive.LocalMachine, "注册表（所有用户）") })
        {
            try
            {
                using var run = RegistryKey.OpenBaseKey(hive, RegistryView.Default).OpenSubKey(RunKey);
                if (run is null) continue;
                foreach (var name in run.GetValueNames())
                {
                    var cmd = run.GetValue(name)?.ToString() ?? "";
                    list.Add(Entry(hive, "Run", source, name, cmd, ExePath(cmd)));
                }
            }
            catch { }
        }
        try
        {
            var dir = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
            if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
                foreach (var f in Directory.GetFiles(dir).Where(f => !f.EndsWith("desktop.ini", StringComparison.OrdinalIgnoreCase)))
                    list.Add(Entry(RegistryHive.CurrentUser, "StartupFolder", "启动文件夹", Path.GetFileName(f), f, f));
        }
        catch { }
        return list;
    }

    private static StartupEntry Entry(RegistryHive hive, string approvedKey, string source, string regName, string cmd, string exe)
    {
        FileVersionInfo? info = null;
        try { if (File.Exists(exe)) info = FileVersionInfo.GetVersionInfo(exe); } catch { }
        // Without a file description, the name falls back to the value or file name without its
        // extension.
        var display = string.IsNullOrWhiteSpace(info?.FileDescription) ? Path.GetFileNameWithoutExtension(regName) : info.FileDescription!;
        return new StartupEntry
        {
            Name = display, RegName = regName, Publisher = info?.CompanyName ?? "", Command = cmd, Source = source,
            Enabled = IsApproved(hive, approvedKey, regName), Hive = hive, ApprovedKey = approvedKey,
        };
    }

    /// <summary>命令行里的程序路径：带引号取引号里的，否则取到 .exe 为止。</summary>
    private static string ExePath(string cmd)
    {
        // Environment variables are expanded first so that File.Exists can see the real path.
        var c = Environment.ExpandEnvironmentVariables(cmd.Trim());
        // For example, a command of "C:\App\a.exe" in quotes followed by --min gives C:\App\a.exe;
        // with no closing quote, the quotes are stripped from the whole string.
        if (c.StartsWith('"')) { var end = c.IndexOf('"', 1); return end > 0 ? c[1..end] : c.Trim('"'); }
        var exe = c.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        // For example, C:\App\a.exe /bg gives C:\App\a.exe; with no ".exe" after the first
        // character, the whole string is returned.
        return exe > 0 ? c[..(exe + 4)] : c;
    }

    /// <summary>StartupApproved 里的第一个字节是偶数（或没有记录）= 启用，奇数 = 被禁用。</summary>
    private static bool IsApproved(RegistryHive hive, string approvedKey, string regName)
    {
        try
        {
            using var k = RegistryKey.OpenBaseKey(hive, RegistryView.Default).OpenSubKey(Approved + approvedKey);
            // A missing key, a missing value, a non-binary or empty value, or any error means
            // enabled. Otherwise a first byte of 3 is disabled and 2 is enabled.
            return k?.GetValue(regName) is not byte[] { Length: > 0 } flag || flag[0] % 2 == 0;
        }
        catch { return true; }
    }

    public static bool SetEnabled(StartupEntry entry, bool enabled, out string error)
    {
        error = "";
        try
        {
            // CreateSubKey opens or creates the key, so an entry with no approval record can still
            // be disabled.
            using var k = RegistryKey.OpenBaseKey(entry.Hive, RegistryView.Default).CreateSubKey(Approved + entry.ApprovedKey, true);
            // The value is 12 bytes: the first is 2 for enabled or 3 for disabled, and the rest
            // stay zero.
            var flag = new byte[12];
            flag[0] = (byte)(enabled ? 2 : 3);
            k.SetValue(entry.RegName, flag, RegistryValueKind.Binary);
            // The entry's state changes only after the registry write succeeds.
            entry.Enabled = enabled;
            return true;
        }
        catch (UnauthorizedAccessException) { error = "没有权限修改（所有用户的启动项需要以管理员身份运行）"; }
        catch (Exception ex) { error = "修改失败：" + ex.Message; }
        return false;
    }
}
