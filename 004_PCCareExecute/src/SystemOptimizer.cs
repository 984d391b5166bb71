/*
 * A fixed list of current-user registry tweaks is offered. IsApplied compares the text of the
 * stored value with the item's target value. Apply writes the target values for the given ids,
 * counts successes and failures, and logs one line per id.
 */
using Microsoft.Win32;

namespace PCCare.Execute;

/// <summary>一项可逆的系统优化：就是当前用户下的一个注册表值。</summary>
public sealed class OptimizeItem
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Effect { get; init; }
    public string? Note { get; init; }
    public bool DefaultChecked { get; init; }
    internal string Key { get; init; } = "";
    internal string ValueName { get; init; } = "";
    /// <summary>
    /// The runtime type of Value picks the registry kind in Apply: an int is written as a DWORD,
    /// anything else as a string.
    /// </summary>
    internal object Value { get; init; } = 0;
}

/// <summary>
/// 系统优化：只改当前用户（HKCU）下的设置，不碰系统文件，都能在系统设置里改回去。
/// 是否已开启每次都从注册表现读，不做缓存。
/// </summary>
public static class SystemOptimizer
{
    /// <summary>
    /// Lookups by Id take the first match, so a later item with a duplicate Id would never be
    /// reached.
    /// </summary>
    public static IReadOnlyList<OptimizeItem> Items { get; } = new[]
    {
        new OptimizeItem { Id = "visual-effects", Name = "视觉效果调为最佳性能", DefaultChecked = true,
            Effect = "关掉窗口动画、阴影等特效，老电脑会明显更跟手",
            Note = "注销或重启后完全生效；想恢复可在「系统属性 → 性能选项」里改回", 
            Key = @"Software\Microsoft\Windows\CurrentVersion\Explorer\VisualEffects", ValueName = "VisualFXSetting", Value = 2 },
        new OptimizeItem { Id = "background-apps", Name = "关闭后台应用", DefaultChecked = true,
            Effect = "商店应用不在后台偷偷运行，省内存和电量",
            Key = @"Software\Microsoft\Windows\CurrentVersion\BackgroundAccessApplications", ValueName = "GlobalUserDisabled", Value = 1 },
        new OptimizeItem { Id = "game-dvr", Name = "关闭游戏录制（Game DVR）", DefaultChecked = true,
            Effect = "不在后台录制游戏画面，玩游戏时更流畅",
            Key = @"System\GameConfigStore", ValueName = "GameDVR_Enabled", Value = 0 },
        new OptimizeItem { Id = "menu-delay", Name = "缩短菜单弹出延迟", DefaultChecked = false,
            Effect = "菜单从 400 毫秒缩短到 100 毫秒弹出",
            Note = "重新登录后生效",
            Key = @"Control Panel\Desktop", ValueName = "MenuShowDelay", Value = "100" },
    };

    public static bool IsApplied(string id)
    {
        try
        {
            var item = Items.FirstOrDefault(x => x.Id == id);
            if (item is null) return false;
            using var k = Registry.CurrentUser.OpenSubKey(item.Key);
            // Values are compared as text, so a stored DWORD 2 matches an int Value of 2; a
            // missing key or value gives false.
            return k?.GetValue(item.ValueName)?.ToString() == item.Value.ToString();
        }
        catch { return false; }
    }

    public static (int Ok, int Fail, List<string> Logs) Apply(IEnumerable<string> ids)
    {
        int ok = 0, fail = 0;
        var logs = new List<string>();
        foreach (var id in ids)
        {
            var item = Items.FirstOrDefault(x => x.Id == id);
            // An unknown id counts as a failure and does not stop the remaining ids.
            if (item is null) { fail++; logs.Add($"❌ 未知的优化项：{id}"); continue; }
            try
            {
                // CreateSubKey creates any missing key on the path, so the write also works when
                // the key does not exist yet.
                using var k = Registry.CurrentUser.CreateSubKey(item.Key, true);
                k.SetValue(item.ValueName, item.Value, item.Value is int ? RegistryValueKind.DWord : RegistryValueKind.String);
                ok++;
                logs.Add($"✅ 已开启：{item.Name}");
            }
            catch (Exception ex) { fail++; logs.Add($"❌ {item.Name} 失败：{ex.Message}"); }
        }
        return (ok, fail, logs);
    }
}
