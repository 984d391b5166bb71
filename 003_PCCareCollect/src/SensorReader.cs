/*
 * Reads CPU temperature, CPU total load and GPU temperature through LibreHardwareMonitor, opening
 * a Computer with only CPU and GPU enabled and closing it after each read. Read runs ReadCore on a
 * thread-pool task and waits up to the given timeout; on timeout it returns null while the
 * background read is left running. ReadCore updates every hardware item, then hands CPU items to
 * ReadCpu and GPU items to FirstTemp. The static LastError is shared by both paths and holds a
 * diagnostic message whenever a read fails or no CPU temperature is found.
 */
namespace PCCare.Collect;

/// <summary>
/// LibreHardwareMonitorLib 传感器读取：进程内随用随关。
/// </summary>
internal static class SensorReader
{
    public sealed record Snapshot(double? CpuTempC, double? CpuLoadPercent, double? GpuTempC);

    public static string? LastError { get; private set; }

    public static Snapshot? Read(TimeSpan timeout)
    {
        // Cleared first so a message left by an earlier call is not reported for this one.
        LastError = null;
        var task = Task.Run(ReadCore);
        try
        {
            if (!task.Wait(timeout))
            {
                LastError = $"超时（超过 {timeout.TotalSeconds:0} 秒），传感器驱动可能卡住";
                return null;
            }
            // The fallback text is used only if ReadCore produced no message of its own.
            if (task.Result == null && LastError == null) LastError = "返回空结果";
            return task.Result;
        }
        catch (Exception e)
        {
            // A failure surfacing from Wait or Result arrives wrapped in an AggregateException, so
            // that type name is what gets recorded.
            LastError = e.GetType().Name + "：" + e.Message;
            return null;
        }
    }

    private static Snapshot? ReadCore()
    {
        LibreHardwareMonitor.Hardware.Computer? computer = null;
        try
        {
            computer = new LibreHardwareMonitor.Hardware.Computer
            {
                IsCpuEnabled = true,          // 温度/负载靠这个
                IsGpuEnabled = true,          // 显卡温度
                IsMemoryEnabled = false,      // 只要 CPU+GPU
                IsMotherboardEnabled = false,
                IsStorageEnabled = false,
                IsControllerEnabled = false,
                IsNetworkEnabled = false,
            };
            computer.Open();

            // Reset after Open so the shared LastError starts empty for this pass.
            LastError = null;

            double? cpuTemp = null, cpuLoad = null, gpuTemp = null;
            var seenHw = 0;
            var seenSensors = 0;
            // Despite its name, this counts every temperature sensor on every hardware item, not
            // just package sensors.
            var packageTemps = 0;
            var cpuTypes = new List<string>();
            var cpuTempNames = new List<string>();

            foreach (var hw in computer.Hardware)
            {
                seenHw++;
                cpuTypes.Add(hw.HardwareType.ToString());
                // Each item and its sub-hardware are updated before their sensors are read, so the
                // values are current.
                hw.Update();
                foreach (var sh in hw.SubHardware) sh.Update();

                foreach (var s in hw.Sensors)
                {
                    seenSensors++;
                    if (s.SensorType == LibreHardwareMonitor.Hardware.SensorType.Temperature)
                        packageTemps++;
                    if (hw.HardwareType == LibreHardwareMonitor.Hardware.HardwareType.Cpu
                        && s.SensorType == LibreHardwareMonitor.Hardware.SensorType.Temperature)
                        cpuTempNames.Add($"{s.Name}={s.Value?.ToString("0.#") ?? "null"}");
                }

                switch (hw.HardwareType)
                {
                    case LibreHardwareMonitor.Hardware.HardwareType.Cpu:
                        (cpuTemp, cpuLoad) = ReadCpu(hw, cpuTemp, cpuLoad);
                        break;
                    case LibreHardwareMonitor.Hardware.HardwareType.GpuNvidia:
                    case LibreHardwareMonitor.Hardware.HardwareType.GpuAmd:
                    case LibreHardwareMonitor.Hardware.HardwareType.GpuIntel:
                        // The ??= keeps the first GPU that yields a valid temperature.
                        gpuTemp ??= FirstTemp(hw);
                        break;
                }
            }

            // The message lists the hardware types and the CPU temperature names with their
            // values, to show why no value was picked.
            if (cpuTemp is null)
                LastError =
                    $"驱动已加载但没取到 CPU 温度（硬件 {seenHw} 个：{string.Join("/", cpuTypes)}；温度传感器 {packageTemps} 个）。" +
                    $"CPU 温度传感器：[{string.Join("，", cpuTempNames)}]";
            // Fields can still be null here; a missing CPU temperature is reported through
            // LastError, not through a null snapshot.
            return new Snapshot(cpuTemp, cpuLoad, gpuTemp);
        }
        catch (Exception e)
        {
            LastError = e.GetType().Name + "：" + e.Message;
            return null;
        }
        finally { try { computer?.Close(); } catch { } }
    }

    /// <summary>
    /// CPU：温度优先认 Package/Tctl/CPU，负载只认 Total；没取到温度时退到第一个有效温度。
    /// </summary>
    private static (double?, double?) ReadCpu(
        LibreHardwareMonitor.Hardware.IHardware hw, double? temp, double? load)
    {
        foreach (var s in hw.Sensors)
        {
            var raw = s.Value;
            // Sensors with no current value are skipped.
            if (raw is not { } rawVal) continue;
            var v = (double)rawVal;
            if (s.SensorType == LibreHardwareMonitor.Hardware.SensorType.Temperature)
            {
                // The first named sensor wins, in sensor order. For example, with Core #1=55 and
                // CPU Package=61.24 the temperature becomes 61.2. The "CPU" match is broad and can
                // catch other sensor names.
                if (s.Name.Contains("Package", StringComparison.OrdinalIgnoreCase) ||
                    s.Name.Contains("Tctl", StringComparison.OrdinalIgnoreCase) ||
                    s.Name.Contains("CPU", StringComparison.OrdinalIgnoreCase))
                    temp ??= Math.Round(v, 1);
            }
            else if (s.SensorType == LibreHardwareMonitor.Hardware.SensorType.Load)
            {
                // Load is rounded to a whole percent, so 37.6 becomes 38.
                if (s.Name.Contains("Total", StringComparison.OrdinalIgnoreCase))
                    load ??= Math.Round(v, 0);
            }
        }

        // If no name matched, this falls back to the first plausible temperature.
        temp ??= FirstTemp(hw);
        return (temp, load);
    }

    private static double? FirstTemp(LibreHardwareMonitor.Hardware.IHardware hw)
    {
        foreach (var s in hw.Sensors)
        {
            // Bounds are exclusive, so a reading of exactly 0 or 125 is skipped and the scan
            // continues.
            if (s.SensorType != LibreHardwareMonitor.Hardware.SensorType.Temperature) continue;
            var raw = s.Value;
            if (raw is not { } rawVal) continue;
            var v = (double)rawVal;
            // 范围过滤：只取 0~125 °C 之间的读数
            if (v > 0 && v < 125) return Math.Round(v, 1);
        }
        // Null means this item had no temperature strictly between 0 and 125.
        return null;
    }
}
