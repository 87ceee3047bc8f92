/*
 * Checks for and downloads app updates in the background through Velopack's UpdateManager, then
 * applies a downloaded update only on request. The constructor creates the manager only when a
 * valid feed address is built into the assembly and the app is installed and not portable;
 * otherwise IsAvailable is false and no timer starts. The timer first fires after 30 seconds and
 * then every 24 hours. Each check stores the downloaded release and raises Ready, which
 * ApplyAndRestart later uses. Users turn checking off by creating a marker file, and IsEnabled
 * reads and writes it.
 */
using System.Reflection;
using Microsoft.UI.Dispatching;
using Velopack;

namespace Vites.App;

/// <summary>Velopack: açılıştan 30 sn sonra, ardından günde bir denetler ve indirir; indirilen sürüm
/// "Güncelle"ye basınca uygulanır. Hatalar sessizce geçilir.</summary>
internal sealed class Updater
{
    public event Action? Ready;

    public Updater(DispatcherQueue queue)
    {
        try
        {
            if (FeedUrl is not { } url)
            {
                return;
            }
            // The manager is kept only when it reports IsInstalled true and IsPortable false.
            if (new UpdateManager(url) is not { IsInstalled: true, IsPortable: false } manager)
            {
                return;
            }
            _manager = manager;
        }
        catch (Exception error)
        {
            CrashLog.Write(error);
            return;
        }

        // The timer runs on the given queue, so ticks and CheckAsync run on that thread; the plain
        // _busy flag relies on this.
        _timer = queue.CreateTimer();
        _timer.Interval = FirstCheck;
        _timer.Tick += async (_, _) =>
        {
            // The first tick switches the interval, so checks happen 30 seconds after start and
            // every 24 hours after that.
            _timer.Interval = Interval;
            await CheckAsync();
        };
        _timer.Start();
    }

    /// <summary>
    /// Reads the "VitesUpdateUrl" assembly metadata. An https address is accepted, and plain http
    /// only when the host is loopback; relative text, any other scheme or a missing attribute
    /// yields null.
    /// </summary>
    private static string? FeedUrl => typeof(Updater).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
          .FirstOrDefault(a => a.Key == "VitesUpdateUrl")?.Value is { } value
        && Uri.TryCreate(value, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback))
            ? value
            : null;
    private static readonly TimeSpan FirstCheck = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan Interval = TimeSpan.FromHours(24);
    /// <summary>
    /// Checking is off whenever this file exists; its content is ignored.
    /// </summary>
    private static readonly string OptOutMarker = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Vites", "guncelleme-kapali");

    private readonly UpdateManager? _manager;
    private readonly DispatcherQueueTimer? _timer;
    private VelopackAsset? _ready;
    private bool _busy;

    public bool IsAvailable => _manager is not null;

    public string? ReadyVersion => _ready?.Version.ToString();

    public bool IsEnabled
    {
        // Always false without a manager, whatever the marker says.
        get => IsAvailable && !File.Exists(OptOutMarker);
        set
        {
            try
            {
                if (value)
                {
                    // Deleting a file that is not there does not throw. The check started here is
                    // not awaited, and CheckAsync catches its own failures.
                    File.Delete(OptOutMarker);
                    _ = CheckAsync(); // hemen denetle
                }
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(OptOutMarker)!);
                    File.WriteAllText(OptOutMarker, "");
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                CrashLog.Write(error);
            }
        }
    }

    public void ApplyAndRestart()
    {
        if (_manager is not null && _ready is not null)
        {
            _manager.ApplyUpdatesAndRestart(_ready);
        }
    }

    private async Task CheckAsync()
    {
        // Once an update is downloaded, _ready is set, so no further checks run until it is
        // applied.
        if (_manager is null || _busy || _ready is not null || !IsEnabled)
        {
            return;
        }
        _busy = true;
        try
        {
            // A null result means there is no newer release.
            if (await _manager.CheckForUpdatesAsync() is not { } update)
            {
                return;
            }
            await _manager.DownloadUpdatesAsync(update, cancelToken: default);
            _ready = update.TargetFullRelease;
            Ready?.Invoke();
        }
        catch (Exception)
        {
            // Bir sonraki denemede tekrar denenir.
        }
        finally
        {
            _busy = false;
        }
    }
}
