/*
 * Keeps the client's login and licence state in static properties, saves it to a per-user file
 * encrypted with DPAPI, and exchanges it with the licence server. LoginAsync, RedeemAsync and
 * VerifyAsync all go through PostAsync, copy a successful answer into the properties and write it
 * back with Save. TryRestoreAsync reloads the saved state, then calls VerifyAsync. If the server
 * cannot be reached, it decides offline use from the saved LastVerified time and GraceDays.
 * PostAsync never throws. Network, timeout and parse failures come back with Offline set, while
 * HTTP error statuses come back with Offline unset. Token must be set by LoginAsync or
 * TryRestoreAsync before VerifyAsync or RedeemAsync can send an authenticated request.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace PCCare.App
{
    /// <summary>
    /// 账号登录态 + 软件授权（客户端）。
    /// 所有卡密校验都走服务器（/api/）。
    /// 登录态保存到 %LocalAppData%\Novara\auth.dat（用 DPAPI 加密，绑定当前 Windows 用户）。
    /// 机器码从主机信息算 SHA-256 取前 32 位，并缓存到本地。
    /// 卡密本身不落盘。
    /// </summary>
    public static class AuthState
    {
        // 服务器地址
        private static string BaseUrl => Environment.GetEnvironmentVariable("PCCARE_LICENCE_URL") ?? "https://licence-server.example";

        /// <summary>登录时「记住登录状态」——关掉后 token 只在内存里，关软件就丢。</summary>
        public static bool RememberMe { get; set; } = true;

        /// <summary>离线宽限天数（服务器没给出来时的兜底）。</summary>
        private const int DefaultOfflineGraceDays = 7;

        /// <summary>
        /// One shared client serves all requests. Hitting the 15 second timeout raises an
        /// OperationCanceledException, which PostAsync turns into an Offline result.
        /// </summary>
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

        // ---- 状态 ----
        public static string? Token { get; private set; }
        public static string? Username { get; private set; }
        public static bool Activated { get; private set; }
        public static string? ExpiresOn { get; private set; }
        public static int? DaysLeft { get; private set; }
        public static bool OfflineMode { get; private set; }

        // ---- 机器码（本地生成）----
        public static string MachineId
        {
            // The cached file wins, so the ID stays stable across renames and upgrades. Any IO
            // failure, whether reading, creating the folder or writing, makes the getter return
            // the literal "unknown" instead of throwing.
            get
            {
                try
                {
                    Directory.CreateDirectory(Dir);
                    if (File.Exists(MachineFile))
                    {
                        var saved = File.ReadAllText(MachineFile).Trim();
                        // A cached value shorter than 8 characters after trimming is treated as
                        // unusable, and it is regenerated and overwritten.
                        if (saved.Length >= 8) return saved;
                    }
                    var raw = $"{Environment.MachineName}|{Environment.UserName}|{Environment.OSVersion}";
                    // ToHexString turns the 32-byte digest into 64 uppercase hex characters. The
                    // range keeps the first 32 of them, which is the first 16 bytes.
                    var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)))[..32];
                    // 缓存一下：哪怕系统信息变了（改机器名、升级系统），机器码也别跟着变
                    File.WriteAllText(MachineFile, hash, Encoding.UTF8);
                    return hash;
                }
                catch
                {
                    return "unknown";
                }
            }
        }

        private static string Dir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Novara");
        private static string StateFile => Path.Combine(Dir, "auth.dat");
        private static string MachineFile => Path.Combine(Dir, "machine_id.txt");

        /// <summary>
        /// This is the shape serialized into auth.dat. LastVerified is stamped on each successful
        /// login, redeem or verify, and together with GraceDays it sets the offline window in
        /// TryRestoreAsync.
        /// </summary>
        private sealed class Persisted
        {
            public string? Token { get; set; }
            public string? Username { get; set; }
            public bool Activated { get; set; }
            public string? ExpiresOn { get; set; }
            public DateTime LastVerified { get; set; } // UTC
            public int GraceDays { get; set; } = DefaultOfflineGraceDays;
        }

        /// <summary>
        /// When RememberMe is off, any existing file is deleted so no session survives a restart.
        /// All write errors are swallowed, so callers cannot tell whether the save succeeded.
        /// </summary>
        private static void Save(Persisted p)
        {
            if (!RememberMe)
            {
                try { if (File.Exists(StateFile)) File.Delete(StateFile); } catch { /* 略 */ }
                return;
            }
            try
            {
                Directory.CreateDirectory(Dir);
                var json = JsonSerializer.Serialize(p);
                var bytes = Encoding.UTF8.GetBytes(json);
                byte[] enc;
                // CurrentUser scope means only the same Windows user account can decrypt the file.
                try { enc = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser); }
                catch { enc = bytes; }
                File.WriteAllBytes(StateFile, enc);
            }
            catch { /* 写不了就算了 */ }
        }

        /// <summary>
        /// Returns null when the file is missing or on any read or deserialize error, so callers
        /// only need to handle null.
        /// </summary>
        private static Persisted? Load()
        {
            try
            {
                if (!File.Exists(StateFile)) return null;
                var raw = File.ReadAllBytes(StateFile);
                byte[] bytes;
                // This mirrors Save, so a file written by either branch there can be read back.
                try { bytes = ProtectedData.Unprotect(raw, null, DataProtectionScope.CurrentUser); }
                catch { bytes = raw; }
                return JsonSerializer.Deserialize<Persisted>(Encoding.UTF8.GetString(bytes));
            }
            catch { return null; }
        }

        /// <summary>
        /// Clears the in-memory session and the saved file. The machine ID file is kept, so the ID
        /// does not change after signing out.
        /// </summary>
        public static void SignOut()
        {
            Token = null; Username = null; Activated = false; ExpiresOn = null; DaysLeft = null;
            try { if (File.Exists(StateFile)) File.Delete(StateFile); } catch { /* 略 */ }
        }

        /// <summary>
        /// 先把本地保存的登录态填上，再向服务器校验。
        /// 服务器确认授权有效 → 返回 true；服务器说没激活或已过期 → 返回 false。
        /// 连不上服务器 → 按上次成功校验记下的宽限天数判断能否离线使用。
        /// </summary>
        public static async Task<(bool ok, string reason)> TryRestoreAsync()
        {
            var p = Load();
            // Returns early with no file or a blank token, and leaves the in-memory state
            // untouched.
            if (p == null || string.IsNullOrWhiteSpace(p.Token)) return (false, "还没登录过");

            // Token must be filled in before VerifyAsync runs. That method returns null without a
            // token, and PostAsync sends the token as the Bearer header.
            Token = p.Token;
            Username = p.Username;
            Activated = p.Activated;
            ExpiresOn = p.ExpiresOn;

            var active = await VerifyAsync();
            // A non-Offline result means the server answered. An HTTP error status also arrives
            // here, with Ok false and Expired false, so it is reported as "not activated".
            if (active != null && !active.Offline)
            {
                if (active.Ok && active.Activated && !active.Expired) return (true, "");
                return (false, active.Expired ? "卡密已过期" : "账号还没有激活卡密");
            }

            // 连不上服务器：按最近一次成功校验记下来的宽限天数判断
            var grace = p.GraceDays;
            // Example: last verified 3 days ago with grace 7 allows offline use. At 8.5 days,
            // TotalDays 8.5 is greater than 7, so it is refused and the message shows 8 because
            // Days truncates.
            var pendingDelta = DateTime.UtcNow - p.LastVerified;
            // A grace of zero or less from the server means the software cannot be used at all
            // without reaching the server.
            if (grace <= 0)
                return (false, "连不上服务器。本软件需要联网验证后才能使用，请检查网络后重试");
            if (pendingDelta.TotalDays > grace)
                return (false, $"已经 {pendingDelta.Days} 天没能连上服务器（超过 {grace} 天宽限）");
            if (!p.Activated)
                return (false, "账号还没有激活卡密");
            // ExpiresOn is parsed with the current culture and compared by date against the local
            // date. An unparseable value does not count as expired.
            if (!string.IsNullOrWhiteSpace(p.ExpiresOn) &&
                DateTime.TryParse(p.ExpiresOn, out var exp) && exp.Date < DateTime.Now.Date)
                return (false, "卡密已过期");

            // This is the only place OfflineMode becomes true. A successful login or verify sets
            // it back to false.
            OfflineMode = true;
            return (true, $"离线模式（距上次验证 {pendingDelta.Days} 天，宽限 {grace} 天）");
        }

        // ---- API ----

        public static async Task<AuthResult> RegisterAsync(string user, string pass) =>
            await PostAsync("/api/auth/register", new { username = user, password = pass }, auth: false);

        public static async Task<AuthResult> LoginAsync(string user, string pass)
        {
            var r = await PostAsync("/api/auth/login", new { username = user, password = pass, machine_id = MachineId }, auth: false);
            if (r.Ok && !string.IsNullOrWhiteSpace(r.Token))
            {
                Token = r.Token; Username = r.Username; Activated = r.Activated;
                ExpiresOn = r.ExpiresOn; DaysLeft = r.DaysLeft; OfflineMode = false;
                // A fresh Persisted is written here, so any GraceDays saved earlier falls back to
                // the default until the next successful verify.
                Save(new Persisted
                {
                    Token = r.Token,
                    Username = r.Username,
                    Activated = r.Activated,
                    ExpiresOn = r.ExpiresOn,
                    LastVerified = DateTime.UtcNow,
                });
            }
            return r;
        }

        /// <summary>
        /// The card is only sent in the request body and is never stored. On success, the result is
        /// merged into whatever is already saved, so GraceDays is kept.
        /// </summary>
        public static async Task<AuthResult> RedeemAsync(string card)
        {
            var r = await PostAsync("/api/auth/redeem", new { card }, auth: true);
            if (r.Ok)
            {
                // Activated is forced to true on success, whatever the response's activated field
                // says.
                Activated = true; ExpiresOn = r.ExpiresOn;
                var p = Load() ?? new Persisted();
                p.Activated = true;
                p.ExpiresOn = r.ExpiresOn;
                p.Token = Token;
                p.Username = Username;
                p.LastVerified = DateTime.UtcNow;
                Save(p);
            }
            return r;
        }

        /// <summary>重新向服务器校验一次，并刷新本地缓存。返回 null 表示还没有 token。</summary>
        public static async Task<AuthResult?> VerifyAsync()
        {
            // Without a token, no request is made.
            if (string.IsNullOrWhiteSpace(Token)) return null;
            var r = await PostAsync("/api/auth/verify", new { machine_id = MachineId }, auth: true);
            // Any failure, online or offline, leaves memory and the file unchanged. LastVerified
            // therefore keeps the old time that the offline window counts from.
            if (!r.Ok) return r;
            Activated = r.Activated; ExpiresOn = r.ExpiresOn; DaysLeft = r.DaysLeft; OfflineMode = false;
            var p = Load() ?? new Persisted();
            p.Token = Token;
            p.Username = Username;
            p.Activated = r.Activated;
            p.ExpiresOn = r.ExpiresOn;
            p.LastVerified = DateTime.UtcNow;
            // PostAsync fills this with 7 when the server omits offline_grace_days.
            p.GraceDays = r.GraceDays;
            Save(p);
            return r;
        }

        // ---- 内部 ----

        /// <summary>POST JSON，解析返回，网络异常不抛，统一返回 AuthResult（离线用 Offline=true 标记）。</summary>
        private static async Task<AuthResult> PostAsync(string path, object body, bool auth)
        {
            try
            {
                var json = JsonSerializer.Serialize(body);
                using var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + path)
                {
                    Content = new StringContent(json, Encoding.UTF8, "application/json"),
                };
                // The header is only added when auth is requested and a token exists. Otherwise
                // the request goes out without it.
                if (auth && !string.IsNullOrWhiteSpace(Token))
                    req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Token);

                using var resp = await Http.SendAsync(req);
                var content = await resp.Content.ReadAsStringAsync();

                // For a non-2xx status, the error text comes from the body's "detail" field when
                // present, and otherwise from the status code. Offline stays false because the
                // server did answer.
                if (!resp.IsSuccessStatusCode)
                {
                    var detail = "";
                    try { detail = JsonSerializer.Deserialize<ErrEnvelope>(content, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })?.Detail ?? ""; } catch { /* 略 */ }
                    return new AuthResult { Ok = false, Error = string.IsNullOrWhiteSpace(detail) ? $"服务器返回 {resp.StatusCode}" : detail };
                }

                // A missing "ok" field, or a literal JSON null body, yields Ok false with every
                // other field at its default.
                var env = JsonSerializer.Deserialize<Env>(content, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                return new AuthResult
                {
                    Ok = env?.Ok ?? false,
                    Token = env?.Token,
                    Username = env?.Username,
                    Activated = env?.Activated ?? false,
                    Expired = env?.Expired ?? false,
                    ExpiresOn = env?.ExpiresOn,
                    DaysLeft = env?.DaysLeft,
                    GraceDays = env?.OfflineGraceDays ?? DefaultOfflineGraceDays,
                    Message = env?.Message,
                };
            }
            catch (OperationCanceledException)
            {
                return new AuthResult { Ok = false, Error = "连接服务器超时（网络慢或者被防火墙挡了）", Offline = true };
            }
            catch (HttpRequestException)
            {
                return new AuthResult { Ok = false, Error = "连不上服务器（检查一下网络，或者是不是开了代理/VPN）", Offline = true };
            }
            catch (JsonException)
            {
                // Invalid JSON in a successful response is also flagged Offline, so
                // TryRestoreAsync falls through to the grace check instead of rejecting the login.
                return new AuthResult { Ok = false, Error = "服务器返回的内容看不懂（可能被运营商劫持了）", Offline = true };
            }
            catch (Exception ex)
            {
                // Any other exception is also treated as offline.
                return new AuthResult { Ok = false, Error = $"{ex.GetType().Name}：{ex.Message}", Offline = true };
            }
        }

        // ---- wire types ----

        private sealed class Env
        {
            /// <summary>
            /// Ok is nullable, so an absent field becomes false through the null-coalescing in
            /// PostAsync instead of failing deserialization.
            /// </summary>
            [JsonPropertyName("ok")] public bool? Ok { get; set; }
            [JsonPropertyName("token")] public string? Token { get; set; }
            [JsonPropertyName("username")] public string? Username { get; set; }
            [JsonPropertyName("activated")] public bool Activated { get; set; }
            [JsonPropertyName("expired")] public bool Expired { get; set; }
            [JsonPropertyName("expires_on")] public string? ExpiresOn { get; set; }
            [JsonPropertyName("days_left")] public int? DaysLeft { get; set; }
            [JsonPropertyName("message")] public string? Message { get; set; }
            [JsonPropertyName("offline_grace_days")] public int? OfflineGraceDays { get; set; }
        }

        private sealed class ErrEnvelope
        {
            [JsonPropertyName("detail")] public string? Detail { get; set; }
        }
    }

    /// <summary>
    /// Every API call returns one of these. Ok reports success, and Offline separates network
    /// trouble from a server refusal. Error holds client-side text, and Message holds the server's
    /// own message.
    /// </summary>
    public sealed class AuthResult
    {
        public bool Ok { get; init; }
        public string? Token { get; init; }
        public string? Username { get; init; }
        public bool Activated { get; init; }
        public bool Expired { get; init; }
        public string? ExpiresOn { get; init; }
        public int? DaysLeft { get; init; }
        /// <summary>
        /// The default of 7 applies to results built on error paths, which never set GraceDays.
        /// </summary>
        public int GraceDays { get; init; } = 7;
        public string? Message { get; init; }
        public string? Error { get; init; }
        /// <summary>true = 网络不通，不是业务错误。</summary>
        public bool Offline { get; init; }
    }
}
