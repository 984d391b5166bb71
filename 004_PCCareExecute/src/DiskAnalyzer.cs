/*
 * Finds which folders under a root take the most space and labels each one with what it is and
 * whether it is safe to touch, without changing anything on disk. Analyze lists the root's
 * first-level folders, adds each user's subfolders under a Users folder, and measures all of these
 * targets in parallel. Measure sums file sizes down to a fixed depth. Classify then turns each
 * path into a kind, an optional app name and a line of advice, with MatchApp supplying the app
 * name. Only the finished list is returned, sorted by size and cut to topN.
 */
using System.Collections.Concurrent;

namespace PCCare.Execute;

/// <summary>
/// 磁盘空间分析（对齐产品方案 3.8）：找出哪些文件夹占了最多空间，并且告诉小白这东西是什么、能不能动。
///
/// 它只读不写 —— 真正删/搬的动作在别的服务里、走各自的闸门。
/// 分析模式：从给定的根目录取第一层文件夹（Users 下每个人再多看一层），每个往下扫 N 层，
/// 按大小排前 N 个，而不是全盘逐文件扫（全盘扫一遍可能要几分钟，用户会受不了）。
/// </summary>
public static class DiskAnalyzer
{
    // 「认得这个文件夹是什么软件的」—— 名字里带这些字就能猜出来，这是让结论读起来像人话的关键。
    private static readonly (string Key, string App)[] KnownApps =
    {
        ("wechat", "微信"), ("weixin", "微信"), ("wechat files", "微信"),
        ("tencent files", "QQ"), ("qq", "QQ"), ("dingtalk", "钉钉"), ("wework", "企业微信"),
        ("feishu", "飞书"), ("lark", "飞书"), ("douyin", "抖音"), ("cloudmusic", "网易云音乐"),
        ("netease", "网易"), ("kugou", "酷狗音乐"), ("iqiyi", "爱奇艺"), ("bilibili", "哔哩哔哩"),
        ("baidunetdisk", "百度网盘"), ("baiduyun", "百度网盘"), ("aliyundrive", "阿里云盘"),
        ("alipan", "阿里云盘"), ("quark", "夸克浏览器"), ("thunder", "迅雷"), ("xunlei", "迅雷"),
        ("todesk", "ToDesk"), ("sunlogin", "向日葵"), ("rustdesk", "RustDesk"),
        ("mumu", "MuMu模拟器"), ("steam", "Steam"), ("epicgames", "Epic 游戏"),
        ("wegane", "WeGame"), ("wegame", "WeGame"),
        ("docker", "Docker"), ("vmware", "VMware"), ("virtualbox", "VirtualBox"),
        ("wps", "WPS Office"), ("office", "Microsoft Office"),
        ("chrome", "Google Chrome"), ("msedge", "Microsoft Edge"), ("edge", "Microsoft Edge"),
        ("firefox", "Firefox"),
        ("discord", "Discord"), ("spotify", "Spotify"), ("telegram", "Telegram"),
        ("microsoft", "微软"), ("nvidia", "NVIDIA"), ("adobe", "Adobe"),
        ("visualstudio", "Visual Studio"), ("vscode", "VS Code"), ("code", "VS Code"),
        ("jetbrains", "JetBrains IDE"), ("pycharm", "PyCharm"), ("idea", "IntelliJ IDEA"),
        ("node_modules", "Node.js 依赖"), ("npm", "npm"), ("pip", "Python 包"),
        ("temp", "临时文件"), ("cache", "缓存"), ("logs", "日志"),
    };

