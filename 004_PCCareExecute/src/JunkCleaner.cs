/*
 * Finds and removes cache, temp and dump files in two passes over one list of cleanup targets.
 * Targets combines the fixed entries with per-drive recycle bin and Thumbs.db entries and any
 * rules passed to AddExtraRules, and the list is cached until those rules change. Preview expands
 * each target's paths, sizes the matching files into a CleanupItem and preselects it from
 * DefaultChecked. Clean then walks the selected items again, enumerates the files on disk a second
 * time, applies the same age limit and forbidden-path checks, and deletes or quarantines each
 * file. WriteAuditLog appends a summary of a CleanResult to a daily log file.
 */
namespace PCCare.Execute;

/// <summary>
/// Describes one cleanup category. Paths hold environment-variable paths to files, to directories,
/// or with a wildcard in the last segment. A non-null ManualHint turns the entry into advice only,
/// so it is never scanned or deleted.
/// </summary>
public sealed class CleanupTarget
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string What { get; init; }
    public required string[] Paths { get; init; }
    public bool DefaultChecked { get; init; }
    public required string Risk { get; init; }
    public bool NeedsAdmin { get; init; }
    public string? Note { get; init; }
    /// <summary>
    /// Read only by ScanOne while sizing a directory; Clean does not consult it.
    /// </summary>
    public bool KeepRoot { get; init; } = true;

    /// 只删比这更老的文件（小时）。0 = 不限。用于「最近 24 小时的 Temp 可能有程序正在跑」这种场景
    public int MinAgeHours { get; init; }

    /// 有些项目不能直接删（会坏系统）。这时只告诉用户结论与正确做法，不参与勾选与删除
    public string? ManualHint { get; init; }
}

/// <summary>
/// Result of scanning one target plus the user's choice for it. Selected starts as the target's
/// DefaultChecked, Accumulate adds up Bytes and FileCount, and Error holds the last failure
/// message.
/// </summary>
public sealed class CleanupItem
{
    public required CleanupTarget Target { get; init; }
    public long Bytes { get; set; }
    public int FileCount { get; set; }
    /// <summary>
    /// Counts files left out during Preview, either for being newer than MinAgeHours or because
    /// they could not be read.
    /// </summary>
    public int SkippedCount { get; set; }
    /// <summary>
    /// Set only when every path of the target was processed without an exception; advice-only
    /// targets and failed scans keep it false.
    /// </summary>
    public bool Scanned { get; set; }
    public string? Error { get; set; }
    public bool Selected { get; set; }
    public string SizeText => FormatSize(Bytes);
    public double SizeMB => Bytes / 1024.0 / 1024.0;

    /// <summary>
    /// Picks the largest binary unit the value reaches. For example, 1,572,864 bytes is at least
    /// 1&lt;&lt;20 but below 1&lt;&lt;30, so it prints 1.5 MB. GB keeps two decimals, MB and KB
    /// one, and bytes none.
    /// </summary>
    public static string FormatSize(long b)
        => b >= 1 << 30 ? $"{b / 1024.0 / 1024 / 1024:0.##} GB"
         : b >= 1 << 20 ? $"{b / 1024.0 / 1024:0.#} MB"
         : b >= 1 << 10 ? $"{b / 1024.0:0.#} KB"
         : $"{b} B";
}

/// <summary>
/// 磁盘空间清理。设计原则：只删明确安全的【用户区】临时文件与缓存，绝不强删被占用的文件，整盘默认只预览。
/// 路径用环境变量而不是字符串拼接，确保换用户 / 换盘符都正确。
/// </summary>
public static class JunkCleaner
{
    // 每条都注明属于哪一类：缓存/临时 = 放心删；日志/转储 = 建议保留或按排查情况再删；
    // 系统区（WinSxS/旧备份/休眠）= 只有指引，不给删除按钮，因为删错会开不了机或无法更新。

