namespace Vites.Core;

/// <summary>
/// The program behind a process's command line. A service path is <c>&lt;exe&gt; &lt;args&gt;</c>
/// with no quotes when the exe has no spaces, so the process image name can't tell you where
/// the exe ends — only string matching can.
/// </summary>
public static class CommandLine
{
    private static readonly string[] Extensions = [".exe", ".com", ".bat", ".cmd", ".lnk"];

    public static string ExecutablePath(string command)
    {
        string expanded = Environment.ExpandEnvironmentVariables(command.Trim());
        if (expanded.Length == 0) return "";

        string path;
        if (expanded.StartsWith('"'))
        {
            int close = expanded.IndexOf('"', 1);
            // An empty pair of quotes or a missing closing quote falls back to stripping the
            // quotes.
            path = close > 1 ? expanded[1..close] : expanded.Trim('"');
        }
        else
        {
            // A command may mix paths: the exe itself carries the launcher's arguments, and a
            // passed-through program is a prefix of those arguments too. The program is the
            // command's first path (a word ending at an argument boundary); only a command
            // that isn't a path at all falls back to its first word.
            string? first = null;
            foreach (var ext in Extensions)
            {
                // The trailing space ties the match to an argument boundary: "C:\Tools\a.exe run"
                // gives "C:\Tools\a.exe".
                int end = expanded.IndexOf(ext + " ", StringComparison.OrdinalIgnoreCase);
                if (end < 0 && expanded.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
                    end = expanded.Length - ext.Length;
                // A match at position zero has no file name before the extension, so it is not
                // taken as a path. The earliest match across all extensions wins.
                if (end > 0 && (first is null || end + ext.Length < first.Length))
                    first = expanded[..(end + ext.Length)];
            }
            path = first ?? (expanded.Contains(' ') ? expanded[..expanded.IndexOf(' ')] : expanded);
        }

        // Service SCMs store kernel-style device paths.
        if (path.StartsWith(@"\??\", StringComparison.Ordinal))
            path = path[4..];
        if (path.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase))
            path = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + path[11..];

        if (!Path.IsPathRooted(path))
        {
            // Bare exe names are resolved against System32.
            var inSystem = Path.Combine(Environment.SystemDirectory, path);
            // A bare name that is not found in System32 gives an empty string.
            if (!File.Exists(inSystem)) return "";
            path = inSystem;
        }
        return path;
    }
}
