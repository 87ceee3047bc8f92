using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Vites.Core.Native;
using static Vites.Core.Native.NativeMethods;

namespace Vites.Core;

/// <summary>
/// Walks the process table through the kernel's system information query rather than the
/// managed process API.
///
/// Enumerating through <see cref="System.Diagnostics.Process.GetProcesses"/> opens a handle
/// on every process, and that fails for the critical system processes an administrator most
/// needs to see. The kernel query reads the process table without opening any process.
/// </summary>
public sealed class ProcessMonitor
{
    /// <summary>
    /// The trailing backslash keeps the prefix test in IsSystem from matching a sibling folder such
    /// as C:\Windows2\.
    /// </summary>
    private static readonly string WindowsDir =
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows).TrimEnd('\\') + '\\';

    /// <summary>
    /// Null when no user SID is available, and every process then reports as not owned by the
    /// current user.
    /// </summary>
    private static readonly SecurityIdentifier? CurrentUser =
        WindowsIdentity.GetCurrent().User;

    private Dictionary<int, Times> _previous = [];
    private long _previousAt;

    // Cached between samples. Each of these costs a process boundary crossing
    // per process, and none of them change while a process runs.
    private readonly Dictionary<(int Pid, long CreateTime), Identity> _identities = [];

    /// <summary>Samples every process. The first sample has no CPU figure to report.</summary>
    public IReadOnlyList<RunningProcess> Sample()
    {
        var now = Stopwatch.GetTimestamp();
        var elapsed = _previousAt == 0
            ? TimeSpan.Zero
            : Stopwatch.GetElapsedTime(_previousAt, now);

        // The sum of CPU time over every process is roughly elapsed * processors,
        // because each processor can accumulate a second of CPU time per second.
        var cores = Math.Max(1, System.Environment.ProcessorCount);

        var raw = ReadAll();

        var result = new List<RunningProcess>(raw.Count);
        var times = new Dictionary<int, Times>(raw.Count);
        var seen = new HashSet<(int, long)>();

        foreach (var r in raw)
        {
            if (r.Pid == 0) continue; // System Idle Process accounts for nothing real

            var cpu100ns = r.UserTime + r.KernelTime;
            times[r.Pid] = new Times(cpu100ns, r.CreateTime);

            // Process ids are recycled. A new process that happens to reuse a pid must
            // not inherit the CPU time of the process that died before it.
            var percent = 0.0;
            // A CPU total lower than the stored one reports 0 rather than a negative share.
            if (elapsed.Ticks > 0
                && _previous.TryGetValue(r.Pid, out var prior)
                && prior.CreateTime == r.CreateTime
                && cpu100ns >= prior.CpuTime100ns)
            {
                // Both sides are in 100 ns units, since TimeSpan ticks are 100 ns. Example: 1 s
                // elapsed on 8 cores gives 80,000,000, and a process that used 20,000,000 of CPU
                // time shows 25%.
                percent = Math.Clamp(
                    (double)(cpu100ns - prior.CpuTime100ns) / (elapsed.Ticks * cores) * 100.0, 0, 100);
            }

            var key = (r.Pid, r.CreateTime);
            seen.Add(key);

            // The key includes creation time, so a recycled pid reads its identity afresh. A
            // failed read stays cached like any other until the process exits.
            if (!_identities.TryGetValue(key, out var identity))
            {
                identity = ReadIdentity(r.Pid);
                _identities[key] = identity;
            }

            var name = NameWithoutExtension(r.ImageName, r.Pid);

            result.Add(new RunningProcess(
                Id: r.Pid,
                CreateTime: r.CreateTime,
                Name: name,
                Description: identity.Description,
                Path: identity.Path,
                CpuPercent: percent,
                MemoryBytes: r.PrivateWorkingSet,
                ThreadCount: r.Threads,
                HandleCount: r.Handles,
                SessionId: r.SessionId,
                IsOwnedByCurrentUser: identity.OwnedByCurrentUser,
                IsSystem: IsSystem(r.Pid, r.SessionId, identity.Path),
                KnownService: KnownServices.Lookup(name)));
        }

        // Drop cached identity for processes that have exited, so the map does not grow unbounded.
        foreach (var key in _identities.Keys.Where(k => !seen.Contains(k)).ToList())
            _identities.Remove(key);

        // Replaced wholesale, so pids that exited drop out of the CPU baseline.
        _previous = times;
        _previousAt = now;

        return result;
    }

    private readonly record struct Times(long CpuTime100ns, long CreateTime);

    private sealed record Identity(
        string Path,
        string? Description,
        bool OwnedByCurrentUser);

    /// <summary>
    /// Terminates a process the user has chosen to terminate.
    ///
    /// Identified by pid plus creation time, and the handle is opened for that process
    /// rather than by name, so an image that restarts between selecting it and
    /// confirming does not get the new instance shot.
    /// </summary>
    public static bool Terminate(int pid, long createTime)
    {
        var handle = OpenProcess(PROCESS_TERMINATE | PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (handle == IntPtr.Zero)
            return false;

        try
        {
            if (!GetProcessTimes(handle, out var create, out _, out _, out _))
                return false;

            // A zero expected creation time never matches, so a caller without one cannot
            // terminate anything.
            if (!IsSameProcess(createTime, create))
                return false;

            // The terminated process gets exit code 1.
            return TerminateProcess(handle, 1);
        }
        finally
        {
            CloseHandle(handle);
        }
    }

    // A pid alone cannot say which process was meant, because pids are recycled.
    internal static bool IsSameProcess(long expectedCreateTime, long actualCreateTime) =>
        expectedCreateTime != 0 && expectedCreateTime == actualCreateTime;

    // ---- raw enumeration ---------------------------------------------------

    private readonly record struct RawProcess(
        int Pid,
        string ImageName,
        long CreateTime,
        long UserTime,
        long KernelTime,
        ulong PrivateWorkingSet,
        ulong WorkingSet,
        int Threads,
        int Handles,
        int SessionId);

    /// <summary>
    /// Takes a full process snapshot on each call and returns 0 when no compression process is
    /// listed.
    /// </summary>
    internal static ulong CompressedMemoryBytes()
    {
        foreach (var p in ReadAll())
            if (p.ImageName is "Memory Compression" or "MemCompression")
                return p.WorkingSet;
        return 0;
    }

    private static unsafe List<RawProcess> ReadAll()
    {
        var buf = QuerySystemInformation(SystemProcessInformation, 512 * 1024, out var length);

        var result = new List<RawProcess>(512);
        // A result too short for one entry yields an empty list.
        if (length < sizeof(SystemProcessInfo))
            return result;

        fixed (byte* start = buf)
        {
            var offset = 0;

            // Stops before any entry whose fixed header would run past the returned length.
            while (offset + sizeof(SystemProcessInfo) <= length)
            {
                var info = (SystemProcessInfo*)(start + offset);

                // Negative private working set values are clamped to 0 before the unsigned cast.
                result.Add(new RawProcess(
                    Pid: (int)info->UniqueProcessId,
                    ImageName: info->ImageName.ValueWithin(start, length),
                    CreateTime: info->CreateTime,
                    UserTime: info->UserTime,
                    KernelTime: info->KernelTime,
                    PrivateWorkingSet: (ulong)Math.Max(0, info->WorkingSetPrivateSize),
                    WorkingSet: info->WorkingSetSize,
                    Threads: (int)info->NumberOfThreads,
                    Handles: (int)info->HandleCount,
                    SessionId: (int)info->SessionId));

                // A zero offset marks the last entry.
                if (info->NextEntryOffset == 0)
                    break;

                offset += (int)info->NextEntryOffset;
            }
        }

        return result;
    }

    // ---- identity ----------------------------------------------------------

    private static Identity ReadIdentity(int pid)
    {
        var handle = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        // A process that cannot be opened gets an empty path, no description and no ownership.
        if (handle == IntPtr.Zero)
            return new Identity("", null, false);

        try
        {
            var path = ImagePath(handle);
            var description = Description(path);
            var ownedByCurrentUser = IsCurrentUser(handle);
            return new Identity(path, description, ownedByCurrentUser);
        }
        finally
        {
            CloseHandle(handle);
        }
    }

    private static unsafe string ImagePath(IntPtr process)
    {
        Span<char> buf = stackalloc char[1024];
        uint length = 1024;

        fixed (char* start = buf)
        {
            // length goes in as the buffer size in characters and comes back as the characters
            // written. A longer path makes the call fail and yields an empty string.
            return QueryFullProcessImageNameW(process, 0, start, ref length)
                ? new string(start, 0, (int)length)
                : "";
        }
    }

    /// <summary>
    /// Null for an empty path, a blank description or an unreadable file.
    /// </summary>
    private static string? Description(string path)
    {
        if (path.Length == 0)
            return null;

        try
        {
            var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
            var d = info.FileDescription?.Trim();
            return string.IsNullOrEmpty(d) ? null : d;
        }
        catch (System.IO.FileNotFoundException) { return null; }
        catch (System.IO.IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    private static unsafe bool IsCurrentUser(IntPtr process)
    {
        if (CurrentUser is null || !OpenProcessToken(process, TOKEN_QUERY, out var token))
            return false;

        try
        {
            // TOKEN_USER begins with a pointer to the user SID, read from its first field. If 256
            // bytes are too few, the call fails and the process counts as not owned.
            var buf = stackalloc byte[256];
            if (!GetTokenInformation(token, TokenUser, buf, 256, out _))
                return false;

            var owner = new SecurityIdentifier(*(nint*)buf);
            return owner.Equals(CurrentUser);
        }
        catch (ArgumentException) { return false; }
        finally
        {
            CloseHandle(token);
        }
    }

    /// <summary>
    /// Notepad.EXE becomes Notepad. An empty name shows as System for pid 4, otherwise as "pid
    /// 1234".
    /// </summary>
    private static string NameWithoutExtension(string imageName, int pid)
    {
        if (string.IsNullOrEmpty(imageName))
            return pid == 4 ? "System" : $"pid {pid}";

        return imageName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? imageName[..^4]
            : imageName;
    }

    /// <summary>
    /// An empty path never counts as under the Windows folder, but pid 4 or session 0 still do.
    /// </summary>
    private static bool IsSystem(int pid, int sessionId, string path) =>
        pid == 4
        || sessionId == 0
        || (path.Length > 0 && path.StartsWith(WindowsDir, StringComparison.OrdinalIgnoreCase));
}