    // 动态规则由 AddExtraRules 注入，静态项固定不变
    private static List<CleanupTarget> _extra = new();
    /// <summary>
    /// Holds the built target list; null forces BuildTargets on the next Targets access, so drives
    /// are enumerated again only after AddExtraRules.
    /// </summary>
    private static IReadOnlyList<CleanupTarget>? _cache;

    /// <summary>
    /// Fixed entries; those with an empty Paths array carry a ManualHint and exist only to show
    /// guidance.
    /// </summary>
    private static readonly List<CleanupTarget> StaticTargets = new()
    {
        new CleanupTarget { Id = "user-temp", Name = "用户临时文件", Risk = "低", DefaultChecked = true,
            What = "程序运行中产生的临时文件（已退出程序的残留）", Paths = new[] { "%LOCALAPPDATA%\\Temp" }, MinAgeHours = 24 },
        new CleanupTarget { Id = "windows-temp", Name = "系统临时文件", Risk = "低", DefaultChecked = true, NeedsAdmin = true,
            What = "系统级临时文件，需要管理员权限", Paths = new[] { "%SystemRoot%\\Temp" }, MinAgeHours = 24 },
        new CleanupTarget { Id = "thumb-cache", Name = "缩略图缓存", Risk = "低", DefaultChecked = true,
            What = "资源管理器的图片/视频缩略图数据库，会自动重建",
            Paths = new[] { "%LOCALAPPDATA%\\Microsoft\\Windows\\Explorer\\thumbcache_*.db" } },
        new CleanupTarget { Id = "icon-cache", Name = "图标缓存", Risk = "低", DefaultChecked = true,
            What = "文件图标缓存。注意两个位置都要清：根目录的 IconCache.db + Explorer 下的 iconcache_*.db",
            Paths = new[] { "%LOCALAPPDATA%\\IconCache.db", "%LOCALAPPDATA%\\Microsoft\\Windows\\Explorer\\iconcache_*.db" } },
        new CleanupTarget { Id = "browser-cache", Name = "浏览器缓存", Risk = "低", DefaultChecked = true,
            What = "Edge / Chrome 的网页缓存（不含书签、密码、登录状态）",
            Paths = new[] {
                "%LOCALAPPDATA%\\Microsoft\\Edge\\User Data\\*\\Cache\\Cache_Data",
                "%LOCALAPPDATA%\\Microsoft\\Edge\\User Data\\*\\Code Cache",
                "%LOCALAPPDATA%\\Microsoft\\Edge\\User Data\\*\\GPUCache",
                "%LOCALAPPDATA%\\Google\\Chrome\\User Data\\*\\Cache\\Cache_Data",
                "%LOCALAPPDATA%\\Google\\Chrome\\User Data\\*\\Code Cache",
                "%LOCALAPPDATA%\\Google\\Chrome\\User Data\\*\\GPUCache" },
            Note = "浏览器开着时部分文件会被占用，会跳过" },

        new CleanupTarget { Id = "windows-update", Name = "Windows 更新缓存", Risk = "中", DefaultChecked = false, NeedsAdmin = true,
            What = "已下载的更新安装包。只清 Download 子目录，不碰整个 SoftwareDistribution",
            Paths = new[] { "%SystemRoot%\\SoftwareDistribution\\Download" },
            Note = "风险等级为「中」（要停 wuauserv 服务），所以默认不勾。删除后已下载的更新会重新下载，不影响系统功能" },
        new CleanupTarget { Id = "delivery-optimization", Name = "传递优化缓存", Risk = "低", DefaultChecked = true, NeedsAdmin = true,
            What = "Windows 更新用的 P2P 分发缓存，系统会自动重建",
            Paths = new[] { "%SystemRoot%\\SoftwareDistribution\\DeliveryOptimization" } },
        new CleanupTarget { Id = "wer", Name = "错误报告", Risk = "低", DefaultChecked = true, NeedsAdmin = true,
            What = "程序崩溃报告与转储文件",
            Paths = new[] { "%ProgramData%\\Microsoft\\Windows\\WER", "%LOCALAPPDATA%\\Microsoft\\Windows\\WER", "%LOCALAPPDATA%\\CrashDumps" } },
        new CleanupTarget { Id = "windows-logs", Name = "系统日志", Risk = "中", DefaultChecked = false, NeedsAdmin = true,
            What = "安装与排障日志（含 CBS / DISM / WindowsUpdate）",
            Paths = new[] { "%SystemRoot%\\Logs" },
            Note = "⚠️ 官方推荐做法是保留。删掉不影响更新功能，但以后排查更新失败时会失去证据" },
        new CleanupTarget { Id = "memory-dump", Name = "内存转储（蓝屏文件）", Risk = "中", DefaultChecked = false, NeedsAdmin = true,
            What = "蓝屏时生成的内存转储，用来分析崩溃原因",
            Paths = new[] { "%SystemRoot%\\MEMORY.DMP", "%SystemRoot%\\Minidump" },
            Note = "⚠️ 删除后无法再回溯已发生的蓝屏原因。建议排查完成后再删" },
        new CleanupTarget { Id = "prefetch", Name = "预读取数据", Risk = "中", DefaultChecked = false, NeedsAdmin = true,
            What = "Windows 记录的应用启动预读数据",
            Paths = new[] { "%SystemRoot%\\Prefetch" },
            Note = "⚠️ 结论是【不清理】。收益接近 0（通常几十 MB），删掉后短期内应用冷启动反而变慢" },

        new CleanupTarget { Id = "windows-old", Name = "旧系统备份（Windows.old）", Risk = "高", DefaultChecked = false, NeedsAdmin = true,
            What = "升级前保留的旧系统文件，通常有几个 GB 到几十 GB",
            Paths = Array.Empty<string>(),
            ManualHint = "只能用系统自带的「磁盘清理」或 cleanmgr 删除。它是回滚到旧系统的唯一途径，删除不可撤销" },
        new CleanupTarget { Id = "hiberfil", Name = "休眠文件（hiberfil.sys）", Risk = "高", DefaultChecked = false, NeedsAdmin = true,
            What = "休眠数据，大小通常是物理内存的 40%",
            Paths = Array.Empty<string>(),
            ManualHint = "关闭休眠请用 powercfg /h off（想保留快速启动可用 /h /type reduced）。直接删文件会被系统拒绝" },
        new CleanupTarget { Id = "winsxs", Name = "组件存储（WinSxS）", Risk = "高", DefaultChecked = false, NeedsAdmin = true,
            What = "系统所有版本的组件文件",
            Paths = Array.Empty<string>(),
            ManualHint = "⚠️ 绝对不能手删（官方原文：可能导致系统无法启动且无法更新）。只能用 DISM /Online /Cleanup-Image /StartComponentCleanup" },
        new CleanupTarget { Id = "drivers", Name = "旧驱动包", Risk = "中", DefaultChecked = false, NeedsAdmin = true,
            What = "驱动存储区里的历史版本",
            Paths = Array.Empty<string>(),
            ManualHint = "用 pnputil /enum-drivers 列出，再用 pnputil /delete-driver <oem#.inf> /uninstall 逐个删除" },
    };

