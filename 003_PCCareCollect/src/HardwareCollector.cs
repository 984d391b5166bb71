/*
 * A HardwareProfile is built from drive info, WMI storage queries, the registry TRIM flag, the
 * operating system WMI class and a sensor reading. Physical disks supply health, model and media
 * type, partitions map them to drive letters, and each fixed, ready drive looks up its letter. The
 * system disk is the collected drive that matches the root of the system directory. Each step
 * catches its own failures, so any part can come back empty without stopping the rest.
 */
using Microsoft.Win32;
using PCCare.Core.Models;

namespace PCCare.Collect;

/// <summary>
/// 体检采集入口：磁盘、内存、系统、CPU 温度。
/// 每一块读不出来就留空（null / 空 / "Unknown"），绝不抛出——评分会把读不出来的维度排除掉。
/// 启动项个数不在这里读，由程序用 StartupManager.List() 填。
/// </summary>
public static class HardwareCollector
{
    // Windows 各版本停止安全更新的日期：每项是「内部版本号低于 Build」的那一档，低于 22000 的是 Windows 10 及更早。
    private static readonly (int Build, DateTime End)[] SupportEnds =
    {
        (22000, new DateTime(2025, 10, 14)), (22621, new DateTime(2023, 10, 10)), (22631, new DateTime(2024, 10, 8)),
        (26100, new DateTime(2025, 11, 11)), (26200, new DateTime(2026, 10, 13)), (int.MaxValue, new DateTime(2027, 10, 12)),
    };

    public static HardwareProfile Collect()
    {
        // TRIM is read once, and the same value is copied to every disk.
        var details = DiskDetails();
        var trim = TrimEnabled();
        var disks = new List<DiskInfo>();
        try
        {
            foreach (var d in DriveInfo.GetDrives())
            {
                try
                {
                    // Only fixed, ready drives are kept; removable, network and optical drives are
                    // skipped.
                    if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
                    // A name like "C:\" becomes "C:" to match the keys that DiskDetails builds.
                    var letter = d.Name.TrimEnd('\\');
                    // A letter with no details leaves x as a default tuple of nulls, which the
                    // fallbacks below turn into "Unknown" and empty strings.
                    details.TryGetValue(letter, out var x);
                    disks.Add(new DiskInfo
                    {
                        Letter = letter,
                        TotalGB = d.TotalSize / 1024.0 / 1024 / 1024,
                        FreeGB = d.AvailableFreeSpace / 1024.0 / 1024 / 1024,
                        Smart = x.Smart ?? "Unknown", Model = x.Model ?? "", MediaType = x.Media ?? "",
                        TrimEnabled = trim,
                    });
                }
                catch { /* 单个盘读不了不影响其他盘 */ }
            }
        }
        catch { }

        var sysLetter = (Path.GetPathRoot(Environment.SystemDirectory) ?? "").TrimEnd('\\');
        var (memory, os) = MemoryAndOs();
        return new HardwareProfile
        {
            Disks = disks,
            SystemDisk = disks.FirstOrDefault(d => sysLetter != "" && d.Letter.Equals(sysLetter, StringComparison.OrdinalIgnoreCase)),
            Memory = memory,
            Os = os,
            Cpu = new CpuInfo { TempC = SensorReader.Read(TimeSpan.FromSeconds(8))?.CpuTempC },
        };
    }

