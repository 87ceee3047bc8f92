/*
 * Declares the P/Invoke signatures and sequential structures used for memory, CPU, power,
 * topology, process, shell and volume queries, grouped by area. Most callers pass a structure
 * whose first field is its own size, or a buffer they own. The helpers here manage their own
 * memory: QuerySystemInformation grows a pinned buffer for the NT query classes, and
 * UnicodeString.ValueWithin reads strings from that buffer only within its bounds. KnownFolder
 * frees the Shell's string on every path, and VolumeGuid cuts the braced GUID out of a volume
 * name.
 */
using System.Runtime.InteropServices;

namespace Vites.Core.Native;

/// <summary>
/// The Win32 and NT calls Vites.Core makes, with the structures they fill. Layouts are for 64-bit
/// Windows.
/// </summary>
internal static unsafe class NativeMethods
{
    // ---- memory and performance ---------------------------------------------

    [StructLayout(LayoutKind.Sequential)]
    public struct MemoryStatusEx
    {
        /// <summary>
        /// Set to the structure's size before GlobalMemoryStatusEx, as HardwareInfo.TotalMemory
        /// does.
        /// </summary>
        public uint Length;
        public uint MemoryLoad;
        /// <summary>
        /// Bytes of installed physical memory usable by Windows.
        /// </summary>
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);

    /// <summary>Sizes are in pages of <see cref="PageSize"/> bytes.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PerformanceInformation
    {
        /// <summary>
        /// Passed as the size argument as well. The page counts below become bytes when multiplied
        /// by PageSize; e.g. 1000 pages of 4096 bytes are 4096000 bytes.
        /// </summary>
        public uint Size;
        public ulong CommitTotal;
        public ulong CommitLimit;
        public ulong CommitPeak;
        public ulong PhysicalTotal;
        public ulong PhysicalAvailable;
        public ulong SystemCache;
        public ulong KernelTotal;
        public ulong KernelPaged;
        public ulong KernelNonpaged;
        public ulong PageSize;
        public uint HandleCount;
        public uint ProcessCount;
        public uint ThreadCount;
    }

