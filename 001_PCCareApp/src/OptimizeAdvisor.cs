/*
 * Turns a free-text problem description into runnable actions, and limits the server's choice to
 * what this machine offers. BuildCatalog collects optimizer items, low-risk cleanup targets and
 * currently enabled startup entries into a list that is sent with the request. It also builds a
 * map keyed by the same prefixed ids. AnalyzeAsync posts the catalog and rebuilds each returned
 * action from the map, so only the server's reason text survives. Apply then dispatches on Kind,
 * and CleanIdsOf hands cleanup ids to the cleanup page instead of running them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using PCCare.Core;
using PCCare.Execute;

namespace PCCare.App;

/// <summary>一条可以在本机执行的建议动作。</summary>
public sealed class AdviceItem
{
    public required string Id { get; init; }
    public required string Reason { get; init; }
    public required string Label { get; init; }
    public required string Kind { get; init; }
    /// <summary>
    /// Compares against the low-risk label; items default to low risk and start selected.
    /// </summary>
    public bool IsLowRisk => Risk == "低";
    public string Risk { get; init; } = "低";
    public bool Selected { get; set; } = true;
}

public sealed class AdviceResult
{
    public bool Ok { get; init; }
    public string? Error { get; init; }
    public string Summary { get; init; } = "";
    public List<AdviceItem> Items { get; init; } = new();
    public string Message { get; init; } = "";
    public List<string> Rejected { get; init; } = new();
}

/// <summary>
/// 把用户描述的问题，翻译成这台电脑上**真正能做的动作**。
///
/// 这里做的是一件关键的事：**收窄 AI 的选择范围**。
///   1. 动作清单在**本机**扫出来，送给服务器；
///   2. 模型返回后，再按返回的 id 回本机清单里**取对象**——清单里没有的 id，连对象都拿不到，无法执行。
///
/// 所以"模型胡编了动作"这件事，最坏结果是"没生成那张卡片"，而不是"照着做"。
/// </summary>
public static class OptimizeAdvisor
{
    /// <summary>
    /// One client shared by all calls, with a 90-second timeout; a timeout surfaces from the post
    /// as an exception for the caller.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient
    {
        Timeout = TimeSpan.FromSeconds(90),
    };

    /// <summary>本机能做的全部动作。`Kind` 决定执行路径。第三项是发过去的启动项名字。</summary>
    public static (List<object> Actions, Dictionary<string, AdviceItem> Map, List<string> Startups) BuildCatalog()
    {
        var catalog = new List<object>();
        var map = new Dictionary<string, AdviceItem>();

        foreach (var o in SystemOptimizer.Items)
        {
            // The id prefix encodes the kind, and Apply strips it back off by its length, so
            // prefix and Kind must stay in step. Example: optimizer id x becomes opt:x here and x
            // again in Apply.
            var id = "opt:" + o.Id;
            catalog.Add(new { id, label = o.Name, what = o.Effect, risk = "低" });
            map[id] = new AdviceItem
            {
                Id = id, Reason = "", Label = o.Name, Kind = "opt", Risk = "低",
            };
        }

        // 清理：低风险的项和回收站；需要手工处理的不发。
        foreach (var t in JunkCleaner.Targets.Where(t => (t.Risk == "低" || t.Id == "recycle-bin") && t.ManualHint == null))
        {
            var id = "clean:" + t.Id;
            catalog.Add(new { id, label = t.Name, what = t.What, risk = t.Risk });
            map[id] = new AdviceItem
            {
                Id = id,
                Reason = "",
                Label = t.Name, Kind = "clean", Risk = t.Risk,
            };
        }

        // 启动项：只把*当前启用*的发过去。已经禁用的不需要再建议。
        var startups = new List<string>();
        // If reading startup entries throws, the catalog still goes out with its optimizer and
        // cleanup actions, just without startup actions.
        try
        {
            // Only enabled entries become actions, at most the first 40 as listed; their names
            // also go out separately in the startups list.
            foreach (var e in StartupManager.List().Where(x => x.Enabled).Take(40))
            {
                // The entry name is embedded in the id and recovered by Apply, which looks the
                // entry up again by that name.
                var id = "startup:disable:" + e.Name;
                catalog.Add(new
                {
                    id,
                    label = "禁用启动项 " + e.Name,
                    what = "开机不再自动启动 " + e.Name,
                    risk = "低",
                });
                map[id] = new AdviceItem
                {
                    Id = id,
                    Reason = "",
                    Label = "禁用启动项 " + e.Name,
                    Kind = "startup",
                    Risk = "低",
                };
                startups.Add(e.Name);
            }
        }
        catch { }

        return (catalog, map, startups);
    }

    /// <summary>
    /// 发给服务器，让它选出这台机**当下**值得做哪几个。
    /// 服务器不可达时抛异常，由调用方处理。
    /// </summary>
    public static async Task<AdviceResult> AnalyzeAsync(
        string summary, List<string> issues)
    {
        var (catalog, map, startups) = BuildCatalog();
        var body = new
        {
            client_id = ChatClient.InstallId,
            summary,
            issues,
            actions = catalog,
            startups,
        };

        // The body is read whatever the HTTP status is. An error reply is judged by its parsed ok
        // flag, and only an unparseable body reports the status code.
        using var resp = await Http.PostAsJsonAsync((Environment.GetEnvironmentVariable("PCCARE_SERVICE_URL") ?? "https://service.example") + "/api/optimize/analyze", body);
        var json = await resp.Content.ReadAsStringAsync();

        Envelope? res;
        try
        {
            // Invalid JSON throws here and becomes a bad_response result instead of an exception.
            res = JsonSerializer.Deserialize<Envelope>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
            });
        }
        catch
        {
            return new AdviceResult
            {
                Ok = false,
                Error = "bad_response",
                Message = $"服务器返回了看不懂的内容（HTTP {(int)resp.StatusCode}）",
            };
        }

        // A missing or false ok flag means failure; the server's error and message are passed on,
        // with a default message when the server gives none.
        if (res == null || res.Ok != true)
            return new AdviceResult
            {
                Ok = false,
                Error = res?.Error,
                Message = res?.Message ?? "分析失败",
            };

        // 模型要动的 id **必须**在本机刚扫出来的清单里找到同一项。影响执行的字段全部用本机的值；
        // 只有 `reason` 是建议文案。
        var actions = new List<AdviceItem>();
        // 服务器丢掉的和本机清单里找不到的，都记下来，不执行。
        var rejected = new List<string>(res.Dropped ?? new List<string>());

        // Example: the server returns opt:a and opt:zzz, and only opt:a is in the map; Items then
        // holds one card for opt:a with the server's reason, and Rejected gains opt:zzz after any
        // ids the server itself dropped.
        foreach (var a in res.Actions ?? new List<ActionDto>())
        {
            // Only the reason comes from the server. Id, label, kind and risk come from the local
            // map.
            if (map.TryGetValue(a.Id, out var d))
                actions.Add(new AdviceItem
                {
                    Id = d.Id, Label = d.Label, Kind = d.Kind, Risk = d.Risk, Reason = a.Reason ?? "",
                });
            else
                rejected.Add(a.Id);
        }

        // Success with no usable actions still counts as Ok but carries an explanatory message,
        // which the page shows beside the summary.
        return new AdviceResult
        {
            Ok = true,
            Summary = res.Summary ?? "",
            Items = actions,
            Rejected = rejected,
            Message = actions.Count == 0 ? "AI 认为这台电脑状态不错，没有需要处理的项目。" : "",
        };
    }

    /// <summary>执行选中的动作。`clean:` 类的不在这里执行，由调用方去跳转到清理页。</summary>
    public static (int Ok, int Fail, List<string> Logs) Apply(IEnumerable<AdviceItem> selected)
    {
        // Ids are split by kind first, so all optimizer items go through a single
        // SystemOptimizer.Apply call.
        var optIds = new List<string>();
        var startupDisable = new List<string>();

        foreach (var a in selected)
        {
            // Kinds other than opt and startup are skipped in this loop; clean items are only
            // counted further down.
            if (a.Kind == "opt")
                optIds.Add(a.Id["opt:".Length..]);
            else if (a.Kind == "startup")
                startupDisable.Add(a.Id["startup:disable:".Length..]);
        }

        var ok = 0;
        var fail = 0;
        var logs = new List<string>();

        if (optIds.Count > 0)
        {
            // The optimizer's own success and failure counts and its log lines are merged into the
            // totals.
            var (o, f, l) = SystemOptimizer.Apply(optIds);
            ok += o; fail += f; logs.AddRange(l);
        }

        if (startupDisable.Count > 0)
        {
            // Entries are listed again at apply time, so a startup entry that is gone since the
            // analysis is logged as not found and counted as a failure.
            var entries = StartupManager.List();
            foreach (var name in startupDisable)
            {
                // Matched by exact name; with duplicate names, the first listed entry is used.
                var e = entries.FirstOrDefault(x => x.Name == name);
                if (e == null) { logs.Add($"⚠️ 找不到启动项：{name}"); fail++; continue; }
                if (StartupManager.SetEnabled(e, false, out var err))
                {
                    ok++;
                    logs.Add($"✅ 已禁用启动项：{name}");
                }
                else { fail++; logs.Add($"❌ 禁用启动项失败：{name} —— {err}"); }
            }
        }

        // 清理类的不在这里直接执行，只提示用户到清理页确认。
        var cleanCount = selected.Count(x => x.Kind == "clean");
        // Clean items count neither as success nor as failure; they only add a note pointing to
        // the cleanup page.
        if (cleanCount > 0)
            logs.Add($"ℹ️ 有 {cleanCount} 项清理建议，已为你勾选，请到「垃圾清理」页确认后执行");

        return (ok, fail, logs);
    }

    /// <summary>选中的里面归类为"清理"的那些目标 id。</summary>
    public static List<string> CleanIdsOf(IEnumerable<AdviceItem> selected) =>
        selected
            .Where(x => x.Kind == "clean")
            .Select(x => x.Id["clean:".Length..])
            .ToList();

    /// <summary>
    /// Reply shape of the analyze endpoint, mapped to its JSON keys by explicit property names.
    /// </summary>
    private sealed class Envelope
    {
        [System.Text.Json.Serialization.JsonPropertyName("ok")]      public bool? Ok { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("summary")] public string? Summary { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("actions")] public List<ActionDto>? Actions { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("dropped")] public List<string>? Dropped { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("error")]   public string? Error { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("message")] public string? Message { get; set; }
    }

    /// <summary>
    /// Only id and reason are read from each returned action; any other fields the server sends are
    /// ignored.
    /// </summary>
    private sealed class ActionDto
    {
        [System.Text.Json.Serialization.JsonPropertyName("reason")] public string? Reason { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("id")]     public string Id { get; set; } = "";
    }
}
