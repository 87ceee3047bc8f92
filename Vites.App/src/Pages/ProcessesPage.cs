using System.Diagnostics;
using System.Globalization;
using Microsoft.UI.Xaml.Controls;
using Vites.App.Controls;
using Vites.App.Stores;
using Vites.App.Theme;
using Vites.Core;

namespace Vites.App.Pages;

/// All processes on the machine, with their impact and ownership — and the one place
/// the app reaches past itself.
///
/// Ending somebody else's process is a corpse. Everything here asks first, shows who
/// the process is before you can commit, and confirms.
public sealed partial class ProcessesPage : UserControl
{
    private static readonly (ProcessSort By, string Label)[] Headers =
    [
        (ProcessSort.Name, "Ad"), (ProcessSort.Cpu, "CPU %"), (ProcessSort.Memory, "Bellek"),
        (ProcessSort.Threads, "İş parçacığı"), (ProcessSort.Pid, "PID"),
    ];

    private readonly ProcessStore _store;

    public ProcessesPage(ProcessStore store)
    {
        _store = store;
        InitializeComponent();

        List.ItemsSource = _store.Rows;
        // Cleared so that rows added or removed by every refresh appear without an animation.
        List.ItemContainerTransitions = [];
        List.SelectionChanged += (_, _) => ShowSelection();
        Search.TextChanged += (_, _) => { _store.Query = Search.Text; _store.Apply(); };
        HideSystem.Toggled += (_, _) => { _store.HideSystem = HideSystem.IsOn; _store.Apply(); };

        RevealButton.Click += (_, _) => Reveal();
        TerminateButton.Click += async (_, _) => await TerminateAsync();

        foreach (var button in HeaderRow.Children.OfType<Button>())
        {
            // Each header Tag must match a ProcessSort member name exactly, or Enum.Parse throws
            // while the page is built.
            var sort = Enum.Parse<ProcessSort>((string)button.Tag);
            button.Click += (_, _) => _store.SortBy(sort);
        }

        _store.Changed += OnChanged;
        OnChanged();
    }

    private ProcessRow? Selected => List.SelectedItem as ProcessRow;

    private void OnChanged()
    {
        // tr-TR formats with a decimal comma, so 12.34 shows as "%12,3".
        Summary.Text = Kadran.Upper(
            $"{_store.TotalCount} süreç · {_store.Rows.Count} gösteriliyor · " +
            $"CPU %{_store.TotalCpu.ToString("0.0", CultureInfo.GetCultureInfo("tr-TR"))}");

        // A sweep that replaces the rows clears the ListView selection. Put it back on the
        // remembered row, but only while that row is still in the list.
        if (_lastSelected is not null && Selected is null && _store.Rows.Contains(_lastSelected))
            List.SelectedItem = _lastSelected;

        UpdateHeaders();
        ShowSelection();
    }

    /// <summary>
    /// Stays null until the first UpdateHeaders call, so the headers are always drawn once.
    /// </summary>
    private (ProcessSort Sort, bool Descending)? _shownSort;

    private void UpdateHeaders()
    {
        // The list only changes order on a sort or when rows appear and go — not on every
        // two-second sweep. Rebuilding the headers on each tick re-rendered five buttons
        // for an identical result, so they do nothing until they would look different.
        if (_shownSort == (_store.Sort, _store.Descending)) return;
        _shownSort = (_store.Sort, _store.Descending);

        foreach (var button in HeaderRow.Children.OfType<Button>())
        {
            var sort = Enum.Parse<ProcessSort>((string)button.Tag);
            // First throws if a tagged sort has no entry in Headers, so every Tag needs a label
            // here.
            var label = Headers.First(h => h.By == sort).Label;
            var active = sort == _store.Sort;

            button.Content = K.Label(
                active ? $"{label} {(_store.Descending ? "↓" : "↑")}" : label,
                active ? Kadran.Token.InkSoft : Kadran.Token.Ink, 10.5);
        }
    }

    private ProcessRow? _lastSelected;

    private void ShowSelection()
    {
        // Remember the row while it exists, and keep pointing at it across the sweeps
        // that replace it — otherwise the panel blanked between every refresh, which a
        // reader who had selected a process to end could only take as the row going away.
        if (Selected is { } live) _lastSelected = live;

        // Forget the remembered row once it has left the list, so the buttons never act on a
        // process that is no longer shown.
        if (_lastSelected is not null && Selected is null && !_store.Rows.Contains(_lastSelected))
            _lastSelected = null;

        var row = Selected ?? _lastSelected;

        if (row is null)
        {
            SelectedName.Text = "Bir süreç seçin";
            SelectedDetail.Text = "Sonlandırmak ya da dosya konumunu açmak için listeden bir satır seçin.";
            RevealButton.IsEnabled = TerminateButton.IsEnabled = false;
            return;
        }

        var process = row.Process;

        SelectedName.Text = $"{row.DisplayName}  ·  {process.Name}  ·  PID {process.Id}";
        SelectedDetail.Text = row.Detail;

        // Disabled when there is no path or the file is no longer on disk.
        RevealButton.IsEnabled = process.Path.Length > 0 && File.Exists(process.Path);
        TerminateButton.IsEnabled = process.CanTerminate;
    }

    private void Reveal()
    {
        if ((Selected ?? _lastSelected)?.Process.Path is { Length: > 0 } path)
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true })?.Dispose();
    }

    private async Task TerminateAsync()
    {
        if ((Selected ?? _lastSelected) is not { } row) return;
        var process = row.Process;

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = $"{row.DisplayName} sonlandırılsın mı?",
            Content = process.KnownService is { } service
                ? $"{service.Title}: {service.Detail}\n\nKaydedilmemiş veriler kaybolabilir."
                : "Süreç hemen kapatılır; kaydedilmemiş veriler kaybolabilir.",
            PrimaryButtonText = "Sonlandır",
            CloseButtonText = "Vazgeç",
            DefaultButton = ContentDialogButton.Close,
            RequestedTheme = Kadran.Current,
        };

        // Close is the default button, so Enter cancels. Any result but Primary leaves the process
        // running.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        // PID + creation time, so a process that exited and re-used the number is not
        // what gets closed.
        if (!await Task.Run(() => ProcessMonitor.Terminate(process.Id, process.CreateTime)))
        {
            await new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = "Süreç sonlandırılamadı",
                Content = "Windows izin vermedi. Süreç korumalı olabilir ya da çoktan kapanmış olabilir.",
                CloseButtonText = "Tamam",
                RequestedTheme = Kadran.Current,
            }.ShowAsync();
        }

        // Refreshes whether or not the termination worked, so the list shows what actually
        // happened.
        await _store.RefreshAsync();
    }
}
