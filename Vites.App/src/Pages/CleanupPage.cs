/*
 * Builds a cleanup page over a CleanupStore: a summary strip with a dial and byte totals, one
 * CategoryRow per store category, and a closing note. The store's Changed event drives Render,
 * which is the only place button states, texts, the dial value and the row bars are refreshed.
 * Loading the control asks the store to scan if needed. Cleaning goes through a confirmation
 * dialog, then shows the store's returned message in a second dialog.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Vites.App.Controls;
using Vites.App.Controls.Gauges;
using Vites.App.Stores;
using Vites.App.Theme;
using Vites.Core;
using static Vites.App.Controls.K;
using static Vites.App.Controls.PageParts;

namespace Vites.App.Pages;

/// <summary>
/// What this PC keeps, sized.
///
/// <para>
/// Gauge ring and list rows. Each row carries the category, what the user needs to know about
/// closing it, and a bar of its size against the largest category — which is the only way to see
/// at a glance where the space went.
/// </para>
/// </summary>
public sealed class CleanupPage : UserControl
{
    private readonly CleanupStore _store;

    private readonly Gauge _ring = Gauge.Dial(0, 100, 180, 540, 200, 16);
    private readonly TextBlock _cleanable = Text("—", 26, Kadran.Token.Fg, true);
    private readonly TextBlock _selected = Text("—", 18, Kadran.Token.Signal, true);
    private readonly ProgressRing _progress = new() { IsActive = false, Width = 18, Height = 18 };
    private readonly Button _clean = PageParts.Button("Seçilenleri Geri Dönüşüm Kutusu'na taşı", glyph: "\uE74D", accent: true);
    private readonly Button _selectSafe = PageParts.Button("Güvenlileri seç", glyph: "\uE73A");
    private readonly Button _rescan = PageParts.Button("Yeniden tara", glyph: "\uE72C");
    private readonly StackPanel _rows = new();
    /// <summary>
    /// Keyed by category Id; Render reaches the rows only through this map, while _rows holds them
    /// in display order.
    /// </summary>
    private readonly Dictionary<string, CategoryRow> _rowById = [];

    public CleanupPage(CleanupStore store)
    {
        _store = store;

        // One arc from 180 to 540, i.e. a dial open at the bottom.
        _ring.Width = _ring.Height = 64;
        _ring.Animated = true;
        _ring.With(new GaugeTrack { Width = 44, RoundCap = false },
            new GaugeArc { Width = 44, Color = Kadran.Token.Signal, RoundCap = false },
            new GaugeMarks { Count = 30, Length = 48, Width = 5, Color = _ => Kadran.Token.Surface, RoundCap = false },
            new GaugeValue { FontSize = 68, Format = v => $"%{v:0}" });
        ToolTipService.SetToolTip(_ring, "Seçilenin, açılabilecek toplam alana oranı");

        // The handler awaits CleanAsync, so both dialogs run in sequence on the same click.
        _clean.Click += async (_, _) => await CleanAsync();
        _selectSafe.Click += (_, _) => _store.SelectSafe();
        _rescan.Click += (_, _) => _store.ScanAll();

        var head = Header("Temizlik",
            "Önbellekler ve geçici dosyalar. Seçilenler Geri Dönüşüm Kutusu'na taşınır; hiçbir şey kalıcı silinmez.",
            _progress, _selectSafe, _rescan);

        // Six columns: ring, cleanable total, divider, selected total, an empty star column, and
        // the clean button. Column 4 gets no child, so it takes the spare width and pushes the
        // button to the right edge.
        var summary = new Grid { ColumnSpacing = 18 };
        summary.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        summary.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        summary.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        summary.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        summary.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        summary.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        // The ring stays in column 0 by default and skips Place, so it keeps its own vertical
        // alignment.
        summary.Children.Add(_ring);
        Place(summary, Stack(2, Label("açılabilecek alan"), _cleanable), 1);
        Place(summary, new Border { Width = 1, Height = 36, Background = Kadran.Brush(Kadran.Token.Line), VerticalAlignment = VerticalAlignment.Center }, 2);
        Place(summary, Stack(2, Label("seçili"), _selected), 3);
        _clean.VerticalAlignment = VerticalAlignment.Center;
        Place(summary, _clean, 5);

        foreach (var category in _store.Categories)
        {
            // Only the final category gets last: true; the ^1 index is never evaluated when
            // Categories is empty, because the loop body doesn't run.
            var row = new CategoryRow(category, _store, last: category == _store.Categories[^1]);
            _rowById[category.Id] = row;
            _rows.Children.Add(row);
        }

        var note = new Grid { ColumnSpacing = 8 };
        note.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        note.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        var noteIcon = Icon("\uEA18", 13, Kadran.Token.Muted);
        noteIcon.VerticalAlignment = VerticalAlignment.Top;
        noteIcon.Margin = new Thickness(0, 2, 0, 0);
        note.Children.Add(noteIcon);
        var noteText = Text("Hiçbir şey kalıcı silinmez; seçilenler Geri Dönüşüm Kutusu'na taşınır ve oradan geri alınabilir. Alanı gerçekten geri kazanmak için en son kutuyu boşalt. Kutu kapalıysa ya da doluysa Vites o dosyaları taşımaz.", 11.5, Kadran.Token.Muted);
        noteText.TextWrapping = TextWrapping.Wrap;
        noteText.TextTrimming = TextTrimming.None;
        Grid.SetColumn(noteText, 1);
        note.Children.Add(noteText);

        Content = Page(Stack(18, head, Surface(summary), Surface(_rows, 8), note));

        // Every store change repaints the whole page rather than only the part that changed.
        _store.Changed += Render;
        Loaded += (_, _) => _store.ScanIfNeeded();

        // This first call paints the current store state before any Changed event arrives.
        Render();
    }

    private static void Place(Grid g, FrameworkElement e, int column)
    {
        Grid.SetColumn(e, column);
        e.VerticalAlignment = VerticalAlignment.Center;
        g.Children.Add(e);
    }

    private void Render()
    {
        // While a scan or clean runs, select-safe and rescan are disabled. Clean also needs at
        // least one selected category.
        var busy = _store.IsScanning || _store.IsCleaning;
        _progress.IsActive = busy;
        _selectSafe.IsEnabled = _rescan.IsEnabled = !busy;
        _clean.IsEnabled = !busy && _store.Selected.Count > 0;

        var cleanable = _store.CleanableBytes;
        var selected = _store.SelectedBytes;
        // Before the first scan the cleanable total shows a dash, but the selected total is always
        // formatted.
        _cleanable.Text = _store.HasScanned ? Format.Bytes(cleanable) : "—";
        _selected.Text = Format.Bytes(selected);

        // "%100" when everything measured is selected; before the first scan there is nothing to
        // fill.
        _ring.Value = cleanable == 0 ? 0 : 100.0 * selected / cleanable;
        // Redraws the dial after its Value changes.
        _ring.Invalidate();

        // Each row scales its bar against this largest size, so the biggest category gets the
        // full-length bar.
        var largest = _store.LargestBytes;
        foreach (var row in _rowById.Values)
        {
            row.Update(largest);
        }
    }

    private async Task CleanAsync()
    {
        // Guards again, even though Render disables the button at zero, because the count is read
        // here independently of the button state.
        var count = _store.Selected.Count;
        if (count == 0)
        {
            return;
        }

        if (!await Dialogs.Confirm(XamlRoot, "Geri Dönüşüm Kutusu'na taşı",
            $"{count} kategori, yaklaşık {Format.Bytes(_store.SelectedBytes)}. Açık uygulamalar önbelleklerini yeniden oluşturacak; kullanımda olan dosyalar atlanır.",
            "Taşı"))
        {
            return;
        }

        // The message dialog opens only after CleanSelectedAsync completes, and it shows the text
        // that call returns.
        await Dialogs.Message(XamlRoot, "Temizlik", await _store.CleanSelectedAsync());
    }

    /// <summary>
    /// Unknown icon keys fall back to the same glyph as "temp", and "code" and "python" share one
    /// glyph.
    /// </summary>
    internal static string Glyph(string icon) => icon switch
    {
        "temp" => "\uE8B7",
        "bug" => "\uEBE8",
        "globe" => "\uE774",
        "gpu" => "\uE950",
        "code" => "\uE943",
        "python" => "\uE943",
        "package" => "\uE7B8",
        "download" => "\uE896",
        "recycle" => "\uE74D",
        _ => "\uE8B7",
    };
}
