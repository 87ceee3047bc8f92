namespace Vites.Core;

/// <summary>
/// A point-in-time snapshot of physical memory (RAM) and the kernel commit charge
/// (virtual memory the OS reserves for committed pages). All sizes are in bytes.
/// </summary>
/// <remarks>
/// <see cref="Cached"/> is the kernel's "Standby" pool — pages that hold file data but
/// can be reclaimed instantly with no disk IO. It is included in <see cref="Total"/> and
/// is NOT counted as used, so a box "Standby: 14.5 GB, Free: 0" is healthy, not a leak.
/// "Used" is computed after that reclamation.
/// </remarks>
public sealed record MemoryInfo(
    ulong Total,
    ulong Used,
    ulong Available,
    ulong Cached,
    ulong Kernel,
    ulong Compressed,
    ulong CommitUsed,
    ulong CommitLimit,
    ulong SwapUsed,
    ulong SwapTotal,
    MemoryPressure Pressure)
{
    /// <summary>
    /// A zero Total yields 0 instead of NaN. Example: 12 GB used of 16 GB gives 0.75.
    /// </summary>
    public double UsedFraction => Total == 0 ? 0 : (double)Used / Total;

    /// <summary>
    /// A zero CommitLimit yields 0; the ratio is not clamped, so it can exceed 1.
    /// </summary>
    public double CommitFraction => CommitLimit == 0 ? 0 : (double)CommitUsed / CommitLimit;
}
