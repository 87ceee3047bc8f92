namespace Vites.Core;

/// <summary>Kullanıcıya gösterilen tek bir uyarı: kaynağı, seviyesi, başlığı, açıklaması ve önerilen eylem.</summary>
public sealed record SystemAlert(
    AlertSource Source,
    AlertLevel Level,
    string Lead,
    string Detail,
    AlertAction Action);
