namespace Vites.Core;

/// <summary>
/// Bir temizlik kategorisinin silerken izlediği yol.
/// </summary>
public enum CleanupMode
{
    /// <summary>İçindekiler Geri Dönüşüm Kutusu'na taşınır.</summary>
    RecycleContents,

    /// <summary>Yalnızca boyutu gösterilir; hiçbir şey taşınmaz.</summary>
    ShowOnly
}
