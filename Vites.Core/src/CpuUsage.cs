namespace Vites.Core;

/// <summary>
/// Processor load over one sampling interval, in percent (0–100). <see cref="System"/> is kernel
/// time without idle; <see cref="PerCore"/> holds one value per logical processor.
/// </summary>
public sealed record CpuUsage(double Total, double User, double System, IReadOnlyList<double> PerCore);