    /// <summary>
    /// Replaces %NAME% tokens with the current environment's values, so the same rule resolves per
    /// user and per system drive; unknown names stay as written.
    /// </summary>
    private static string Expand(string p) => Environment.ExpandEnvironmentVariables(p);

    /// <summary>
    /// Replaces any earlier extra rules rather than appending to them. It then drops the cache and
    /// reads Targets right away, so the rebuilt list, including a fresh drive scan, is ready before
    /// the next Preview.
    /// </summary>
    public static void AddExtraRules(IEnumerable<CleanupTarget> extras) { _extra = extras.ToList(); _cache = null; _ = Targets; }
    public static IReadOnlyList<CleanupTarget> Targets => _cache ??= BuildTargets();

    private static IReadOnlyList<CleanupTarget> BuildTargets()
    {
        // Copied so the appended drive and extra targets never change StaticTargets itself.
        var list = new List<CleanupTarget>(StaticTargets);
        // 按盘枚举：回收站与根目录的 Thumbs.db 逐盘列出
        var drives = SafeDrives();
        // Recycle bin and root Thumbs.db targets are added whenever at least one ready fixed
        // drive is found, one path per drive.
        if (drives.Count > 0)
        {
            // Each drive name keeps its trailing backslash, so C:\ becomes C:\$RECYCLE.BIN in
            // Paths and C: in the description.
            list.Add(new CleanupTarget { Id = "recycle-bin", Name = "回收站（所有硬盘）", Risk = "中", DefaultChecked = false,
                What = $"各个硬盘回收站里已删除的文件。你的电脑上有 {drives.Count} 个盘（{string.Join("、", drives.Select(d => d.TrimEnd('\\')))}），每个盘都有独立的回收站",
                Paths = drives.Select(d => System.IO.Path.Combine(d, "$RECYCLE.BIN")).ToArray(),
                Note = "⚠️ 清空之后这些文件就真的找不回来了。如果最近误删过东西，先别清" });
            list.Add(new CleanupTarget { Id = "thumbs-root", Name = "各盘缩略图缓存（Thumbs.db）", Risk = "低", DefaultChecked = true,
                What = "硬盘根目录下的缩略图数据库，系统会自动重建",
                Paths = drives.Select(d => System.IO.Path.Combine(d, "Thumbs.db")).ToArray() });
        }
        // Extra rules go last, after the static and per-drive entries, so they appear at the end
        // of the preview.
        list.AddRange(_extra);
        return list;
    }

