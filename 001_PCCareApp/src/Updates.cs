/*
 * Asks the service whether a newer app version exists and opens a download page. CheckAsync sends
 * CurrentVersion in a GET query and reads the JSON reply into the private Envelope. It then copies
 * that into an UpdateInfo, or returns null on any failure. A caller can pass
 * UpdateInfo.DownloadUrl to OpenDownload. BaseUrl reads PCCARE_SERVICE_URL, the same variable
 * Telemetry uses.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace PCCare.App;

/// <summary>Risultato del controllo aggiornamenti del progetto Novara.</summary>
public sealed class UpdateInfo
{
    public bool Ok { get; init; }
    public bool HasUpdate { get; init; }
    public bool ForceUpdate { get; init; }
    public string? Error { get; init; }
    public string Current { get; init; } = "";
    public string Latest { get; init; } = "";
    public string DownloadUrl { get; init; } = "";
    public List<string> Notes { get; init; } = new();
    public string Message { get; init; } = "";
}

public static class UpdateChecker
{
    /// <summary>
    /// Sent as the current query value, used as Telemetry's app_version, and used here when the
    /// reply omits current.
    /// </summary>
    public const string CurrentVersion = "0.15.0";
    /// <summary>
    /// Read again on every access, so a changed environment variable applies to the next request.
    /// </summary>
    public static string BaseUrl => Environment.GetEnvironmentVariable("PCCARE_SERVICE_URL") ?? "https://service.example";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private sealed class Envelope
    {
        /// <summary>
        /// Nullable, so a reply without ok stays null and CheckAsync rejects it just like ok false.
        /// </summary>
        [JsonPropertyName("ok")] public bool? Ok { get; set; }
        [JsonPropertyName("current")] public string? Current { get; set; }
        [JsonPropertyName("latest")] public string? Latest { get; set; }
        [JsonPropertyName("has_update")] public bool HasUpdate { get; set; }
        [JsonPropertyName("force_update")] public bool ForceUpdate { get; set; }
        [JsonPropertyName("download_url")] public string? DownloadUrl { get; set; }
        [JsonPropertyName("notes")] public List<string>? Notes { get; set; }
        [JsonPropertyName("message")] public string? Message { get; set; }
    }

    /// <summary>Chiede al server se esiste una versione più recente di quella corrente.
    /// Restituisce null se il server non è raggiungibile o la risposta non è valida.</summary>
    public static async Task<UpdateInfo?> CheckAsync()
    {
        try
        {
            var url = $"{BaseUrl}/api/app/check?current={Uri.EscapeDataString(CurrentVersion)}";
            var body = await Http.GetStringAsync(url);
            var env = JsonSerializer.Deserialize<Envelope>(body,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // A literal null body, ok not true and any exception all give the same null result.
            if (env is null || env.Ok != true) return null;
            // Missing strings become empty and missing notes an empty list; Error is never set
            // here.
            return new UpdateInfo
            {
                Ok = true,
                Current = env.Current ?? CurrentVersion,
                Latest = env.Latest ?? "",
                HasUpdate = env.HasUpdate,
                ForceUpdate = env.ForceUpdate,
                DownloadUrl = env.DownloadUrl ?? "",
                Notes = env.Notes ?? new List<string>(),
                Message = env.Message ?? "",
            };
        }
        catch
        {
            return null; // offline / server non raggiungibile → niente, nessun errore mostrato
        }
    }

    public static void OpenDownload(string url)
    {
        try
        {
            // A null, empty or whitespace url falls back to the tools page under BaseUrl.
            var target = string.IsNullOrWhiteSpace(url) ? $"{BaseUrl}/zh/tools/" : url;
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); // apre il browser
        }
        catch { }
    }
}
