/*
 * Maps Windows' own process image names to a Turkish title, a one-line description and a flag
 * saying whether ending the process is harmless. The table is a fixed dictionary built once with a
 * case-insensitive ordinal comparer. Lookup is a plain read of it, so callers get null for any
 * name not listed.
 */
namespace Vites.Core;

/// <summary>Windows'un tanınmış bir süreci: Türkçe adı, ne işe yaradığı ve kapatmanın zararsız olup olmadığı.</summary>
public sealed record KnownService(string Title, string Detail, bool SafeToKill);

/// <summary>
/// Windows'un kendi süreçleri, uzantısız görüntü adına göre (büyük/küçük harf fark etmez).
/// <see cref="KnownService.SafeToKill"/> yalnızca kapatılınca Windows'un yeniden başlattığı ya da
/// hiçbir şey kaybettirmeyen süreçlerde açıktır.
/// </summary>
public static class KnownServices
{
    /// <summary>
    /// Keys are image names without ".exe", so a name passed with its extension misses.
    /// OrdinalIgnoreCase makes "Explorer" and "explorer" find the same entry. There are 29 entries,
    /// and SafeToKill is true for 8 of them, each one whose description says it restarts. Index
    /// initializers assign through the indexer, so a repeated key would replace the earlier entry
    /// rather than throw. The dictionary is only read after its initializer.
    /// </summary>
    private static readonly Dictionary<string, KnownService> Table = new(StringComparer.OrdinalIgnoreCase)
    {
        ["System"] = new("Windows çekirdeği", "Sürücüler ve çekirdek iş parçacıkları burada çalışır.", false),
        ["Registry"] = new("Kayıt defteri", "Kayıt defterini bellekte tutan çekirdek süreci.", false),
        ["Memory Compression"] = new("Bellek sıkıştırma", "Sıkıştırılmış bellek sayfalarını tutar.", false),
        ["smss"] = new("Oturum yöneticisi", "Windows oturumlarını başlatır.", false),
        ["csrss"] = new("İstemci/sunucu çalışma zamanı", "Pencereler ve konsollar için gerekir; kapanırsa Windows çöker.", false),
        ["wininit"] = new("Windows başlatıcısı", "Açılışta sistem servislerini başlatır; kapanırsa Windows çöker.", false),
        ["winlogon"] = new("Oturum açma", "Oturum açma, kilit ekranı ve Ctrl+Alt+Del.", false),
        ["services"] = new("Servis denetleyicisi", "Tüm Windows servislerini başlatır ve durdurur.", false),
        ["lsass"] = new("Yerel güvenlik yetkilisi", "Parolaları ve oturum açmayı doğrular; kapanırsa Windows yeniden başlar.", false),
        ["svchost"] = new("Servis barındırıcısı", "Birden çok Windows servisini çalıştırır.", false),
        ["fontdrvhost"] = new("Yazı tipi sürücüsü", "Yazı tiplerini çizer.", false),
        ["dwm"] = new("Masaüstü pencere yöneticisi", "Ekrandaki pencereleri birleştirir.", false),
        ["explorer"] = new("Windows Gezgini", "Görev çubuğu, Başlat menüsü ve dosya pencereleri.", false),
        ["sihost"] = new("Kabuk altyapısı", "Bildirimler ve görev çubuğu hizmetleri.", false),
        ["spoolsv"] = new("Yazdırma biriktiricisi", "Yazıcı kuyruğunu yönetir.", false),
        ["MsMpEng"] = new("Microsoft Defender", "Virüs ve tehdit koruması.", false),
        ["audiodg"] = new("Ses motoru", "Ses efektlerini ve karıştırmayı yapar; kapatılırsa Windows yeniden başlatır.", true),
        ["ctfmon"] = new("Metin girişi", "Klavye düzenleri ve yazma yardımı.", false),
        ["taskhostw"] = new("Görev barındırıcısı", "Zamanlanmış görevleri çalıştırır.", false),
        ["conhost"] = new("Konsol penceresi", "Komut satırı pencerelerini çizer; kapanırsa o pencere kapanır.", false),
        ["RuntimeBroker"] = new("Çalışma zamanı aracısı", "Mağaza uygulamalarının izinlerini denetler; gerekince yeniden açılır.", true),
        ["SearchHost"] = new("Windows Arama", "Başlat menüsündeki arama; gerekince yeniden açılır.", true),
        ["SearchIndexer"] = new("Arama dizini", "Dosyaları aramak için dizinler.", false),
        ["StartMenuExperienceHost"] = new("Başlat menüsü", "Başlat menüsünü çizer; kapatılırsa yeniden açılır.", true),
        ["ShellExperienceHost"] = new("Kabuk deneyimi", "Saat, takvim ve bildirim açılır pencereleri; kapatılırsa yeniden açılır.", true),
        ["TextInputHost"] = new("Dokunmatik klavye", "Emoji paneli ve dokunmatik klavye; gerekince yeniden açılır.", true),
        ["dllhost"] = new("COM vekili", "Küçük resimler gibi COM işlerini yürütür; gerekince yeniden açılır.", true),
        ["WmiPrvSE"] = new("WMI sağlayıcısı", "Sistem bilgisi sorgularını yanıtlar; gerekince yeniden açılır.", true),
        ["SecurityHealthService"] = new("Windows Güvenliği", "Güvenlik durumunu izler.", false),
    };

    /// <summary>The entry for a process name without its extension, or null for an unknown one.</summary>
    public static KnownService? Lookup(string name) =>
        Table.TryGetValue(name, out var service) ? service : null;
}
