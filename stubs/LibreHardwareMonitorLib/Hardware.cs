// Stand-in for the LibreHardwareMonitorLib device library (not served by the package registry).
// Only the members SensorReader calls, written from SensorReader. It reports what this OS
// exposes: a CPU whose temperature sensors are the kernel's thermal zones
// (/sys/class/thermal/thermal_zone*/temp), and no hardware where there are none.
// On Windows the real LibreHardwareMonitorLib package takes its place.
namespace LibreHardwareMonitor.Hardware;

public enum HardwareType { Cpu, GpuNvidia, GpuAmd, GpuIntel }

public enum SensorType { Temperature, Load }

public interface ISensor
{
    string Name { get; }
    SensorType SensorType { get; }
    float? Value { get; }
}

public interface IHardware
{
    HardwareType HardwareType { get; }
    IHardware[] SubHardware { get; }
    ISensor[] Sensors { get; }
    void Update();
}

public sealed class Computer
{
    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsMemoryEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }
    public bool IsStorageEnabled { get; set; }
    public bool IsControllerEnabled { get; set; }
    public bool IsNetworkEnabled { get; set; }
    public IList<IHardware> Hardware { get; } = new List<IHardware>();

    public void Open()
    {
        Hardware.Clear();
        if (!IsCpuEnabled) return;
        var zones = Directory.Exists("/sys/class/thermal")
            ? Directory.GetDirectories("/sys/class/thermal", "thermal_zone*").Where(z => File.Exists(Path.Combine(z, "temp"))).ToArray()
            : [];
        if (zones.Length > 0) Hardware.Add(new ThermalCpu(zones.Select(z => new ZoneSensor(z)).ToArray()));
    }

    public void Close() => Hardware.Clear();

    private sealed class ThermalCpu(ISensor[] sensors) : IHardware
    {
        public HardwareType HardwareType => HardwareType.Cpu;
        public IHardware[] SubHardware => [];
        public ISensor[] Sensors => sensors;
        public void Update() { foreach (var s in sensors) ((ZoneSensor)s).Read(); }
    }

    /// <summary>One thermal zone; its name is the zone's type, its value the temp file in millidegrees.</summary>
    private sealed class ZoneSensor(string dir) : ISensor
    {
        public string Name { get; } = File.Exists(Path.Combine(dir, "type")) ? File.ReadAllText(Path.Combine(dir, "type")).Trim() : Path.GetFileName(dir);
        public SensorType SensorType => SensorType.Temperature;
        public float? Value { get; private set; }

        public void Read()
        {
            try { Value = int.Parse(File.ReadAllText(Path.Combine(dir, "temp")).Trim()) / 1000f; }
            catch { Value = null; }
        }
    }
}
