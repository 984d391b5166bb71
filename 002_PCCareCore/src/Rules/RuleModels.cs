/*
 * Loose shapes for reading a rule set from JSON with System.Text.Json. Each rule pairs a When
 * condition tree with a Then payload whose fields mirror Recommendation's.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PCCare.Core.Rules;

internal sealed class RawCondition
{
    // 叶子节点
    public string? Fact { get; set; }
    public string? Op { get; set; }
    /// <summary>
    /// Kept as a JsonElement so the comparison value stays untyped at parse time.
    /// </summary>
    public JsonElement Value { get; set; }

    // 组合节点
    public List<RawCondition>? All { get; set; }
    public List<RawCondition>? Any { get; set; }
    public RawCondition? Not { get; set; }
}

internal sealed class RawThen
{
    public string Module { get; set; } = "";
    public string Action { get; set; } = "";
    public string Severity { get; set; } = "info";
    public string Title { get; set; } = "";
    public string Reason { get; set; } = "";
}

internal sealed class RawRule
{
    public string Id { get; set; } = "";
    public int Priority { get; set; }
    /// <summary>
    /// When and Then default to empty objects, so a rule that omits them still deserializes without
    /// nulls.
    /// </summary>
    public RawCondition When { get; set; } = new();
    public RawThen Then { get; set; } = new();
}

internal sealed class RawRuleSet
{
    public int Version { get; set; }
    public string? UpdatedAt { get; set; }
    public List<RawRule> Rules { get; set; } = [];
}
