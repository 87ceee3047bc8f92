namespace Vites.Core;

/// <summary>Tek bir ölçüm anı — tüm metriklerin aynı zaman diliminden.</summary>
public sealed record SystemSnapshot(
    DateTime Timestamp,
    CpuUsage Cpu,
    MemoryInfo Memory,
    DiskInfo Disk,
    NetworkRates Network,
    CpuFrequency Frequency,
    ThermalLevel Thermal,
    TimeSpan Uptime,
    SystemCounts Counts,
    BatteryInfo? Battery);