    /// <summary>判断一个目录是什么类型（cache/user/app/system），并给出安全建议。</summary>
    private static (string Kind, string? AppName, string Advice) Classify(string fullPath, string name)
    {
        // A trailing backslash is added so a folder matches markers that end in a backslash, e.g.
        // "C:\Windows" becomes "c:\windows\" and so contains "\windows\". The checks run in order
        // and the first hit returns, so system paths win over every later rule.
        var lower = fullPath.ToLowerInvariant().TrimEnd('\\') + "\\";
        var n = name.ToLowerInvariant();

        // ① 系统目录 —— 绝对不建议动
        foreach (var p in new[] { "\\windows\\", "\\program files", "\\programdata\\", "\\system volume information",
                                   "\\$recycle.bin", "\\windows.old", "\\recovery\\", "\\boot\\" })
        {
            if (lower.Contains(p)) return ("system", null, "系统目录，不要动");
        }

        // ② 缓存/临时目录 —— 可以安全清理（这些走「垃圾清理」页，那边有白名单）
        foreach (var c in new[] { "\\temp", "\\tmp", "\\cache", "\\caches", "\\gpucache", "\\code cache",
                                   "\\crashpad", "\\logs", "\\minidump", "\\node_modules", "\\__pycache__" })
        {
            // In practice this matches on the folder's own name, e.g. a folder named "Temp" gives
            // n = "temp", which equals "\temp" with its backslash removed.
            if (n == c.TrimStart('\\') || lower.EndsWith(c)) return ("cache", MatchApp(fullPath), "这是缓存/临时文件，可以直接清理（走「垃圾清理」页）");
        }
        // 浏览器的缓存目录 —— 浏览器缓存可以安全清，清完下次打开网页稍慢一点而已，不影响登录和收藏
        if (lower.Contains("\\appdata\\local\\google\\chrome") || lower.Contains("\\appdata\\local\\microsoft\\edge"))
        {
            // This applies only inside Chrome or Edge local data, and there it matches any path
            // that contains "cache" anywhere, not just the last segment.
            if (lower.Contains("cache") || lower.Contains("code cache"))
                return ("cache", MatchApp(fullPath), "浏览器缓存，可以直接清理，不影响收藏和密码");
        }

        // ③ AppData 下的应用"配置/数据"目录 —— **不能直接搬**。
        //    这里面是随便换台电脑就没有了、但软件自己也会管自己放哪儿的数据：
        //    微信聊天记录的 WeChat Files、钉钉/飞书的本地库、游戏客户端的下载目录等。
        //    直接移动会让软件"找不到自己的数据"，表现就是：登录状态/聊天记录/收藏都没了。
        //    这里必须老老实实告诉小白"不能这么搬"，不然就是帮倒忙、很可能丢数据。
        if (lower.Contains("\\appdata\\"))
        {
            // This AppData check must stay ahead of the Users check below, because AppData sits
            // under each user folder; the other way round, app data would be labelled as movable
            // user files.
            var app = MatchApp(fullPath);
            return ("app", app,
                app != null
                    ? $"这是「{app}」的数据目录。⚠️ 不能直接搬，请到 {app} 的「设置 → 文件存储位置」里改"
                    : "软件数据目录。⚠️ 不能直接搬（软件会找不到），请在对应软件的设置里改存储位置");
        }

        // ④ 用户个人文件 —— 可以搬（走「文件搬家」页）
        if (lower.Contains("\\users\\"))
        {
            // 带着软件名的用户目录（比如 Saved Games、3D Objects）还是按用户目录处理，
            // 但要把"这是什么"说清楚，而不是只一个建议。
            var app = MatchApp(fullPath);
            // The kind stays "user" even when an app name is found; only the advice changes, to
            // say the app's storage setting needs updating after a move.
            if (app != null)
                return ("user", app, $"包含「{app}」的数据，可以搬，但搬完要在该软件里改一下存储位置");
            return ("user", null, "用户文件，可以直接搬到别的盘（走「文件搬家」页）");
        }

        // ⑤ 软件安装目录 —— 不建议搬
        if (lower.Contains("\\program") || lower.Contains("\\games\\") || lower.Contains("\\game\\"))
            return ("app", MatchApp(fullPath), "软件安装目录。想腾空间就在「控制面板 → 卸载程序」卸掉重装到别的盘");

        // Anything no earlier rule claims ends up here, e.g. "D:\Photos" becomes a movable "user"
        // folder with no app name unless a known key appears in the path.
        var appName = MatchApp(fullPath);
        return ("user", appName, appName == null ? "普通目录，可以搬到别的盘" : $"「{appName}」相关目录，可以先确认内容再处理");
    }

    /// <summary>从路径里猜它属于哪个软件。</summary>
    private static string? MatchApp(string path)
    {
        // The first KnownApps entry, in array order, whose key appears anywhere in the lowercased
        // path wins. This is a plain substring test, so a short key can match inside a longer
        // word. The result is null when no key matches.
        var low = path.ToLowerInvariant();
        foreach (var (key, app) in KnownApps)
            if (low.Contains(key)) return app;
        return null;
    }

