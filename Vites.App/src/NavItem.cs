/*
 * A navigation button that shows an icon and a title in a row, with a thin accent bar at its left
 * edge that appears only while the item is selected. The constructor builds the visual tree once
 * and keeps the bar, icon and title in fields, so the IsSelected setter can restyle them in place
 * without rebuilding anything. The constructor ends by setting IsSelected to false, so every new
 * item starts with the unselected look.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Vites.App.Controls;
using Windows.UI;

namespace Vites.App;

/// <summary>Sol şerit + ikon + başlık; seçiliyse dolu zemin ve görünür şerit.</summary>
internal sealed class NavItem : Button
{
    private readonly Border _indicator;
    private readonly FontIcon _icon;
    private readonly TextBlock _title;

    public NavItem(string title, string glyph, string shortcut)
    {
        HorizontalAlignment = HorizontalAlignment.Stretch;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        BorderThickness = new Thickness(0);
        Padding = new Thickness(0);
        CornerRadius = new CornerRadius(10);
        Height = 38;
        // For title "X" and shortcut "Y" the tooltip reads "X (Y)".
        ToolTipService.SetToolTip(this, $"{title} ({shortcut})");

        _indicator = new Border
        {
            Width = 3,
            Height = 16,
            CornerRadius = new CornerRadius(1.5),
            Background = Theme.Kadran.Brush(Theme.Kadran.Token.Signal),
            Margin = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
        };

        _icon = K.Icon(glyph, 15, Theme.Kadran.Token.Muted);
        _title = K.Text(title, 13.5, Theme.Kadran.Token.Fg);

        // The 12-pixel left padding leaves room for the 3-pixel indicator, which is laid over this
        // row rather than given its own column.
        var row = new Grid { ColumnSpacing = 12, Padding = new Thickness(12, 0, 10, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.Children.Add(_icon);
        Grid.SetColumn(_title, 1);
        row.Children.Add(_title);

        // Both children share one cell. The indicator is added after the row, so it draws on top
        // of it, pinned to the left edge and centred vertically.
        var grid = new Grid();
        grid.Children.Add(row);
        grid.Children.Add(_indicator);
        Content = grid;
        IsSelected = false;
    }

    /// <summary>
    /// The property is write-only, so callers must keep track of which item is selected. Each set
    /// restyles all five visual properties, so setting the same value twice is harmless.
    /// </summary>
    public bool IsSelected
    {
        set
        {
            // The Raised token is passed 1.0 when selected and 0.0 otherwise, which switches the
            // filled background on or off.
            Background = Theme.Kadran.Brush(Theme.Kadran.Token.Raised, value ? 1.0 : 0.0);
            _indicator.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            _icon.Foreground = Theme.Kadran.Brush(value ? Theme.Kadran.Token.Signal : Theme.Kadran.Token.Content);
            _title.Foreground = Theme.Kadran.Brush(value ? Theme.Kadran.Token.Fg : Theme.Kadran.Token.Content);
            _title.FontWeight = value ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal;
        }
    }
}
