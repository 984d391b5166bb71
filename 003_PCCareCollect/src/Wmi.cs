using System.Management;

namespace PCCare.Collect;

/// <summary>
/// 通用 WMI 查询助手
/// </summary>
internal static class Wmi
{
    public const string CimV2 = @"root\CIMV2";
    public const string Storage = @"root\Microsoft\Windows\Storage";
    public const string WmiRoot = @"root\WMI";

    /// <summary>查询 WMI 返回所有结果；无结果返回空列表。</summary>
    public static List<ManagementBaseObject> Query(string wql, string scope = CimV2)
    {
        var list = new List<ManagementBaseObject>();
        // Disposing the searcher and the result collection does not dispose the returned objects;
        // the caller holds them.
        using var s = new ManagementObjectSearcher(new ManagementScope(scope), new ObjectQuery(wql));
        using var results = s.Get();
        foreach (ManagementBaseObject o in results) list.Add(o);
        return list;
    }

    /// <summary>查询 WMI 返回第一个结果；没有返回 null。</summary>
    public static ManagementBaseObject? First(string wql, string scope = CimV2)
        => Query(wql, scope).FirstOrDefault();

    /// <summary>安全取属性（null/不存在返回空串）</summary>
    public static string S(this ManagementBaseObject o, string prop)
    {
        // Property access throws for a name the class lacks, which is why it is caught and turned
        // into an empty string.
        try { return o[prop]?.ToString()?.Trim() ?? ""; } catch { return ""; }
    }

    /// <summary>安全取属性返回 ulong（失败返回 0）</summary>
    public static ulong U(this ManagementBaseObject o, string prop)
    {
        try
        {
            var v = o[prop];
            if (v is null) return 0;
            // Parses the text form, so negative or fractional values also give 0, the same as a
            // missing property.
            return ulong.TryParse(v.ToString(), out var x) ? x : 0;
        }
        catch { return 0; }
    }

    /// <summary>安全取属性返回 int（失败返回 0）</summary>
    public static int I(this ManagementBaseObject o, string prop)
    {
        try
        {
            var v = o[prop];
            if (v is null) return 0;
            return int.TryParse(v.ToString(), out var x) ? x : 0;
        }
        catch { return 0; }
    }

    /// <summary>判断是不是「厂商占位符」: 全 "F"/ 已知占位词 / 空</summary>
    public static bool IsPlaceholder(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return true;
        // Trimmed and lowercased first so that "To Be Filled By O.E.M. " matches the list.
        var low = s.Trim().ToLowerInvariant();
        var placeholders = new[]
        {
            "to be filled by o.e.m.", "default string", "none", "0",
            "system serial number", "base board serial number", "unknown",
            "not specified", "filled by oem", "o.e.m.",
        };
        if (placeholders.Contains(low)) return true;
        // 全 F 或全 0（不算空格）
        return low.All(c => c is 'f' or '0' or ' ');
    }

    /// <summary>把字节数换算成 GB 字符串（保留 1 位小数）</summary>
    public static string BytesToGb(ulong bytes)
    {
        // Uses binary units: 1073741824 bytes gives "1", 1610612736 gives "1.5", and 0 gives "0".
        var gb = bytes / 1024.0 / 1024.0 / 1024.0;
        return gb.ToString("0.#");
    }
}
