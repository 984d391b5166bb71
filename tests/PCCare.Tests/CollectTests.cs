using PCCare.Collect;
using PCCare.Core;
using Xunit;

namespace PCCare.Tests;

public class CollectTests
{
    [Fact]
    public void CollectReadsFixedDrivesAndLeavesTheRestUnknown()
    {
        var p = HardwareCollector.Collect();
        var fixedCount = DriveInfo.GetDrives().Count(d => d.DriveType == DriveType.Fixed && d.IsReady);
        Assert.Equal(fixedCount, p.Disks.Count);
        Assert.All(p.Disks, d => Assert.True(d.TotalGB > 0 && d.FreeGB <= d.TotalGB));
        if (!OperatingSystem.IsWindows())
        {
            Assert.All(p.Disks, d => Assert.Equal("Unknown", d.Smart));
            Assert.Null(p.Memory);
            Assert.Null(p.Os);
            Assert.False(Diagnosis.Run(p).Report.Dimensions.Single(d => d.Key == "diskHealth").Known);
        }

        var r = Diagnosis.Run(p);
        Assert.Equal(p.Disks.Count > 0, r.Report.Dimensions.Single(d => d.Key == "diskSpace").Known);
    }
}