    /// <summary>盘符 → SMART 状态、型号、SSD/HDD。来自 Storage 命名空间，SMART 预警再看 WMI 命名空间。</summary>
    private static Dictionary<string, (string? Smart, string? Model, string? Media)> DiskDetails()
    {
        var result = new Dictionary<string, (string?, string?, string?)>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // 驱动报告「预计故障」的硬盘（需要管理员权限，读不到就只看 HealthStatus）
            var failing = new HashSet<int>();
            try
            {
                var predicted = Wmi.Query("SELECT InstanceName, PredictFailure FROM MSStorageDriver_FailurePredictStatus", Wmi.WmiRoot)
                    .Where(o => o.S("PredictFailure") == "True").Select(o => o.S("InstanceName")).ToList();
                foreach (var dd in Wmi.Query("SELECT Index, PNPDeviceID FROM Win32_DiskDrive"))
                    if (predicted.Any(p => dd.S("PNPDeviceID") != "" && p.StartsWith(dd.S("PNPDeviceID"), StringComparison.OrdinalIgnoreCase)))
                        failing.Add(dd.I("Index"));
            }
            catch { }

            var physical = new Dictionary<int, (string?, string?, string?)>();
            foreach (var pd in Wmi.Query("SELECT DeviceId, FriendlyName, Model, MediaType, HealthStatus FROM MSFT_PhysicalDisk", Wmi.Storage))
            {
                var n = pd.I("DeviceId");
                // A failure prediction overrides HealthStatus. Otherwise 0, 1 and 2 map to
                // Healthy, Caution and Bad, and any other value maps to Unknown.
                var smart = failing.Contains(n) ? "Bad" : pd.I("HealthStatus") switch { 0 => "Healthy", 1 => "Caution", 2 => "Bad", _ => "Unknown" };
                // FriendlyName is preferred, and Model is used only when FriendlyName is a
                // placeholder; if both are placeholders, the model is empty.
                var model = new[] { pd.S("FriendlyName"), pd.S("Model") }.FirstOrDefault(m => !Wmi.IsPlaceholder(m)) ?? "";
                var media = pd.I("MediaType") switch { 3 => "HDD", 4 => "SSD", _ => "" };
                // A later row with the same DeviceId overwrites an earlier one.
                physical[n] = (smart, model, media);
            }
            foreach (var part in Wmi.Query("SELECT DiskNumber, DriveLetter FROM MSFT_Partition", Wmi.Storage))
            {
                var letter = part.S("DriveLetter");
                // DriveLetter 是字符；没分配盘符的分区是 0
                if (letter.Length == 1 && char.IsLetter(letter[0]) && physical.TryGetValue(part.I("DiskNumber"), out var info))
                    result[letter + ":"] = info;
            }
        }
        catch { }
        return result;
    }

    /// <summary>DisableDeleteNotification = 0 表示 TRIM 开着。读不出来按开着算（读不到不等于有问题）。</summary>
    private static bool TrimEnabled()
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\FileSystem");
            // A missing key or value, or a value that is not an int, counts as enabled; only a
            // stored int other than 0 means disabled.
            return k?.GetValue("DisableDeleteNotification") is not int v || v == 0;
        }
        catch { return true; }
    }

    private static (MemoryInfo?, OsInfo?) MemoryAndOs()
    {
        try
        {
            var o = Wmi.First("SELECT Caption, BuildNumber, TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem");
            if (o is null) return (null, null);
            // The value is in kilobytes, e.g. 16,777,216 KB gives a TotalGB of 16.
            var totalKb = o.U("TotalVisibleMemorySize");
            MemoryInfo? mem = totalKb == 0 ? null : new MemoryInfo
            {
                TotalGB = totalKb / 1024.0 / 1024,
                UsagePercent = (totalKb - Math.Min(o.U("FreePhysicalMemory"), totalKb)) * 100.0 / totalKb,
            };
            var build = o.I("BuildNumber");
            // 服务器版的支持周期不同，这里不判断
            var eol = build > 0 && !o.S("Caption").Contains("Server", StringComparison.OrdinalIgnoreCase)
                && SupportEnds.First(s => build < s.Build).End < DateTime.Today;
            // No OsInfo is returned when the build is not positive, so the os.eol fact is absent
            // rather than false.
            return (mem, build > 0 ? new OsInfo { Eol = eol } : null);
        }
        catch { return (null, null); }
    }
}
