/*
 * Runs a health check in two stages and then makes them agree. HealthScorer produces the report,
 * and DecisionEngine builds recommendations from the profile, the report and the junk size.
 * Reconcile then edits the report and the list in place. Reconcile runs only when a score is
 * available, so the "数据不足" report and its recommendations pass through untouched.
 */
using PCCare.Core.Models;
using PCCare.Core.Rules;
using PCCare.Core.Scoring;

namespace PCCare.Core;

public sealed class DiagnosisResult
{
    public required HardwareProfile Profile { get; init; }
    public required HealthReport Report { get; init; }
    public required List<Recommendation> Recommendations { get; init; }
    public double JunkGB { get; init; }
}

/// <summary>
/// 体检阶段的统一入口：评分 + 建议目录，并在两者之间做一次校正。
/// </summary>
public static class Diagnosis
{
    public static DiagnosisResult Run(HardwareProfile profile, double junkGB = 0, int maxRecommendations = 5)
    {
        var report = HealthScorer.Score(profile, junkGB);
        var recs = DecisionEngine.Recommend(profile, report, junkGB, maxRecommendations);

        if (report.ScoreAvailable)
        {
            Reconcile(report, recs);
        }

        return new DiagnosisResult { Profile = profile, Report = report, Recommendations = recs, JunkGB = junkGB };
    }

    /// <summary>
    /// 建议和分数讲的是同一件事，不能给出"健康 + 有要紧问题"的结论。
    /// 所以有严重或高风险建议时，把总分限制在"需要优先处理"的区间；
    /// 分数仍较高时，把需要留意的条数和最要紧的那条写进 Summary。
    /// </summary>
    private static void Reconcile(HealthReport report, List<Recommendation> recs)
    {
        // Medium counts toward heavy even though it sets no cap. Heavy keeps list order, so
        // heavy[0] is whichever of these DecisionEngine placed first.
        var heavy = recs.Where(r => r.Severity is "critical" or "high" or "medium").ToList();
        int? cap = recs.Any(r => r.Severity == "critical") ? 59
            : recs.Any(r => r.Severity == "high") ? 79
            : null;

        if (cap is { } limit && report.Total > limit)
        {
            report.Total = limit;
            HealthScorer.ApplyLevel(report);   // 连 Level / LevelColor 一起收紧，不能只改数字
            report.Summary = "存在需要优先处理的问题，分数已被压低。" + report.Summary;
        }

        // This runs after the cap, so a high-severity cap of 79 still passes here, and this
        // summary replaces the prefixed one written just above.
        if (heavy.Count > 0 && report.Total >= 75)
        {
            report.Summary = $"整体还不错，但有 {heavy.Count} 项需要留意，"
                + $"最要紧的是「{heavy[0].Title}」。";
        }

        if (heavy.Count > 0)
        {
            recs.RemoveAll(r => r.Severity == "ok");
        }
    }
}
