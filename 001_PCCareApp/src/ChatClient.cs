/*
 * The whole conversation and the shared install ID are posted to the service's chat endpoint. The
 * reply is read line by line as a server-sent-event stream, and each text delta goes to the
 * caller's callback as it arrives. Expected failures come back as a user-facing message instead of
 * an exception, so callers only check the returned string: null means the stream ended normally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace PCCare.App;

/// <summary>对话里的一条消息（role = user | assistant）。</summary>
public sealed class ChatMessage
{
    [JsonPropertyName("role")] public required string Role { get; init; }
    [JsonPropertyName("content")] public required string Content { get; init; }
}

/// <summary>
/// AI 助手：把整段对话连同匿名安装 ID 发给服务端，回复按 SSE（server-sent events）一段一段流回来，
/// 每段 delta 一到就交给回调，界面可以边收边显示。
/// </summary>
public static class ChatClient
{
    /// <summary>
    /// The environment variable, when set, replaces the default base address.
    /// </summary>
    private static string BaseUrl => Environment.GetEnvironmentVariable("PCCARE_SERVICE_URL") ?? "https://service.example";
    /// <summary>
    /// The 120-second timeout covers the whole exchange, including the time spent reading the
    /// streamed body.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(120) };

    /// <summary>和遥测是同一个匿名 ID。</summary>
    public static string InstallId => Telemetry.InstallId;

    /// <summary>成功返回 null；连不上、服务端报错或中途断开时返回一句给用户看的原因，不抛异常。</summary>
    public static async Task<string?> StreamAsync(IEnumerable<ChatMessage> messages, Action<string> onDelta, CancellationToken ct = default)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, $"{BaseUrl}/api/chat")
            {
                Content = JsonContent.Create(new { client_id = InstallId, messages }),
            };
            // ResponseHeadersRead returns as soon as the headers arrive, so the body can be read
            // incrementally instead of being buffered before any delta reaches the UI.
            using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!resp.IsSuccessStatusCode) return $"AI 服务暂时不可用（HTTP {(int)resp.StatusCode}），请稍后再试";

            using var reader = new StreamReader(await resp.Content.ReadAsStreamAsync(ct));
            while (await reader.ReadLineAsync(ct) is { } line)
            {
                // 只认 "data: ..." 行；空行是事件分隔，其余字段忽略
                if (!line.StartsWith("data:")) continue;
                var data = line["data:".Length..].Trim();
                // "[DONE]" ends reading even if the connection stays open.
                if (data == "[DONE]") return null;
                var evt = JsonSerializer.Deserialize<Delta>(data);
                // An error event stops the stream and its text is returned; deltas already passed
                // to onDelta stay with the caller.
                if (!string.IsNullOrEmpty(evt?.Error)) return "AI 回复出错：" + evt.Error;
                if (!string.IsNullOrEmpty(evt?.Text)) onDelta(evt.Text);
            }
            // The stream closing without "[DONE]" still counts as success.
            return null;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return "AI 服务响应超时，请稍后再试";
        }
        catch (HttpRequestException)
        {
            return "连不上 AI 服务（检查一下网络，或者是不是开了代理/VPN）";
        }
        catch (JsonException)
        {
            return "AI 服务返回的内容看不懂";
        }
        catch (IOException)
        {
            return "回复中途断开了，请再发一次";
        }
    }

    private sealed class Delta
    {
        [JsonPropertyName("delta")] public string? Text { get; set; }
        [JsonPropertyName("error")] public string? Error { get; set; }
    }
}
