/*
 * Gathers host-wide readings into one SystemSnapshot. Sample calls the static readers for memory,
 * disk, frequency, counts and battery, and two instance samplers for CPU and network. The samplers
 * keep their last raw reading in fields and report the difference against it, so the first call on
 * an instance reports zero rates. Compressed-memory size is cached in a static field shared by
 * every instance and guarded by a lock. The thermal level is derived from the frequency reading
 * rather than from a sensor.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Vites.Core.Native;

namespace Vites.Core;

/// <summary>
/// Host-wide readings. CPU and network are computed from the delta between successive
/// calls, so poll this on a fixed interval.
/// </summary>
public sealed partial class SystemMetrics
{
    /// <summary>
    /// Cumulative tick counts for one core; SampleCpu treats Kernel as including Idle, so Total
    /// also counts idle time.
    /// </summary>
    private readonly record struct CpuTicks(long Idle, long Kernel, long User)
    {
        public long Total => Kernel + User;
    }

    private static readonly object CompressedLock = new();

    private CpuTicks[]? _previousCpu;
    private (ulong Received, ulong Sent, long At)? _previousNet;
    /// <summary>
    /// Static, so all instances share one cached value; it is only read or written under
    /// CompressedLock.
    /// </summary>
    private static (ulong Bytes, long At)? _compressed;

    /// <summary>All domains in one pass; the samplers each manage their own deltas.</summary>
    public SystemSnapshot Sample()
    {
        var memory = Memory();
        // Frequency is read once and passed to Thermal, so the reported level always matches the
        // reported frequencies.
        var frequency = Frequency();
        return new(
            DateTime.Now,
            SampleCpu(),
            memory,
            Disk(),
            SampleNetwork(),
            frequency,
            Thermal(frequency),
            TimeSpan.FromMilliseconds(Environment.TickCount64),
            Counts(),
            BatteryInfo.Current());
    }

    private CpuUsage SampleCpu()
    {
        var ticks = ReadCpuTicks();
        var previous = _previousCpu;
        // Stored before the checks below, so the next call compares against this reading even when
        // this one returns zeros.
        _previousCpu = ticks;

        // The first call, or a change in core count, gives zero usage with a per-core array sized
        // to the current count.
        if (previous is null || previous.Length != ticks.Length || ticks.Length == 0)
            return new(0, 0, 0, new double[ticks.Length]);

        var cores = new double[ticks.Length];
        double user = 0, kernel = 0;
        for (int i = 0; i < ticks.Length; i++)
        {
            long deltaTotal = ticks[i].Total - previous[i].Total;
            // A core with no elapsed ticks is skipped and stays at 0 in cores.
            if (deltaTotal <= 0) continue;

            double userPct = (ticks[i].User - previous[i].User) * 100.0 / deltaTotal;
            // Kernel time minus idle time is kernel busy time. Example: user delta 20, kernel
            // delta 60, idle delta 40, total 80 gives user 25%, kernel (60−40)/80 = 25%, core 50%.
            long busy = ticks[i].Kernel - previous[i].Kernel - (ticks[i].Idle - previous[i].Idle);
            double kernelPct = Math.Max(0, busy) * 100.0 / deltaTotal;

            user += userPct;
            kernel += kernelPct;
            cores[i] = Math.Clamp(userPct + kernelPct, 0, 100);
        }

        // Dividing by every core averages skipped cores in as zero.
        double n = ticks.Length;
        return new(
            Math.Clamp((user + kernel) / n, 0, 100),
            user / n,
            kernel / n,
            cores);
    }

    public static MemoryInfo Memory()
    {
        var status = new NativeMethods.MemoryStatusEx
        {
            Length = (uint)Marshal.SizeOf<NativeMethods.MemoryStatusEx>()
        };
        NativeMethods.GlobalMemoryStatusEx(ref status);

        ulong total = status.TotalPhys;
        // Clamping avail to total keeps total − avail from underflowing.
        ulong avail = Math.Min(status.AvailPhys, total);

        ulong cached = 0;
        ulong kernel = 0;
        ulong committed = 0;
        ulong commitLimit = 0;

        // If this call fails, cache, kernel and commit figures stay 0, commitFraction becomes 0,
        // and pressure rests on availability alone.
        if (NativeMethods.GetPerformanceInfo(out var perf, (uint)Marshal.SizeOf<NativeMethods.PerformanceInformation>()))
        {
            ulong pageSize = perf.PageSize;
            cached = perf.SystemCache * pageSize;
            kernel = perf.KernelTotal * pageSize;
            committed = perf.CommitTotal * pageSize;
            commitLimit = perf.CommitLimit * pageSize;
        }

        var (pageUsed, pageTotal) = PageFile();

        ulong inUse = total - avail;
        double availFraction = total == 0 ? 1 : (double)avail / total;
        double commitFraction = commitLimit == 0 ? 0 : (double)committed / commitLimit;

        // Example: 16 GiB total with 1.6 GiB available gives 0.10, which is Warning unless commit
        // exceeds 95%, which would make it Critical.
        var pressure = availFraction < 0.05 || commitFraction > 0.95 ? MemoryPressure.Critical
            : availFraction < 0.15 || commitFraction > 0.85 ? MemoryPressure.Warning
            : MemoryPressure.Normal;

        return new(total, inUse, avail, cached, kernel,
            CompressedMemory(), committed, commitLimit, pageUsed, pageTotal, pressure);
    }

    /// <summary>Summing the compressed store is a scan, so the result is cached for ten seconds.</summary>
    private static ulong CompressedMemory()
    {
        lock (CompressedLock)
        {
            long now = Environment.TickCount64;
            // TickCount64 is in milliseconds, so a value younger than 10,000 ms is reused.
            if (_compressed is { } cached && now - cached.At < 10_000)
                return cached.Bytes;

            ulong bytes = ProcessMonitor.CompressedMemoryBytes();
            _compressed = (bytes, now);
            return bytes;
        }
    }

    private static unsafe (ulong Used, ulong Total) PageFile()
    {
        var info = NativeMethods.QuerySystemInformation(
            NativeMethods.SystemPageFileInformation, 4096, out int count);
        // count is treated as a byte length; fewer bytes than one entry means no page file and (0,
        // 0).
        if (count < sizeof(NativeMethods.SystemPageFileInfo))
            return (0, 0);

        // Page counts convert with the system page size.
        ulong pageSize = (ulong)Environment.SystemPageSize;
        ulong used = 0, total = 0;
        fixed (byte* buffer = info)
        {
            int offset = 0;
            // Entries are chained by NextEntryOffset; the walk stops at a zero offset or when the
            // next entry would run past count.
            while (offset + sizeof(NativeMethods.SystemPageFileInfo) <= count)
            {
                var entry = (NativeMethods.SystemPageFileInfo*)(buffer + offset);
                used += entry->TotalInUse * pageSize;
                total += entry->TotalSize * pageSize;

                if (entry->NextEntryOffset == 0) break;
                offset += (int)entry->NextEntryOffset;
            }
        }
        return (used, total);
    }

    public static DiskInfo Disk(string? root = null)
    {
        // By default the drive holding the system directory is measured.
        root ??= Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\";

        // DriveInfo throws for drives that are unavailable or inaccessible.
        try
        {
            var drive = new DriveInfo(root);
            return new(drive.RootDirectory.FullName, (ulong)drive.TotalSize, (ulong)drive.AvailableFreeSpace);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Failure returns the requested root with zero sizes instead of throwing.
            return new(root, 0, 0);
        }
    }

    private static (ulong Received, ulong Sent) ReadNetworkTotals()
    {
        ulong received = 0, sent = 0;

        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Only adapters that are up are summed, and loopback and tunnel adapters are left out.
            if (nic.OperationalStatus != OperationalStatus.Up) continue;
            if (nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                continue;

            try
            {
                var stats = nic.GetIPStatistics();
                // Negative counters are clamped to 0 before the cast to ulong.
                received += (ulong)Math.Max(0, stats.BytesReceived);
                sent += (ulong)Math.Max(0, stats.BytesSent);
            }
            catch (NetworkInformationException)
            {
                // Adapters that refuse the query are skipped.
            }
        }

        return (received, sent);
    }

    private NetworkRates SampleNetwork()
    {
        var (received, sent) = ReadNetworkTotals();
        long now = Stopwatch.GetTimestamp();

        var previous = _previousNet;
        // As with CPU, the new totals are stored before any early return.
        _previousNet = (received, sent, now);

        if (previous is not { } last)
            return new(0, 0, received, sent);

        double elapsed = Stopwatch.GetElapsedTime(last.At, now).TotalSeconds;
        if (elapsed <= 0)
            return new(0, 0, received, sent);

        // Counters reset on adapter reconnect; clamp rather than report a negative rate.
        ulong rx = received >= last.Received ? received - last.Received : 0;
        ulong tx = sent >= last.Sent ? sent - last.Sent : 0;

        // Example: 5,000,000 bytes received over 2.0 s gives 2,500,000 bytes per second.
        return new(rx / elapsed, tx / elapsed, received, sent);
    }

    public static unsafe CpuFrequency Frequency()
    {
        int cpus = Math.Max(1, Environment.ProcessorCount);
        // One entry per logical processor, with at least one so the buffer is never empty.
        var info = new NativeMethods.ProcessorPowerInformation[cpus];
        uint status;
        fixed (NativeMethods.ProcessorPowerInformation* buffer = info)
        {
            status = NativeMethods.CallNtPowerInformation(
                NativeMethods.ProcessorInformation, null, 0,
                buffer, (uint)(cpus * sizeof(NativeMethods.ProcessorPowerInformation)));
        }

        // Any nonzero status from CallNtPowerInformation returns all zeros.
        if (status != 0)
            return new(0, 0, 0);

        ulong current = 0, max = 0, limit = 0;
        foreach (var core in info)
        {
            current += core.CurrentMhz;
            max += core.MaxMhz;
            limit += core.MhzLimit;
        }
        // Each figure is the integer average across CPUs; for example cores at 3000 and 2001 MHz
        // report 2500.
        return new((uint)(current / (ulong)cpus), (uint)(max / (ulong)cpus), (uint)(limit / (ulong)cpus));
    }

    /// <summary>
    /// Thresholds are checked from highest down; for example a LimitFraction of 0.85 gives Fair and
    /// 0.50 gives Critical.
    /// </summary>
    internal static ThermalLevel Thermal(CpuFrequency f) =>
        f.LimitFraction is >= 0.95 ? ThermalLevel.Nominal
        : f.LimitFraction is >= 0.80 ? ThermalLevel.Fair
        : f.LimitFraction is >= 0.60 ? ThermalLevel.Serious
        : ThermalLevel.Critical;

    public static SystemCounts Counts()
    {
        // A failed call reports zero processes, threads and handles.
        if (!NativeMethods.GetPerformanceInfo(out var info, (uint)Marshal.SizeOf<NativeMethods.PerformanceInformation>()))
            return new(0, 0, 0);

        return new((int)info.ProcessCount, (int)info.ThreadCount, (int)info.HandleCount);
    }
}
