/*
 * Builds one grid row for a cleanup category: a checkbox, an icon, the title with risk and mode
 * chips plus detail text, and a right-hand column with a progress ring, the byte size, a meter
 * bar, the item count and a reveal button. The constructor lays the row out once and wires the
 * checkbox to the store's Toggle. Update then reads the store's scanning set, measurement,
 * selection and cleaning flag to refresh what is visible and checked. Callers pass the largest
 * measured size, so bars in different rows share one scale.
 */
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Vites.App.Controls;
using Vites.App.Stores;
using Vites.App.Theme;
using Vites.Core;
using static Vites.App.Theme.Kadran;

namespace Vites.App.Pages;

/// <summary>
/// A single cleanup category as a row.
/// </summary>
sealed class CategoryRow : Grid
{
    readonly CleanupCategory _category;
    readonly CleanupStore _store;
    readonly CheckBox _check;
    readonly TextBlock _bytes;
    readonly MeterBar _bar;
    readonly TextBlock _count;
    readonly ProgressRing _ring;
    readonly Button _reveal;
    /// <summary>
    /// Set only while Update writes IsChecked, so that change is not sent back to the store as a
    /// user toggle.
    /// </summary>
    bool _updating;

    public CategoryRow(CleanupCategory category, CleanupStore store, bool last)
    {
        _category = category;
        _store = store;
        _check = new CheckBox
        {
            MinWidth = 0, Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 0, 0),
        };
        _bytes = K.Text("", 13, Token.Fg, semibold: true);
        _bar = new MeterBar { Width = 90 };
        _count = K.Text("", 11, Token.Muted);
        _ring = new ProgressRing { Width = 16, Height = 16, IsActive = false };
        _reveal = PageParts.Small("Göster");

        ColumnSpacing = 12;
        Padding = new Thickness(8, 12, 8, 12);
        BorderBrush = Kadran.Brush(Token.Line);
        // The last row gets no bottom divider, so the list does not end on a line.
        BorderThickness = new Thickness(0, 0, 0, last ? 0 : 1);
        // Four columns: the checkbox is 28 wide, the icon 30, the text takes the remaining width,
        // and the amount stack is 110.
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });

        var safe = category.Risk == CleanupRisk.Safe;
        Children.Add(_check);
        // Without the _updating guard, every refresh that changes IsChecked would call Toggle
        // again.
        _check.Checked += (_, _) => { if (!_updating) _store.Toggle(_category, true); };
        _check.Unchecked += (_, _) => { if (!_updating) _store.Toggle(_category, false); };

        var icon = K.Icon(CleanupPage.Glyph(category.Icon), 20, safe ? Token.Accent : Token.Cyan);
        icon.VerticalAlignment = VerticalAlignment.Top;
        icon.Margin = new Thickness(0, 2, 0, 0);
        Grid.SetColumn(icon, 1);
        Children.Add(icon);

        var titles = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        titles.Children.Add(K.Text(category.Title, 13.5, Token.Fg, semibold: true));
        titles.Children.Add(new StatusChip(category.Risk.Title(), safe ? Token.Accent : Token.Cyan));
        if (category.Mode == CleanupMode.ShowOnly)
            titles.Children.Add(new StatusChip("yalnızca gösterir", Token.Muted));
        var detail = K.Text(category.Detail, 11.5, Token.Muted);
        detail.TextWrapping = TextWrapping.Wrap;
        detail.TextTrimming = TextTrimming.None;
        var copy = K.Stack(4, titles, detail);
        Grid.SetColumn(copy, 2);
        Children.Add(copy);

        _bytes.FontFamily = Kadran.Mono;
        _bytes.HorizontalAlignment = HorizontalAlignment.Right;
        _bar.HorizontalAlignment = HorizontalAlignment.Right;
        _bar.FixedTone = safe ? Token.Amber : Token.Cyan;
        _count.HorizontalAlignment = HorizontalAlignment.Right;
        _ring.HorizontalAlignment = HorizontalAlignment.Right;
        _reveal.HorizontalAlignment = HorizontalAlignment.Right;
        _reveal.Margin = new Thickness(0, 4, 0, 0);
        _reveal.Click += (_, _) => Reveal();
        var amount = K.Stack(4, _ring, _bytes, _bar, _count, _reveal);
        Grid.SetColumn(amount, 3);
        Children.Add(amount);

        // Draws the initial state; with largest 0 the bar fraction stays 0 until a caller passes a
        // real maximum.
        Update(0);
    }

    void Reveal()
    {
        // The recycle bin has no single folder path here, so it opens through its shell namespace.
        // Other categories reveal their first resolved location, and nothing happens if there is
        // none.
        if (_category.Id == "recycle-bin")
            Shell.Open("explorer.exe", "shell:RecycleBinFolder");
        else if (_category.ResolvedLocations().FirstOrDefault() is { } first)
            Shell.Reveal(first);
    }

    /// <summary>Redraws against the latest measurement.</summary>
    public void Update(ulong largest)
    {
        // While a scan for this category runs, the ring replaces the size, count and bar.
        var busy = _store.Scanning.Contains(_category.Id);
        var measurement = _store.Measurement(_category);
        _ring.IsActive = busy;
        _ring.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;

        var exists = measurement is { Exists: true };
        // Size and count show for any measurement, even when the location is missing. The bar
        // needs an existing location, and the reveal button shows whenever the location exists,
        // even mid-scan.
        _bytes.Visibility = _count.Visibility = measurement is not null && !busy
            ? Visibility.Visible : Visibility.Collapsed;
        _bar.Visibility = exists && !busy ? Visibility.Visible : Visibility.Collapsed;
        _reveal.Visibility = exists ? Visibility.Visible : Visibility.Collapsed;
        if (measurement is not null)
        {
            _bytes.Text = exists ? Format.Bytes(measurement.Bytes) : "yok";
            _bytes.Foreground = Kadran.Brush(exists ? Token.Amber : Token.Faint);
            _count.Text = exists ? $"{measurement.ItemCount} öğe" : "";
            // For example, 250 MB against a largest of 1000 MB gives 0.25; the zero check avoids
            // dividing by zero.
            _bar.Fraction = largest == 0 ? 0 : (double)measurement.Bytes / largest;
        }

        _updating = true;
        // The checkbox is locked while cleaning runs or when the store reports the category as not
        // selectable.
        _check.IsEnabled = _store.IsSelectable(_category) && !_store.IsCleaning;
        _check.IsChecked = _store.Selected.Contains(_category.Id);
        _updating = false;
        // Only show-only categories get the tooltip; passing null clears any earlier one.
        ToolTipService.SetToolTip(_check, _category.Mode == CleanupMode.ShowOnly
            ? "Bu kategori yalnızca gösterilir; Göster ile Gezgin'de açıp kendin karar ver." : null);
    }
}
