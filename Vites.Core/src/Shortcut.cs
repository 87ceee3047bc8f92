/*
 * Reads the target and arguments of a .lnk shortcut through the WScript.Shell COM object and joins
 * them into one command line, or returns null when the ProgID is unavailable, the target is empty,
 * or the COM call or dynamic binding fails.
 */
using System.Runtime.InteropServices;
using Microsoft.CSharp.RuntimeBinder;

namespace Vites.Core;

/// <summary>
/// Resolves programs started through shell shortcuts (.lnk). WScript.Shell does that work by design.
/// </summary>
internal static class Shortcut
{
    public static string? Target(string lnkPath)
    {
        try
        {
            var type = Type.GetTypeFromProgID("WScript.Shell");
            if (type is null) return null;

            dynamic shell = Activator.CreateInstance(type)!;
            dynamic link = shell.CreateShortcut(lnkPath);

            string target = link.TargetPath ?? "";
            if (target.Length == 0) return null;

            string args = link.Arguments ?? "";
            // A target containing spaces is quoted so a command-line parser can tell where the
            // path ends, as CommandLine.ExecutablePath does for a leading quote.
            string path = target.Contains(' ') ? $"\"{target}\"" : target;
            return args.Length > 0 ? $"{path} {args}" : path;
        }
        catch (Exception e) when (e is COMException or RuntimeBinderException)
        {
            return null;
        }
    }
}
