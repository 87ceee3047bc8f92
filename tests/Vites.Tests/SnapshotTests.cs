/*
 * Tests system metrics, thermal levels, alerts and formatting. The memory and hardware figures are
 * checked against a direct GlobalMemoryStatusEx call, and CPU is sampled twice around a busy loop.
 * Alerts run over synthetic snapshots built by Snapshot and Battery, where only disk use, memory
 * pressure, battery and CPU vary, and Format is checked against fixed Turkish strings.
 */
using System.Runtime.InteropServices;
using Vites.Core;
using Vites.Core.Native;

namespace Vites.Tests;

public class SnapshotTests
{
    [Fact]
    public void Snapshot_reads_real_memory_and_cpu_that_rises_under_load()
    {
        // GlobalMemoryStatusEx requires the structure size in Length before the call.
        var status = new NativeMethods.MemoryStatusEx { Length = (uint)Marshal.SizeOf<NativeMethods.MemoryStatusEx>() };
        Assert.True(NativeMethods.GlobalMemoryStatusEx(ref status));
        var hardware = HardwareInfo.Current();
        Assert.Equal(status.TotalPhys, hardware.MemoryTotal);
        Assert.Equal(Environment.ProcessorCount, hardware.LogicalCores);

        var metrics = new SystemMetrics();
        metrics.Sample();
        // A busy-wait, not Sleep, keeps this thread's core loaded for the whole 700 ms between
        // samples.
        var until = Environment.TickCount64 + 700;
        while (Environment.TickCount64 < until) { }
        var snap = metrics.Sample();

        // One per-core figure per logical core, each within 0 to 100.
        Assert.Equal(hardware.LogicalCores, snap.Cpu.PerCore.Count);
        Assert.All(snap.Cpu.PerCore, core => Assert.InRange(core, 0, 100));
        // One busy core of the machine's cores.
        Assert.InRange(snap.Cpu.Total, 80.0 / hardware.LogicalCores, 100);
        Assert.Equal(status.TotalPhys, snap.Memory.Total);
        Assert.True(snap.Disk.Total > 0);
    }

    [Fact]
    public void Thermal_bands_follow_the_clock_limit()
    {
        (uint Limit, ThermalLevel Level)[] bands =
        [
            (950, ThermalLevel.Nominal), (949, ThermalLevel.Fair), (800, ThermalLevel.Fair),
            (799, ThermalLevel.Serious), (600, ThermalLevel.Serious), (599, ThermalLevel.Critical),
        ];
        // With a 1000 rating, a limit of 950 or more is Nominal, 800 to 949 Fair, 600 to 799
        // Serious, and under 600 Critical.
        Assert.All(bands, b => Assert.Equal(b.Level, SystemMetrics.Thermal(new CpuFrequency(900, 1000, b.Limit))));
        // No rating read means no throttling known.
        Assert.Equal(ThermalLevel.Nominal, SystemMetrics.Thermal(new CpuFrequency(0, 0, 0)));
    }

    /// <summary>
    /// Free disk space is 1000 × (1 - diskUsed), so 0.95 leaves about 50 of 1000 bytes; every other
    /// field is fixed and neutral.
    /// </summary>
    private static SystemSnapshot Snapshot(double diskUsed, MemoryPressure pressure, BatteryInfo? battery, double cpu) => new(
        DateTime.Now,
        new CpuUsage(cpu, cpu, 0, [cpu]),
        new MemoryInfo(100, 50, 50, 0, 0, 0, 0, 0, 0, 0, pressure),
        new DiskInfo(@"C:\", 1000, (ulong)(1000 * (1 - diskUsed))),
        new NetworkRates(0, 0, 0, 0),
        new CpuFrequency(1000, 1000, 1000),
        ThermalLevel.Nominal,
        TimeSpan.Zero,
        new SystemCounts(1, 1, 1),
        battery);

    /// <summary>
    /// Only the charge and the plugged-in flag are set; the remaining battery details stay null.
    /// </summary>
    private static BatteryInfo Battery(int percent, bool plugged) => new(percent, false, plugged, null, null, null, null, null);

    [Fact]
    public void Alerts_put_critical_first_then_source_order_and_respect_thresholds()
    {
        // Critical alerts come first (disk, then battery), followed by warnings in source order
        // (memory, then CPU); disk and memory point to cleanup and processes, while the battery
        // offers no action.
        var alerts = Alerts.All(Snapshot(0.95, MemoryPressure.Warning, Battery(10, false), 90));
        Assert.Equal(
            [(AlertSource.Disk, AlertLevel.Critical, AlertAction.Cleanup), (AlertSource.Battery, AlertLevel.Critical, AlertAction.None),
             (AlertSource.Memory, AlertLevel.Warning, AlertAction.Processes), (AlertSource.Cpu, AlertLevel.Warning, AlertAction.Processes)],
            alerts.Select(a => (a.Source, a.Level, a.Action)));
        Assert.Equal("Bellek baskısı yüksek.", alerts[2].Lead);

        // A sustained figure under the line wins over a spike; 20% unplugged is not below the floor.
        Assert.Empty(Alerts.All(Snapshot(0.79, MemoryPressure.Normal, Battery(20, false), 99), sustainedCpu: 40));
        // A 5% battery raises nothing while plugged in.
        Assert.Empty(Alerts.All(Snapshot(0.5, MemoryPressure.Normal, Battery(5, true), 10)));

        // Critical memory comes before a disk at 85%, which is only a warning; a null battery adds
        // no alert.
        var warning = Alerts.All(Snapshot(0.85, MemoryPressure.Critical, null, 10));
        Assert.Equal([(AlertSource.Memory, AlertLevel.Critical), (AlertSource.Disk, AlertLevel.Warning)],
            warning.Select(a => (a.Source, a.Level)));
        Assert.Equal("Bellek baskısı kritik.", warning[0].Lead);
    }

    [Fact]
    public void Format_writes_turkish_units()
    {
        // Sizes use 1024-based units with a comma decimal: 1536 / 1024 = 1,5 KB, while values
        // under 1024 stay in bytes without decimals.
        Assert.Equal("0 B", Format.Bytes(0));
        Assert.Equal("1023 B", Format.Bytes(1023));
        Assert.Equal("1,5 KB", Format.Bytes(1536));
        Assert.Equal("150 MB", Format.Bytes(150UL << 20));
        Assert.Equal("23,5 GB", Format.Bytes((ulong)(23.5 * (1UL << 30))));
        // The percent sign comes before the number; with zero decimals 7.6 rounds to 8.
        Assert.Equal("%12,3", Format.Percent(12.34));
        Assert.Equal("%8", Format.Percent(7.6, 0));
        Assert.Equal("2,0 KB/sn", Format.Rate(2048));
        // 1000 MHz and above switch to GHz with two decimals.
        Assert.Equal("3,60 GHz", Format.Frequency(3600));
        Assert.Equal("800 MHz", Format.Frequency(800));
        // Durations keep at most two units and drop what is left, so 45.5 minutes shows as 45 dk.
        Assert.Equal("1 g 2 sa", Format.Duration(new TimeSpan(1, 2, 3, 0)));
        Assert.Equal("2 sa 15 dk", Format.Duration(new TimeSpan(2, 15, 0)));
        Assert.Equal("45 dk", Format.Duration(TimeSpan.FromMinutes(45.5)));
    }
}
