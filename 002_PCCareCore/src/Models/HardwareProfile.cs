/*
 * These are plain data holders for the collected machine profile. Unknown parts stay null, empty
 * or "Unknown", so scoring and rule facts can leave them out. EnabledStartupCount is the only
 * member set after construction.
 */
namespace PCCare.Core.Models;

/// <summary>体检采集到的硬件画像。读不出来的部分保持 null / 空 / "Unknown"，由评分排除。</summary>
public sealed class HardwareProfile
{
    public List<DiskInfo> Disks { get; init; } = new();
    public MemoryInfo? Memory { get; init; }
    public CpuInfo? Cpu { get; init; }
    public OsInfo? Os { get; init; }
    /// <summary>系统盘所在的那块硬盘；读不出来为 null。</summary>
    public DiskInfo? SystemDisk { get; init; }
    /// <summary>由程序用 StartupManager.List() 填入。</summary>
    public int EnabledStartupCount { get; set; }
}

public sealed class DiskInfo
{
    public required string Letter { get; init; }
    public double TotalGB { get; init; }
    public double FreeGB { get; init; }
    /// <summary>
    /// Returns 0 when TotalGB is not positive instead of dividing by zero, e.g. 50 GB free of 200
    /// GB gives 25.
    /// </summary>
    public double FreePercent => TotalGB > 0 ? FreeGB / TotalGB * 100 : 0;
    /// <summary>Healthy | Caution | Bad | Unknown</summary>
    public string Smart { get; init; } = "Unknown";
    public string Model { get; init; } = "";
    /// <summary>SSD | HDD，读不出来为空。</summary>
    public string MediaType { get; init; } = "";
    /// <summary>
    /// An empty MediaType counts as not SSD.
    /// </summary>
    public bool IsSsd => MediaType == "SSD";
    /// <summary>
    /// The collector copies one machine-wide TRIM setting into every disk.
    /// </summary>
    public bool TrimEnabled { get; init; }
}

public sealed class MemoryInfo
{
    public double TotalGB { get; init; }
    public double UsagePercent { get; init; }
}

public sealed class CpuInfo
{
    public double? TempC { get; init; }
}

public sealed class OsInfo
{
    /// <summary>已停止安全更新。</summary>
    public bool Eol { get; init; }
}
