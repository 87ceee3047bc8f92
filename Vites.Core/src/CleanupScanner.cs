/*
 * Measures and cleans the user-level folders of each cleanup category. Each category resolves to a
 * list of directories. Children lists the filtered top-level entries of each one, and SizeOf gives
 * each entry's recursive byte count. Measure totals those sizes, LargestItems ranks them, and
 * Clean moves entries to the Recycle Bin through RecycleBin.Move. The recycle-bin category has no
 * folders and is measured through a Shell query. Expand turns a path pattern with environment
 * variables and * segments into the directories that exist. Children and Expand share the TopLevel
 * options, and SizeOf uses Recursive.
 */
using System.Runtime.InteropServices;
using Vites.Core.Native;

namespace Vites.Core;

/// <summary>
/// Tanıtılmış temizlik kategorilerini okur. Yönetici gerektirmez.
/// </summary>
public sealed class CleanupScanner
{
    /// <summary>
    /// Geri Dönüşüm Kutusu bir konum değil, kabuk alanıdır. Boyutu Shell üzerinden alınır
    /// ve Vites bu kategoriyi boşaltmaz (geri alınamaz işlemdir).
    /// </summary>
    public const string RecycleBinId = "recycle-bin";

    /// <summary>
    /// Kullanıcının İndirilenler klasörü. Özel bir klasör olarak yeniden konumlandırılmış
    /// olabildiği için Shell'den alınır; Vites bunu yalnızca gösterir, asla taşımaz.
    /// </summary>
    private static string DownloadsFolder() =>
        NativeMethods.KnownFolder(NativeMethods.FolderDownloads)
        ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Downloads");

    /// <summary>
    /// Kategorinin şu anki doluluğunu okur.
    /// </summary>
    public CleanupMeasurement Measure(CleanupCategory category)
    {
        // The recycle-bin category has an empty location list, so it would always measure as
        // missing; it is answered by the Shell query instead.
        if (category.Id == RecycleBinId)
        {
            return MeasureRecycleBin();
        }

        ulong bytes = 0;
        int count = 0;
        // Locations are resolved once, so the same list drives both the loop and the Exists flag.
        IReadOnlyList<string> locations = category.ResolvedLocations();
        // Only top-level entries are counted, so a directory with thousands of files adds 1 to
        // count, while its size is summed recursively.
        foreach (string child in locations.SelectMany(location => Children(location, category)))
        {
            bytes += SizeOf(child);
            count++;
        }

        // Exists means at least one location resolved, even if it is empty: three crash-dump paths
        // with one existing and empty folder give Bytes 0, ItemCount 0, Exists true.
        return new CleanupMeasurement(category.Id, bytes, count, locations.Count > 0);
    }

    /// <summary>
    /// Kategorideki en büyük öğeler; kullanıcı hangi uygulamanın yer kapladığını görsün diye.
    /// </summary>
    public IReadOnlyList<(string Path, ulong Bytes)> LargestItems(CleanupCategory category, int count)
    {
        // Every child is sized before sorting, so the cost is a full scan whatever count is; a
        // count of 0 or less gives an empty list.
        return category.ResolvedLocations()
            .SelectMany(location => Children(location, category))
            .Select(path => (Path: path, Bytes: SizeOf(path)))
            .OrderByDescending(item => item.Bytes)
            .Take(count)
            .ToList();
    }

    private static CleanupMeasurement MeasureRecycleBin()
    {
        // Size must be set to the marshaled struct size before the call; the Shell uses it to
        // recognise the struct.
        var info = new NativeMethods.ShQueryRbInfo
        {
            Size = (uint)Marshal.SizeOf<NativeMethods.ShQueryRbInfo>()
        };
        // A null root asks the Shell for the combined total of the recycle bins on all drives.
        int hr = NativeMethods.SHQueryRecycleBinW(null, ref info);
        // Only an HRESULT of 0 counts as success; any other value gives zero bytes, zero items and
        // Exists false.
        bool ok = hr == 0;
        // TotalBytes is clamped to 0 or more before the unsigned cast, and ItemCount is capped at
        // int.MaxValue so the cast to int cannot wrap.
        return new CleanupMeasurement(
            RecycleBinId,
            ok ? (ulong)Math.Max(0, info.TotalBytes) : 0,
            ok ? (int)Math.Min(int.MaxValue, info.ItemCount) : 0,
            ok);
    }

