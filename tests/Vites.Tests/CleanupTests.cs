/*
 * Tests CleanupScanner against a fresh temp folder: measuring categories, ranking their largest
 * items, and cleaning them into the recycle bin, plus how vitesctl handles an unknown cleanup id.
 * Each test seeds files with File, builds a category over the folder with Category, and compares
 * the records the scanner returns. Dispose deletes the folder recursively, so items a clean
 * skipped are removed as well.
 */
using Microsoft.Win32;
using Vites.Core;
using Vites.Core.Native;

namespace Vites.Tests;

public class CleanupTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so every test starts with its own empty folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("vites-cleanup").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// Writes a zero-filled file of the given length and backdates its last-write time by daysOld
    /// days; a name with a backslash also creates its subfolder.
    /// </summary>
    private string File(string name, int bytes, int daysOld = 0)
    {
        var path = Path.Combine(_folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllBytes(path, new byte[bytes]);
        System.IO.File.SetLastWriteTime(path, DateTime.Now.AddDays(-daysOld));
        return path;
    }

    /// <summary>
    /// Every category covers only _folder with Safe risk; leaving olderThanDays and excluded null
    /// lets all four top-level items through, as the first measurement shows.
    /// </summary>
    private CleanupCategory Category(CleanupMode mode = CleanupMode.RecycleContents, int? olderThanDays = null, string[]? excluded = null) =>
        new("test", "Deneme", "", "temp", CleanupRisk.Safe, mode, [_folder], olderThanDays, excluded);

    [Fact]
    public void Cleanup_measures_top_level_items_and_lists_the_largest_first()
    {
        File("a.bin", 100);
        File(@"klasor\b.bin", 300);
        File(@"klasor\alt\c.bin", 50);
        File("d.bin", 200, daysOld: 40);
        File("keep.crt", 1000);
        var scanner = new CleanupScanner();

        // The nested folder counts as one item carrying its whole subtree: 100 + (300 + 50) + 200
        // + 1000 = 1650 over a.bin, klasor, d.bin and keep.crt.
        Assert.Equal(new CleanupMeasurement("test", 1650, 4, true), scanner.Measure(Category()));
        // The uppercase exclusion still drops keep.crt, so matching ignores case: 1650 - 1000 =
        // 650 over 3 items.
        Assert.Equal(new CleanupMeasurement("test", 650, 3, true), scanner.Measure(Category(excluded: ["KEEP.CRT"])));
        // Only d.bin, written 40 days back, is older than 30 days.
        Assert.Equal(new CleanupMeasurement("test", 200, 1, true), scanner.Measure(Category(olderThanDays: 30)));
        // Sizes are 1000, 350, 200 and 100, so the top three come back largest first.
        Assert.Equal(["keep.crt", "klasor", "d.bin"],
            scanner.LargestItems(Category(), 3).Select(i => Path.GetFileName(i.Path)));
    }

    [Fact]
    public void Clean_moves_items_to_the_bin_and_reports_what_it_freed()
    {
        File("a.bin", 100);
        File(@"klasor\b.bin", 300);
        var scanner = new CleanupScanner();

        // ShowOnly reports nothing freed and leaves both entries in place.
        Assert.Equal(new CleanupResult(0, 0, 0, null), scanner.Clean(Category(CleanupMode.ShowOnly)));
        Assert.Equal(2, Directory.GetFileSystemEntries(_folder).Length);

        // 100 + 300 = 400 bytes over two moved items, the folder counting as one.
        Assert.Equal(new CleanupResult(400, 2, 0, null), scanner.Clean(Category()));
        Assert.Empty(Directory.GetFileSystemEntries(_folder));
    }

    [Fact]
    public void Clean_skips_an_item_larger_than_the_bins_free_space()
    {
        var root = Path.GetPathRoot(_folder)!;
        // Opens or creates the current user's bin settings key for the temp folder's volume.
        using var volume = Registry.CurrentUser.CreateSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\BitBucket\Volume\" + NativeMethods.VolumeGuid(root));
        try
        {
            // Capacity just over what the bin holds now leaves between 1 and 2 MB free.
            var used = RecycleBin.Capacity(root)!.Value - RecycleBin.FreeSpace(root)!.Value;
            volume.SetValue("MaxCapacity", (int)(used >> 20) + 2, RegistryValueKind.DWord);
            // At 3 MB this file cannot fit into at most 2 MB of free bin space, while the
            // 1000-byte file can.
            File("big.bin", 3 << 20);
            File("small.bin", 1000);

            var result = new CleanupScanner().Clean(Category());

            // Only small.bin is freed; big.bin counts as skipped.
            Assert.Equal((1000UL, 1, 1), (result.FreedBytes, result.MovedCount, result.SkippedCount));
            Assert.StartsWith("Geri Dönüşüm Kutusu doldu.", result.FirstError);
            // A skipped item stays where it was.
            Assert.True(System.IO.File.Exists(Path.Combine(_folder, "big.bin")));
        }
        finally
        {
            // Runs even if an assertion fails, so the capacity override does not outlive the test.
            volume.DeleteValue("MaxCapacity", throwOnMissingValue: false);
        }
    }

    [Fact]
    public void Vitesctl_cleanup_with_an_unknown_id_lists_the_ids_and_exits_64()
    {
        // The unknown id makes the command exit with 64 and list the valid category ids.
        var (output, exitCode) = Vitesctl.Run("cleanup", "yok");
        Assert.Equal(64, exitCode);
        Assert.Contains("Kategoriler: user-temp, crash-dumps", output);
    }
}
