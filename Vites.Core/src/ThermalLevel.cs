namespace Vites.Core;

/// <summary>
/// How far the processor clock is held below its rating (<see cref="CpuFrequency.LimitFraction"/>);
/// the bands are set in <see cref="SystemMetrics.Thermal"/>.
/// </summary>
public enum ThermalLevel
{
    Nominal,
    Fair,
    Serious,
    Critical
}
