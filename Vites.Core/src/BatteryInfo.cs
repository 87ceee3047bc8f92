using System.Management;
using Vites.Core.Native;

namespace Vites.Core;

/// <summary>
/// Pil durumu. Doluluk ve şarj bilgisi <c>GetSystemPowerStatus</c> üzerinden gelir
/// (masaüstünde de her zaman var); kapasite ve döngü bilgisi ise pil kimyası bilgisinin
/// bulunduğu WMI sınıflarından okunur. Bunlar bazı sistemlerde eksiktir, yokluğu hata
/// sayılmaz.
/// </summary>
public sealed record BatteryInfo(
    int Percentage,
    bool IsCharging,
    bool IsPluggedIn,
    int? CycleCount,
    int? DesignCapacity,
    int? FullChargeCapacity,
    double? PowerWatts,
    int? TimeRemainingMinutes)
{
    /// <summary>Pilin fabrika kapasitesine oranı. Bildirilmediyse <c>null</c>.</summary>
    public double? HealthPercent =>
        DesignCapacity is > 0 and var design && FullChargeCapacity is { } full
            ? Math.Min(100, full / (double)design * 100)
            : null;

    // WMI okuması her örnekleme turunda pahalı. Statik kapasite/döngü değerleri
    // nadiren değişir (5 dk önbellek), güç verisi ise 15 sn önbelleğe alınır.
    private static readonly object CacheLock = new();
    private static (int? Design, int? Full, int? Cycles, DateTime At)? _staticCache;
    private static (bool Charging, double? Watts, DateTime At)? _powerCache;

    public static BatteryInfo? Current()
    {
        if (!NativeMethods.GetSystemPowerStatus(out var status))
        {
            return null;
        }

        // 128 (pil takılı değil) masaüstünde normaldir; bu bir arıza değil,
        // dolayısıyla o makinede pil bölümü hiç görünmeyecek.
        if ((status.BatteryFlag & 128) != 0 || status.BatteryFlag == 255)
        {
            // A flag of 255 means the status is unknown; it is treated like having no battery.
            return null;
        }

        // Values above 100, such as 255 for unknown, become 0, so the percentage always stays in
        // 0–100.
        int percentage = status.BatteryLifePercent > 100 ? 0 : status.BatteryLifePercent;
        // Bit 8 of BatteryFlag marks charging, which is separate from being plugged in.
        bool charging = (status.BatteryFlag & 8) != 0;
        // Only 1 counts as on AC, so an unknown line status (255) is treated as unplugged.
        bool pluggedIn = status.ACLineStatus == 1;

        // BatteryLifeTime is in seconds and negative when unknown. For example, 5400 s gives 90
        // min; the division truncates. There is no estimate while plugged in.
        int? remaining = pluggedIn || status.BatteryLifeTime <= 0
            ? null
            : status.BatteryLifeTime / 60;

        var (design, full, cycles) = StaticData();
        return new BatteryInfo(percentage, charging, pluggedIn, cycles, design, full, CurrentPowerWatts(charging), remaining);
    }

    /// <summary>Değişmeyen pil verisi (kapasite/döngü) — 5 dk önbellek.</summary>
    private static (int? Design, int? Full, int? Cycles) StaticData()
    {
        lock (CacheLock)
        {
            // Null results are cached too, so systems lacking these WMI classes are not queried
            // again for 5 minutes.
            if (_staticCache is { } cached && DateTime.UtcNow - cached.At < TimeSpan.FromMinutes(5))
            {
                return (cached.Design, cached.Full, cached.Cycles);
            }

            var design = WmiInt("BatteryStaticData", "DesignedCapacity");
            var full = WmiInt("BatteryFullChargedCapacity", "FullChargedCapacity");
            var cycles = WmiInt("BatteryCycleCount", "CycleCount");
            _staticCache = (design, full, cycles, DateTime.UtcNow);
            return (design, full, cycles);
        }
    }

    /// <summary>Anlık güç (W, şarj/deşarj) — şarj moduna göre 15 sn önbellek.</summary>
    private static double? CurrentPowerWatts(bool isCharging)
    {
        lock (CacheLock)
        {
            // A change of charge mode skips the cache, because a different property (ChargeRate or
            // DischargeRate) must be read.
            if (_powerCache is { } cached && cached.Charging == isCharging
                && DateTime.UtcNow - cached.At < TimeSpan.FromSeconds(15))
            {
                return cached.Watts;
            }

            var milliwatts = WmiInt("BatteryStatus",
                isCharging ? "ChargeRate" : "DischargeRate");
            // The value is in milliwatts, so 12500 gives 12.5 W. Zero or missing gives null.
            double? watts = milliwatts is > 0 ? milliwatts.Value / 1000.0 : null;
            _powerCache = (isCharging, watts, DateTime.UtcNow);
            return watts;
        }
    }

    private static int? WmiInt(string className, string property)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(@"root\WMI", $"SELECT {property} FROM {className}");
            foreach (ManagementBaseObject entry in searcher.Get())
            {
                using (entry)
                {
                    var value = entry[property];
                    if (value is null)
                    {
                        continue;
                    }

                    // Only the first instance with a positive value below int.MaxValue is
                    // returned; with several batteries the rest are ignored.
                    long number = Convert.ToInt64(value);
                    // Zero, negative and oversized values count as not reported.
                    if (number > 0 && number < int.MaxValue)
                    {
                        return (int)number;
                    }
                }
            }
        }
        catch (ManagementException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        catch (System.Runtime.InteropServices.COMException)
        {
        }

        // A query failure and a missing property look the same to callers: null.
        return null;
    }
}
