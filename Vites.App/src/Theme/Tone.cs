using Vites.App.Controls.Gauges;
using Vites.Core;
using static Vites.App.Theme.Kadran;

namespace Vites.App.Theme;

/// <summary>Ölçümden renge: yük bölgeleri, disk eşikleri, uyarı, bellek baskısı ve ısı düzeyi.</summary>
public static class Tone
{
    /// <summary>Çubuk dolgusu, <see cref="Zones.Load"/> ile: %60'a kadar Fg, %85'e kadar Warn, üstü Crit.</summary>
    public static Token Fill(double fraction) => Zones.ColorAt(Zones.Load, fraction * 100, Token.Fg) ?? Token.Fg;

    /// <summary>Aynı eşikler, ama sakin bölge durum çipinde Ok okunur.</summary>
    public static Token Status(double fraction) => Fill(fraction) switch { Token.Fg => Token.Ok, var tone => tone };

    public static Token ForAlert(AlertLevel level) => level == AlertLevel.Critical ? Token.Crit : Token.Warn;

    public static Token ForPressure(MemoryPressure pressure) => pressure switch
    {
        MemoryPressure.Critical => Token.Crit,
        MemoryPressure.Warning => Token.Warn,
        _ => Token.Ok,
    };

    /// <summary>Alerts.DiskWarning ve DiskCritical eşikleri.</summary>
    public static Token DiskStatus(double usedFraction) => Alerts.DiskLevel(usedFraction) is { } level ? ForAlert(level) : Token.Ok;

    public static Token DiskFill(double usedFraction) => Alerts.DiskLevel(usedFraction) is { } level ? ForAlert(level) : Token.Fg;

    /// <summary>Panodaki ısı kadranının bantları.</summary>
    public static Token ForThermal(ThermalLevel level) => level switch
    {
        ThermalLevel.Fair => Token.Warn,
        ThermalLevel.Serious => Token.Signal,
        ThermalLevel.Critical => Token.Crit,
        _ => Token.Ok,
    };
}