    /// <summary>
    /// Returns the root names of fixed drives that report ready. A drive that throws is skipped,
    /// and if GetDrives itself fails the list is empty and BuildTargets adds no per-drive targets.
    /// </summary>
    private static List<string> SafeDrives()
    {
        var list = new List<string>();
        try
        {
            foreach (var d in System.IO.DriveInfo.GetDrives())
                try { if (d.DriveType == System.IO.DriveType.Fixed && d.IsReady) list.Add(d.Name); }
                catch { /* 单个盘异常不影响整体预览 */ }
        }
        catch { }
        return list;
    }

    /// <summary>预览：统计每个项目可释放的空间，单个无权目录只跳过不整体失败</summary>
    public static List<CleanupItem> Preview(IProgress<string>? progress = null, CancellationToken ct = default)
    {
        var list = new List<CleanupItem>();
        foreach (var t in Targets)
        {
            // Checked per target and again per path so a cancel stops between them;
            // OperationCanceledException is rethrown below instead of being stored as the item's
            // Error.
            ct.ThrowIfCancellationRequested();
            progress?.Report(t.Name);
            var item = new CleanupItem { Target = t, Selected = t.DefaultChecked };
            // Advice-only entries are listed with zero size and Scanned left false.
            if (t.ManualHint is not null) { list.Add(item); continue; }
            // Any exception ends the scan of this target's remaining paths and is kept as its
            // Error, while the other targets still run.
            try
            {
                foreach (var raw in t.Paths)
                {
                    ct.ThrowIfCancellationRequested();
                    var p = Expand(raw);
                    ScanOne(item, p, t);
                }
                item.Scanned = true;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { item.Error = ex.Message; }
            list.Add(item);
        }
        return list;
    }

    private static void ScanOne(CleanupItem item, string path, CleanupTarget t)
    {
        // A forbidden path only sets the item's Error and skips that path; the remaining paths are
        // still scanned, and Scanned can still become true.
        if (GuardedPaths.IsForbidden(path)) { item.Error = "路径落在禁区，已跳过"; return; }

        // With a wildcard, only the last segment is treated as a file pattern, matched in the
        // parent directory without descending into subfolders.
        if (path.Contains('*') || path.Contains('?'))
        {
            var parent = Path.GetDirectoryName(path);
            var pattern = Path.GetFileName(path);
            if (parent is null || !Directory.Exists(Expand(parent))) return;
            foreach (var f in SafeEnumerateFiles(Expand(parent), pattern, SearchOption.TopDirectoryOnly))
                Accumulate(item, f, t);
            return;
        }

        // A plain file path is sized directly; a path that is neither a file nor a directory adds
        // nothing.
        if (File.Exists(path)) { Accumulate(item, path, t); return; }
        if (!Directory.Exists(path)) return;

        foreach (var f in SafeEnumerateFiles(path, "*", SearchOption.AllDirectories))
        {
            if (!t.KeepRoot && f.Equals(path, StringComparison.OrdinalIgnoreCase)) continue;
            Accumulate(item, f, t);
        }
    }

    /// <summary>
    /// The age rule compares the last write time with now. With MinAgeHours 24, a file written 10
    /// hours ago gives 10 &lt; 24 and only raises SkippedCount, while one written 30 hours ago adds
    /// its length and one to FileCount. A file that vanished adds nothing, and any read error
    /// counts as skipped.
    /// </summary>
    private static void Accumulate(CleanupItem item, string file, CleanupTarget t)
    {
        try
        {
            var fi = new FileInfo(file);
            if (!fi.Exists) return;
            if (t.MinAgeHours > 0 && (DateTime.Now - fi.LastWriteTime).TotalHours < t.MinAgeHours)
            { item.SkippedCount++; return; }
            item.Bytes += fi.Length;
            item.FileCount++;
        }
        catch { item.SkippedCount++; }
    }

    /// <summary>枚举文件而不因单个目录无权就整棵失败（C# 版 PS 那种 ErrorAction SilentlyContinue）</summary>
    private static IEnumerable<string> SafeEnumerateFiles(string dir, string pattern, SearchOption opt)
    {
        // Depth-first walk with an explicit stack. A directory whose files cannot be listed is
        // dropped together with its subfolders, because the continue happens before they are
        // pushed. Being an iterator, the walk runs lazily as the caller consumes it.
        var stack = new Stack<string>();
        stack.Push(dir);
        while (stack.Count > 0)
        {
            var cur = stack.Pop();
            string[] files;
            try { files = Directory.GetFiles(cur, pattern); } catch { continue; }
            foreach (var f in files) yield return f;

            // TopDirectoryOnly stops after the starting directory's own files.
            if (opt != SearchOption.AllDirectories) continue;
            string[] subs;
            try { subs = Directory.GetDirectories(cur); } catch { continue; }
            foreach (var s in subs) stack.Push(s);
        }
    }

    /// <summary>
    /// Files are enumerated here again rather than taken from Preview, so the result's counters
    /// reflect the disk at clean time. With dryRun true nothing is touched, but every eligible file
    /// is still counted as deleted and its length added to FreedBytes.
    /// </summary>
    public static CleanResult Clean(IEnumerable<CleanupItem> items, bool dryRun = false, IProgress<string>? progress = null, CancellationToken ct = default, bool useQuarantine = false)
    {
        var r = new CleanResult { DryRun = dryRun };
        // 【检疫区】同一次清理共用一个子目录（以时间命名）
        var session = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        // ToList snapshots the selection before any work starts; advice-only targets are never
        // cleaned even if selected.
        foreach (var item in items.Where(i => i.Selected && i.Target.ManualHint is null).ToList())
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report(item.Target.Name);
            foreach (var raw in item.Target.Paths)
            {
                var path = Expand(raw);
                // A forbidden target path is refused with a message and counts no files.
                if (GuardedPaths.IsForbidden(path)) { r.Messages.Add($"⛔ 拒绝执行：{item.Target.Name} 的路径落在禁区（{path}）"); continue; }

                foreach (var file in ExpandFiles(path))
                {
                    ct.ThrowIfCancellationRequested();
                    // 二次一致性守卫：枚举时与删除时之间的窗口内，路径可能被替换成跳板（TOCTOU 防线）
                    if (GuardedPaths.IsForbidden(file)) { r.SkippedFiles++; continue; }

                    // IOException, such as a file in use, counts as skipped; access denied and any
                    // other failure count as failed. In every case the loop moves on to the next
                    // file.
                    try
                    {
                        var fi = new FileInfo(file);
                        if (!fi.Exists) continue;
                        // Same age rule as Accumulate, so a file that was too new during Preview
                        // is skipped here too.
                        if (item.Target.MinAgeHours > 0 && (DateTime.Now - fi.LastWriteTime).TotalHours < item.Target.MinAgeHours)
                        { r.SkippedFiles++; continue; }

                        // Length is captured before the file is moved or deleted, and counted only
                        // if no exception follows.
                        var len = fi.Length;
                        if (!dryRun)
                        {
                            // 普通可写文件，不强删被占用的（IOException 跳过）
                            fi.Attributes = FileAttributes.Normal;
                            // 移入检疫区失败或未启用时直接删除
                            if (useQuarantine && Quarantine.TryQuarantine(file, session)) r.QuarantinedFiles++;
                            else fi.Delete();
                        }
                        // Quarantined files also count as deleted, so DeletedFiles covers both
                        // outcomes.
                        r.DeletedFiles++;
                        r.FreedBytes += len;
                    }
                    catch (IOException) { r.SkippedFiles++; }                // 被占用：跳过
                    catch (UnauthorizedAccessException) { r.FailedFiles++; } // 无权限：记失败
                    catch (Exception) { r.FailedFiles++; }
                }
            }
            // The per-target message reports FileCount and Bytes from the Preview item, not the
            // tallies gathered in this loop.
            r.Messages.Add($"{item.Target.Name}：{(dryRun ? "预计" : "已")}处理 {item.FileCount} 个文件，{(dryRun ? "可释放" : "释放")} {CleanupItem.FormatSize(item.Bytes)}");
        }
        // SkippedFiles includes in-use, too-new and forbidden files.
        r.Messages.Add(r.SkippedFiles > 0 ? $"另有 {r.SkippedFiles} 个文件被占用或太新，已跳过（没有强删）" : "没有被占用的文件");
        return r;
    }

