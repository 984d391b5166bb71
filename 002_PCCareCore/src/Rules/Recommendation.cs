/*
 * Holds one recommendation card. Two computed properties map the free-form Module and Severity
 * strings onto a button label and a colour, falling back to a generic label and grey for any value
 * not listed.
 */
namespace PCCare.Core.Rules;

public sealed class Recommendation
{
    public string Id { get; set; } = "";
    public string Module { get; set; } = "";   // cleanup | startup | optimize | report | warning
    public string Action { get; set; } = "";
    public string Severity { get; set; } = "info";   // critical | high | medium | low | info | ok
    public string Title { get; set; } = "";
    public string Reason { get; set; } = "";
    public int Priority { get; set; }
    // 卡片的动作按钮文字由 Module 推导，颜色由 Severity 推导。
    public string ActionLabel => Module switch
    {
        "cleanup" => "去清理",
        "startup" => "去管理",
        "optimize" => "去优化",
        "report" => "查看报告",
        "warning" => "查看详情",
        _ => "查看",
    };
    /// <summary>
    /// Severity "info", the default, has no case of its own and takes the grey fallback.
    /// </summary>
    public string ColorHex => Severity switch
    {
        "critical" => "#E5484D",
        "high" => "#E8710A",
        "medium" => "#E8A33D",
        "low" => "#0F6CBD",
        "ok" => "#12A594",
        _ => "#8494A8",
    };
}
