namespace Vites.Core;

/// <summary>Bir temizlik kaleminin risk derecesi. Arayüzde renk olarak görünür.</summary>
public enum CleanupRisk
{
    /// <summary>Dosyalar zaten geçici ya da geri alınabilir konumda; ziyanı yoktur.</summary>
    Safe,

    /// <summary>
    /// Caution has no doc of its own; its display title comes only from the default arm of Title.
    /// </summary>
    Caution
}

/// <summary>
/// These titles are the Turkish texts shown for each risk in the interface.
/// </summary>
public static class CleanupRiskExtensions
{
    /// <summary>
    /// Any value other than Safe, including Caution, shows as "Dikkat".
    /// </summary>
    public static string Title(this CleanupRisk risk) => risk switch
    {
        CleanupRisk.Safe => "Güvenli",
        _ => "Dikkat"
    };
}

/// <summary>
/// Temizlik ekranındaki bir satır.
/// </summary>
/// <param name="Id">Motorların kendi dilinde istediği kimlik (<see cref="CleanupScanner.Categories"/>).</param>
/// <param name="Title">Arayüzdeki başlık.</param>
/// <param name="Detail">Ne işe yaradığı; tam olarak gösterilir.</param>
/// <param name="Icon">Segoe MDL2 glifi. <c>\u…</c> çıkışı biçimindedir.</param>
/// <param name="Risk">Kırmızı mı sarı mı.</param>
/// <param name="Mode">Silerken izlediği yol.</param>
/// <param name="Locations">Mümkün olan en az tekrar eden kök dizinler.</param>
/// <param name="OlderThanDays">
/// Verilirse yalnız bu gün sayısından eski dosyalar silinir.
/// </param>
/// <param name="ExcludedNames">
/// Silinmeyecek basit ad eşleşmesi (<c>FileSystemName.MatchesSimpleExpression</c>). Cihaza
/// özel dosyaları paylaşılan klasörlerde tutan önbellekler için gerekir — <c>.kube\cache</c>
/// altındaki <c>.crt/.key/.kubeconfig</c>, hangi küme bağlantısının kurulduğunu gösterir.
/// </param>
public sealed record CleanupCategory(
    string Id,
    string Title,
    string Detail,
    string Icon,
    CleanupRisk Risk,
    CleanupMode Mode,
    IReadOnlyList<string> Locations,
    int? OlderThanDays = null,
    IReadOnlyCollection<string>? ExcludedNames = null)
{
    /// <summary>
    /// Konumları <c>CleanupScanner.Expand</c> ile açar; aynı yolu büyük/küçük harf
    /// farkı gözetmeden yalnız bir kez verir.
    /// </summary>
    public IReadOnlyList<string> ResolvedLocations() => Locations
        .SelectMany(CleanupScanner.Expand)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();
}
