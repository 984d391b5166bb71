/*
 * Turns a HardwareProfile into a HealthReport. Score builds seven weighted dimensions, each marked
 * Known or Unknown by its own helper, averages only the known ones, and hands the total to
 * ApplyLevel for a level, colour and summary. The seven weights sum to 1.0. ApplyLevel is public
 * so that a caller that lowers Total afterwards can rerun it and keep the labels in step.
 */
using PCCare.Core.Models;

namespace PCCare.Core.Scoring;

/// <summary>
/// 健康评分。硬规则，不调用任何 LLM。
///
/// 评分的意义不是让用户开心，而是让他看清"哪个维度没做好"。
/// 所以每个维度必须说得清自己为什么扣分，而不是只给一个总数。
///
/// 信号读不出来的维度不算 0 分，而是从总分计算里排除、并把权重在其余维度里重新分摊。
/// 读不出来不等于不健康。
/// </summary>
public static class HealthScorer
{
    /// <summary>
    /// 读得出来的维度权重低于此比例时拒绝出总分——否则总分会是虚高的空数。
    /// 阈值取最低权重 0.1 的 3 倍。
    /// </summary>
    private const double MinKnownWeight = 0.3;

    public static HealthReport Score(HardwareProfile p, double junkGB = 0)
    {
        var dims = new List<ScoreDimension>
        {
            DiskSpace(p),
            DiskHealth(p),
            Memory(p),
            Startup(p),
            Thermal(p),
            Junk(p, junkGB),
            SystemState(p),
        };

        var known = dims.Where(d => d.Known).ToList();
        var knownWeight = known.Sum(d => d.Weight);

        var report = new HealthReport { Dimensions = dims };

        // Startup is always known, so this floor is hit only when little else is. For example, no
        // disks, no memory, no temperature and no OS or system disk leave Startup's 0.15 alone,
        // which is below 0.3, so no score is given.
        if (knownWeight < MinKnownWeight)
        {
            report.Total = 0;
            report.Level = "数据不足";
            report.LevelColor = "gray";
            report.Summary = "大部分硬件信息都没能读取成功，无法给出可信评分。请尝试右键「以管理员身份运行」后重新体检。";
            report.ScoreAvailable = false;
            return report;
        }

        // 从读得到的维度里重新归一化，权重合计恒定为 1.0。
        report.Total = Math.Clamp((int)Math.Round(known.Sum(d => d.Weighted) / knownWeight), 0, 100);
        report.ScoreAvailable = true;
        ApplyLevel(report);
        return report;
    }

    public static void ApplyLevel(HealthReport r)
    {
        // Bands are checked top-down, so 75 is 良好 and 59 is 较差.
        var (lvl, color, summary) = r.Total switch
        {
            >= 90 => ("优秀", "green", "你的电脑状态很好，做点日常清理就行。"),
            >= 75 => ("良好", "teal", "状态不错，有几项可以优化。"),
            >= 60 => ("一般", "yellow", "有几个问题影响了性能，建议处理。"),
            >= 40 => ("较差", "orange", "存在明显问题，处理后会好很多。"),
            _ => ("急需处理", "red", "有严重问题需要立刻关注。"),
        };

        r.Level = lvl;
        r.LevelColor = color;
        r.Summary = summary;
    }

    private static ScoreDimension Known(ScoreDimension d, double score, string detail)
    {
        d.Score = score;
        d.Detail = detail;
        d.Known = true;
        return d;
    }

    /// <summary>
    /// Score is zeroed but does not count, since Score filters on Known before summing.
    /// </summary>
    private static ScoreDimension Unknown(ScoreDimension d, string detail)
    {
        d.Known = false;
        d.Score = 0;
        d.Detail = detail;
        return d;
    }

    // ── 各维度 ─────────────────────────────────────────

    private static ScoreDimension DiskSpace(HardwareProfile p)
    {
        var d = new ScoreDimension { Key = "diskSpace", Name = "磁盘空间", Weight = 0.20 };

        if (p.Disks.Count == 0) return Unknown(d, "未能读取磁盘信息");

        // The fullest disk decides. For example, a disk at 12% free scores 40 whatever the other
        // disks show.
        var worst = p.Disks.MinBy(x => x.FreePercent)!;
        var score = worst.FreePercent switch
        {
            >= 25 => 100,
            >= 15 => 70,
            >= 10 => 40,
            _ => 10,
        };

        return Known(d, score, $"{worst.Letter} 剩余 {worst.FreeGB:0.#} GB（{worst.FreePercent:0.#}%）");
    }