    /// <summary>分析一个根目录，返回前 N 个占用最大的子目录。</summary>
    public static List<SpaceItem> Analyze(string root, int maxDepth = 2, int topN = 30,
        IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // If the root itself cannot be listed, the outer catch returns this list while it is still
        // empty.
        var all = new List<SpaceItem>();

        // 先拿到第一层文件夹
        var firstLevel = new List<string>();
        try
        {
            // Each entry has its own try, so one unreadable folder drops only itself. Reparse
            // points are skipped so junctions are not measured twice, and the two system folder
            // names are compared case-sensitively.
            foreach (var d in Directory.GetDirectories(root))
                try {
                    var di = new DirectoryInfo(d);
                    if ((di.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                    var nm = di.Name;
                    if (nm == "$RECYCLE.BIN" || nm == "System Volume Information") continue;
                    firstLevel.Add(d);
                } catch { }
        }
        catch { return all; }

        // 要分析的路径：第一层 + Users 下每人的一层（踩过坑 #21：光看第一层看不到里面哪个人的文件撑爆了）
        var targets = new List<(string path, int depth)>();
        foreach (var d in firstLevel)
        {
            // Each target starts at depth 1, and Measure counts down from that against maxDepth.
            targets.Add((d, 1));
            // Under Users, each person's subfolders are added and measured like first-level
            // folders, so one large profile shows up on its own; a profile that cannot be listed
            // is skipped alone. The Users entry itself also stays in targets, so its bytes
            // overlap with these rows.
            if (d.ToLowerInvariant().EndsWith("\\users"))
            {
                try
                {
                    // Under Users, a profile that cannot be listed is skipped alone, so the
                    // remaining profiles still get their subfolders added.
                    foreach (var u in Directory.GetDirectories(d))
                        try { foreach (var sub in Directory.GetDirectories(u)) targets.Add((sub, 1)); } catch { }
                }
                catch { }
            }
        }

        // Only the bag and the progress sink are shared between workers. Each worker keeps its own
        // byte and file totals in locals.
        var bag = new ConcurrentBag<SpaceItem>();
        // At least two workers run even on a single-core machine. Cancellation ends the loop with
        // an exception instead of returning a partial list.
        Parallel.ForEach(targets,
            new ParallelOptions { CancellationToken = ct, MaxDegreeOfParallelism = Math.Max(2, Environment.ProcessorCount) },
            t =>
            {
                long bytes = 0; int files = 0;
                // With the default maxDepth of 2, Measure counts files directly in the target and
                // in its immediate subfolders, and ignores anything deeper. Bytes is therefore a
                // lower bound for deep trees.
                Measure(t.path, t.depth, maxDepth, ref bytes, ref files, ct);
                // Empty folders are left out of the results, and so are folders where nothing
                // could be read.
                if (bytes <= 0) return;
                var name = Path.GetFileName(t.path.TrimEnd(Path.DirectorySeparatorChar));
                if (string.IsNullOrWhiteSpace(name)) name = t.path;
                var (kind, app, advice) = Classify(t.path, name);
                bag.Add(new SpaceItem { Path = t.path, Name = name, Bytes = bytes, FileCount = files,
                                        Kind = kind, AppName = app, Advice = advice });
                // Progress is reported from worker threads in the order measurements finish, not
                // in sorted order.
                progress?.Report(name);
            });

        // Sorting happens only after every target is measured. A topN of zero or less gives an
        // empty list.
        return bag.OrderByDescending(x => x.Bytes).Take(topN).ToList();
    }

    /// <summary>递归统计大小（限定深度，否则慢）。</summary>
    private static void Measure(string dir, int depth, int maxDepth, ref long bytes, ref int files, CancellationToken ct)
    {
        // Folders deeper than maxDepth return before the cancellation check, so they cost almost
        // nothing.
        if (depth > maxDepth) return;
        ct.ThrowIfCancellationRequested();
        try
        {
            // A file whose size cannot be read is simply left out of both the byte total and the
            // file count.
            foreach (var f in Directory.GetFiles(dir))
                try { bytes += new FileInfo(f).Length; files++; } catch { }
        }
        catch { }
        try
        {
            foreach (var sub in Directory.GetDirectories(dir))
            {
                // A subfolder is skipped if it is a reparse point or if its attributes cannot be
                // read.
                try { if ((new DirectoryInfo(sub).Attributes & FileAttributes.ReparsePoint) != 0) continue; } catch { continue; }
                Measure(sub, depth + 1, maxDepth, ref bytes, ref files, ct);
            }
        }
        catch { }
    }
}
