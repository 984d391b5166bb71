using System.Text.Json;
using PCCare.App;
using PCCare.Execute;
using Xunit;

namespace PCCare.Tests;

/// <summary>The program's own service classes against an in-test listener that the settings point at.</summary>
public sealed class AppTests : IDisposable
{
    private readonly TestServer _server = new();

    public AppTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("pccare-data-").FullName);
        Environment.SetEnvironmentVariable("PCCARE_SERVICE_URL", _server.Url);
        Environment.SetEnvironmentVariable("PCCARE_LICENCE_URL", _server.Url);
    }

    public void Dispose() => _server.Dispose();

    [Fact]
    public async Task LicenceRefusalOfflineAndNoSavedState()
    {
        _server.Handler = (_, _) => (403, """{"detail":"账号或密码错误"}""");
        var refused = await AuthState.LoginAsync("someone", "secret1");
        Assert.False(refused.Ok);
        Assert.False(refused.Offline);
        Assert.Equal("账号或密码错误", refused.Error);
        Assert.Contains("/api/auth/login", _server.Requests[0].Path);

        Environment.SetEnvironmentVariable("PCCARE_LICENCE_URL", $"http://127.0.0.1:{TestServer.FreePort()}");
        var down = await AuthState.LoginAsync("someone", "secret1");
        Assert.True(down.Offline);
        Assert.False(down.Ok);

        Assert.Equal((false, "还没登录过"), await AuthState.TryRestoreAsync());
    }

    [Fact]
    public async Task RuleUpdaterKeepsOnlyValidatedTargets()
    {
        var temp = Directory.CreateTempSubdirectory("pccare-temp-").FullName;
        Environment.SetEnvironmentVariable("TEMP", temp);
        _server.Handler = (_, _) => (200, """
            {"ok":true,"targets":[
              {"id":"app-cache","name":"某软件缓存","paths":["%TEMP%/app-cache"]},
              {"id":"user-temp","name":"撞车","paths":["%TEMP%/x"]},
              {"id":"Bad_Id","name":"坏 id","paths":["%TEMP%/y"]},
              {"id":"outside","name":"越界","paths":["%TEMP%/../../etc"]}
            ]}
            """);
        var kept = Assert.Single(await RuleUpdater.FetchExtraAsync());
        Assert.Equal("app-cache", kept.Id);
        Assert.Equal(24, kept.MinAgeHours);
    }

    [Fact]
    public async Task AdvisorMatchesIdsLocallyAndSplitsKinds()
    {
        JunkCleaner.AddExtraRules([new CleanupTarget { Id = "recycle-bin", Name = "回收站", What = "已删除的文件", Risk = "中", Paths = [] }]);
        try
        {
            _server.Handler = (_, _) => (200, """
                {"ok":true,"summary":"看过了","actions":[
                  {"id":"clean:recycle-bin","reason":"回收站很大"},
                  {"id":"opt:game-dvr","reason":"玩游戏卡"},
                  {"id":"run:format-c","reason":"编的"}],
                 "dropped":["startup:disable:gone"]}
                """);
            var r = await OptimizeAdvisor.AnalyzeAsync("电脑慢", ["磁盘空间快满了"]);
            var sent = JsonDocument.Parse(_server.Requests.Single().Body).RootElement;
            Assert.Equal(Telemetry.InstallId, sent.GetProperty("client_id").GetString());
            Assert.Contains(sent.GetProperty("actions").EnumerateArray(), a => a.GetProperty("id").GetString() == "opt:game-dvr");

            Assert.True(r.Ok);
            Assert.Equal(["clean:recycle-bin", "opt:game-dvr"], r.Items.Select(i => i.Id));
            Assert.Equal(("clean", "中", "回收站很大"), (r.Items[0].Kind, r.Items[0].Risk, r.Items[0].Reason));
            Assert.Equal(("opt", "低"), (r.Items[1].Kind, r.Items[1].Risk));
            Assert.Equal(["startup:disable:gone", "run:format-c"], r.Rejected);

            Assert.Equal(["recycle-bin"], OptimizeAdvisor.CleanIdsOf(r.Items));
            var (ok, fail, logs) = OptimizeAdvisor.Apply(r.Items);
            Assert.Equal(OperatingSystem.IsWindows() ? (1, 0) : (0, 1), (ok, fail));
            Assert.Contains(logs, l => l.StartsWith("ℹ️ 有 1 项清理建议"));
        }
        finally { JunkCleaner.AddExtraRules([]); }
    }

    [Fact]
    public async Task UpdateCheckerReadsOkAndRejectsNotOk()
    {
        _server.Handler = (_, _) => (200, """{"ok":true,"latest":"0.16.0","has_update":true,"notes":["修复"],"download_url":"https://d"}""");
        var info = await UpdateChecker.CheckAsync();
        Assert.Equal((true, "0.16.0", "0.15.0", "修复"), (info!.HasUpdate, info.Latest, info.Current, info.Notes.Single()));
        Assert.EndsWith("/api/app/check?current=0.15.0", _server.Requests[0].Path);

        _server.Handler = (_, _) => (200, """{"ok":false}""");
        Assert.Null(await UpdateChecker.CheckAsync());
    }

    [Fact]
    public async Task FailedTelemetryIsQueuedOnePayloadPerLineAndResent()
    {
        var queue = Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, "Novara", "telemetry_queue.jsonl");
        _server.Handler = (_, _) => (500, "");
        Telemetry.Track("first");
        await Telemetry.FlushAsync();
        Telemetry.Track("second");
        await Telemetry.FlushAsync();
        var lines = File.ReadAllLines(queue);
        Assert.Equal(2, lines.Length);
        Assert.All(lines, l => Assert.Equal(Telemetry.InstallId, JsonDocument.Parse(l).RootElement.GetProperty("install_id").GetString()));

        _server.Handler = (_, _) => (200, "{}");
        Telemetry.Track("third");
        await Telemetry.FlushAsync();
        await _server.WaitForRequests(5);
        Assert.Equal(lines, _server.Requests.Skip(3).Select(q => q.Body));
        for (var i = 0; i < 40 && File.Exists(queue); i++) await Task.Delay(50);
        Assert.False(File.Exists(queue));
    }

    [Fact]
    public async Task ChatStreamsDeltasInOrder()
    {
        _server.Handler = (_, _) => (200, "data: {\"delta\":\"你好，\"}\n\ndata: {\"delta\":\"我是助手\"}\n\n: ping\n\ndata: [DONE]\n\n");
        var got = new List<string>();
        var error = await ChatClient.StreamAsync([new ChatMessage { Role = "user", Content = "在吗" }], got.Add);
        Assert.Null(error);
        Assert.Equal(["你好，", "我是助手"], got);
        var sent = JsonDocument.Parse(_server.Requests[0].Body).RootElement.GetProperty("messages")[0];
        Assert.Equal(("user", "在吗"), (sent.GetProperty("role").GetString(), sent.GetProperty("content").GetString()));

        Environment.SetEnvironmentVariable("PCCARE_SERVICE_URL", $"http://127.0.0.1:{TestServer.FreePort()}");
        Assert.StartsWith("连不上 AI 服务", await ChatClient.StreamAsync([], got.Add));
    }
}