    /// <summary>
    /// Uses the same path rules as ScanOne, except that the wildcard parent is not passed through
    /// Expand again and no KeepRoot filter applies; the caller checks each yielded file against
    /// GuardedPaths.
    /// </summary>
    private static IEnumerable<string> ExpandFiles(string path)
    {
        if (path.Contains('*') || path.Contains('?'))
        {
            var parent = Path.GetDirectoryName(path);
            var pattern = Path.GetFileName(path);
            if (parent is null) yield break;
            if (!Directory.Exists(parent)) yield break;
            foreach (var f in SafeEnumerateFiles(parent, pattern, SearchOption.TopDirectoryOnly)) yield return f;
        }
        else if (File.Exists(path)) yield return path;
        else if (Directory.Exists(path))
            foreach (var f in SafeEnumerateFiles(path, "*", SearchOption.AllDirectories)) yield return f;
    }

    /// <summary>
    /// Appends to one file per calendar day under local application data, creating the folder if
    /// needed, and returns that file's path. Several runs on the same day stack up in that log as
    /// separate blocks.
    /// </summary>
    public static string WriteAuditLog(CleanResult r)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Galridex", "logs");
        Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, $"clean-{DateTime.Now:yyyyMMdd}.log");
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"===== {DateTime.Now:yyyy-MM-dd HH:mm:ss} =====");
        sb.AppendLine(r.DryRun ? "模式：预演（未删除任何文件）" : "模式：实际清理");
        sb.AppendLine($"释放：{r.FreedText}  删除：{r.DeletedFiles} 个  失败：{r.FailedFiles} 个  跳过：{r.SkippedFiles} 个");
        foreach (var m in r.Messages) sb.AppendLine("  " + m);
        sb.AppendLine();
        File.AppendAllText(file, sb.ToString(), System.Text.Encoding.UTF8);
        return file;
    }
}
