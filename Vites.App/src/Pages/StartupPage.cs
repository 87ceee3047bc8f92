/*
 * Lists the items that start at sign-in or boot, which are read from a StartupStore, in four fixed
 * sections. Loading the page calls RefreshIfNeeded, and the Yenile button calls RefreshAsync.
 * Every Changed event from the store reruns Render. Render updates the busy state, refreshes the
 * launch-at-login card, and rebuilds all sections from scratch. Each row is built by Row. Editable
 * items get a switch that writes through _store.SetEnabled and reverts if that fails. Read-only
 * items get a lock icon instead.
 */
using System.IO;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Vites.App.Controls;
using Vites.App.Stores;
using Vites.App.Theme;
using Vites.Core;
using static Vites.App.Theme.Kadran;

namespace Vites.App.Pages;

/// <summary>
/// Başlangıç — oturum açılınca ve Windows başlarken çalışan öğeleri gruplar halinde gösterir. Her satırda
/// öğenin yolu, yayıncısı ve çalışıp çalışmadığı yazar; değiştirilebilenler satırdaki anahtarla açılıp
/// kapatılır, değiştirilemeyenlerde yönetici izni gerektiği söylenir.
/// </summary>
public sealed class StartupPage : UserControl
{
    private readonly StartupStore _store;
    private readonly LaunchAtLoginCard _loginCard;
    private readonly StackPanel _sections = new() { Spacing = 14 };
    private readonly StatusChip _summary = new("taranıyor", Token.Muted);
    private readonly Button _refresh = PageParts.Button("Yenile", "\uE72C", false);
    private readonly ProgressRing _progress = new() { IsActive = false, Width = 18, Height = 18 };

    public StartupPage(StartupStore store, LaunchAtLoginCard loginCard)
    {
        _store = store;
        _loginCard = loginCard;

        var taskManager = PageParts.Button("Görev Yöneticisi", "\uE8A7", false);
        ToolTipService.SetToolTip(taskManager, "Görev Yöneticisi'nin Başlangıç uygulamaları sekmesini açar");
        // Opens Task Manager with arguments that select its Startup tab.
        taskManager.Click += (_, _) => Shell.Open("taskmgr.exe", "/0 /startup");

        _refresh.Click += async (_, _) => await _store.RefreshAsync();


        var header = PageParts.Header("Başlangıç",
            "Oturum açılınca ve Windows başlarken çalışan uygulamalar, görevler ve servisler.",
            _progress, _summary, _refresh, taskManager);

        Content = PageParts.Page(K.Stack(18, header, _loginCard, _sections), 1100);

        // The store raises Changed for load start and load end alike, so Render runs on each of
        // them.
        _store.Changed += Render;
        Loaded += (_, _) => _store.RefreshIfNeeded();
        // The first render usually comes before any data has loaded, so it only shows the
        // "taranıyor" state.
        Render();
    }

    private void Render()
    {
        _progress.IsActive = _store.IsLoading;
        // Disabling Yenile during a load means a second refresh cannot start until the first one
        // ends.
        _refresh.IsEnabled = !_store.IsLoading;

        _loginCard.Refresh();

        // Returns before the sections are cleared. Until the first load finishes, the section list
        // stays empty.
        if (!_store.HasLoaded)
        {
            _summary.Set("taranıyor", Token.Muted);
            return;
        }

        // Example: with 7 items of which 5 are enabled, the chip reads "5 etkin · 2 kapalı".
        var enabled = _store.Items.Count(i => i.IsEnabled);
        _summary.Set($"{enabled} etkin · {_store.Items.Count - enabled} kapalı", Token.Ok);

        _sections.Children.Clear();
        // A store error appears above the groups, but the groups are still built from whatever
        // items are present.
        if (_store.Error is { } error)
            _sections.Children.Add(K.Surface(K.Text(error, 12.5, Token.Warn), 16));

        // One card per Groups entry, in table order. Each card shows the items matching that
        // entry's kinds.
        foreach (var (title, detail, glyph, kinds, empty) in Groups)
        {
            var rows = _store.Of(kinds).ToList();
            var stack = new StackPanel();
            // An empty group shows its own message instead of rows, and its count label reads 0.
            if (rows.Count == 0)
            {
                var text = K.Text(empty, 12.5, Token.Muted);
                text.Margin = new Thickness(0, 6, 0, 2);
                stack.Children.Add(text);
            }
            for (var i = 0; i < rows.Count; i++)
                stack.Children.Add(Row(rows[i], glyph, last: i == rows.Count - 1));

            var head = new Grid();
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            head.Children.Add(PageParts.Section(title, detail));
            var count = K.Label(rows.Count.ToString(), Token.Muted, 10);
            count.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(count, 1);
            head.Children.Add(count);

            _sections.Children.Add(K.Surface(K.Stack(10, head, stack), 16));
        }
    }

