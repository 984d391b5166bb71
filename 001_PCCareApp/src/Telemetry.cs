using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace PCCare.App;

/// <summary>
/// Telemetria anonima per il progetto Novara: installazioni, funzioni principali, coda errori.
/// Invio batch in background. Nessun dato personale (niente nomi utente, serial, IP o path
/// completi). Disattivabile dalle impostazioni.
/// </summary>

public static class Telemetry
{

    /// <summary>
    /// The same endpoint host also appears as UpdateChecker.BaseUrl; the two are kept
    /// separately, and both follow the PCCARE_SERVICE_URL setting.
    /// </summary>
    private static string BaseUrl => Environment.GetEnvironmentVariable("PCCARE_SERVICE_URL") ?? "https://service.example";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly List<TEvent> Events = new();
    private static readonly object Gate = new();
    /// <summary>
    /// The session ID is 12 hex characters taken from a new GUID for each process start. Unlike
    /// InstallId, it is never written to disk.
    /// </summary>
    private static string _sessionId = Guid.NewGuid().ToString("N")[..12];

    /// <summary>Telemetria abilitata (default si). L'utente può disattivarla da impostazioni.</summary>
    public static bool Enabled
    {
        // Telemetry is on by default: only the presence of the opt-out file turns it off. Its
        // content is not read.
        get => !File.Exists(OptOutFile);
        set
        {
            Directory.CreateDirectory(DataDir);
            // Errors on delete are ignored so that turning telemetry on twice, or when the file is
            // already gone, does not throw.
            if (value) { try { File.Delete(OptOutFile); } catch { } }
            else File.WriteAllText(OptOutFile, "1", Encoding.UTF8);
        }
    }

    /// <summary>L'ID anonimo di questa installazione, generato al primo accesso e mai modificato. Lo
    /// stesso che invia la telemetria. È un numero casuale senza nome, serial o IP.</summary>
    public static string InstallId
    {
        get
        {
            try
            {
                Directory.CreateDirectory(DataDir);
                if (File.Exists(InstallIdFile))
                {
                    var existing = File.ReadAllText(InstallIdFile).Trim();
                    // A stored ID shorter than 8 characters is treated as damaged, and a new one
                    // replaces it on disk.
                    if (existing.Length >= 8) return existing;
                }
                // The ID is the first 24 of the 32 hex characters of a GUID.
                var id = Guid.NewGuid().ToString("N")[..24];
                File.WriteAllText(InstallIdFile, id, Encoding.UTF8);
                return id;
            }
            catch { return "unknown"; }
        }
    }

    private static string DataDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Novara");
    private static string OptOutFile => Path.Combine(DataDir, "telemetry_off.txt");
    private static string InstallIdFile => Path.Combine(DataDir, "install_id.txt");
    private static string QueueFile => Path.Combine(DataDir, "telemetry_queue.jsonl");

    /// <summary>Registra un evento. <paramref name="type"/> e campi devono essere anonimi
    /// (categorie, versioni, esito generico) — MAI path utente, IP, serial, account.</summary>
    public static void Track(string type, Dictionary<string, object?>? fields = null)
    {
        try
        {
            lock (Gate)
            {
                // Once 500 events are buffered, new events are dropped and the oldest ones are
                // kept.
                if (Events.Count >= 500) return; // evita crescita illimitata
                Events.Add(new TEvent
                {
                    Type = type,
                    At = DateTime.UtcNow.ToString("o"),
                    Fields = fields ?? new Dictionary<string, object?>(),
                });
            }
        }
        catch { }
    }

    /// <summary>Scorciatoia per la coda errori: spedisce classe + messaggio SENZA i path che
    /// potrebbero contenere il nome utente.</summary>
    public static void TrackError(string where, Exception ex)
        => Track("error", new Dictionary<string, object?>
        {
            ["where"] = where,
            ["ex"] = ex.GetType().Name,
            ["msg"] = Scrub(ex.Message),
        });

    /// <summary>Toglie dal testo path utente e qualunque cosa somigli a identificativi.</summary>
    internal static string Scrub(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var s = text;
        // The order of these steps matters: drive paths, then UNC shares, then e-mail addresses,
        // then truncation. Each match ends at whitespace or a quote, so "C:\Users\x\a.txt failed"
        // becomes "<path> failed".
        s = System.Text.RegularExpressions.Regex.Replace(s, @"[A-Za-z]:\\[^\s""']*", "<path>");
        s = System.Text.RegularExpressions.Regex.Replace(s, @"\\\\[^\s""']*", "<path>");
        s = System.Text.RegularExpressions.Regex.Replace(s, @"[\w.+-]+@[\w-]+\.[\w.]+", "<email>");
        // The limit counts characters of the text after replacement. A 450-character result keeps
        // its first 300 characters and gets "…" appended.
        return s.Length > 300 ? s[..300] + "…" : s;
    }

