/*
 * Collects a one-time description of the machine. The model comes from the BIOS manufacturer and
 * product, the processor name from the first processor's registry key, core counts from the
 * runtime and kernel32, physical memory from GlobalMemoryStatusEx, and a Windows version string
 * from the registry. Every registry read goes through Read, which yields an empty string for a
 * missing key or a non-string value. The string joins drop empty parts, so absent fields leave no
 * stray spaces.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Vites.Core.Native;

namespace Vites.Core;

/// <summary>
/// Makinenin değişmeyen kimliği: ad, model, işlemci, çekirdekler, bellek ve Windows sürümü.
/// Kayıt defterinden ve kernel32'den okunur; WMI'ya dayanmaz.
/// </summary>
public sealed record HardwareInfo(
    string HostName,
    string Model,
    string Chip,
    int PhysicalCores,
    int LogicalCores,
    ulong MemoryTotal,
    string OsVersion)
{
    public static HardwareInfo Current()
    {
        string manufacturer = Read(@"HARDWARE\DESCRIPTION\System\BIOS", "SystemManufacturer");
        string product = Read(@"HARDWARE\DESCRIPTION\System\BIOS", "SystemProductName");
        // Floored at 1; it also stands in for the physical count when CountPhysicalCores gives 0.
        int logical = Math.Max(1, Environment.ProcessorCount);
        return new HardwareInfo(
            Environment.MachineName,
            string.Join(' ', new[] { manufacturer, product }.Where(s => s.Length > 0)),
            Read(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString"),
            CountPhysicalCores() is > 0 and var cores ? cores : logical,
            logical,
            TotalMemory(),
            ReadOsVersion());
    }

    private static string ReadOsVersion()
    {
        const string key = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        string name = Read(key, "ProductName");
        string build = Read(key, "CurrentBuildNumber");
        // Windows 11 keeps "Windows 10" in ProductName; its builds start at 22000.
        if (int.TryParse(build, out int number) && number >= 22000)
            name = name.Replace("Windows 10", "Windows 11");
        string display = Read(key, "DisplayVersion");
        // Name, display version and "(derleme build)" in that order; an empty build drops the
        // parenthesis.
        return string.Join(' ', new[] { name, display, build.Length > 0 ? $"(derleme {build})" : "" }.Where(s => s.Length > 0));
    }

    private static ulong TotalMemory()
    {
        // Length must hold the structure's size before the call; on failure the total is 0.
        var status = new NativeMethods.MemoryStatusEx { Length = (uint)Marshal.SizeOf<NativeMethods.MemoryStatusEx>() };
        return NativeMethods.GlobalMemoryStatusEx(ref status) ? status.TotalPhys : 0;
    }

    private static unsafe int CountPhysicalCores()
    {
        uint length = 0;
        // This first call with a null buffer only reports the needed byte length; its false return
        // is expected and ignored.
        NativeMethods.GetLogicalProcessorInformation(null, ref length);
        // Integer division drops any partial entry; a length of 0 gives 0 cores.
        int count = (int)length / sizeof(NativeMethods.LogicalProcessorInformation);
        if (count == 0) return 0;

        var entries = new NativeMethods.LogicalProcessorInformation[count];
        fixed (NativeMethods.LogicalProcessorInformation* buffer = entries)
        {
            if (!NativeMethods.GetLogicalProcessorInformation(buffer, ref length)) return 0;
        }
        // One RelationProcessorCore entry per physical core; e.g. 8 such entries among the cache
        // and package entries give 8.
        return entries.Count(e => e.Relationship == NativeMethods.RelationProcessorCore);
    }

    private static string Read(string key, string name)
    {
        using var subKey = Registry.LocalMachine.OpenSubKey(key);
        // Trimmed; a missing key or a non-string value gives an empty string.
        return (subKey?.GetValue(name) as string)?.Trim() ?? "";
    }
}
