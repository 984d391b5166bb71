// Local stand-in server. It replaces, on this machine, two servers that cannot be had here:
// - the licence server (/api/auth/*): a plain stand-in that refuses every register, login, card
//   and verify with HTTP 403 and a detail message. No key, account or login ever passes;
// - the product's service: cleanup rules from rules.json beside this file, telemetry appended to
//   a file, the update check against the "Latest" settings, and a stand-in for the AI model that
//   answers only from what was sent (optimize analysis and the streamed chat).
// Start: dotnet run --project stubs/PCCareServer -- --urls http://127.0.0.1:5080
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var cfg = app.Configuration;
var dir = app.Environment.ContentRootPath;

// ── 授权服务器替身：永远拒绝 ──
app.MapPost("/api/auth/{action}", (string action) => Results.Json(
    new { detail = "授权服务器替身：不接受任何注册、登录或卡密（本机替身只会拒绝）" }, statusCode: 403));

// ── 产品服务替身 ──
app.MapGet("/api/rules", () => Results.Text(File.ReadAllText(Path.Combine(dir, "rules.json")), "application/json"));

var telemetryGate = new object();
app.MapPost("/api/telemetry", (JsonElement payload) =>
{
    lock (telemetryGate)
        File.AppendAllText(Path.Combine(dir, cfg["TelemetryFile"] ?? "telemetry.jsonl"), JsonSerializer.Serialize(payload) + "\n");
    return Results.Json(new { ok = true });
});

app.MapGet("/api/app/check", (string? current) =>
{
    var latest = cfg["Latest:Version"] ?? "0.0.0";
    if (!Version.TryParse(current, out var cur) || !Version.TryParse(latest, out var lat))
        return Results.Json(new { ok = false, message = "版本号格式不对" });
    var has = lat > cur;
    return Results.Json(new
    {
        ok = true, current, latest, has_update = has,
        force_update = has && cfg.GetValue<bool>("Latest:Force"),
        download_url = cfg["Latest:DownloadUrl"] ?? "",
        notes = cfg.GetSection("Latest:Notes").Get<string[]>() ?? [],
        message = has ? $"有新版本 {latest}" : "已经是最新版本",
    });
});

// AI 替身：按用户描述里的关键词，从客户端发来的动作清单里挑（只挑清单里有的 id）。
var topics = new (string Prefix, string[] Words)[]
{
    ("clean:", ["空间", "垃圾", "满", "清理", "磁盘", "缓存"]),
    ("startup:", ["开机", "启动"]),
    ("opt:", ["慢", "卡", "性能", "流畅", "游戏"]),
};
app.MapPost("/api/optimize/analyze", (JsonElement body) =>
{
    var text = (body.TryGetProperty("summary", out var s) ? s.GetString() : "") + " "
        + string.Join(" ", body.TryGetProperty("issues", out var i) ? i.EnumerateArray().Select(x => x.GetString()) : []);
    var picked = new List<object>();
    foreach (var a in body.TryGetProperty("actions", out var acts) ? acts.EnumerateArray() : default)
    {
        var id = a.GetProperty("id").GetString() ?? "";
        var word = topics.Where(t => id.StartsWith(t.Prefix)).SelectMany(t => t.Words).FirstOrDefault(w => text.Contains(w));
        if (word is null || a.GetProperty("risk").GetString() != "低" || picked.Count >= 6) continue;
        picked.Add(new { id, reason = $"你提到「{word}」：{a.GetProperty("what").GetString()}" });
    }
    return Results.Json(new
    {
        ok = true,
        summary = picked.Count > 0 ? $"根据你的描述，从本机可做的动作里挑出了 {picked.Count} 项。" : "从你的描述里没有看出需要处理的地方。",
        actions = picked,
        dropped = Array.Empty<string>(),
    });
});

// AI 对话替身：用 SSE 分几段流回一条根据最后一句话拼出来的回复。
app.MapPost("/api/chat", async (JsonElement body, HttpResponse resp) =>
{
    var last = body.GetProperty("messages").EnumerateArray().LastOrDefault();
    var question = last.ValueKind == JsonValueKind.Object ? last.GetProperty("content").GetString() : "";
    var reply = $"收到你的问题：「{question}」。我是本机的替身服务，没有接入 AI 模型，"
        + "可以先到「体检」看看评分和建议卡片，或者在「系统优化」里描述问题让我挑几个能做的动作。";
    resp.ContentType = "text/event-stream";
    for (var k = 0; k < reply.Length; k += 12)
    {
        await resp.WriteAsync($"data: {JsonSerializer.Serialize(new { delta = reply.Substring(k, Math.Min(12, reply.Length - k)) })}\n\n");
        await resp.Body.FlushAsync();
        await Task.Delay(40);
    }
    await resp.WriteAsync("data: [DONE]\n\n");
});

app.Run();
