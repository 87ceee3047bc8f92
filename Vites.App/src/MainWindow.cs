/*
 * Builds the app's single window: a 220-pixel navigation column and a host border that shows the
 * selected section's page. The constructor creates the stores on this window's dispatcher queue.
 * It then routes navigation clicks, Ctrl+digit shortcuts, tray menu events and updater notices
 * into the same few methods, selects the starting section and starts metrics. Section changes and
 * window visibility both end in Follow, which tells the stores whether anyone is looking. Closing
 * only hides the window, and Quit sets a flag so the next close goes through.
 */
using System.Security;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Vites.App.Controls;
using Vites.App.Pages;
using Vites.App.Stores;
using Vites.App.Theme;
using Vites.Core;
using Windows.System;

namespace Vites.App;

/// <summary>
/// Ana pencere: sol şeritte dört bölüm, sağda seçili sayfa. Depoları, sayfaları, tepsi simgesini ve
/// güncelleyiciyi kurup birbirine bağlar; kapatılınca tepsiye gizlenir, tepsiden Çıkış ile kapanır.
/// </summary>
public sealed class MainWindow : Window
{
    private readonly MetricsStore _metrics;
    private readonly ProcessStore _processes;
    private readonly DashboardPage _dashboard;
    private readonly LaunchAtLoginCard _loginCard;
    private readonly LaunchAtLogin _login = new();
    private readonly Border _host = new() { Padding = new Thickness(0, 24, 0, 0) };
    /// <summary>
    /// Filled once in the constructor with every section's navigation item and page; Select indexes
    /// it directly, so a section never registered here throws KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<Section, (NavItem Item, UIElement Page)> _sections = [];
    private readonly TrayIcon _tray;
    private readonly Updater _updater;
    /// <summary>
    /// _current and _visible are the two inputs Follow combines; _visible stays false until the
    /// first VisibilityChanged arrives.
    /// </summary>
    private Section _current;
    private bool _visible;
    /// <summary>
    /// Last state sent to the process store, kept so SetActive runs only when the state actually
    /// changes.
    /// </summary>
    private bool _processesActive;
    /// <summary>
    /// Set by Quit so the Closing handler lets the window close instead of cancelling and hiding
    /// it.
    /// </summary>
    private bool _quitting;