    /// <summary>
    /// Konumun üst düzey girdileri; dışlanan adlar ve kesim tarihinden yeni olanlar atlanır.
    /// </summary>
    internal static IEnumerable<string> Children(string location, CleanupCategory category)
    {
        // A null exclusion list is treated as empty.
        var excluded = category.ExcludedNames ?? Array.Empty<string>();
        int? olderThan = category.OlderThanDays;
        // The cutoff is local time now minus the given days. With 30 days, only entries last
        // written more than 30 days before this call pass. Without OlderThanDays there is no age
        // filter.
        DateTime? cutoff = olderThan is { } days ? DateTime.Now.AddDays(-days) : null;

        IReadOnlyList<string> entries;
        try
        {
            // The listing is read in full inside the try because an iterator cannot yield from a
            // try that has catch clauses. A missing or unreadable location then yields nothing
            // instead of throwing to the caller.
            entries = Directory.EnumerateFileSystemEntries(location, "*", TopLevel).ToList();
        }
        catch (IOException)
        {
            yield break;
        }
        catch (UnauthorizedAccessException)
        {
            yield break;
        }

        foreach (string child in entries)
        {
            // Exclusions match the entry name only, ignoring case, not the full path.
            if (excluded.Contains(Path.GetFileName(child), StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            if (cutoff is { } cut)
            {
                DateTime changed;
                try
                {
                    // An entry whose timestamp cannot be read is left out, so only entries known
                    // to be old pass the age filter.
                    changed = File.GetLastWriteTime(child);
                }
                catch (IOException)
                {
                    continue;
                }
                catch (UnauthorizedAccessException)
                {
                    continue;
                }

                // An entry written exactly at the cutoff or later counts as recent and is skipped.
                if (changed >= cut)
                {
                    continue;
                }
            }

            yield return child;
        }
    }

    /// <summary>
    /// Öğenin toplam boyutu. Bağlantı noktaları sayılmaz; okunamayan öğeler 0 sayılır.
    /// </summary>
    internal static ulong SizeOf(string path)
    {
        try
        {
            // Attributes are checked first so junctions and symbolic links size as 0; their
            // targets are not counted, not even a second time.
            FileAttributes attributes = File.GetAttributes(path);
            if (attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                return 0;
            }

            if (!attributes.HasFlag(FileAttributes.Directory))
            {
                return (ulong)new FileInfo(path).Length;
            }

            ulong size = 0;
            // Recursive skips reparse points and unreadable folders. A file that vanishes between
            // listing and reading Length raises an IOException, which is caught so that file adds
            // nothing.
            foreach (FileInfo file in new DirectoryInfo(path).EnumerateFiles("*", Recursive))
            {
                try
                {
                    size += (ulong)file.Length;
                }
                catch (IOException)
                {
                }
            }

            return size;
        }
        catch (IOException)
        {
            // When the item itself cannot be read, it counts as 0, so a measurement comes out low
            // rather than failing.
            return 0;
        }
        catch (UnauthorizedAccessException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Yolu genişletip her joker karakteri açar. Ortam değişkeni çözülmüyorsa atlanır.
    /// </summary>
    internal static IEnumerable<string> Expand(string pattern)
    {
        // A blank pattern resolves to no directory.
        if (string.IsNullOrWhiteSpace(pattern))
        {
            yield break;
        }

        string expanded = Environment.ExpandEnvironmentVariables(pattern);
        // ExpandEnvironmentVariables leaves unknown variables unchanged, so any remaining % drops
        // the pattern instead of producing a literal folder such as %FOO%.
        if (expanded.Contains('%'))
        {
            yield break;
        }

        // The pattern is split on backslashes, and the first part is taken as the root. For
        // ...\Chrome\User Data\*\Cache, the fixed parts are appended in turn, * becomes every
        // profile folder under User Data, and Cache is appended to each of them.
        string[] parts = expanded.Split('\\');
        var current = new List<string> { parts[0] + "\\" };
        // Empty parts from doubled or trailing backslashes are ignored.
        foreach (string part in parts.Skip(1).Where(p => p.Length > 0))
        {
            var next = new List<string>();
            foreach (string directory in current)
            {
                // A part without * is appended without checking that it exists; existence is
                // tested once at the end.
                if (part.Contains('*'))
                {
                    try
                    {
                        // Wildcards match directories only. A parent that is missing or unreadable
                        // silently drops that branch.
                        next.AddRange(Directory.EnumerateDirectories(directory, part, TopLevel));
                    }
                    catch (IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
                else
                {
                    next.Add(Path.Combine(directory, part));
                }
            }

            current = next;
        }

        foreach (string directory in current)
        {
            // Only existing directories that are not reparse points are returned, so a link never
            // becomes a cleanup location.
            if (Directory.Exists(directory) &&
                !new DirectoryInfo(directory).Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                yield return directory;
            }
        }
    }

    /// <summary>
    /// Lists one level only, skipping reparse points and entries that cannot be accessed; Children
    /// and Expand use it.
    /// </summary>
    private static readonly EnumerationOptions TopLevel = new()
    {
        AttributesToSkip = FileAttributes.ReparsePoint,
        IgnoreInaccessible = true,
        RecurseSubdirectories = false
    };

    /// <summary>
    /// Same filters as TopLevel but descends into subfolders; SizeOf uses it.
    /// </summary>
    private static readonly EnumerationOptions Recursive = new()
    {
        AttributesToSkip = FileAttributes.ReparsePoint,
        IgnoreInaccessible = true,
        RecurseSubdirectories = true
    };

    /// <summary>
    /// Temizlik. Yönetici gerektirmez; dosyalar silinmez, <see cref="RecycleBin.Move"/>
    /// üzerinden Geri Dönüşüm Kutusu'na taşınır. Bir dosya taşınamıyorsa (kilitli, yetkisiz)
    /// atlanır ve sayım buna göre yapılır.
    /// </summary>
    public CleanupResult Clean(CleanupCategory category)
    {
        // Any mode other than RecycleContents returns an all-zero result without touching the
        // disk.
        if (category.Mode != CleanupMode.RecycleContents)
        {
            return new CleanupResult(0, 0, 0, null);
        }

        ulong freed = 0;
        int moved = 0;
        int skipped = 0;
        string? firstError = null;

        // Bir sürücü dolduktan sonra yeniden denenmez; onlarca başarısız Shell çağrısı beklemektir.
        var freeByDrive = new Dictionary<string, ulong?>(StringComparer.OrdinalIgnoreCase);
        foreach (string location in category.ResolvedLocations())
        {
            // For example, a location under C:\Users gives the root C:\. A location with no root
            // becomes "", for which FreeSpace finds no bin.
            string drive = Path.GetPathRoot(location) ?? "";
            // The free space is queried once per drive. Later locations on the same drive reuse
            // the running value, which drops as items are moved.
            if (!freeByDrive.TryGetValue(drive, out ulong? free))
            {
                free = RecycleBin.FreeSpace(drive);
                freeByDrive[drive] = free;
            }

            if (free is null)
            {
                // Geri Dönüşüm Kutusu yok ya da kapalı. Taşıyınca Shell dosyayı KALICI silerdi; temizlemeyiz.
                firstError ??= $"{drive} sürücüsünde Geri Dönüşüm Kutusu yok ya da kapalı; dosyalar kalıcı silineceği için Vites temizlemiyor.";
                // Items on a drive without a bin are only counted as skipped, not sized or moved.
                // ??= keeps only the first error message.
                skipped += Children(location, category).Count();
                continue;
            }

            // The listing is copied before any moves so the loop does not enumerate a folder it is
            // changing.
            foreach (string child in Children(location, category).ToList())
            {
                // The size is read before the move, since the path is gone afterwards.
                ulong bytes = SizeOf(child);

                // Taşınan her öğe kutuda yer kaplar; kalan alan taşınan boyut kadar düşer.
                if (bytes > freeByDrive[drive]!.Value)
                {
                    // Oversized items are skipped, not treated as the end of the loop. With 500 MB
                    // free and items of 300, 250 and 100 MB, the first moves (200 MB left), the
                    // second is skipped, and the third moves (100 MB left).
                    skipped++;
                    firstError ??= "Geri Dönüşüm Kutusu doldu. Kutuyu boşaltıp yeniden temizlersen kalan öğeler de taşınır.";
                    continue;
                }

                string? error = RecycleBin.Move(child);
                // Success needs both no Shell error and the path actually gone. A zero return with
                // the item still present counts as skipped with the in-use message.
                if (error is null && !File.Exists(child) && !Directory.Exists(child))
                {
                    freed += bytes;
                    moved++;
                    // bytes was checked to be no more than the free space above, so this
                    // subtraction cannot underflow.
                    freeByDrive[drive] = freeByDrive[drive]!.Value - bytes;
                }
                else
                {
                    skipped++;
                    firstError ??= error ?? Path.GetFileName(child) + " kullanımda.";
                }
            }
        }

        // FreedBytes is the sum of the pre-move sizes, so reparse points moved as items add 0.
        return new CleanupResult(freed, moved, skipped, firstError);
    }

    /// <summary>
    /// Temizlenen kategoriler ve açıklamaları.
    /// </summary>
    public static IReadOnlyList<CleanupCategory> Categories { get; } = new[]
    {
        new CleanupCategory(
            "user-temp",
            "Geçici dosyalar",
            "%TEMP% klasörü. Kurulum artıkları ve uygulamaların unuttuğu dosyalar. Kullanımda olanlar atlanır.",
            "temp",
            CleanupRisk.Safe,
            CleanupMode.RecycleContents,
            new[] { "%TEMP%" }),

        new CleanupCategory(
            "crash-dumps",
            "Çökme dökümleri",
            "Çöken uygulamaların bellek dökümleri ve Windows hata raporları. Bir sorunu araştırmıyorsan gereksizdir.",
            "bug",
            CleanupRisk.Safe,
            CleanupMode.RecycleContents,
            new[]
            {
                @"%LOCALAPPDATA%\CrashDumps",
                @"%LOCALAPPDATA%\Microsoft\Windows\WER\ReportArchive",
                @"%LOCALAPPDATA%\Microsoft\Windows\WER\ReportQueue"
            }),

        new CleanupCategory(
            "browser-cache",
            "Tarayıcı önbellekleri",
            "Chrome, Edge, Brave ve Firefox'un sayfa ve kod önbellekleri. Oturumlara ve geçmişe dokunmaz. Tarayıcı açıkken kilitli dosyalar atlanır.",
            "globe",
            CleanupRisk.Safe,
            CleanupMode.RecycleContents,
            new[]
            {
                @"%LOCALAPPDATA%\Google\Chrome\User Data\*\Cache",
                @"%LOCALAPPDATA%\Google\Chrome\User Data\*\Code Cache",
                @"%LOCALAPPDATA%\Google\Chrome\User Data\*\GPUCache",
                @"%LOCALAPPDATA%\Microsoft\Edge\User Data\*\Cache",
                @"%LOCALAPPDATA%\Microsoft\Edge\User Data\*\Code Cache",
                @"%LOCALAPPDATA%\Microsoft\Edge\User Data\*\GPUCache",
                @"%LOCALAPPDATA%\BraveSoftware\Brave-Browser\User Data\*\Cache",
                @"%LOCALAPPDATA%\BraveSoftware\Brave-Browser\User Data\*\Code Cache",
                @"%LOCALAPPDATA%\Mozilla\Firefox\Profiles\*\cache2"
            }),

        new CleanupCategory(
            "shader-cache",
            "Gölgelendirici önbellekleri",
            "DirectX, NVIDIA ve AMD'nin derlenmiş gölgelendiricileri. Oyunlar ilk açılışta yeniden derler; birkaç saniye takılma olabilir.",
            "gpu",
            CleanupRisk.Safe,
            CleanupMode.RecycleContents,
            new[]
            {
                @"%LOCALAPPDATA%\D3DSCache",
                @"%LOCALAPPDATA%\NVIDIA\DXCache",
                @"%LOCALAPPDATA%\NVIDIA\GLCache",
                @"%LOCALAPPDATA%\AMD\DxCache",
                @"%LOCALAPPDATA%\AMD\DxcCache",
                @"%LOCALAPPDATA%\AMD\GLCache"
            }),

        new CleanupCategory(
            "vscode-cache",
            "VS Code önbellekleri",
            "Editörün çizim ve eklenti önbellekleri. Ayarlara ve eklentilere dokunmaz.",
            "code",
            CleanupRisk.Safe,
            CleanupMode.RecycleContents,
            new[]
            {
                @"%APPDATA%\Code\Cache",
                @"%APPDATA%\Code\CachedData",
                @"%APPDATA%\Code\CachedExtensionVSIXs",
                @"%APPDATA%\Code\Code Cache",
                @"%APPDATA%\Code\GPUCache"
            }),

        new CleanupCategory(
            "npm",
            "npm önbelleği",
            @"%LOCALAPPDATA%\npm-cache. Paketler sonraki kurulumda yeniden indirilir.",
            "package",
            CleanupRisk.Safe,
            CleanupMode.RecycleContents,
            new[] { @"%LOCALAPPDATA%\npm-cache\_cacache" }),

        new CleanupCategory(
            "js-pm",
            "Yarn ve pnpm önbelleği",
            "Diğer JavaScript paket yöneticilerinin indirme önbellekleri.",
            "package",
            CleanupRisk.Safe,
            CleanupMode.RecycleContents,
            new[]
            {
                @"%LOCALAPPDATA%\Yarn\Cache",
                @"%USERPROFILE%\.yarn\berry\cache",
                @"%LOCALAPPDATA%\pnpm\store",
                @"%LOCALAPPDATA%\pnpm-cache"
            }),

        new CleanupCategory(
            "pip",
            "pip önbelleği",
            "Python paket indirmeleri.",
            "python",
            CleanupRisk.Safe,
            CleanupMode.RecycleContents,
            new[] { @"%LOCALAPPDATA%\pip\cache" }),

        new CleanupCategory(
            "nuget-http",
            "NuGet indirme önbelleği",
            "NuGet'in HTTP önbelleği. Kurulu paketlere dokunmaz.",
            "package",
            CleanupRisk.Safe,
            CleanupMode.RecycleContents,
            new[]
            {
                @"%LOCALAPPDATA%\NuGet\v3-cache",
                @"%LOCALAPPDATA%\NuGet\plugins-cache"
            }),

        new CleanupCategory(
            "gradle",
            "Gradle önbelleği",
            "İndirilen bağımlılıklar ve derleme önbelleği. Sonraki derlemede yeniden indirilir.",
            "package",
            CleanupRisk.Safe,
            CleanupMode.RecycleContents,
            new[] { @"%USERPROFILE%\.gradle\caches" }),

        new CleanupCategory(
            "nuget-packages",
            "NuGet paketleri",
            "Tüm .NET projelerinin ortak paket klasörü. Silinirse her proje paketlerini yeniden indirir; yalnızca gösterilir.",
            "package",
            CleanupRisk.Caution,
            CleanupMode.ShowOnly,
            new[] { @"%USERPROFILE%\.nuget\packages" }),

        new CleanupCategory(
            "old-downloads",
            "Eski indirmeler",
            "İndirilenler klasöründe 30 günden uzun süredir değişmemiş öğeler. Vites bunları taşımaz, yalnızca gösterir.",
            "download",
            CleanupRisk.Caution,
            CleanupMode.ShowOnly,
            new[] { DownloadsFolder() },
            OlderThanDays: 30),

        new CleanupCategory(
            RecycleBinId,
            "Geri Dönüşüm Kutusu",
            "Geri Dönüşüm Kutusu'ndaki dosyalar hâlâ disk kullanır. Boşaltmak için masaüstündeki simgeyi kullan.",
            "recycle",
            CleanupRisk.Caution,
            CleanupMode.ShowOnly,
            Array.Empty<string>())
    };
}
