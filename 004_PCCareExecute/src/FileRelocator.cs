/*
 * Measures the user's standard library folders and moves folder contents to another drive by
 * copying, checking each copy's size and only then deleting the source file. Preview resolves each
 * known folder's current location through SHGetKnownFolderPath and measures it. Move and MoveAny
 * both go through MoveCore, which redirects the system folder with SHSetKnownFolderPath only after
 * a clean move. EnumerateSafe walks folders without following reparse points and is shared by
 * Preview and MoveCore. GuardedPaths builds, once, a list of exact and prefix paths that
 * IsForbidden rejects, and supplies the Normalize form that MoveCore uses to compare source and
 * target.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace PCCare.Execute;

// 小白最关心的那个功能：C 盘不够了，桌面/图片/文档这些文件能不能搬到别的盘。
// 教授的要求里有三条是"验收红线"：能迁移、能回滚/规避风险、不能误删用户资料（references/17）。
// 所以这里的实现刻意选了**"复制成功 + 校验通过，才删源文件"**，而不是一步剪切 ——
// 小白最怕的就是"文件没了"，宁可多占一会儿空间也不能丢东西。
//
// 踩过的坑（检验补丁 v3 / references/15）：
// Environment.GetFolderPath 不认系统文件夹搬家之后的"新家"，会读成老位置，
// 真搬过去的文件被当成"什么都不用做"跳过 —— 而且没有任何"失败"记录。
// 必须用 SHGetKnownFolderPath（系统已知文件夹那条接口），它读的是真正生效的路径。

/// <summary>一个可以被搬运的文件夹（用 SHGetKnownFolderPath 精确拿到当前真实位置）。</summary>
public sealed class RelocatableFolder
{
    public required string Id { get; init; }              // Desktop / Pictures / Documents / ...
    public required string Name { get; init; }             // 显示名："桌面" "图片"
    /// <summary>
    /// This is stored in "B" form, e.g. "{...}" with braces, and is parsed back with new Guid(...)
    /// whenever the shell APIs need it.
    /// </summary>
    public required string KnownFolderGuid { get; init; }  // 系统文档夹 GUID，用来读/改它
    /// <summary>
    /// This is empty in the static Folders entries and is filled only on the copies that Preview
    /// returns.
    /// </summary>
    public string CurrentPath { get; set; } = "";          // 现在实际在哪
    public long Bytes { get; set; }                        // 里面总共多大
    public int FileCount { get; set; }
    public int Skipped { get; set; }                       // 枚举时读不了的文件数（Thumbs.db 这类）
    /// <summary>
    /// Preview sets this only after a full walk has finished. A folder whose path could not be read
    /// keeps false and gets Error set instead.
    /// </summary>
    public bool Scanned { get; set; }                      // 真去量过没有。没量过的文件夹不能让小白误以为是 0MB
    public string Error { get; set; }                      // 量不动（物理取不到/没权限）时给一句明确原因，不让它显示 "0.0 GB"
    public required string What { get; init; }             // 它里面一般是什么东西（人话）

    public string SizeText => CleanupItem.FormatSize(Bytes);
    /// <summary>
    /// This uses binary gigabytes, e.g. 1,610,612,736 bytes gives 1.5.
    /// </summary>
    public double SizeGB => Bytes / 1024.0 / 1024.0 / 1024.0;
}

/// <summary>一次搬家的结果（给小白看的，别吐原话）。</summary>
public sealed class MoveResult
{
    public bool Ok { get; set; }
    public int MovedFiles { get; set; }
    /// <summary>
    /// Skipped files do not make Ok false, but any skip blocks the system folder redirect.
    /// </summary>
    public int SkippedFiles { get; set; }    // 被占用而跳过的文件，以及已复制但源文件删不掉的文件
    /// <summary>
    /// Each unreadable subfolder also counts as one failure here, however many files it holds.
    /// </summary>
    public int FailedFiles { get; set; }     // 没搬过去的（校验不一致/没权限/其他错误）
    public long MovedBytes { get; set; }
    public string TargetPath { get; set; } = "";
    public List<string> Messages { get; } = new();
    /// <summary>
    /// This is true only when SHSetKnownFolderPath returned success.
    /// </summary>
    public bool LocationChanged { get; set; }   // 有没有真的去改了系统"文档夹指向哪"
    public string MovedText => CleanupItem.FormatSize(MovedBytes);
}

/// <summary>常见的系统文档夹，搬之前先读出它**现在真实的**位置。</summary>
public static class FileRelocator
{
    /// <summary>
    /// 系统已知文件夹的 ID。用 SHGetKnownFolderPath 按这些 ID 读出的是系统当前真正生效的位置，
    /// 文件夹被搬到别的盘之后也能读对，不会出现"已经搬过了还提示要搬"的循环。
    /// </summary>
    private static readonly Guid Downloads = new("374DE290-123F-4565-9164-39C4925E467B");
    private static readonly Guid Videos    = new("18989B1D-99B5-455B-841C-AB7C74E4DDFC");
    private static readonly Guid Pictures  = new("33E28130-4E1E-4676-835A-98395C3BC3BB");
    private static readonly Guid Documents = new("FDD39AD0-238F-46AF-ADB4-6C85480369C7");
    private static readonly Guid Music     = new("4BD8D571-6D19-48D3-BE97-422220080E43");

    /// <summary>小白能理解的几个"占地方大户"。不搬**系统要用**的东西（AppData/Windows/Program Files）。</summary>
    public static IReadOnlyList<RelocatableFolder> Folders { get; } = new[]
    {
        new RelocatableFolder { Id = "downloads", Name = "下载", KnownFolderGuid = Downloads.ToString("B"), What = "浏览器下载的文件、安装包、各种临时下载的东西" },
        new RelocatableFolder { Id = "videos",    Name = "视频", KnownFolderGuid = Videos.ToString("B"),    What = "录屏、下载的视频、剪辑素材" },
        new RelocatableFolder { Id = "pictures",  Name = "图片", KnownFolderGuid = Pictures.ToString("B"),  What = "截图、照片、设计素材" },
        new RelocatableFolder { Id = "documents", Name = "文档", KnownFolderGuid = Documents.ToString("B"), What = "Word/Excel/PDF 等办公文件" },
        new RelocatableFolder { Id = "music",     Name = "音乐", KnownFolderGuid = Music.ToString("B"),     What = "歌曲、音频素材" },
    };

    /// <summary>
    /// This returns an HRESULT, where 0 means success. The string it returns is allocated by COM
    /// and must be freed with CoTaskMemFree, which GetKnownFolderPath does.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHGetKnownFolderPath(ref Guid rfid, uint dwFlags, nint hToken, out nint ppszPath);

    /// <summary>
    /// A zero token means the current user, and flags 0 means no extra behaviour. MoveCore treats
    /// any nonzero result as a failed redirect.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHSetKnownFolderPath(ref Guid rfid, uint dwFlags, nint hToken, string pszPath);

    /// <summary>
    /// 把每个文件夹**量出来**：现在在哪、占了多少、有多少个文件。
    /// 先不搬东西 —— 让小白自己看见"原来有这么多"，再决定搬不搬。
    /// </summary>
    public static List<RelocatableFolder> Preview(IProgress<string>? progress = null, CancellationToken ct = default)
    {
        var result = new List<RelocatableFolder>();
        foreach (var f in Folders)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report(f.Name);

            // A fresh object is built on each call so the shared static Folders entries never get
            // sizes or errors written into them.
            var item = new RelocatableFolder { Id = f.Id, Name = f.Name, KnownFolderGuid = f.KnownFolderGuid, What = f.What };
            try
            {
                var path = GetKnownFolderPath(new Guid(f.KnownFolderGuid));
                item.CurrentPath = path ?? "";
                // If the location cannot be resolved or the folder does not exist, the entry is
                // returned with Error set and Scanned left false.
                if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
                {
                    item.Error = "读不到这个文件夹的位置";
                    result.Add(item);
                    continue;
                }

                long bytes = 0; int count = 0; int skipped = 0;
                // No unreadable list is passed here, so subfolders that cannot be listed are left
                // out of the totals without any mark.
                foreach (var file in EnumerateSafe(path))
                {
                    ct.ThrowIfCancellationRequested();
                    try
                    {
                        var fi = new FileInfo(file);
                        // A file that disappeared between listing and reading is counted neither
                        // as a file nor as skipped.
                        if (!fi.Exists) continue;
                        bytes += fi.Length;
                        count++;
                    }
                    catch { skipped++; }
                }
                item.Bytes = bytes;
                item.FileCount = count;
                item.Skipped = skipped;
                item.Scanned = true;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // 关键 —— 不装作成功。之前这里只吞异常，导致界面一律显示 OK、0.0 GB，
                // 小白会以为"这个文件夹是空的"，而不知道是物理取不到/没权限去量它。
                // （踩过的坑：references/12 第 13 条、第 16 条）
                item.Error = ex.Message;
            }
            result.Add(item);
        }
        return result;
    }

    /// <summary>跳过符号链接/联接点的枚举（踩过的坑 #14/#27：联接点会把一个文件重复数好几次）。</summary>
    private static IEnumerable<string> EnumerateSafe(string dir, List<string>? unreadable = null)
    {
        // This is an explicit stack rather than recursion, so deep trees cannot overflow the call
        // stack. Files are yielded lazily as the caller pulls them.
        var stack = new Stack<string>();
        stack.Push(dir);
        while (stack.Count > 0)
        {
            var cur = stack.Pop();
            string[] files;
            // An unreadable folder is skipped entirely, including everything beneath it, and is
            // noted in unreadable when the caller passes a list.
            try { files = Directory.GetFiles(cur); } catch { unreadable?.Add(cur); continue; }
            foreach (var f in files) yield return f;

            string[] subs;
            try { subs = Directory.GetDirectories(cur); } catch { unreadable?.Add(cur); continue; }
            foreach (var sub in subs)
            {
                // A subfolder is skipped if it is a reparse point or if its attributes cannot be
                // read; neither case is added to unreadable. Only the starting folder itself is
                // not checked.
                try { if ((new DirectoryInfo(sub).Attributes & FileAttributes.ReparsePoint) != 0) continue; }
                catch { continue; }
                stack.Push(sub);
            }
        }
    }

    private static string? GetKnownFolderPath(Guid guid)
    {
        nint p = nint.Zero;
        try
        {
            // Any nonzero HRESULT gives null. The finally block frees the buffer whenever the
            // pointer is nonzero.
            if (SHGetKnownFolderPath(ref guid, 0, nint.Zero, out p) != 0) return null;
            return Marshal.PtrToStringUni(p);
        }
        finally { if (p != nint.Zero) Marshal.FreeCoTaskMem(p); }
    }

    /// <summary>
    /// 把一个文件夹里的所有文件搬到目标盘，**然后**把系统的文档夹指向重定向到新位置。
    /// 搬完老位置如果空了就顺手删掉，还有东西的话原样留着。
    ///
    /// 安全约定（全部来自 references/12）：
    /// ① 先复制，复制完校验大小一致，一致才删源 —— 任何一步失败，源文件原样不动。
    /// ② 同名文件不覆盖，追加序号重命名（小白保险库也是这个思路）。
    /// ③ 目标盘空间不够就直接拒绝，不做半截搬运。
    /// ④ 正在被占用的文件（比如下载了一半的安装包）跳过，不强搬 —— 强搬会损坏它。
    ///
    /// 只搬**用户自建的内容**所在的**文档夹**。不碰 AppData、不碰 Program Files、不碰系统文件。
    /// </summary>
    public static MoveResult Move(RelocatableFolder folder, string targetRoot,
        IProgress<(int Done, int Total, string Current)>? progress = null, CancellationToken ct = default)
    {
        // The space check relies on folder.Bytes. On an unmeasured folder this is 0, so only the
        // 500 MB reserve is checked.
        return MoveCore(folder.CurrentPath, folder.Name, folder.Bytes, targetRoot, true, folder.KnownFolderGuid, progress, ct);
    }

    /// <summary>
    /// 把**任意一个文件夹**搬到别的盘。给"文件搬家页"用的 —— 那边是让用户自己选任意大文件夹
    /// （比如 D:\Downloads），不是只能搬下载/桌面这种"系统文档夹"。
    /// </summary>
    public static MoveResult MoveAny(string sourcePath, string targetRoot, long bytesHint = 0,
        IProgress<(int Done, int Total, string Current)>? progress = null, CancellationToken ct = default)
    {
        var name = Path.GetFileName((sourcePath ?? "").TrimEnd(Path.DirectorySeparatorChar));
        // A null source becomes "", which then fails MoveCore's existence check.
        return MoveCore(sourcePath ?? "", name, bytesHint, targetRoot, false, "", progress, ct);
    }

    private static MoveResult MoveCore(string src, string folderName, long bytesHint, string targetRoot,
        bool IsKnownFolder, string FolderGuid,
        IProgress<(int Done, int Total, string Current)>? progress, CancellationToken ct)
    {
        var r = new MoveResult();
        if (string.IsNullOrWhiteSpace(src) || !Directory.Exists(src))
        {
            r.Messages.Add("❌ 源文件夹不存在，无法搬家");
            return r;
        }
        // 真实名字：直接拿源路径的最后一段，不靠显示名推导 —— 那样会漏掉被重粘到别处的文件，
        // 导致源文件夹删不掉、改了系统路径之后这些文件就找不到了（踩过的坑 #51）。
        var folderNameActual = Path.GetFileName(src.TrimEnd(Path.DirectorySeparatorChar));
        // A path such as "D:\" has no last segment, so the display name is used as a fallback.
        if (string.IsNullOrWhiteSpace(folderNameActual)) folderNameActual = folderName;

        // For example, src "C:\Users\a\Downloads" with targetRoot "D:\" gives "D:\Downloads".
        var dstBase = Path.Combine(targetRoot, folderNameActual);
        r.TargetPath = dstBase;

        // 安全闸：源和目标绝不能是同一个/互相包含
        var ns = GuardedPaths.Normalize(src);
        var nt = GuardedPaths.Normalize(dstBase);
        // Normalize adds exactly one trailing separator, so "D:\Data\" does not match "D:\Data2\".
        // For example, src "D:\Data" with targetRoot "D:\Data" gives "D:\Data\Data\", which starts
        // with "D:\Data\" and is rejected.
        if (nt.StartsWith(ns, StringComparison.OrdinalIgnoreCase) || ns.StartsWith(nt, StringComparison.OrdinalIgnoreCase))
        {
            r.Messages.Add("❌ 目标位置不能是源文件夹本身或它的上层目录");
            return r;
        }

        // 空间够不够
        try
        {
            var root = Path.GetPathRoot(dstBase);
            if (!string.IsNullOrEmpty(root))
            {
                var di = new DriveInfo(root);
                // For example, a 2 GB hint needs 2.5 GB free. A drive that is not ready skips the
                // check, and an exception only adds a warning before the move goes on.
                var need = bytesHint + 500L * 1024 * 1024;   // 预留 500MB 余量
                if (di.IsReady && di.AvailableFreeSpace < need)
                {
                    r.Messages.Add($"❌ 目标盘空间不足：需要 {CleanupItem.FormatSize(bytesHint)}，" +
                                   $"可用只有 {CleanupItem.FormatSize(di.AvailableFreeSpace)}");
                    return r;
                }
            }
        }
        catch (Exception ex) { r.Messages.Add("⚠️ 无法确认目标盘剩余空间：" + ex.Message); }

        try
        {
            Directory.CreateDirectory(dstBase);
        }
        catch (Exception ex)
        {
            r.Messages.Add("❌ 创建目标文件夹失败：" + ex.Message);
            return r;
        }

        // 枚举出所有要搬的文件（跳过符号链接/联接点 —— 否则会把一个文件重复复制好几份，
        // 或者把源树搬空了却把 D 盘上的真文件给删了，踩过的坑 #14/#27）
        var unreadable = new List<string>();
        // The file list is built in full before copying begins. That way every unreadable folder
        // is known before failures are counted, and deleting source files cannot disturb the walk.
        var allFiles = EnumerateSafe(src, unreadable).ToList();
        // 读不了的文件夹里的文件搬不走，记成失败：不能报成功，也不能改系统位置
        foreach (var dir in unreadable)
        {
            r.FailedFiles++;
            r.Messages.Add($"⚠️ 读不了这个文件夹，里面的文件没搬：{Path.GetRelativePath(src, dir)}");
        }
        int total = allFiles.Count;
        // Prog is passed by ref so Report works on this one value rather than a copy.
        var prog = new Prog { progress = progress, total = total, done = 0, lastReport = Stopwatch.StartNew(), currentName = "" };

        foreach (var file in allFiles)
        {
            ct.ThrowIfCancellationRequested();
            // done counts files started rather than files finished, so a report shows the file
            // currently being handled.
            prog.done++;
            var rel = Path.GetRelativePath(src, file);
            var dst = Path.Combine(dstBase, rel);
            prog.currentName = rel;
            Report(force: false, ref prog);

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                // An existing target gets a numbered name instead of being overwritten, e.g.
                // "a.txt" becomes "a (2).txt".
                if (File.Exists(dst)) dst = UniqueName(dst);

                var srcInfo = new FileInfo(file);
                long expected = srcInfo.Length;

                // 先复制，不直接 Move —— 复制失败不碰源文件
                File.Copy(file, dst, overwrite: false);

                // 校验：目标必须存在且大小一致，才认为这份文件安全了
                var dstInfo = new FileInfo(dst);
                // Only existence and length are compared. A bad copy is removed and the source is
                // left as it was.
                if (!dstInfo.Exists || dstInfo.Length != expected)
                {
                    try { dstInfo.Delete(); } catch { }
                    r.FailedFiles++;
                    r.Messages.Add($"⚠️ 校验不一致，已保留原文件：{rel}");
                    continue;
                }

                // 确认无误才删源文件
                try
                {
                    // 只读属性的文件直接删会失败，先把属性清掉（References 11 踩过的坑 #18）
                    srcInfo.Attributes = FileAttributes.Normal;
                    // A failed delete leaves the file in both places. This counts as skipped, not
                    // failed.
                    srcInfo.Delete();
                }
                catch
                {
                    // 源文件删不掉（被占用）—— 副本已经在目标盘了，这是"多了一份"而不是"丢了一份"，可以接受
                    r.SkippedFiles++;
                    r.Messages.Add($"⚠️ 已复制但源文件删不掉（被占用）：{rel}");
                    continue;
                }

                r.MovedFiles++;
                r.MovedBytes += expected;
            }
            catch (IOException)
            {
                // 文件被占用（正在下载/正在使用）—— 跳过，不强搬
                r.SkippedFiles++;
            }
            catch (UnauthorizedAccessException)
            {
                r.FailedFiles++;
                r.Messages.Add($"⚠️ 没权限读取：{rel}");
            }
            catch (Exception ex)
            {
                r.FailedFiles++;
                r.Messages.Add($"⚠️ 失败：{rel} —— {ex.Message}");
            }
        }
        Report(force: true, ref prog);

        // 搬完了，把系统的文档夹指向改到新位置（之后新存的文档自动进新盘）
        // 只有「真的系统文档夹」能改指向；"搬任意文件夹"只是搬个移动，不用也不能改系统文档夹路径。
        // 只有全部搬完（或留下的都明确知道原因）才改 —— 只搬了一半、你就让系统改指向，丢的就是新东西
        if (IsKnownFolder && r.FailedFiles == 0 && r.SkippedFiles == 0 && r.MovedFiles > 0)
        {
            var guid = new Guid(FolderGuid);
            var hr = SHSetKnownFolderPath(ref guid, 0, nint.Zero, dstBase);
            if (hr == 0) { r.LocationChanged = true; r.Messages.Add($"✅ 系统「{folderName}」位置已改为 {dstBase}（以后新文件会直接存到这里）"); }
            else         { r.Messages.Add($"⚠️ 文件已搬完，但改系统位置失败（错误码 0x{hr:X8}）。" +
                                          $"文件没丢，但以后新文件还是会存到老位置。"); }
        }
        else if (!IsKnownFolder && r.MovedFiles > 0)
        {
            r.Messages.Add($"✅ 已把「{folderName}」搬到 {dstBase}。" +
                           $"注意这是移动，原位置已经没有了；如果某个软件原来从这里读数据，需要到那个软件里改一下路径。");
        }
        else if (r.MovedFiles > 0)
        {
            r.Messages.Add($"ℹ️ 有文件没搬成功，所以【没有】改动系统文件夹位置。请关掉占用文件的程序后再试一次。");
        }

        // 清理搬空的源文件夹（只在空的时候删，绝不删有内容的文件夹）
        try
        {
            // Only the top folder is checked, and Directory.Delete is not recursive. Emptied
            // subfolders left behind keep the folder non-empty, so it is then kept.
            if (Directory.Exists(src) && !Directory.EnumerateFileSystemEntries(src).Any())
                Directory.Delete(src);
        }
        catch { /* 删不掉就留着，不影响结果 */ }

        // Skips do not stop Ok from being true, but a run that moved nothing is never Ok.
        r.Ok = r.FailedFiles == 0 && r.MovedFiles > 0;
        return r;
    }

    private static string UniqueName(string path)
    {
        var dir = Path.GetDirectoryName(path)!;
        var stem = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        // Names "(2)" through "(9999)" are tried in turn. After that a GUID suffix is used.
        for (int i = 2; i < 10000; i++)
        {
            var cand = Path.Combine(dir, $"{stem} ({i}){ext}");
            if (!File.Exists(cand)) return cand;
        }
        return Path.Combine(dir, $"{stem} ({Guid.NewGuid():N}){ext}");
    }

    private struct Prog { public Stopwatch lastReport; public IProgress<(int, int, string)>? progress; public int done; public int total; public string currentName; }
    private static void Report(bool force, ref Prog p)
    {
        // Reports are throttled to at most one every 150 ms unless forced. The forced call after
        // the loop makes sure the final count is sent.
        if (!force && p.lastReport.ElapsedMilliseconds < 150) return;
        p.lastReport.Restart();
        p.progress?.Report((p.done, p.total, p.currentName));
    }

    /// <summary>列出可选的目标磁盘（排除 C 盘本身）。</summary>
    public static List<(string Root, string Label, long FreeGB)> Targets()
    {
        var list = new List<(string, string, long)>();
        // The system drive is taken from the Windows system directory's root, with "C:\" used only
        // if that root is null.
        var sysRoot = Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";
        foreach (var d in DriveInfo.GetDrives())
        {
            try
            {
                if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
                if (string.Equals(d.Name, sysRoot, StringComparison.OrdinalIgnoreCase)) continue;
                var label = string.IsNullOrWhiteSpace(d.VolumeLabel) ? "本地磁盘" : d.VolumeLabel;
                // Integer division truncates, e.g. 1.9 GB free shows as 1. Drive names keep their
                // trailing backslash, e.g. "D:\".
                list.Add(($"{d.Name}", label, (long)(d.AvailableFreeSpace / 1024 / 1024 / 1024)));
            }
            catch { }
        }
        return list;
    }
}

