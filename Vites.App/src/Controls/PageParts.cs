/*
 * Builds the shared page layout from plain XAML elements: a header with a title, a wrapping
 * subtitle and a right-hand action bar, a section heading, pill-shaped buttons, and a scrolling
 * page wrapper with a width cap. Each method returns a new element for the caller to place, and
 * none of them keeps state.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Vites.App.Theme;

namespace Vites.App.Controls;

/// <summary>Layout comum partilhado por todas as páginas.</summary>
public static class PageParts
{
    public static Grid Header(string title, string subtitle, params UIElement[] actions)
    {
        var g = new Grid { ColumnSpacing = 12 };
        // The star column takes all the width left over for the text, so the Auto column keeps the
        // actions at their natural width on the right.
        g.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var sub = K.Text(subtitle, 12.5, Kadran.Token.Muted, false);
        // Wrapping with trimming set to None shows a long subtitle in full on extra lines, making
        // the header taller.
        sub.TextWrapping = TextWrapping.Wrap;
        sub.TextTrimming = TextTrimming.None;
        g.Children.Add(K.Stack(2, K.Text(title, 26, Kadran.Token.Fg, true), sub));
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        foreach (var a in actions) bar.Children.Add(a);
        Grid.SetColumn(bar, 1);
        g.Children.Add(bar);
        return g;
    }

    public static StackPanel Section(string title, string detail)
    {
        var sub = K.Text(detail, 11.5, Kadran.Token.Muted, false);
        sub.TextWrapping = TextWrapping.Wrap;
        sub.TextTrimming = TextTrimming.None;
        return K.Stack(4, K.Label(title, Kadran.Token.Fg, 10), sub);
    }

    public static Button Button(string text, string? glyph = null, bool accent = false)
    {
        var b = new Button { CornerRadius = new(16), Padding = new(14, 6, 14, 6) };
        // The accent style is looked up by key in the application resources each time a button is
        // built.
        if (accent) b.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
        // With a glyph, the icon and the text sit side by side in a horizontal stack; without one,
        // the text alone is the content.
        if (glyph is null) b.Content = text;
        else b.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                new FontIcon { Glyph = glyph, FontSize = 13 },
                new TextBlock { Text = text },
            },
        };
        return b;
    }

    // `.act` — pequeno botão de texto por baixo das linhas
    public static Button Small(string text) => new()
    {
        Content = text, FontSize = 12, Padding = new(10, 3, 10, 4),
        CornerRadius = new(12),
        Background = Kadran.Brush(Kadran.Token.Raised),
        BorderThickness = new(0),
        Foreground = Kadran.Brush(Kadran.Token.Muted),
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// With horizontal scrolling disabled, the content width follows the viewport, and the Border's
    /// MaxWidth caps it at 1100 by default.
    /// </summary>
    public static ScrollViewer Page(UIElement content, double maxWidth = 1100) => new()
    {
        Content = new Border { Child = content, Padding = new(28, 4, 28, 28), MaxWidth = maxWidth },
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
    };
}