    /// <summary>Il JSON di telemetria che partirebbe ora, in una forma leggibile. Non invia nulla:
    /// serve perché l'utente possa verificare da sé che sono soltanto dati anonimi e statistici.
    /// L'ID installazione è mascherato nella parte centrale.</summary>
    public static string PreviewJson()
    {
        // L'ID viene mostrato nascondendone il centro, così la finestra non espone un
        // identificativo per intero.
        var full = BuildPayload();
        var id = InstallId;
        // A 24-character ID such as "abcd…wxyz" is shown as "abcd****wxyz". IDs of 8 characters or
        // fewer, including "unknown", are left as they are.
        if (id.Length > 8) full = full.Replace(id, id[..4] + "****" + id[^4..]);
        return full;
    }

    /// <summary>Invia la coda al server. Se fallisce, salva il payload su disco (max 5 tenuti),
    /// che viene rispedito dopo il prossimo invio riuscito. Mai solleva eccezioni.</summary>
    public static async Task FlushAsync()
    {
        if (!Enabled) return;
        List<TEvent> snapshot = [];
        lock (Gate)
        {
            if (Events.Count == 0) return;
        }
        string? json = null;
        try
        {
            // The list is copied under the lock together with the payload, so it holds exactly the
            // events sent, and the send runs without holding Gate. Track calls can still add events
            // during the POST.
            lock (Gate) { snapshot = Events.ToList(); json = BuildPayload(); }
            var resp = await Http.PostAsync($"{BaseUrl}/api/telemetry",
                new StringContent(json, Encoding.UTF8, "application/json"));

            if (resp.IsSuccessStatusCode)
            {
                // Solo gli eventi effettivamente spediti escono dalla coda: nel frattempo altri
                // possono esserne stati aggiunti, e quelli vanno tenuti per il prossimo invio.
                lock (Gate) { Events.RemoveAll(e => snapshot.Contains(e)); }
                // This runs without awaiting. TryFlushQueue catches all of its own exceptions, so
                // nothing escapes from the discarded task.
                _ = TryFlushQueue();
            }
            else
            {
                // Gli eventi salvati in coda escono dalla memoria, altrimenti partirebbero due volte.
                SaveToQueue(json);
                lock (Gate) { Events.RemoveAll(e => snapshot.Contains(e)); }
            }
        }
        catch
        {
            // BuildPayload is called again here only when json was not built before the exception
            // was thrown.
            try
            {
                SaveToQueue(json ?? BuildPayload());
                lock (Gate) { Events.RemoveAll(e => snapshot.Contains(e)); }
            }
            catch { }
        }
    }

    private static void SaveToQueue(string json)
    {
        try
        {
            Directory.CreateDirectory(DataDir);
            var lines = File.Exists(QueueFile) ? File.ReadAllLines(QueueFile).ToList() : new List<string>();
            // Each payload takes one line in the queue file, so the indented JSON is written back
            // compactly before it is stored.
            lines.Add(JsonSerializer.Serialize(JsonSerializer.Deserialize<JsonElement>(json)));
            while (lines.Count > 5) lines.RemoveAt(0);
            File.WriteAllLines(QueueFile, lines, Encoding.UTF8);
        }
        catch { }
    }

    private static async Task TryFlushQueue()
    {
        try
        {
            if (!File.Exists(QueueFile)) return;
            var lines = File.ReadAllLines(QueueFile).ToList();
            if (lines.Count == 0) return;

            var remaining = new List<string>();
            foreach (var line in lines)
            {
                try
                {
                    var resp = await Http.PostAsync($"{BaseUrl}/api/telemetry",
                        new StringContent(line, Encoding.UTF8, "application/json"));
                    // Lines that fail are kept in their original order for the next successful
                    // flush. Lines that succeed are not sent again.
                    if (!resp.IsSuccessStatusCode) remaining.Add(line);
                }
                catch { remaining.Add(line); }
            }

            if (remaining.Count == 0) File.Delete(QueueFile);
            else File.WriteAllLines(QueueFile, remaining, Encoding.UTF8);
        }
        catch { }
    }

    private sealed class TEvent
    {
        // JsonPropertyName fissa i nomi minuscoli attesi dal server (type, at, fields) invece dei
        // nomi delle proprietà C#.
        [JsonPropertyName("type")] public required string Type { get; init; }
        [JsonPropertyName("at")] public required string At { get; init; }
        [JsonPropertyName("fields")] public required Dictionary<string, object?> Fields { get; init; }
    }

    /// <summary>Il payload esattamente come viene spedito: installazione, sessione, versione, SO,
    /// architettura e la coda degli eventi.</summary>
    public static string BuildPayload()
    {
        List<TEvent> events;
        // The events are copied under the lock so that serialization never enumerates a list that
        // Track is changing.
        lock (Gate) { events = Events.ToList(); }
        var os = Environment.OSVersion;
        return JsonSerializer.Serialize(new
        {
            install_id = InstallId,
            session_id = _sessionId,
            app_version = UpdateChecker.CurrentVersion,
            os = SafeOsVersion(),
            arch = RuntimeInformation.OSArchitecture.ToString(),
            os_build = os.Version.Build,
            events,
        }, new JsonSerializerOptions { WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull });
    }

    private static string SafeOsVersion()
    {
        // The string always starts with "Windows", whatever the actual platform is.
        try { var v = Environment.OSVersion.Version; return $"Windows {v.Major}.{v.Minor}.{v.Build}"; }
        catch { return "Windows"; }
    }
}
