using System.Globalization;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace Vites.App.Theme;

/// <summary>Kadran: uygulamanın açık ve koyu renk paleti, eşyazımlı yazı yüzü ve Türkçe büyük harf.</summary>
public static class Kadran
{
    public enum Token
    {
        Bg, Surface, Raised, Line, Faint, Muted, Content, Fg, Ink, InkSoft,
        Signal, Accent, Amber, Cyan, Info, Ok, Warn, Crit,
    }

    // Token sırasıyla, 0xRRGGBB.
    private static readonly uint[] Dark =
    [
        0x0F1113, 0x171A1E, 0x22262B, 0x2B3036, 0x3A4048, 0x8B939C, 0xBAC1C9, 0xECEFF2, 0x9AA2AB, 0xE2E6EA,
        0xFF8A3D, 0x4CC38A, 0xF0B43C, 0x3EC1D3, 0x5B9CF0, 0x3FBF7F, 0xE9B23B, 0xEF5350,
    ];

    private static readonly uint[] Light =
    [
        0xF4F5F7, 0xFFFFFF, 0xE9ECEF, 0xE1E4E8, 0xC9CED4, 0x6B737C, 0x3D444C, 0x15181B, 0x5F6770, 0x1F2328,
        0xE8641B, 0x1E9E62, 0xC98A0B, 0x0E93A6, 0x2F6FD0, 0x1F9D5C, 0xC88A06, 0xD93A36,
    ];

    private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");
    private static ElementTheme? _chosen;

    /// <summary>--theme ile seçilen tema; seçilmediyse sistemin teması. Diyaloglar da bunu alır.</summary>
    public static ElementTheme Current
    {
        get => _chosen ?? (Application.Current.RequestedTheme == ApplicationTheme.Light ? ElementTheme.Light : ElementTheme.Dark);
        set => _chosen = value == ElementTheme.Default ? null : value;
    }

    public static FontFamily Mono { get; } = new("Cascadia Mono, Consolas");

    public static Brush Brush(Token token, double opacity = 1) =>
        new SolidColorBrush(Color((Current == ElementTheme.Light ? Light : Dark)[(int)token], opacity));

    public static string Upper(string text) => text.ToUpper(Turkish);

    /// <summary>
    /// Sistem vurgu rengi yerine her temada Signal konur; vurgulu düğme, anahtar ve onay kutusu
    /// paletle aynı renge bürünür. Denetimler kurulmadan önce çağrılır.
    /// </summary>
    public static void Install(ResourceDictionary resources)
    {
        foreach (var (theme, palette) in new[] { ("Light", Light), ("Dark", Dark) })
        {
            var accent = new ResourceDictionary();
            foreach (var key in new[] { "", "Light1", "Light2", "Light3", "Dark1", "Dark2", "Dark3" })
                accent["SystemAccentColor" + key] = Color(palette[(int)Token.Signal], 1);
            resources.ThemeDictionaries[theme] = accent;
        }
    }

    private static Windows.UI.Color Color(uint rgb, double opacity) => ColorHelper.FromArgb(
        (byte)Math.Round(255 * Math.Clamp(opacity, 0, 1)), (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
}
