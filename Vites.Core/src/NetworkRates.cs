namespace Vites.Core;

/// <summary>
/// Network throughput over one polling interval. The rate properties are the
/// bytes moved during that interval divided by its duration (see
/// <see cref="SystemMetrics"/>); the totals are the interface's own counters
/// since boot, for reference.
/// </summary>
public sealed record NetworkRates(double InBytesPerSecond, double OutBytesPerSecond, ulong TotalIn, ulong TotalOut);
