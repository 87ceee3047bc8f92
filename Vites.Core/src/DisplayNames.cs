namespace Vites.Core;

/// <summary>UI etiketleri — Core'da tutulur ki DashboardPage ile Alerts aynı soru soruyor
/// olsun, iki ayrı metin tablosu zamanla ıraksar.</summary>
public static class DisplayNames
{
    /// <summary>
    /// Unlisted values, including out-of-range casts, show as Normal.
    /// </summary>
    public static string Title(this MemoryPressure p) => p switch
    {
        MemoryPressure.Warning  => "Yüksek",
        MemoryPressure.Critical => "Kritik",
        _ => "Normal",
    };

    /// <summary>
    /// Same fallback: any unlisted level shows as Normal.
    /// </summary>
    public static string Title(this ThermalLevel t) => t switch
    {
        ThermalLevel.Fair     => "Ilık",
        ThermalLevel.Serious  => "Sıcak",
        ThermalLevel.Critical => "Kritik",
        _ => "Normal",
    };
}