    private static ScoreDimension DiskHealth(HardwareProfile p)
    {
        var d = new ScoreDimension { Key = "diskHealth", Name = "磁盘健康", Weight = 0.20 };

        if (p.Disks.Count == 0)
            return Unknown(d, "未能读取磁盘信息");

        // Only when every disk is unreadable is the dimension unknown; otherwise the worst disk
        // is chosen among the readable ones only.
        if (p.Disks.All(x => x.Smart == "Unknown"))
            return Unknown(d, "SMART 状态未能读取（部分硬盘盒/USB 盘不支持）");

        // 恒取最严重的一块。
        var worst = p.Disks.Where(x => x.Smart != "Unknown").MinBy(x => SmartScore(x.Smart))!;

        var detail = worst.Smart switch
        {
            "Healthy" => "SMART 状态正常",
            "Caution" => $"SMART 状态为 Caution（{worst.Model}）",
            "Bad" => $"SMART 状态异常（{worst.Model}）",
            _ => "SMART 状态未能读取",
        };

        return Known(d, SmartScore(worst.Smart), detail);
    }

    private static double SmartScore(string smart) => smart switch
    {
        "Healthy" => 100,
        "Caution" => 40,
        "Bad" => 0,
        _ => 100,   // 读不到不等于硬盘坏了
    };

    private static ScoreDimension Memory(HardwareProfile p)
    {
        var d = new ScoreDimension { Key = "memory", Name = "内存", Weight = 0.15 };

        if (p.Memory is null || p.Memory.TotalGB <= 0)
            return Unknown(d, "未能读取内存信息");

        var total = p.Memory.TotalGB;
        var capScore = total switch { >= 16 => 100, >= 8 => 80, >= 4 => 50, _ => 20 };

        var usage = p.Memory.UsagePercent;
        // Exactly 80% still scores 70; only usage above 80 drops to 30.
        var usageScore = usage switch { < 60 => 100, <= 80 => 70, _ => 30 };

        // Capacity and usage count equally. For example, 8 GB at 70% used gives (80 + 70) / 2 =
        // 75.
        var score = (capScore + usageScore) / 2.0;
        return Known(d, score, $"{p.Memory.TotalGB:0.#} GB，已用 {p.Memory.UsagePercent:0}%");
    }

    private static ScoreDimension Startup(HardwareProfile p)
    {
        var d = new ScoreDimension { Key = "startup", Name = "启动项", Weight = 0.15 };
        var n = p.EnabledStartupCount;

        // This dimension is never Unknown, so a count of 0 scores 100.
        var score = n switch { <= 10 => 100, <= 20 => 80, <= 30 => 50, _ => 20 };
        return Known(d, score, $"{n} 个程序处于启用状态");
    }

    private static ScoreDimension Thermal(HardwareProfile p)
    {
        var d = new ScoreDimension { Key = "thermal", Name = "散热温度", Weight = 0.10 };

        // A missing Cpu and a missing TempC both lead to Unknown; otherwise the pattern binds the
        // reading to t.
        if (p.Cpu?.TempC is not { } t)
            return Unknown(d, "未能读取温度（需要管理员权限）");

        var score = t switch { < 60 => 100, <= 75 => 70, <= 85 => 40, _ => 10 };
        return Known(d, score, $"CPU 当前 {t:0.#}°C");
    }

    private static ScoreDimension Junk(HardwareProfile p, double junkGB)
    {
        var d = new ScoreDimension { Key = "junk", Name = "可清理垃圾", Weight = 0.10 };

        // Junk is measured against the combined size of all disks. For example, 20 GB over 500 GB
        // is 4% and scores 50. With junkGB at 0 the ratio is 0, so a machine that has not been
        // scanned scores 100.
        var total = p.Disks.Sum(x => x.TotalGB);
        if (total <= 0) return Unknown(d, "未能读取磁盘容量");

        var ratio = junkGB / total * 100;
        var score = ratio switch { < 1 => 100, < 3 => 80, < 8 => 50, _ => 20 };

        return Known(d, score, junkGB > 0 ? $"检测到 {junkGB:0.#} GB 可清理" : "暂未扫描垃圾文件");
    }

    private static ScoreDimension SystemState(HardwareProfile p)
    {
        var d = new ScoreDimension { Key = "system", Name = "系统状态", Weight = 0.10 };

        // One readable source, either the OS or the system disk, is enough to make this dimension
        // known.
        if (p.Os is null && p.SystemDisk is null)
            return Unknown(d, "未能读取系统信息");

        double score = 100;
        var notes = new List<string>();

        // Deductions stack from 100. For example, an end-of-life OS on an HDD system disk scores
        // 30.
        if (p.Os?.Eol == true) { score -= 50; notes.Add("系统已停止安全更新"); }

        var sys = p.SystemDisk;
        if (sys is not null)
        {
            if (sys.IsSsd && !sys.TrimEnabled) { score -= 30; notes.Add("SSD 未启用 TRIM"); }
            if (sys.MediaType == "HDD") { score -= 20; notes.Add("系统盘为机械硬盘"); }
        }

        return Known(d, Math.Clamp(score, 0, 100),
            notes.Count > 0 ? string.Join("；", notes) : "系统状态正常");
    }
}
