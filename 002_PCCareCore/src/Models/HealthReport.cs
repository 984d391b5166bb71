/*
 * These types hold the scoring result: weighted dimensions, total, level text and colour, summary,
 * and whether a score could be given at all.
 */
namespace PCCare.Core.Models;

public sealed class HealthReport
{
    public required List<ScoreDimension> Dimensions { get; init; }
    public int Total { get; set; }
    public string Level { get; set; } = "";
    /// <summary>green | teal | yellow | orange | red | gray</summary>
    public string LevelColor { get; set; } = "";
    public string Summary { get; set; } = "";
    public bool ScoreAvailable { get; set; }
}

public sealed class ScoreDimension
{
    public required string Key { get; init; }
    public required string Name { get; init; }
    public double Weight { get; init; }
    public double Score { get; set; }
    public string Detail { get; set; } = "";
    /// <summary>
    /// When Known is false, the UI shows the dimension as unread instead of its score.
    /// </summary>
    public bool Known { get; set; }
    /// <summary>
    /// Score times weight, e.g. 80 with weight 0.25 gives 20.
    /// </summary>
    public double Weighted => Score * Weight;
}