    [DllImport("psapi.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetPerformanceInfo(out PerformanceInformation information, uint size);

    // ---- NtQuerySystemInformation -------------------------------------------

    public const int SystemProcessInformation = 5;
    /// <summary>
    /// Information classes passed as infoClass to QuerySystemInformation.
    /// </summary>
    public const int SystemProcessorPerformanceInformation = 8;
    public const int SystemPageFileInformation = 18;

    /// <summary>
    /// The NTSTATUS for a buffer that is too small; 0 means success.
    /// </summary>
    private const uint StatusInfoLengthMismatch = 0xC0000004;

    [DllImport("ntdll.dll")]
    private static extern uint NtQuerySystemInformation(int infoClass, void* buffer, int length, out int returned);

    /// <summary>
    /// Runs the query into a buffer that grows until the result fits. The buffer is pinned for
    /// good, so pointers the kernel writes into it stay valid. <paramref name="length"/> is the
    /// byte count returned, or 0 when the call fails.
    /// </summary>
    public static byte[] QuerySystemInformation(int infoClass, int initialSize, out int length)
    {
        // A 64-byte floor, so a zero or negative initial size still starts with a usable buffer.
        int size = Math.Max(initialSize, 64);
        while (true)
        {
            // Allocated on the pinned heap, so it never moves after the fixed block ends; entries
            // hold absolute pointers into it, such as UnicodeString.Buffer. Bytes past the
            // returned length are uninitialized.
            var buffer = GC.AllocateUninitializedArray<byte>(size, pinned: true);
            uint status;
            int returned;
            fixed (byte* start = buffer)
            {
                status = NtQuerySystemInformation(infoClass, start, size, out returned);
            }

            if (status == 0)
            {
                // Clamped in case the reported count exceeds the buffer.
                length = Math.Min(returned, size);
                return buffer;
            }

            // Only a buffer that was too small is retried; the process table can grow between
            // calls, so some headroom is added.
            if (status != StatusInfoLengthMismatch || size >= 256 * 1024 * 1024)
            {
                length = 0;
                return buffer;
            }
            // Example: a 64 KiB buffer for which the call reports 200 KiB needed is retried at
            // max(128 KiB, 264 KiB), which is 264 KiB.
            size = Math.Max(size * 2, returned + 64 * 1024);
        }
    }

    /// <summary>UNICODE_STRING: a counted UTF-16 string that points into the returned buffer.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct UnicodeString
    {
        /// <summary>
        /// Length is in bytes, not characters; MaximumLength is the capacity.
        /// </summary>
        public ushort Length;
        public ushort MaximumLength;
        public char* Buffer;

        /// <summary>
        /// The text, read only when it lies wholly inside the <paramref name="length"/> bytes from
        /// <paramref name="start"/>; otherwise an empty string.
        /// </summary>
        public readonly string ValueWithin(byte* start, int length)
        {
            byte* text = (byte*)Buffer;
            // The whole Length bytes from Buffer must fall inside the region. E.g. a string at
            // offset 100 with Length 20 fits a 120-byte region but not a 119-byte one.
            if (Buffer == null || Length == 0 || text < start || text + Length > start + length)
                return "";
            // Length / 2 turns bytes into UTF-16 characters; an odd trailing byte is dropped.
            return new string(Buffer, 0, Length / 2);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SystemProcessInfo
    {
        /// <summary>
        /// Byte offset from this entry to the next, 0 on the last; the process list is walked by
        /// following it.
        /// </summary>
        public uint NextEntryOffset;
        public uint NumberOfThreads;
        public long WorkingSetPrivateSize;
        public uint HardFaultCount;
        public uint NumberOfThreadsHighWatermark;
        public ulong CycleTime;
        /// <summary>
        /// CreateTime, UserTime and KernelTime are 100 ns counts.
        /// </summary>
        public long CreateTime;
        public long UserTime;
        public long KernelTime;
        public UnicodeString ImageName;
        public int BasePriority;
        /// <summary>
        /// The process id sits in a pointer-sized field, so pointer-sized members use nint or nuint
        /// to keep the 64-bit offsets.
        /// </summary>
        public nint UniqueProcessId;
        public nint InheritedFromUniqueProcessId;
        public uint HandleCount;
        public uint SessionId;
        public nuint UniqueProcessKey;
        public nuint PeakVirtualSize;
        public nuint VirtualSize;
        public uint PageFaultCount;
        public nuint PeakWorkingSetSize;
        public ulong WorkingSetSize;
        public nuint QuotaPeakPagedPoolUsage;
        public nuint QuotaPagedPoolUsage;
        public nuint QuotaPeakNonPagedPoolUsage;
        public nuint QuotaNonPagedPoolUsage;
        public nuint PagefileUsage;
        public nuint PeakPagefileUsage;
        public nuint PrivatePageCount;
        public long ReadOperationCount;
        public long WriteOperationCount;
        public long OtherOperationCount;
        public long ReadTransferCount;
        public long WriteTransferCount;
        public long OtherTransferCount;
    }

    /// <summary>Per-processor times in 100 ns units; kernel time includes idle time.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SystemProcessorPerformanceInfo
    {
        /// <summary>
        /// Because kernel time includes idle, busy time over an interval is (kernel + user) − idle;
        /// e.g. deltas of 600 kernel, 300 user and 400 idle give 500 of 900, about 56 %.
        /// </summary>
        public long IdleTime;
        public long KernelTime;
        public long UserTime;
        public long DpcTime;
        public long InterruptTime;
        public uint InterruptCount;
    }

    /// <summary>Sizes are in pages.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SystemPageFileInfo
    {
        /// <summary>
        /// Entries chain by NextEntryOffset like the process list; PageFileName points into the
        /// same buffer, so ValueWithin applies.
        /// </summary>
        public uint NextEntryOffset;
        public uint TotalSize;
        public uint TotalInUse;
        public uint PeakUsage;
        public UnicodeString PageFileName;
    }

    // ---- power --------------------------------------------------------------

    public const int ProcessorInformation = 11;

    /// <summary>
    /// CallNtPowerInformation with ProcessorInformation fills one of these per logical processor,
    /// so the output buffer must be sized for all of them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ProcessorPowerInformation
    {
        public uint Number;
        public uint MaxMhz;
        public uint CurrentMhz;
        public uint MhzLimit;
        public uint MaxIdleState;
        public uint CurrentIdleState;
    }

    /// <summary>
    /// Returns an NTSTATUS, 0 on success; the caller provides the output buffer and its byte
    /// length.
    /// </summary>
    [DllImport("powrprof.dll")]
    public static extern uint CallNtPowerInformation(int level, void* input, uint inputLength, void* output, uint outputLength);

    [StructLayout(LayoutKind.Sequential)]
    public struct SystemPowerStatus
    {
        /// <summary>
        /// A value of 255 in ACLineStatus or BatteryLifePercent means unknown, and -1 in the
        /// lifetime fields likewise.
        /// </summary>
        public byte ACLineStatus;
        public byte BatteryFlag;
        public byte BatteryLifePercent;
        public byte SystemStatusFlag;
        public int BatteryLifeTime;
        public int BatteryFullLifeTime;
    }

    [DllImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetSystemPowerStatus(out SystemPowerStatus status);

    // ---- processor topology -------------------------------------------------

    public const int RelationProcessorCore = 0;

    [StructLayout(LayoutKind.Sequential)]
    public struct LogicalProcessorInformation
    {
        /// <summary>
        /// The two private ulongs fill in for the native union, making the entry 32 bytes on
        /// 64-bit. HardwareInfo divides the reported byte length by this size to count entries.
        /// </summary>
        public nuint ProcessorMask;
        public int Relationship;
        private readonly ulong _union0;
        private readonly ulong _union1;
    }

    /// <summary>
    /// With a null buffer the call fails and sets length to the bytes needed.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetLogicalProcessorInformation(LogicalProcessorInformation* buffer, ref uint length);

    // ---- processes ----------------------------------------------------------

    public const uint PROCESS_TERMINATE = 0x0001;
    /// <summary>
    /// Limited query access is enough for the image name and process times.
    /// </summary>
    public const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    public const uint TOKEN_QUERY = 0x0008;
    public const int TokenUser = 1;

    /// <summary>
    /// Returns IntPtr.Zero on failure; each handle from this call or from OpenProcessToken must be
    /// passed to CloseHandle.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern IntPtr OpenProcess(uint access, [MarshalAs(UnmanagedType.Bool)] bool inheritHandle, int processId);

    /// <summary>
    /// size is in characters: on input the buffer capacity, on output the length written without
    /// the terminator.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool QueryFullProcessImageNameW(IntPtr process, uint flags, char* name, ref uint size);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

    /// <summary>
    /// A buffer that is too small fails and reports the needed length in returned.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetTokenInformation(IntPtr token, int infoClass, void* information, uint length, out uint returned);

    /// <summary>
    /// Values are FILETIME 100 ns counts; creation and exit are points in time, while kernel and
    /// user are durations.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetProcessTimes(IntPtr process, out long creation, out long exit, out long kernel, out long user);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool TerminateProcess(IntPtr process, uint exitCode);

    [DllImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool CloseHandle(IntPtr handle);

    // ---- shell: recycle bin and known folders -------------------------------

    [StructLayout(LayoutKind.Sequential)]
    public struct ShQueryRbInfo
    {
        /// <summary>
        /// Must be set to the structure's size before SHQueryRecycleBinW.
        /// </summary>
        public uint Size;
        public long TotalBytes;
        public long ItemCount;
    }

    /// <summary>
    /// Returns an HRESULT; a null root totals the bins of all drives.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern int SHQueryRecycleBinW(string? rootPath, ref ShQueryRbInfo info);

    /// <summary>
    /// From is a list of paths ended by two null characters, but the marshaler adds only one, so
    /// callers must append an extra '\0'.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct ShFileOpStruct
    {
        public IntPtr Window;
        /// <summary>
        /// Func takes an FO_ value and Flags the 16-bit FOF_ flags.
        /// </summary>
        public uint Func;
        public string From;
        public string? To;
        public ushort Flags;
        /// <summary>
        /// Set by the Shell when some of the operation was cancelled.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public bool AnyOperationsAborted;
        public IntPtr NameMappings;
        public string? ProgressTitle;
    }

    /// <summary>
    /// Returns 0 on success and a nonzero error code otherwise, not an HRESULT.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern int SHFileOperationW(ref ShFileOpStruct operation);

    public static readonly Guid FolderDownloads = new("374DE290-123F-4565-9164-39C4925E467B");

    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath(in Guid id, uint flags, IntPtr token, out IntPtr path);

    /// <summary>The folder's current path, or null when the Shell cannot give one.</summary>
    public static string? KnownFolder(Guid id)
    {
        // The Shell's string is freed on failure too; FreeCoTaskMem ignores a zero pointer.
        if (SHGetKnownFolderPath(id, 0, IntPtr.Zero, out var path) != 0)
        {
            Marshal.FreeCoTaskMem(path);
            return null;
        }
        try
        {
            // Copied into a managed string before the finally block frees the native one.
            return Marshal.PtrToStringUni(path);
        }
        finally
        {
            Marshal.FreeCoTaskMem(path);
        }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetVolumeNameForVolumeMountPointW(string mountPoint, char* volumeName, uint length);

    /// <summary>
    /// The volume's GUID with its braces, as the BitBucket\Volume registry keys are named:
    /// "\\?\Volume{…}\" gives "{…}". Empty when the volume has none.
    /// </summary>
    public static string VolumeGuid(string root)
    {
        // 64 characters hold a "\\?\Volume{GUID}\" name, which is 49 characters plus the null.
        char* name = stackalloc char[64];
        if (!GetVolumeNameForVolumeMountPointW(root, name, 64))
            return "";
        // new string(char*) reads up to the first null, which the call writes.
        string volume = new(name);
        int open = volume.IndexOf('{');
        int close = volume.IndexOf('}', open + 1);
        // Looking for '}' only after '{' ignores stray braces; if either is missing the result is
        // empty. E.g. "\\?\Volume{abc}\" gives "{abc}".
        return open >= 0 && close > open ? volume[open..(close + 1)] : "";
    }
}
