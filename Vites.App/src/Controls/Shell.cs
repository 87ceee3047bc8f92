using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Process = System.Diagnostics.Process;

namespace Vites.App.Controls;

// Abre ficheiros e pastas através da shell do Windows.
public static class Shell
{
    /// <summary>
    /// When the path is neither an existing folder nor an existing file, nothing opens.
    /// </summary>
    public static void Reveal(string path)
    {
        // o diretório próprio primeiro: `/select,dir` abriria o pai com a pasta selecionada
        // dentro.
        if (Directory.Exists(path)) { Open("explorer.exe", $"\"{path}\""); return; }
        if (File.Exists(path)) Open("explorer.exe", $"/select,\"{path}\"");
    }

    /// <summary>
    /// With UseShellExecute the shell resolves the program. A start failure is swallowed, so the
    /// call never throws for these two exceptions.
    /// </summary>
    public static void Open(string file, string arguments = "")
    {
        try
        {
            Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException) { }
    }
}
