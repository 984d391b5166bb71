using PCCare.Core;
using PCCare.Core.Models;
using PCCare.Core.Rules;
using Xunit;

namespace PCCare.Tests;

public class CoreTests
{
    private static HardwareProfile Machine(string smart = "Healthy", double freeGB = 200, double memUse = 40, double temp = 50, bool eol = false, int startups = 5)
    {
        var c = new DiskInfo { Letter = "C:", TotalGB = 500, FreeGB = freeGB, Smart = smart, Model = "Disk", MediaType = "SSD", TrimEnabled = true };
        return new HardwareProfile
        {
            Disks = [c], SystemDisk = c, Memory = new MemoryInfo { TotalGB = 16, UsagePercent = memUse },
            Cpu = new CpuInfo { TempC = temp }, Os = new OsInfo { Eol = eol }, EnabledStartupCount = startups,
        };
    }

    [Fact]
    public void HealthyMachineGetsFullScoreAndOkCard()
    {
        var r = Diagnosis.Run(Machine(), junkGB: 1);
        Assert.True(r.Report.ScoreAvailable);
        Assert.Equal(100, r.Report.Total);
        Assert.Equal("优秀", r.Report.Level);
        Assert.Equal("green", r.Report.LevelColor);
        var card = Assert.Single(r.Recommendations);
        Assert.Equal("ok", card.Severity);
    }

    [Fact]
    public void BadSmartDiskCapsTheScoreAndDropsOkCard()
    {
        var r = Diagnosis.Run(Machine(smart: "Bad"));
        Assert.Equal(59, r.Report.Total);
        Assert.Equal("较差", r.Report.Level);
        Assert.StartsWith("存在需要优先处理的问题", r.Report.Summary);
        Assert.Equal("critical", r.Recommendations[0].Severity);
        Assert.DoesNotContain(r.Recommendations, x => x.Severity == "ok");
        Assert.Contains("SMART 状态异常", r.Report.Dimensions.Single(d => d.Key == "diskHealth").Detail);
    }

    [Fact]
    public void TooLittleDataGivesNoScoreAndIsNotCapped()
    {
        var p = new HardwareProfile { Os = new OsInfo { Eol = true }, EnabledStartupCount = 3 };
        var r = Diagnosis.Run(p);
        Assert.False(r.Report.ScoreAvailable);
        Assert.Equal("数据不足", r.Report.Level);
        Assert.Equal("gray", r.Report.LevelColor);
        Assert.Contains("无法给出可信评分", r.Report.Summary);
        Assert.Contains(r.Recommendations, x => x.Id == "os-eol");
    }

    [Fact]
    public void RuleConditionsEvaluateEveryBranch()
    {
        var facts = new Dictionary<string, object> { ["n"] = 10.0, ["s"] = "HDD", ["b"] = true };
        bool Eval(string json) => DecisionEngine.Matches(
            DecisionEngine.Parse($$"""{"rules":[{"when":{{json}}}]}""").Rules[0].When, facts);

        Assert.True(Eval("""{"fact":"n","op":"==","value":10}"""));
        Assert.True(Eval("""{"fact":"n","op":"!=","value":9}"""));
        Assert.True(Eval("""{"fact":"n","op":">","value":9}"""));
        Assert.False(Eval("""{"fact":"n","op":">","value":10}"""));
        Assert.True(Eval("""{"fact":"n","op":">=","value":10}"""));
        Assert.True(Eval("""{"fact":"n","op":"<","value":11}"""));
        Assert.False(Eval("""{"fact":"n","op":"<=","value":9}"""));
        Assert.True(Eval("""{"fact":"s","op":"==","value":"hdd"}"""));
        Assert.False(Eval("""{"fact":"s","op":"<","value":"SSD"}"""));
        Assert.True(Eval("""{"fact":"b","op":"!=","value":false}"""));
        Assert.False(Eval("""{"fact":"n","op":"==","value":"10"}"""));
        Assert.False(Eval("""{"fact":"missing","op":"!=","value":1}"""));
        Assert.False(Eval("""{"fact":"n","op":"~","value":10}"""));
        Assert.True(Eval("""{"all":[{"fact":"n","op":">","value":1},{"fact":"b","op":"==","value":true}]}"""));
        Assert.False(Eval("""{"all":[{"fact":"n","op":">","value":1},{"fact":"missing","op":"==","value":1}]}"""));
        Assert.True(Eval("""{"any":[{"fact":"missing","op":"==","value":1},{"fact":"s","op":"==","value":"HDD"}]}"""));
        Assert.False(Eval("""{"any":[]}"""));
        Assert.True(Eval("""{"not":{"fact":"missing","op":"==","value":1}}"""));
    }

    [Fact]
    public void RecommendOrdersByPriorityAndHonoursMax()
    {
        var p = Machine(smart: "Caution", freeGB: 20, memUse: 90, temp: 95, eol: true, startups: 30);
        var r = PCCare.Core.Scoring.HealthScorer.Score(p);
        var all = DecisionEngine.Recommend(p, r, 50, max: 20);
        Assert.Equal(["disk-smart-caution", "disk-nearly-full", "os-eol", "cpu-hot", "memory-high", "junk-much", "startup-many"],
            all.Select(x => x.Id));
        Assert.Equal(["disk-smart-caution", "disk-nearly-full"], DecisionEngine.Recommend(p, r, 50, max: 2).Select(x => x.Id));
    }
}
