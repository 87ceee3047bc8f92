/*
 * Shows and changes whether Vites starts when the user signs in. The card reads the current state
 * from a LaunchAtLogin instance, using the running executable's path, and sends the user's changes
 * to App.Current.SetLaunchAtLogin. Refresh raises the _updating flag while it sets the switch, so
 * the Toggled handler does not write back a value it has only just read. The Dialogs helpers show
 * one-button message boxes and two-button confirmations.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Vites.App.Controls;
using Vites.App.Theme;
using Vites.Core;
using static Vites.App.Theme.Kadran;

namespace Vites.App.Pages;

/// <summary>
/// "Oturum açınca Vites'i başlat" kartı: ayarın kayıttaki durumunu gösterir ve anahtarla değiştirir.
/// </summary>
public sealed class LaunchAtLoginCard : UserControl
{
    private readonly LaunchAtLogin _login = new();
    private readonly ToggleSwitch _toggle = new() { OnContent = "", OffContent = "", MinWidth = 0 };
    private readonly TextBlock _detail = K.Text("", 11.5, Token.Muted);
    /// <summary>
    /// True only while Refresh is setting the switch. It tells the Toggled handler to ignore that
    /// change.
    /// </summary>
    private bool _updating;

    public LaunchAtLoginCard()
    {
        _detail.TextWrapping = TextWrapping.Wrap;
        _detail.TextTrimming = TextTrimming.None;

        var grid = new Grid { ColumnSpacing = 14 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // No column is set, so the icon goes in column 0, the auto-width column.
        grid.Children.Add(K.Icon("\uE7E8", 18, Token.Signal));

        var text = K.Stack(3, K.Text("Vites'i oturum açınca başlat", 13.5, Token.Fg, true), _detail);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        _toggle.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(_toggle, 2);
        grid.Children.Add(_toggle);

        // Only changes the user makes reach App.Current. Changes made by Refresh are dropped by
        // the flag check.
        _toggle.Toggled += (_, _) =>
        {
            if (_updating) return;
            App.Current.SetLaunchAtLogin(_toggle.IsOn);
        };

        Content = K.Surface(grid, 16);
        // Reads the stored state once at construction. After that, the owning page calls Refresh
        // each time it renders.
        Refresh();
    }

    /// <summary>Anahtarı ve açıklamayı kayıttaki duruma göre yeniler; sayfa her çizildiğinde de çağrılır.</summary>
    public void Refresh()
    {
        _updating = true;
        // If the process path is unavailable, an empty string is passed to both checks.
        var path = Environment.ProcessPath ?? "";
        _toggle.IsOn = _login.IsEnabled(path);
        // If IsStale reports the stored entry as outdated for this path, the text says the entry
        // points elsewhere. Otherwise it describes how the app starts.
        _detail.Text = _login.IsStale(path)
            ? "Kayıt başka bir konumdaki Vites'i gösteriyor; uygulama taşınmış olabilir. Açınca bu konuma " +
              "güncellenir."
            : "Bildirim alanında simge olarak başlar, pencere açılmaz. Görev Yöneticisi'nin Başlangıç " +
              "sekmesinde de görünür.";
        // Cleared only after both controls are updated, so the IsOn change above is not treated as
        // user input.
        _updating = false;
    }
}

/// Bilgi veren ve onay isteyen pencereler.
public static class Dialogs
{
    public static async Task Message(XamlRoot root, string title, string text)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = title,
            Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
            CloseButtonText = "Tamam",
            DefaultButton = ContentDialogButton.Close,
        };
        await dialog.ShowAsync();
    }

    /// <summary>
    /// Returns true only when the primary button is chosen. The cancel button, Escape, or Enter
    /// (the default is Close) all return false.
    /// </summary>
    public static async Task<bool> Confirm(XamlRoot root, string title, string text, string primary)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = title,
            Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = primary,
            CloseButtonText = "Vazgeç",
            DefaultButton = ContentDialogButton.Close,
        };
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }
}
