using System.Globalization;
using Vites.App.Theme;
using Vites.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace Vites.App.Stores;

/// <summary>The portion of a table row that changes between samples.</summary>
/// <remarks>
/// Observable properties instead of rebuilding the row: a refresh may land while someone is
/// dragging, and the one already under the cursor keeps its place on screen.
/// </remarks>
public sealed class ProcessRow : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Fixed culture, not the user's: CPU always shows a decimal comma, so 12.5 renders as "12,5"
    /// on any machine.
    /// </summary>
    private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");

    private double _cpuFraction;
    private string _displayName = "";
    private string _cpuText = "";
    private string _memoryText = "";
    private string _threadsText = "";
    private string _pidText = "";
    private string _pillText = "";
    private Visibility _pillVisibility = Visibility.Collapsed;
    private Brush _pillForeground = Kadran.Brush(Kadran.Token.Muted, 1);
    private Brush _pillBackground = Kadran.Brush(Kadran.Token.Muted, 0.12);

    public ProcessRow(RunningProcess process)
    {
        Process = process;
        Update(process);
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public RunningProcess Process { get; private set; }

    /// <summary>Kept out of the string, so the column sorts by the number, not by its text.</summary>
    public int Pid => Process.Id;

    public string DisplayName
    {
        get => _displayName;
        private set => Set(ref _displayName, value);
    }

    public string CpuText
    {
        get => _cpuText;
        private set => Set(ref _cpuText, value);
    }

    /// <summary>Sqrt-shaped, because that is what the cells draw and their source stays hidden.</summary>
    public double CpuFraction
    {
        get => _cpuFraction;
        private set => Set(ref _cpuFraction, value);
    }

    public string MemoryText
    {
        get => _memoryText;
        private set => Set(ref _memoryText, value);
    }

    public string ThreadsText
    {
        get => _threadsText;
        private set => Set(ref _threadsText, value);
    }

    public string PidText
    {
        get => _pidText;
        private set => Set(ref _pidText, value);
    }

    public string PillText
    {
        get => _pillText;
        private set => Set(ref _pillText, value);
    }

    public Visibility PillVisibility
    {
        get => _pillVisibility;
        private set => Set(ref _pillVisibility, value);
    }

    public Brush PillForeground
    {
        get => _pillForeground;
        private set => Set(ref _pillForeground, value);
    }

    public Brush PillBackground
    {
        get => _pillBackground;
        private set => Set(ref _pillBackground, value);
    }

    /// <summary>Shown by the drawer, which only looks at the row it opened.</summary>
    public string Detail => Process.KnownService is { } svc
        ? $"{svc.Title} — {svc.Detail}"
        : Process.Path is { Length: > 0 } path ? path : "Yol okunamadı (korumalı ya da başka kullanıcının süreci).";

    /// <summary>Folds a fresh sample in and raises the parts that changed.</summary>
    public void Update(RunningProcess p)
    {
        // Replaced first, so Pid and Detail, which read Process on demand and raise no change of
        // their own, give the new sample on their next read.
        Process = p;
        DisplayName = p.DisplayName;
        CpuText = p.CpuPercent.ToString("0.0", Turkish);
        // Clamped before the root so an out-of-range sample stays in 0..1: 25 % gives 0.5, 150 %
        // gives 1.0, and a negative reading gives 0.
        CpuFraction = Math.Sqrt(Math.Clamp(p.CpuPercent, 0, 100) / 100);
        MemoryText = Format.Bytes(p.MemoryBytes);
        ThreadsText = p.ThreadCount.ToString(CultureInfo.InvariantCulture);
        PidText = p.Id.ToString(CultureInfo.InvariantCulture);

        // A known service decides the pill even for a system process. Only an unknown process
        // falls back to the system label, and anything else gets an empty one.
        var (label, token) = p.KnownService switch
        {
            { } s => (s.SafeToKill ? "kapatılabilir" : "gerekli",
                s.SafeToKill ? Kadran.Token.Signal : Kadran.Token.Crit),
            null when p.IsSystem => ("sistem", Kadran.Token.Muted),
            null => ("", Kadran.Token.Muted),
        };
        PillText = Kadran.Upper(label);
        // Tested on the raw label, so a process with no label collapses the pill rather than
        // showing an empty one.
        PillVisibility = label.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        PillForeground = Kadran.Brush(token);
        PillBackground = Kadran.Brush(token, .12);
    }

    private void Set<TValue>(ref TValue field, TValue value,
        [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        // Equal values raise nothing, so only cells whose text or brush actually changed between
        // samples redraw.
        if (EqualityComparer<TValue>.Default.Equals(field, value))
        {
            return;
        }
        field = value;
        // The name comes from the calling setter, so it is always the property's own name.
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }
}
