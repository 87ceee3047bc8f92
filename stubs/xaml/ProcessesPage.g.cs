// Stand-in for the XAML compiler's output for Vites.App/src/Pages/ProcessesPage.xaml, compiled
// only off Windows, where the XAML compiler cannot run. On Windows the real generated code is used.
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Vites.App.Pages;

public sealed partial class ProcessesPage
{
    private readonly ListView List = new() { SelectionMode = ListViewSelectionMode.Single, DisplayMemberPath = "DisplayName" };
    private readonly TextBox Search = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly ToggleSwitch HideSystem = new() { OnContent = "Sistem süreçlerini gizle", OffContent = "Sistem süreçlerini gizle" };
    private readonly Button RevealButton = new() { Content = "Dosya konumunu aç" };
    private readonly Button TerminateButton = new() { Content = "Sonlandır" };
    private readonly Grid HeaderRow = new() { Padding = new Thickness(12, 0, 12, 0) };
    private readonly TextBlock SelectedName = new() { FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly TextBlock SelectedDetail = new() { Opacity = 0.7, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly TextBlock Summary = new() { Opacity = 0.7, FontSize = 11 };

    private void InitializeComponent()
    {
        string[] tags = ["Name", "Cpu", "Memory", "Threads", "Pid"];
        double[] widths = [0, 140, 100, 100, 80];
        for (var i = 0; i < tags.Length; i++)
        {
            HeaderRow.ColumnDefinitions.Add(new() { Width = i == 0 ? new GridLength(1, GridUnitType.Star) : new GridLength(widths[i]) });
            var header = new Button { Tag = tags[i], Background = new SolidColorBrush(Colors.Transparent), BorderThickness = new Thickness(0) };
            Grid.SetColumn(header, i);
            HeaderRow.Children.Add(header);
        }

        Grid.SetColumn(Search, 1);
        var filter = new Grid { ColumnSpacing = 12, ColumnDefinitions = { new() { Width = GridLength.Auto }, new() }, Children = { HideSystem, Search } };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center, Children = { RevealButton, TerminateButton } };
        Grid.SetColumn(buttons, 1);
        var footer = new Grid
        {
            ColumnSpacing = 12, ColumnDefinitions = { new(), new() { Width = GridLength.Auto } },
            Children = { new StackPanel { Spacing = 2, Children = { SelectedName, SelectedDetail } }, buttons },
        };

        var root = new Grid { RowSpacing = 12 };
        FrameworkElement[] rows = [filter, Summary, HeaderRow, List, footer];
        for (var i = 0; i < rows.Length; i++)
        {
            root.RowDefinitions.Add(new() { Height = i == 3 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
            Grid.SetRow(rows[i], i);
            root.Children.Add(rows[i]);
        }
        Content = root;
    }
}
