/*
 * Shows the current system alerts as one card that stays collapsed while the list is empty. Set
 * turns the alerts into a text key and rebuilds the rows only when that key changes, so repeated
 * calls with the same alerts keep the existing controls. Row builds each alert's grid, and it adds
 * a navigation button only when both a target section and a navigate callback exist.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Vites.App.Theme;
using Vites.Core;

namespace Vites.App.Controls;

/// <summary>
/// One card for the current system alerts: the stripe and title take the tone of the first
/// (strongest) alert, and each alert gets a row with a dot, its lead in bold, its detail and,
/// where there is a page that deals with it, a button to go there.
/// </summary>
public sealed class AlertBoard : Grid
{
    /// <summary>
    /// The stripe has no background until Set colours it from the first alert.
    /// </summary>
    private readonly Border _stripe = new() { Width = 4, CornerRadius = new(2), Margin = new(0, 2, 0, 2) };
    private readonly TextBlock _title = K.Label("", Kadran.Token.Muted, 10.5);
    private readonly StackPanel _rows = new() { Spacing = 10 };
    /// <summary>
    /// The field starts empty, which is also the key built from an empty list, so a first call with
    /// no alerts returns at once and the card stays collapsed as the constructor left it.
    /// </summary>
    private string _shown = "";

    public AlertBoard()
    {
        Visibility = Visibility.Collapsed;             // no banner when nothing is wrong.
        var body = new Grid { ColumnSpacing = 14 };
        body.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        body.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        body.Children.Add(_stripe);
        var content = K.Stack(10, _title, _rows);
        Grid.SetColumn(content, 1);
        body.Children.Add(content);
        Children.Add(K.Surface(body));
    }

    /// <param name="navigate">Null where there is nowhere to go (the Pano); the lead still reads.</param>
    public void Set(IReadOnlyList<SystemAlert> alerts, Action<Section>? navigate)
    {
        // The key holds the level, lead and detail of every alert in order, one line per alert.
        // Two alerts with the same text but a swapped order give a different key and a rebuild,
        // but a change only in an alert's Action, or in navigate, leaves the old rows and buttons
        // in place.
        var key = string.Join("\n", alerts.Select(a => $"{a.Level}|{a.Lead}|{a.Detail}"));
        if (key == _shown) return;
        _shown = key;
        Visibility = alerts.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        _rows.Children.Clear();
        if (alerts.Count == 0) return;

        // The tone is taken from alerts[0] as the caller ordered the list; nothing here sorts the
        // alerts.
        var tone = Tone.ForAlert(alerts[0].Level);
        _stripe.Background = Kadran.Brush(tone);
        // One alert gives the bare title word; three alerts give the same word followed by " · 3".
        _title.Text = Kadran.Upper(alerts.Count == 1 ? "uyarı" : $"uyarı · {alerts.Count}");
        _title.Foreground = Kadran.Brush(tone);
        foreach (var a in alerts) _rows.Children.Add(Row(a, navigate));
    }

    private static Grid Row(SystemAlert alert, Action<Section>? navigate)
    {
        var row = new Grid { ColumnSpacing = 10 };
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        row.Children.Add(new Ellipse
        {
            Width = 8, Height = 8, VerticalAlignment = VerticalAlignment.Top, Margin = new(0, 6, 0, 0),
            Fill = Kadran.Brush(Tone.ForAlert(alert.Level)),
        });
        var text = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, FontSize = 13.5,
            Foreground = Kadran.Brush(Kadran.Token.Muted),
            Inlines = { new Run { Text = alert.Lead + " ", FontWeight = FontWeights.SemiBold,
                                  Foreground = Kadran.Brush(Kadran.Token.Fg) }, new Run { Text = alert.Detail } },
        };
        // The row's automation name joins level, lead and detail so a screen reader announces the
        // row as one sentence. Critical gets its own prefix and every other level gets the general
        // one.
        AutomationProperties.SetName(row,
            $"{(alert.Level == AlertLevel.Critical ? "Kritik uyarı" : "Uyarı")}: {alert.Lead} {alert.Detail}");
        Grid.SetColumn(text, 1); row.Children.Add(text);

        (string Text, Section To)? target = alert.Action switch
        {
            AlertAction.Cleanup => ("Temizlik'e git", Section.Cleanup),
            AlertAction.Processes => ("Süreçler'e git", Section.Processes),
            _ => null,
        };
        // A button appears only when the action maps to a section and navigate is not null. Any
        // other action leaves the third column empty, and the text still fills the star column.
        if (target is { } go && navigate is not null)
        {
            var button = PageParts.Small(go.Text);
            button.VerticalAlignment = VerticalAlignment.Top;
            // The handler captures go.To, so each button navigates to the section chosen for its
            // own alert.
            button.Click += (_, _) => navigate(go.To);
            Grid.SetColumn(button, 2); row.Children.Add(button);
        }
        return row;
    }
}
