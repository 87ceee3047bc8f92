namespace Vites.Core;

/// <summary>Uyarının ağırlığı; büyük değer önce gösterilir.</summary>
public enum AlertLevel
{
    Warning,
    Critical
}

/// <summary>Uyarının kaynağı; aynı seviyedeki uyarılar bu sırayla dizilir.</summary>
public enum AlertSource
{
    Disk,
    Memory,
    Battery,
    Cpu
}

/// <summary>Uyarının önerdiği sayfa.</summary>
public enum AlertAction
{
    None,
    Cleanup,
    Processes
}
