/*
 * Builds the app's visual pieces from Kadran token brushes. K's static helpers create labels,
 * text, icons, dots and bordered surfaces, and they stack or split elements into columns. The
 * classes that follow are built from those helpers: StatusChip, StatRow and Readout keep their own
 * text blocks and recolour or retext them through Set, SetDot or Value. MeterBar redraws its fill
 * whenever Fraction or its size changes. AdaptiveGrid uses the same column count and item width in
 * measure and arrange to lay out visible children in balanced rows.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Vites.App.Theme;
using Windows.Foundation;

namespace Vites.App.Controls;

/// <summary>
/// Primitives shared by the page compositions; each is a few lines over a shared
/// token brush.
/// </summary>
public static class K
{
    /// <summary>
    /// Labels are uppercased through Kadran.Upper and set in the mono font with wide letter spacing
    /// (110 thousandths of an em). Overlong text is trimmed with an ellipsis instead of wrapping.
    /// </summary>
    public static TextBlock Label(string text, Kadran.Token tone = Kadran.Token.Muted,
                                  double size = 10.5) => new()
    {
        Text = Kadran.Upper(text), FontFamily = Kadran.Mono, FontSize = size,
        CharacterSpacing = 110, Foreground = Kadran.Brush(tone),
        VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
    };

    public static TextBlock Text(string text = "", double size = 13,
                                 Kadran.Token tone = Kadran.Token.Fg, bool semibold = false) => new()
    {
        Text = text, FontSize = size, Foreground = Kadran.Brush(tone),
        FontWeight = semibold ? FontWeights.SemiBold : FontWeights.Normal,
        TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center,
    };

    public static FontIcon Icon(string glyph, double size = 14, Kadran.Token tone = Kadran.Token.Muted) => new()
    {
        Glyph = glyph, FontSize = size, Foreground = Kadran.Brush(tone),
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>Bordered surface with a leading icon, a muted heading and an optional trailing element.</summary>
    public static Border Panel(string glyph, string title, UIElement body, UIElement? accessory = null)
    {
        var head = new Grid { ColumnSpacing = 8 };
        head.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        head.Children.Add(Icon(glyph, 13));
        var heading = Label(title);
        Grid.SetColumn(heading, 1);
        head.Children.Add(heading);
        // The accessory is added only if it is a FrameworkElement, because Grid.SetColumn needs
        // one. Any other UIElement passed in is silently not shown.
        if (accessory is FrameworkElement tail) { Grid.SetColumn(tail, 2); head.Children.Add(tail); }
        // The heading row and the body sit 14 apart inside a Surface with the default padding of
        // 16.
        return Surface(new StackPanel { Spacing = 14, Children = { head, body } });
    }

    public static Border Surface(UIElement child, double padding = 16) => new()
    {
        Background = Kadran.Brush(Kadran.Token.Surface), BorderBrush = Kadran.Brush(Kadran.Token.Line),
        BorderThickness = new(1), CornerRadius = new(14), Padding = new(padding), Child = child,
    };

    public static Ellipse Dot(Kadran.Token tone, double size = 6) => new()
    {
        Width = size, Height = size, Fill = Kadran.Brush(tone),
        VerticalAlignment = VerticalAlignment.Center,
    };

    public static StackPanel Stack(double spacing, params UIElement[] children)
    {
        var panel = new StackPanel { Spacing = spacing };
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    /// <summary>
    /// Every child gets an equal star column, so three children each take a third of the width. A
    /// child that is not a FrameworkElement fails the cast and throws.
    /// </summary>
    public static Grid Columns(double spacing, params UIElement[] children)
    {
        var grid = new Grid { ColumnSpacing = spacing };
        for (var i = 0; i < children.Length; i++)
        {
            grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn((FrameworkElement)children[i], i);
            grid.Children.Add(children[i]);
        }
        return grid;
    }
}

// ---- parçalar ---------------------------------------------------------------

/// <summary>Dolu daire + etiket çifti; Kontrol Arıza lambaları tipinde okuma parçası.</summary>
public sealed class StatusChip : Grid
{
    /// <summary>
    /// These start in the Ok tone only so the fields have a value; the constructor calls Set at
    /// once with the real text and tone.
    /// </summary>
    private readonly Ellipse _dot = K.Dot(Kadran.Token.Ok, 6);
    private readonly TextBlock _text = K.Label("", Kadran.Token.Ok, size: 10);

    public StatusChip(string text = "", Kadran.Token tone = Kadran.Token.Ok)
    {
        CornerRadius = new(10); BorderThickness = new(1); Padding = new(8, 3, 9, 3); VerticalAlignment = VerticalAlignment.Center;
        Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { _dot, _text } });
        Set(text, tone);
    }

    /// <summary>
    /// The dot, text, fill and border all follow one tone. The fill and border request the tone's
    /// brush with 0.12 and 0.30 as the second argument.
    /// </summary>
    public void Set(string text, Kadran.Token tone)
    {
        _text.Text = Kadran.Upper(text);
        _text.Foreground = Kadran.Brush(tone);
        _dot.Fill = Kadran.Brush(tone);
        Background = Kadran.Brush(tone, 0.12);
        BorderBrush = Kadran.Brush(tone, 0.30);
    }
}

/// <summary>Etiket + yaslı değer satırı. <see cref="Value"/> atadıkça güncellenir.</summary>
public sealed class StatRow : Grid
{
    /// <summary>
    /// The dot exists only when the constructor got a tone. Without one, SetDot does nothing and
    /// the first column stays empty.
    /// </summary>
    private readonly Border? _dot;
    private readonly TextBlock _value = K.Text(size: 12.5, semibold: false);

    /// <summary>Optional short lead rule, the label filling the middle, the value right.</summary>
    public StatRow(string label, Kadran.Token? dot = null)
    {
        ColumnSpacing = 8;
        ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        if (dot is { } tone)
        {
            _dot = new() { Width = 10, Height = 4, CornerRadius = new(2), Background = Kadran.Brush(tone),
                           VerticalAlignment = VerticalAlignment.Center };
            Children.Add(_dot);
        }
        var l = K.Text(label, 12.5, Kadran.Token.Muted);
        Grid.SetColumn(l, 1); Children.Add(l);
        _value.FontFamily = Kadran.Mono; _value.FontSize = 12;
        Grid.SetColumn(_value, 2); Children.Add(_value);
    }

    /// <summary>
    /// Value is write-only and replaces the text directly; callers keep their own copy of the value
    /// if they need it.
    /// </summary>
    public string Value { set => _value.Text = value; }

    /// <summary>Recolours the lead rule, so a measurement that crosses its own limit reads as the alarm it is.</summary>
    public void SetDot(Kadran.Token tone)
    {
        if (_dot is not null) _dot.Background = Kadran.Brush(tone);
    }
}

/// <summary>Büyük ölçüm deseni — etiket üstte, değer altında.</summary>
public sealed class Readout : StackPanel
{
    private readonly TextBlock _value, _unit;

    public Readout(string label, double size = 22, HorizontalAlignment alignment = HorizontalAlignment.Left)
    {
        Spacing = 2; HorizontalAlignment = alignment;
        var l = K.Label(label);
        l.HorizontalAlignment = alignment;
        Children.Add(l);
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, HorizontalAlignment = alignment };
        // The value shows "—" until the first Set call.
        _value = K.Text("—", size, semibold: true);
        _unit = K.Text("", 12, Kadran.Token.Muted);
        _unit.VerticalAlignment = VerticalAlignment.Bottom;
        // The unit text is lifted off the bottom so it lines up with the larger value: 4 for the
        // default size of 22, and 2 at 20 or below.
        _unit.Margin = new(0, 0, 0, size > 20 ? 4 : 2);
        row.Children.Add(_value);
        row.Children.Add(_unit);
        Children.Add(row);
    }

    public void Set(string value, string unit = "", Kadran.Token tone = Kadran.Token.Fg)
    {
        _value.Text = value; _value.Foreground = Kadran.Brush(tone); _unit.Text = unit;
    }
}

/// <summary>0–1 kesirini doldurtan ince çubuk.</summary>
public sealed class MeterBar : Grid
{
    /// <summary>
    /// Changing Fraction calls Refresh through the property-changed callback, so setting it in code
    /// or through a binding both redraw the fill.
    /// </summary>
    public static readonly DependencyProperty FractionProperty = DependencyProperty.Register(
        nameof(Fraction), typeof(double), typeof(MeterBar), new PropertyMetadata(0.0, (d, _) => ((MeterBar)d).Refresh()));

    private readonly Border _fill = new() { HorizontalAlignment = HorizontalAlignment.Left };

    public MeterBar()
    {
        Height = 6; CornerRadius = new(3); VerticalAlignment = VerticalAlignment.Center;
        Background = Kadran.Brush(Kadran.Token.Faint);
        _fill.CornerRadius = new(3);
        Children.Add(_fill);
        // The fill width depends on ActualWidth, which is 0 before layout, so the bar also
        // refreshes on every size change.
        SizeChanged += (_, _) => Refresh();
        Refresh();
    }

    public double Fraction
    {
        get => (double)GetValue(FractionProperty);
        set => SetValue(FractionProperty, value);
    }

    /// <summary>
    /// FixedTone is a plain property with no change callback; a new value is drawn only at the next
    /// Refresh, caused by a Fraction or size change.
    /// </summary>
    public Kadran.Token? FixedTone { get; set; }

    private void Refresh()
    {
        // NaN and infinite fractions draw as 0, and values outside 0–1 are clamped. A fraction of
        // 1.5 on a 200-wide bar fills all 200, and 0.004 gives 0.8, which the nub below raises to
        // 2.
        var f = double.IsFinite(Fraction) ? Math.Clamp(Fraction, 0, 1) : 0;
        // Any nonzero fraction keeps a 2px nub, so a tiny reading doesn't look like zero.
        _fill.Width = Math.Max(f > 0 ? 2 : 0, ActualWidth * f);
        _fill.Background = Kadran.Brush(FixedTone ?? Tone.Fill(f));
    }
}

/// <summary>
/// Uniform-width items: as many columns as the width allows at <see cref="MinItemWidth"/>, balanced
/// across rows, each item taking an equal share of its row's width.
/// </summary>
public sealed class AdaptiveGrid : Panel
{
    public double MinItemWidth { get; set; } = 300;
    public double Spacing { get; set; } = 14;

    /// <summary>
    /// The column count never drops below 1. With no finite width, or with zero items, the grid
    /// uses one column.
    /// </summary>
    private int Columns(double width, int count)
    {
        // The count is how many items of MinItemWidth fit with Spacing between them. Adding one
        // Spacing to the width accounts for the gap the last item does not need. At width 1000
        // with the defaults, 1014 / 314 gives 3.
        var byWidth = double.IsFinite(width) ? Math.Max(1, (int)((width + Spacing) / (MinItemWidth + Spacing))) : 1;
        if (count <= byWidth) return Math.Max(1, count);
        // Balance the rows instead of filling each to the max before wrapping —
        // with room for 4 and 6 cards that is 3+3, not 4+2.
        var rows = (count + byWidth - 1) / byWidth;     // ceil(count / byWidth) rows at the max
        // With room for 5 and 7 items, rows = 11 / 5 = 2 and columns = 8 / 2 = 4, so the rows hold
        // 4 and 3 items.
        return (count + rows - 1) / rows;               // ceil(count / rows) ≤ byWidth columns
    }

    /// <summary>
    /// The width is split evenly after the gaps between items are taken off: 1000 wide with 3 in
    /// the row gives (1000 − 28) / 3 = 324. A shorter last row gets wider items, because it divides
    /// by its own count.
    /// </summary>
    private double ItemWidth(double width, int inRow) => (width - (inRow - 1) * Spacing) / inRow;
    /// <summary>
    /// The snapshot keeps the Children order and drops Collapsed items, so hidden items take no
    /// slot in the rows.
    /// </summary>
    private List<UIElement> Visible() => Children.Where(c => c.Visibility == Visibility.Visible).ToList();

    protected override Size MeasureOverride(Size available)
    {
        // An unbounded width is treated as MinItemWidth, which gives a single column.
        var width = double.IsFinite(available.Width) ? available.Width : MinItemWidth;
        var items = Visible();
        var columns = Columns(width, items.Count);
        // Collapsed children are measured at zero so each child is still measured in every pass.
        foreach (var c in Children.Where(c => c.Visibility != Visibility.Visible)) c.Measure(new(0, 0));
        double height = 0;
        for (var row = 0; row * columns < items.Count; row++)
        {
            var slice = items.Skip(row * columns).Take(columns).ToList();
            double rowHeight = 0;
            foreach (var child in slice)
            {
                child.Measure(new(ItemWidth(width, slice.Count), double.PositiveInfinity));
                rowHeight = Math.Max(rowHeight, child.DesiredSize.Height);
            }
            // The height adds up the tallest item of each row, with one Spacing between
            // consecutive rows and none above the first row.
            height += rowHeight + (row > 0 ? Spacing : 0);
        }
        return new(width, height);
    }

    protected override Size ArrangeOverride(Size final)
    {
        var items = Visible();
        var columns = Columns(final.Width, items.Count);
        double y = 0;
        for (var row = 0; row * columns < items.Count; row++)
        {
            var slice = items.Skip(row * columns).Take(columns).ToList();
            // Each row is as tall as its tallest item's DesiredSize from the measure pass, and
            // every item in the row is stretched to that height. The loop condition guarantees the
            // slice is never empty, so Max is safe to call.
            var rowHeight = slice.Max(i => i.DesiredSize.Height);
            var width = ItemWidth(final.Width, slice.Count);
            for (var i = 0; i < slice.Count; i++)
                slice[i].Arrange(new(i * (width + Spacing), y, width, rowHeight));
            // Spacing is added after every row, including the last. It only moves y and does not
            // change the returned size.
            y += rowHeight + Spacing;
        }
        return final;
    }
}
