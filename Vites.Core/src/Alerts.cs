using System.Globalization;

namespace Vites.Core;

/// <summary>
/// Sistem durumunu kullanıcıya anlatılan bir cümleye çevirir. Motorların
/// eşiklerini taşıyan tek yer: araç çubuğu, özet kartı ve control listelerinde
/// aynı sınırları şablonda tekrar yazmak yerine buradan okunur.
/// </summary>
public static class Alerts
{
    /// <summary>%80 dolu disk için uyarı, %90 için kritik seviye.</summary>
    public const double DiskWarning = 0.8;

    /// <summary>
    /// The detail texts below write "%10" and "%90" by hand, so they must change together with this
    /// value.
    /// </summary>
    public const double DiskCritical = 0.9;

    /// <summary>Birkaç örneklemdir sürüyorsa işlemci uyarısı; tek sıçrama değil.</summary>
    public const double CpuWarning = 85;

    /// <summary>Şarjda değilken bu yüzdenin altı — makine bırakırsa yakında ölür.</summary>
    public const int BatteryFloor = 20;

    public static AlertLevel? DiskLevel(double usedFraction)
    {
        // Critical is tested first, so 0.95 gives Critical and not Warning; 0.85 gives Warning,
        // and 0.79 gives null.
        if (usedFraction >= DiskCritical) return AlertLevel.Critical;
        if (usedFraction >= DiskWarning) return AlertLevel.Warning;
        return null;
    }

    /// <summary>
    /// Sırayla: disk, bellek, pil, işlemci. Ayrı ayrı görmek yerine hepsini bir liste
    /// olarak geri veririm. <paramref name="sustainedCpu"/> verilirse anlık pike değil
    /// onu yargılar — anlık değer arayüz açılırken sıçrıyor ve uyarıyı havadan geliyor gösteriyordu.
    /// </summary>
    public static IReadOnlyList<SystemAlert> All(SystemSnapshot snapshot, double? sustainedCpu = null)
    {
        var alerts = new List<SystemAlert>();

        if (DiskLevel(snapshot.Disk.UsedFraction) is { } disk)
        {
            alerts.Add(new SystemAlert(
                AlertSource.Disk,
                disk,
                $"Disk %{Percent(snapshot.Disk.UsedFraction * 100)} dolu.",
                disk == AlertLevel.Critical
                    ? $"Boş alan %10'un altında ({Format.Bytes(snapshot.Disk.Available)}); güncellemeler, disk belleği ve geçici dosyalar için yer daraldı."
                    : $"%90'ı geçince güncellemeler, disk belleği ve geçici dosyalar için yer daralır. Kalan: {Format.Bytes(snapshot.Disk.Available)}.",
                AlertAction.Cleanup));
        }

        if (snapshot.Memory.Pressure != MemoryPressure.Normal)
        {
            alerts.Add(new SystemAlert(
                AlertSource.Memory,
                snapshot.Memory.Pressure == MemoryPressure.Critical ? AlertLevel.Critical : AlertLevel.Warning,
                $"Bellek baskısı {DisplayNames.Title(snapshot.Memory.Pressure).ToLower(Turkish)}.",
                "Ağır uygulamaları kapatmak yükü hafifletir.",
                AlertAction.Processes));
        }

        // A null battery never matches the pattern. Exactly 20% while unplugged raises nothing,
        // because the test is strict.
        if (snapshot.Battery is { IsPluggedIn: false } battery && battery.Percentage < BatteryFloor)
        {
            alerts.Add(new SystemAlert(
                AlertSource.Battery,
                AlertLevel.Critical,
                $"Pil %{battery.Percentage.ToString(CultureInfo.InvariantCulture)}.",
                "Şarja takmazsan bilgisayar yakında uyku moduna geçer.",
                AlertAction.None));
        }

        // When sustainedCpu is given, only it is compared to the threshold; otherwise the
        // instantaneous snapshot.Cpu.Total is used.
        if ((sustainedCpu ?? snapshot.Cpu.Total) >= CpuWarning)
        {
            alerts.Add(new SystemAlert(
                AlertSource.Cpu,
                AlertLevel.Warning,
                $"İşlemci yükü %{Percent(sustainedCpu ?? snapshot.Cpu.Total)}.",
                "Yükü hangi sürecin yaptığını Süreçler ekranında görebilirsin.",
                AlertAction.Processes));
        }

        // Higher Level values come first; alerts of equal level keep a fixed order by the Source
        // enum value.
        return alerts
            .OrderByDescending(a => a.Level)
            .ThenBy(a => a.Source)
            .ToList();
    }

    /// <summary>
    /// tr-TR lowercasing turns "I" into dotless "ı", which Turkish titles need.
    /// </summary>
    private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// This floors instead of rounding, so 0.8999 full shows "89" and never reads as the 90%
    /// critical line while still a warning.
    /// </summary>
    private static string Percent(double value) => Math.Floor(value).ToString("0", CultureInfo.InvariantCulture);
}