    /// <summary>
    /// Each entry gives a section title, a description, a row icon, the item kinds it holds, and
    /// the text shown when it is empty.
    /// </summary>
    private static readonly (string Title, string Detail, string Glyph, StartupItemKind[] Kinds, string Empty)[] Groups = {
        ("Bu kullanıcı", "Görev Yöneticisi'nin Başlangıç sekmesiyle aynı ayar. Kapatınca kayıt ya da " +
         "kısayol silinmez, Windows yalnızca çalıştırmaz; bir sonraki oturum açılışında geçerli olur.", "\uE77B",
         new[] { StartupItemKind.UserRun, StartupItemKind.UserStartupFolder }, "Bu kullanıcı için başlangıç öğesi yok."),
        ("Tüm kullanıcılar", "Her oturumda çalışır. Değiştirmek yönetici izni ister; Vites yalnızca gösterir.", "\uE716",
         new[] { StartupItemKind.MachineRun, StartupItemKind.CommonStartupFolder }, "Tüm kullanıcılar için başlangıç öğesi yok."),
        ("Zamanlanmış görevler", "Oturum açılışında ya da sistem başlangıcında tetiklenen, Microsoft'a ait " +
         "olmayan görevler.", "\uE823",
         new[] { StartupItemKind.ScheduledTask }, "Üçüncü parti başlangıç görevi yok."),
        ("Servisler", "Otomatik başlayan, Windows'a ait olmayan servisler. Gereksiz olanı kaldırmanın doğru " +
         "yolu o uygulamayı kaldırmaktır.", "\uE912",
         new[] { StartupItemKind.Service }, "Üçüncü parti otomatik servis yok."),
    };

    /// <summary>
    /// Four columns: the icon, a flexible detail column, an optional reveal button, and a fixed
    /// 64-wide column. That last column holds the switch or lock icon, so these line up in every
    /// row.
    /// </summary>
    private Grid Row(StartupItem item, string glyph, bool last)
    {
        var grid = new Grid
        {
            ColumnSpacing = 12,
            Padding = new Thickness(0, 9, 0, 9),
            BorderBrush = Kadran.Brush(Token.Line),
            BorderThickness = new Thickness(0, 0, 0, last ? 0 : 1),
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });

        // Disabled items draw their icon and title in the faint color.
        grid.Children.Add(K.Icon(glyph, 15, item.IsEnabled ? Token.Fg : Token.Faint));

        var name = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var title = K.Text(item.Name, 13, item.IsEnabled ? Token.Fg : Token.Faint, true);
        title.MaxWidth = 380;
        name.Children.Add(title);
        if (item.IsRunning)
            name.Children.Add(new StatusChip("çalışıyor", Token.Ok));
        if (!item.IsEnabled)
            name.Children.Add(new StatusChip("kapalı", Token.Muted));

        // Shows the executable path if there is one, otherwise the command, otherwise the
        // location. Example: an item with no executable path but a command shows the command.
        var path = item.ExecutablePath.Length > 0 ? item.ExecutablePath : item.Command;
        if (path.Length == 0) path = item.Location;
        var location = K.Text(path, 11.5, Token.Muted);
        location.TextTrimming = TextTrimming.CharacterEllipsis;
        // The tooltip always shows the kind, the command, and the location, even when some of them
        // are empty.
        ToolTipService.SetToolTip(location,
            $"{item.Kind.Title()}\n{item.Command}\n{item.Location}");

        var detail = K.Stack(3, name, location);
        if (item.Publisher is { Length: > 0 } publisher)
            detail.Children.Add(K.Text(publisher, 11, Token.Muted));
        Grid.SetColumn(detail, 1);
        grid.Children.Add(detail);

        // The file is checked at render time, so the reveal button appears only if the executable
        // exists right now.
        if (item.ExecutablePath.Length > 0 && File.Exists(item.ExecutablePath))
        {
            var open = PageParts.Small("Göster");
            open.Click += (_, _) => Shell.Reveal(item.ExecutablePath);
            Grid.SetColumn(open, 2);
            grid.Children.Add(open);
        }

        if (item.IsEditable)
        {
            var toggle = new ToggleSwitch { IsOn = item.IsEnabled, OnContent = "", OffContent = "", MinWidth = 0,
                HorizontalAlignment = HorizontalAlignment.Right };
            ToolTipService.SetToolTip(toggle, item.IsEnabled ? "Açılışta çalışmasın" : "Açılışta çalışsın");
            // SetEnabled returns null on success or an error text on failure. On failure the
            // switch is set back to item.IsEnabled. That raises Toggled again, which returns at
            // the first check because the values match.
            toggle.Toggled += async (_, _) =>
            {
                if (toggle.IsOn == item.IsEnabled) return;
                var error = _store.SetEnabled(item, toggle.IsOn);
                if (error is null) return;
                toggle.IsOn = item.IsEnabled;
                // The message uses this page's XamlRoot, so it opens over the window the page is
                // in.
                await Dialogs.Message(XamlRoot, "Değiştirilemedi", error);
            };
            Grid.SetColumn(toggle, 3);
            grid.Children.Add(toggle);
        }
        else
        {
            // Items that are not editable get a lock icon in the switch column, with a tooltip
            // saying administrator rights are needed.
            var locked = K.Icon("\uE72E", 14, Token.Faint);
            locked.HorizontalAlignment = HorizontalAlignment.Center;
            ToolTipService.SetToolTip(locked, "Yönetici izni gerekir; Vites yalnızca gösterir");
            Grid.SetColumn(locked, 3);
            grid.Children.Add(locked);
        }
        return grid;
    }
}
