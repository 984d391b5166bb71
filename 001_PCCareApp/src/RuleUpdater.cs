/*
 * Fetches extra cleanup targets from the service and returns only those that pass local checks,
 * for use alongside the built-in list. FetchExtraAsync downloads and parses the rule list, then
 * runs each rule through Validate. Validate checks against a set of ids that grows as rules are
 * accepted. A whole rule is rejected if any one of its paths fails, and its risk is derived from
 * the paths themselves. Any failure while fetching or parsing yields an empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using PCCare.Execute;

namespace PCCare.App;

/// <summary>
/// 从服务器拉取**服务端下发**的清理目标，和内置清理列表合在一起使用。
///
/// <para>
/// **服务端看不到这台机器的文件**，所以这里下发的只能是「知道默认装在哪」的规则。
/// 客户端会把收到的每一条目标**再跑一遍本机校验**，任何一条路径没过，整条目标直接丢弃。
/// 这层校验才是把防线放在客户端的原因：
/// </para>
///
/// <list type="bullet">
///   <item>路径展开后必须以下面的某个**环境变量根**开头。</item>
///   <item>必须能过 <c>GuardedPaths.IsForbidden</c> 才进来。</item>
///   <item>id 不得和内置清理目标撞车——不允许用服务端覆盖掉本机已有的目标。</item>
///   <item>连不上服务器就用**本机内置那一份**继续跑，不显示任何错误。</item>
/// </list>
/// </summary>
public static class RuleUpdater
{
    /// <summary>
    /// An environment variable can override the service base address; otherwise the default host is
    /// used.
    /// </summary>
    private static string BaseUrl => Environment.GetEnvironmentVariable("PCCARE_SERVICE_URL") ?? "https://service.example";

    /// <summary>
    /// A 15-second timeout; a timeout is caught along with every other failure and yields no extra
    /// rules.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient
    {
        Timeout = TimeSpan.FromSeconds(15),
    };

    /// <summary>
    /// 拉到的、**已通过本机校验**的额外清理目标。
    /// </summary>
    public static async Task<List<CleanupTarget>> FetchExtraAsync()
    {
        var result = new List<CleanupTarget>();
        try
        {
            var json = await Http.GetStringAsync($"{BaseUrl}/api/rules");
            var env = JsonSerializer.Deserialize<Envelope>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
            });
            // A reply without a true ok flag, or without targets, adds nothing.
            if (env == null || env.Ok != true || env.Targets == null) return result;

            // Case-insensitive, so a server id that differs from a built-in id only by letter case
            // still collides.
            var builtinIds = JunkCleaner.Targets.Select(t => t.Id)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (var r in env.Targets)
            {
                var one = Validate(r, builtinIds);
                if (one == null) continue;
                builtinIds.Add(one.Id);   // 一轮内 id 不得冲突
                result.Add(one);
            }
        }
        catch
        {
            // 连不上 / 解析不了：维持内置清单，不打扰用户。
        }
        return result;
    }

    /// <summary>
    /// 对一条服务端下发的目标做本机校验，通过才返回、否则 `null`。
    /// **这是客户端不信任服务端的那一层**，一条都不能省。
    /// </summary>
    private static CleanupTarget? Validate(RuleDto r, HashSet<string> builtinIds)
    {
        // Cheap field checks run before any path work; each failed check discards the whole rule.
        if (string.IsNullOrWhiteSpace(r.Id) || string.IsNullOrWhiteSpace(r.Name)) return null;
        if (r.Paths == null || r.Paths.Count == 0) return null;
        if (builtinIds.Contains(r.Id)) return null;
        // Example: abc and foo-cache pass; ab is too short, Abc has an uppercase letter, and a
        // leading hyphen fails. The total length must be 3 to 41.
        if (!Regex.IsMatch(r.Id, @"^[a-z0-9][a-z0-9\-]{2,40}$")) return null;

        // 路径校验：必须落在允许的根下。
        var checkedPaths = new List<string>();
        foreach (var p in r.Paths)
        {
            if (string.IsNullOrWhiteSpace(p) || p.Length > 400) return null;
            // Variables are expanded before normalizing, so the root and guard checks judge the
            // real path.
            var expanded = Environment.ExpandEnvironmentVariables(p);
            string full;
            try { full = Path.GetFullPath(expanded); }
            catch { return null; }

            // 规范化后（已解析 `..`）必须位于上面某个允许根之内（按目录边界比较）。
            var rooted = AllowedRoots.Any(root =>
            {
                // Each root is expanded and normalized the same way and stripped of a trailing
                // separator before the comparison.
                var rr = Path.GetFullPath(Environment.ExpandEnvironmentVariables(root))
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // Equal to the root, or the root plus a separator as prefix, so a sibling folder
                // does not match. Example: %USERPROFILE%\Downloads2 fails because Downloads is not
                // followed by a separator.
                return full.Equals(rr, StringComparison.OrdinalIgnoreCase)
                    || full.StartsWith(rr + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            });
            if (!rooted) return null;

            // Both the expanded and the normalized forms must pass the guarded list, since they
            // differ when .. segments are present.
            if (GuardedPaths.IsForbidden(expanded) || GuardedPaths.IsForbidden(full)) return null;
            // Rejects a bare drive root such as C: or C:\.
            if (Regex.IsMatch(full, @"^[A-Za-z]:\\?$")) return null;   // 整盘
            // The original unexpanded text is kept in the target, not the normalized path.
            checkedPaths.Add(p);
        }

        // 只有全是临时/缓存目录时才算低风险。
        var risk = r.Paths.All(p =>
        {
            // Lower-cased so Temp and TEMP both match; a folder whose name merely starts with the
            // word, such as Temporary, does not count.
            var x = Environment.ExpandEnvironmentVariables(p).ToLowerInvariant();
            // For example, "%LOCALAPPDATA%\Foo\Cache" counts as low risk, while any path outside
            // a folder named temp or cache (such as Templates) makes the whole target medium risk.
            return x.Contains("\\temp\\") || x.EndsWith("\\temp") || x.Contains("\\cache\\") || x.EndsWith("\\cache");
        }) ? "低" : "中";

        // Server rules are marked in their display name. Only low-risk ones start ticked, and a
        // minimum age of zero or less becomes 24 hours.
        return new CleanupTarget
        {
            Id = r.Id,
            Name = $"{r.Name}（服务端下发）",
            What = string.IsNullOrWhiteSpace(r.What) ? "服务端下发的清理规则" : r.What,
            Paths = checkedPaths.ToArray(),
            Risk = risk,
            DefaultChecked = risk == "低",
            Note = r.Note,
            MinAgeHours = r.MinAgeHours > 0 ? r.MinAgeHours : 24,
        };
    }

    // 允许的路径前缀，其余根一律拒绝。
    private static readonly string[] AllowedRoots =
    {
        "%TEMP%", "%TMP%", "%LOCALAPPDATA%", "%APPDATA%",
        "%USERPROFILE%\\AppData\\Local\\Temp",
        "%USERPROFILE%\\Downloads",
        "%WINDIR%\\Temp",
    };

    private sealed class Envelope
    {
        [System.Text.Json.Serialization.JsonPropertyName("ok")]      public bool? Ok { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("targets")] public List<RuleDto>? Targets { get; set; }
    }

    /// <summary>
    /// min_age_hours defaults to 0 when absent, which Validate turns into 24.
    /// </summary>
    private sealed class RuleDto
    {
        [System.Text.Json.Serialization.JsonPropertyName("id")]          public string? Id { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("name")]        public string? Name { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("what")]        public string? What { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("paths")]       public List<string>? Paths { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("note")]        public string? Note { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("min_age_hours")] public int MinAgeHours { get; set; }
    }
}
