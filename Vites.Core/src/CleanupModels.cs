namespace Vites.Core;

/// <summary>
/// Bir kategoriyi okumanın sonucu. Dosyaların kendisi okunmaz, yalnız boyutları toplanır.
/// </summary>
public sealed record CleanupMeasurement(string CategoryId, ulong Bytes, int ItemCount, bool Exists)
{
}

/// <summary>
/// Bir kategoriyi temizlemenin sonucu.
/// </summary>
public sealed record CleanupResult(ulong FreedBytes, int MovedCount, int SkippedCount, string? FirstError);
