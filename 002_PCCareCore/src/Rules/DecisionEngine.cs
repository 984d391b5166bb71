/*
 * Recommendations come from matching a rule set, loaded once from an embedded JSON resource,
 * against a flat fact dictionary built from the profile, report and junk size. Matching rules are
 * sorted by descending priority, cut to max and mapped to Recommendation objects. Conditions nest
 * through all, any and not, and each leaf compares one fact against a JSON value.
 */
using System.Text.Json;
using PCCare.Core.Models;

namespace PCCare.Core.Rules;

/// <summary>
/// 规则引擎：规则写在随 Core 一起发布的 rules.json 里（嵌入资源），
/// 用画像、评分和垃圾量算出的事实逐条匹配 when，命中的 then 变成建议卡片。
/// 读不到的事实不进字典，引用它的叶子条件一律不成立。
/// </summary>
public static class DecisionEngine
{
    /// <summary>
    /// The resource is parsed on first use by Recommend; if it is absent, the stream is null and
    /// creating the reader throws.
    /// </summary>
    private static readonly Lazy<RawRuleSet> Rules = new(() =>
    {
        using var s = typeof(DecisionEngine).Assembly.GetManifestResourceStream("PCCare.Core.rules.json")!;
        return Parse(new StreamReader(s).ReadToEnd());
    });

    public static List<Recommendation> Recommend(HardwareProfile profile, HealthReport report, double junkGB, int max = 5)
    {
        var facts = Facts(profile, report, junkGB);
        return Rules.Value.Rules
            .Where(r => Matches(r.When, facts))
            .OrderByDescending(r => r.Priority)
            .Take(max)
            .Select(r => new Recommendation
            {
                Id = r.Id, Module = r.Then.Module, Action = r.Then.Action, Severity = r.Then.Severity,
                Title = r.Then.Title, Reason = r.Then.Reason, Priority = r.Priority,
            })
            .ToList();
    }

    internal static RawRuleSet Parse(string json) =>
        JsonSerializer.Deserialize<RawRuleSet>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new RawRuleSet();

    /// <summary>事实表：值是 double、string 或 bool。</summary>
    internal static Dictionary<string, object> Facts(HardwareProfile p, HealthReport r, double junkGB)
    {
        var f = new Dictionary<string, object>
        {
            ["startup.enabledCount"] = (double)p.EnabledStartupCount,
            ["junkGB"] = junkGB,
            ["score.available"] = r.ScoreAvailable,
        };
        if (r.ScoreAvailable) f["score.total"] = (double)r.Total;
        if (p.Disks.Count > 0) f["disk.minFreePercent"] = p.Disks.Min(d => d.FreePercent);
        // 最严重的 SMART 状态；全部读不出来时不给这个事实。
        var smart = p.Disks.Select(d => d.Smart).Where(s => s != "Unknown")
            .OrderBy(s => s switch { "Bad" => 0, "Caution" => 1, _ => 2 }).FirstOrDefault();
        if (smart is not null) f["disk.worstSmart"] = smart;
        // Memory with a TotalGB of 0 gives no usage fact at all.
        if (p.Memory is { TotalGB: > 0 } m) f["memory.usagePercent"] = m.UsagePercent;
        if (p.Cpu?.TempC is { } t) f["cpu.tempC"] = t;
        if (p.Os is { } os) f["os.eol"] = os.Eol;
        if (p.SystemDisk is { } sys)
        {
            f["systemDisk.isSsd"] = sys.IsSsd;
            f["systemDisk.trimEnabled"] = sys.TrimEnabled;
            if (sys.MediaType != "") f["systemDisk.mediaType"] = sys.MediaType;
        }
        return f;
    }

    internal static bool Matches(RawCondition c, IReadOnlyDictionary<string, object> facts)
    {
        // All is checked first, then Any, then Not, so a node with several of them uses only the
        // first one present. An empty All list is true, and an empty Any list is false.
        if (c.All is not null) return c.All.All(x => Matches(x, facts));
        if (c.Any is not null) return c.Any.Any(x => Matches(x, facts));
        if (c.Not is not null) return !Matches(c.Not, facts);
        // A missing fact makes the leaf false even for "!=", so wrapping it in Not makes it true.
        if (c.Fact is null || !facts.TryGetValue(c.Fact, out var fact)) return false;

        // A null cmp means the types differ or a string or bool value is unequal; e.g. fact "SSD"
        // against value "ssd" gives 0.
        int? cmp = (fact, c.Value.ValueKind) switch
        {
            (double d, JsonValueKind.Number) => d.CompareTo(c.Value.GetDouble()),
            (string s, JsonValueKind.String) => string.Equals(s, c.Value.GetString(), StringComparison.OrdinalIgnoreCase) ? 0 : null,
            (bool b, JsonValueKind.True or JsonValueKind.False) => b == c.Value.GetBoolean() ? 0 : null,
            _ => null,
        };
        // 字符串和布尔只能比相等；类型对不上时除了 != 都不成立。
        return c.Op switch
        {
            "==" => cmp == 0,
            "!=" => cmp != 0,
            ">" => cmp > 0,
            ">=" => cmp >= 0,
            "<" => cmp < 0,
            "<=" => cmp <= 0,
            _ => false,
        };
    }
}
