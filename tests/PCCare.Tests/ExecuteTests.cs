using PCCare.Execute;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PCCare.Tests;

public sealed class ExecuteTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("pccare-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    private string Write(string rel, int bytes, double ageHours = 48)
    {
        var p = Path.Combine(_root, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        File.WriteAllBytes(p, new byte[bytes]);
        File.SetLastWriteTime(p, DateTime.Now.AddHours(-ageHours));
        return p;
    }

    private CleanupItem Item(string dir, string id = "test-junk") => new()
    {
        Target = new CleanupTarget { Id = id, Name = "测试垃圾", What = "测试", Risk = "低", Paths = [dir], MinAgeHours = 24 },
        Selected = true,
    };

    [Fact]
    public void CleanDeletesOldFilesSkipsNewOnesAndWritesTheAuditLog()
    {
        var dir = Path.Combine(_root, "junk");
        var old = Write("junk/old.tmp", 2048);
        var fresh = Write("junk/sub/new.tmp", 100, ageHours: 1);

        var dry = JunkCleaner.Clean([Item(dir)], dryRun: true);
        Assert.True(File.Exists(old));
        Assert.Equal((1, 1, 2048L), (dry.DeletedFiles, dry.SkippedFiles, dry.FreedBytes));

        var r = JunkCleaner.Clean([Item(dir)]);
        Assert.False(File.Exists(old));
        Assert.True(File.Exists(fresh));
        Assert.Equal((1, 1, 0, "2 KB"), (r.DeletedFiles, r.SkippedFiles, r.FailedFiles, r.FreedText));

        var log = File.ReadAllText(JunkCleaner.WriteAuditLog(r));
        Assert.Contains("模式：实际清理", log);
        Assert.Contains("释放：2 KB  删除：1 个  失败：0 个  跳过：1 个", log);
    }

    [Fact]
    public void CleanWithQuarantineMovesTheFileInsteadOfDeletingIt()
    {
        var file = Write("q/keep.tmp", 10);
        var r = JunkCleaner.Clean([Item(Path.Combine(_root, "q"))], useQuarantine: true);
        Assert.Equal(1, r.QuarantinedFiles);
        Assert.False(File.Exists(file));
        var quarantine = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Galridex", "quarantine");
        var moved = Directory.GetFiles(quarantine, "keep.tmp", SearchOption.AllDirectories)
            .Single(f => f.Replace(":", "").EndsWith(file.Replace(":", "").TrimStart('\\', '/')));
        File.Delete(moved);
    }

    [Fact]
    public void CleanRefusesAForbiddenPath()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var r = JunkCleaner.Clean([Item(home)]);
        Assert.Equal(0, r.DeletedFiles);
        Assert.StartsWith("⛔ 拒绝执行", r.Messages[0]);
    }

    [Fact]
    public void PreviewCountsAnExtraTarget()
    {
        Write("p/a.log", 1024);
        Write("p/b/c.log", 1024);
        Write("p/new.log", 1024, ageHours: 0);
        JunkCleaner.AddExtraRules([Item(Path.Combine(_root, "p"), "test-preview").Target]);
        try
        {
            var item = JunkCleaner.Preview().Single(i => i.Target.Id == "test-preview");
            Assert.Equal((true, 2, 2048L, 1), (item.Scanned, item.FileCount, item.Bytes, item.SkippedCount));
        }
        finally { JunkCleaner.AddExtraRules([]); }
    }

    [Fact]
    public void AnalyzeRanksFoldersBySizeAndHonoursTopN()
    {
        Write("disk/big/a.bin", 3000);
        Write("disk/mid/sub/b.bin", 2000);
        Write("disk/mid/sub/deeper/too-deep.bin", 9000);
        Write("disk/small/c.bin", 1000);
        var items = DiskAnalyzer.Analyze(Path.Combine(_root, "disk"), topN: 2);
        Assert.Equal(["big", "mid"], items.Select(i => i.Name));
        Assert.Equal(2000, items[1].Bytes);

        // Each profile's folders under Users are measured like first-level folders (named "\Users" so the path ends as on Windows).
        Write("users-disk/\\Users/bob/Documents/work/report.docx", 4000);
        var profile = Assert.Single(DiskAnalyzer.Analyze(Path.Combine(_root, "users-disk")));
        Assert.Equal(("Documents", 4000L), (profile.Name, profile.Bytes));
    }

    [Fact]
    public void MoveAnyMovesFilesRenamesOnClashAndRefusesBadSources()
    {
        var src = Path.Combine(_root, "src", "Stuff");
        Write("src/Stuff/one.txt", 5);
        Write("src/Stuff/deep/two.txt", 7);
        Write("dst/Stuff/one.txt", 1);
        var dst = Path.Combine(_root, "dst");

        var r = FileRelocator.MoveAny(src, dst);
        Assert.True(r.Ok);
        Assert.Equal((2, 12L), (r.MovedFiles, r.MovedBytes));
        Assert.Equal(5, new FileInfo(Path.Combine(dst, "Stuff", "one (2).txt")).Length);
        Assert.True(File.Exists(Path.Combine(dst, "Stuff", "deep", "two.txt")));

        Write("src/Stuff/three.txt", 3);
        Assert.StartsWith("❌ 目标位置不能是源文件夹本身", FileRelocator.MoveAny(src, src).Messages.Single());
        Assert.StartsWith("❌ 源文件夹不存在", FileRelocator.MoveAny(Path.Combine(_root, "nope"), dst).Messages.Single());
    }

    [Fact]
    public void RegistryFailuresBecomeErrorResultsInsteadOfThrowing()
    {
        if (OperatingSystem.IsWindows()) return;
        Assert.Empty(StartupManager.List());
        var entry = new StartupEntry { Name = "Demo", RegName = "Demo", Source = "注册表（当前用户）", Enabled = true };
        Assert.False(StartupManager.SetEnabled(entry, false, out var error));
        Assert.StartsWith("修改失败", error);
        Assert.True(entry.Enabled);
        Assert.False(SystemOptimizer.IsApplied("game-dvr"));
        var (ok, fail, logs) = SystemOptimizer.Apply(["game-dvr", "no-such-tweak"]);
        Assert.Equal((0, 2), (ok, fail));
        Assert.All(logs, l => Assert.StartsWith("❌", l));
    }

    [Fact]
    public void GuardedPathsBlockTheProfileAndItsDocumentsButNotTemp()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        Assert.True(GuardedPaths.IsForbidden(home));
        Assert.True(GuardedPaths.IsForbidden(Path.Combine(home, "Documents", "work")));
        Assert.False(GuardedPaths.IsForbidden(_root));
    }
}