    public MainWindow(Section section, ElementTheme? theme)
    {
        // Kadran.Current is read by the root grid and its brush below, so an explicit theme must
        // be applied first.
        if (theme is { } chosen) Kadran.Current = chosen;
        Title = "Vites";
        // The stores receive the UI thread's dispatcher queue so they can raise their events on
        // that thread.
        var queue = DispatcherQueue;
        _metrics = new MetricsStore(queue);
        _processes = new ProcessStore(queue);
        _dashboard = new DashboardPage(_metrics);
        _dashboard.Navigate += Select;
        // Built after the theme is set, so its brushes take the chosen palette.
        _loginCard = new LaunchAtLoginCard();

        var root = new Grid { RequestedTheme = Kadran.Current, Background = Kadran.Brush(Kadran.Token.Bg) };
        root.ColumnDefinitions.Add(new() { Width = new GridLength(220) });
        root.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        var nav = K.Stack(4, K.Text("Vites", 18, Kadran.Token.Fg, true));
        nav.Padding = new Thickness(12, 20, 12, 12);
        root.Children.Add(nav);
        Grid.SetColumn(_host, 1);
        root.Children.Add(_host);

        // Tuple order is the strip order, top to bottom; each page is built once here and reused
        // whenever its section is selected again.
        foreach (var (key, title, glyph, page) in new (Section, string, string, UIElement)[]
        {
            (Section.Panel, "Pano", "\uE80F", _dashboard),
            (Section.Processes, "Süreçler", "\uE8FD", new Border { Padding = new Thickness(28, 4, 28, 28), Child = new ProcessesPage(_processes) }),
            (Section.Startup, "Başlangıç", "\uE7E8", new StartupPage(new StartupStore(queue), _loginCard)),
            (Section.Cleanup, "Temizlik", "\uE74D", new CleanupPage(new CleanupStore(queue))),
        })
        {
            // Ctrl+1 … Ctrl+4, şeritteki sırayla; ipucunda da bu yazar.
            var number = (int)key + 1;
            var item = new NavItem(title, glyph, $"Ctrl+{number}");
            item.Click += (_, _) => Select(key);
            nav.Children.Add(item);
            // VirtualKey.Number0 + number picks the digit key, so a number of 1 gives Number1 and
            // 4 gives Number4.
            var accelerator = new KeyboardAccelerator { Key = VirtualKey.Number0 + number, Modifiers = VirtualKeyModifiers.Control };
            // The event is marked handled so the shortcut is not passed on after the switch.
            accelerator.Invoked += (_, e) => { e.Handled = true; Select(key); };
            root.KeyboardAccelerators.Add(accelerator);
            _sections[key] = (item, page);
        }
        Content = root;

        _tray = new TrayIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "Vites.ico"));
        _updater = new Updater(queue);
        _tray.Open += Open;
        _tray.OpenSection += s => { Open(); Select(s); };
        _tray.Quit += Quit;
        _tray.ToggleLaunchAtLogin += () => SetLaunchAtLogin(!LaunchesAtLogin);
        _tray.IsLaunchAtLoginEnabled = () => LaunchesAtLogin;
        // The tray reads state through these delegates when it needs it, so it never holds a stale
        // copy. IsAutoUpdateEnabled gives null when no updater is available, a third state besides
        // on and off.
        _tray.ApplyUpdate += _updater.ApplyAndRestart;
        _tray.ToggleAutoUpdate += () => _updater.IsEnabled = !_updater.IsEnabled;
        _tray.IsAutoUpdateEnabled = () => _updater.IsAvailable ? _updater.IsEnabled : null;
        _tray.ReadyUpdate = () => _updater.ReadyVersion;
        _updater.Ready += () => _tray.Notify("Güncelleme hazır", $"Vites {_updater.ReadyVersion} indirildi; tepsi menüsünden güncelleyebilirsin.");
        // Each new metrics sample refreshes the tray status text.
        _metrics.Changed += ShowStatus;

        // Kapatma düğmesi uygulamayı bitirmez, pencereyi tepsiye gizler.
        AppWindow.Closing += (_, e) =>
        {
            // On the Quit path the close proceeds normally; any other close is cancelled and the
            // window is only hidden, so the stores keep running.
            if (_quitting) return;
            e.Cancel = true;
            AppWindow.Hide();
        };
        VisibilityChanged += (_, e) => { _visible = e.Visible; Follow(); };

        // Select runs before Start, and _visible is still false here, so Follow first tells the
        // metrics store it is in the background until the window becomes visible.
        Select(section);
        _metrics.Start();
    }

    /// <summary>
    /// False when the process path is unknown, without asking _login.
    /// </summary>
    private bool LaunchesAtLogin => Environment.ProcessPath is { } path && _login.IsEnabled(path);

    /// <summary>
    /// Only I/O, access and security exceptions are caught and logged; the card is refreshed
    /// whether or not the write succeeded.
    /// </summary>
    public void SetLaunchAtLogin(bool enabled)
    {
        try
        {
            if (Environment.ProcessPath is { } path) _login.SetEnabled(path, enabled);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or SecurityException)
        {
            CrashLog.Write(error);
        }
        _loginCard.Refresh();
    }

    private void Select(Section section)
    {
        _current = section;
        // Exactly one navigation item ends up selected.
        foreach (var (key, (item, _)) in _sections) item.IsSelected = key == section;
        _host.Child = _sections[section].Page;
        Follow();
    }

    /// <summary>Ölçüm gösterilene göre: gizliyken Pano seyrekleşir, Süreçler yalnız açıkken örneklenir.</summary>
    private void Follow()
    {
        // Example: visible on Processes gives dashboard inactive and process sampling active;
        // hiding the window then turns both off and sets metrics to background.
        _metrics.SetForeground(_visible);
        _dashboard.IsActive = _visible && _current == Section.Panel;
        var processes = _visible && _current == Section.Processes;
        if (processes != _processesActive) _processes.SetActive(_processesActive = processes);
    }

    private void Open()
    {
        // A minimized window is restored before it is shown and activated.
        if (AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } presenter) presenter.Restore();
        AppWindow.Show();
        Activate();
    }

    private void Quit()
    {
        // The flag must be set before Exit so the Closing handler does not cancel the close.
        _quitting = true;
        _tray.Dispose();
        Application.Current.Exit();
    }

    private void ShowStatus()
    {
        // Does nothing until the store has its first sample.
        if (_metrics.Latest is not { } s) return;
        var line = $"CPU {Format.Percent(s.Cpu.Total)} · Bellek {Format.Bytes(s.Memory.Used)} / {Format.Bytes(s.Memory.Total)}";
        // SetStatus receives the line twice, the first copy prefixed with the app name.
        _tray.SetStatus("Vites · " + line, line);
    }
}