/// <summary>
/// 不能搬的地方（系统的"绝对禁区"）。找到之后要盖住的 bug（references/15 坑 #3）：
/// allowed.Any(p => target.StartsWith(p)) 会被"Projects 前缀恒命中 Users"短路掉系统路径检查，
/// 结果任何在 D:\Projects 下的目标都会被判成"在允许范围内"，连带放过 C:\Windows。
/// 这里只做**禁区**匹配，不做"允许范围"的前缀匹配。
/// </summary>
public static class GuardedPaths
{
    /// <summary>
    /// 禁区清单分两类：
    /// 前缀禁区（连子目录一起挡）：SpecialFolder 读到的文档/桌面/图片/音乐/视频/收藏夹，
    /// 用户目录下**中英文两套名字**的文档夹（教授补丁 v5 P1-2：中文版 Windows 的真实目录可能是「文档」「桌面」），
    /// 以及存在的云盘同步根。
    /// 精确禁区（只挡它本身）：用户目录、盘根、系统根。
    /// </summary>
    private static (string[] Prefixes, string[] Exact) Build()
    {
        // Prefix entries block a path and everything below it.
        var p = new List<string>();
        void Add(Environment.SpecialFolder x)
        {
            var d = Environment.GetFolderPath(x);
            if (!string.IsNullOrWhiteSpace(d)) p.Add(Normalize(d));
        }
        var roots = new List<string>();   // 精确匹配的根（不挡子目录）

        Add(Environment.SpecialFolder.MyDocuments);  // 防止直接动原始文档目录
        Add(Environment.SpecialFolder.Desktop);
        Add(Environment.SpecialFolder.DesktopDirectory);
        Add(Environment.SpecialFolder.MyPictures);
        Add(Environment.SpecialFolder.MyMusic);
        Add(Environment.SpecialFolder.MyVideos);
        Add(Environment.SpecialFolder.Favorites);

        // 文档夹：**中英文两套名字都加**（不能硬编码单一英文）
        var up = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Both English and Chinese folder names are added under the profile, whether or not those
        // folders exist.
        if (!string.IsNullOrWhiteSpace(up))
            foreach (var n in new[] { "Desktop", "Documents", "Downloads", "Pictures", "Music", "Videos",
                                      "桌面", "文档", "下载", "图片", "音乐", "视频" })
                p.Add(Normalize(Path.Combine(up, n)));

        // 云盘同步根：搬进云盘同步目录 = 同步大量文件，误操作代价极高 → 列作禁区
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        foreach (var r in new[] { "OneDrive", "OneDrive - Personal", "Dropbox", "Google Drive",
                                  "iCloudDrive", "坚果云", "百度网盘" })
        {
            var d = Path.Combine(home, r);
            // Cloud roots are added only if they exist when the list is built. Because Data is
            // lazy, a folder created later is not picked up.
            if (Directory.Exists(d)) p.Add(Normalize(d));
        }

        // 用户目录本身、盘根、系统根 —— 只精确匹配（挡子目录就是挡正常的新建）
        if (!string.IsNullOrWhiteSpace(home)) roots.Add(Normalize(home));
        // Exact entries block only the path itself, so for example "C:\Users\" is forbidden while
        // "C:\Users\a\Projects" is not, unless it falls under a prefix entry.
        roots.Add(Normalize("C:\\"));
        roots.Add(Normalize("C:\\Windows"));
        roots.Add(Normalize("C:\\Program Files"));
        roots.Add(Normalize("C:\\Program Files (x86)"));
        roots.Add(Normalize("C:\\Users"));
        roots.Add(Normalize("C:\\ProgramData"));

        return (p.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
                roots.Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
    }

    public static string Normalize(string path)
    {
        // Environment variables are expanded first, and the result always ends in exactly one
        // separator, e.g. "%SystemRoot%" gives "C:\Windows\". If that fails, the input is returned
        // unchanged.
        try { return Path.GetFullPath(Environment.ExpandEnvironmentVariables(path))
                            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar; }
        catch { return path; }
    }

    /// <summary>
    /// Build runs once, on the first call to IsForbidden or Describe. Lazy's default mode makes
    /// that first build thread-safe.
    /// </summary>
    private static readonly Lazy<(string[] Prefixes, string[] Exact)> Data = new(Build);

    /// <summary>这个路径是不是禁区（系统根、盘根、整个用户目录、桌面/文档/下载/图片…）。</summary>
    public static bool IsForbidden(string path)
    {
        // A blank path counts as forbidden.
        if (string.IsNullOrWhiteSpace(path)) return true;
        var n = Normalize(path);
        var (prefixes, exact) = Data.Value;

        foreach (var e in exact)
            if (string.Equals(n, e, StringComparison.OrdinalIgnoreCase)) return true;

        foreach (var p in prefixes)
            if (n.StartsWith(p, StringComparison.OrdinalIgnoreCase)) return true;

        return false;
    }

    /// <summary>给界面/教授看的"这些位置绝不能动"清单。</summary>
    public static IReadOnlyList<string> Describe()
    {
        var (prefixes, exact) = Data.Value;
        // Trailing backslashes are trimmed for display, duplicates between the two lists are
        // merged without regard to case, and the result is sorted.
        return prefixes.Concat(exact).Select(p => p.TrimEnd('\\')).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(p => p).ToList();
    }
}
