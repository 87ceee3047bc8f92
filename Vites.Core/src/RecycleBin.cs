using System.Runtime.InteropServices;
using Microsoft.Win32;
using Vites.Core.Native;

namespace Vites.Core;

/// <summary>
/// Geri Dönüşüm Kutusu'nun kapasitesi ve dosya taşıma işlemi.
/// </summary>
public static class RecycleBin
{
    /// <summary>
    /// Sürücünün Geri Dönüşüm Kutusu'na ayrılan en çok alan: kütükteki MaxCapacity (MB)
    /// ya da yoksa sürücü boyutunun %4'ü. Sürücü okunamıyorsa, yerel sabit sürücü değilse,
    /// birim kimliği alınamıyorsa ya da NukeOnDelete açıksa <c>null</c> döner.
    /// </summary>
    public static ulong? Capacity(string root)
    {
        if (string.IsNullOrEmpty(root))
        {
            return null;
        }

        // Example: "C:" becomes "C:\" before the drive and volume lookups.
        root = root.EndsWith('\\') ? root : root + "\\";

        DriveInfo driveInfo;
        DriveType type;
        try
        {
            driveInfo = new DriveInfo(root);
            type = driveInfo.DriveType;
        }
        catch (Exception exception) when (exception is IOException or ArgumentException or UnauthorizedAccessException)
        {
            return null;
        }

        string id = NativeMethods.VolumeGuid(root);

        if (!HasRecycleBin(type, id))
        {
            return null;
        }

        using RegistryKey? registry = Registry.CurrentUser.OpenSubKey(
            VolumeKey + id);
        // With NukeOnDelete set, deletes bypass the bin, so this drive is reported as having none.
        if (registry?.GetValue("NukeOnDelete") is int nuke && nuke != 0)
        {
            return null;
        }

        if (registry?.GetValue("MaxCapacity") is int maximum && maximum > 0)
        {
            // MaxCapacity is in megabytes, so 2048 gives 2,147,483,648 bytes.
            return (ulong)maximum * 1024 * 1024;
        }

        try
        {
            // Without a MaxCapacity value, a 1,000,000,000,000-byte drive gets 40,000,000,000
            // bytes.
            return (ulong)(driveInfo.TotalSize * DefaultCapacityFraction);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Sürücü kutuya sahip olabilir mi? Yerel sabit sürücü (<see cref="DriveType.Fixed"/>)
    /// olmalı ve birim kimliği alınmış olmalı.
    /// </summary>
    internal static bool HasRecycleBin(DriveType type, string volumeGuid)
    {
        return type == DriveType.Fixed && !string.IsNullOrEmpty(volumeGuid);
    }

    /// <summary>
    /// Kutunun kapasitesiyle şu anda kapladığı arasındaki fark. <c>null</c> ise bu sürücüde
    /// Geri Dönüşüm Kutusu yoktur (kapalı ya da taşınabilir sürücüyse) ve içindeki dosyaları
    /// oraya taşımak Shell tarafından <b>kalıcı silinir</b>; çağıranlar bu durumda taşımamalıdır.
    /// </summary>
    public static ulong? FreeSpace(string root)
    {
        ulong? limit = Capacity(root);
        if (limit is not { } maximum)
        {
            return null;
        }

        var info = new NativeMethods.ShQueryRbInfo
        {
            Size = (uint)Marshal.SizeOf<NativeMethods.ShQueryRbInfo>()
        };
        // If the query fails, the bin is treated as full, so free space is 0 and every item is
        // skipped.
        ulong used = NativeMethods.SHQueryRecycleBinW(root, ref info) == 0
            ? (ulong)Math.Max(0, info.TotalBytes)
            : maximum;

        // A bin already over its limit gives 0 instead of underflowing.
        return maximum > used ? maximum - used : 0;
    }

    /// <summary>
    /// Dosyayı Geri Dönüşüm Kutusu'na taşır (FOF_ALLOWUNDO). Dosya kullanımdaysa Shell
    /// hata kodu döner ve dosya olduğu yerde kalır. Başarıda <c>null</c>, aksi halde
    /// kullanıcıya gösterilecek neden döner.
    /// </summary>
    public static string? Move(string path)
    {
        // The Shell reads From as a list ending in two nulls. FofAllowUndo is what sends the item
        // to the bin instead of deleting it.
        var operation = new NativeMethods.ShFileOpStruct
        {
            Func = FoDelete,
            From = path + "\0\0",
            Flags = FofAllowUndo | FofSilent |
                    FofNoConfirmation | FofNoErrorUi |
                    FofWantNukeWarning
        };

        int error = NativeMethods.SHFileOperationW(ref operation);
        if (error != 0)
        {
            return $"{Path.GetFileName(path)} taşınamadı (kod 0x{error:X}).";
        }

        // The Shell can return 0 yet report an abort, and that case is treated as a failure.
        return operation.AnyOperationsAborted
            ? $"{Path.GetFileName(path)} taşınması iptal edildi."
            : null;
    }

    private const string VolumeKey =
        @"Software\Microsoft\Windows\CurrentVersion\Explorer\BitBucket\Volume\";

    private const double DefaultCapacityFraction = 0.04;

    private const uint FoDelete = 0x3;

    private const int FofSilent = 0x4;

    private const int FofNoConfirmation = 0x10;

    private const int FofAllowUndo = 0x40;

    private const int FofNoErrorUi = 0x400;

    private const int FofWantNukeWarning = 0x4000;
}
