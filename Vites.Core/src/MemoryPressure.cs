namespace Vites.Core;

/// <summary>Bellek baskısı; eşikler <see cref="SystemMetrics.Memory"/> içinde.</summary>
public enum MemoryPressure
{
    Normal,
    Warning,
    Critical
}
