using Vites.Core;

namespace Vites.App.Stores;

/// <summary>
/// The startup programs, read once and kept until someone asks for another look.
/// </summary>
/// <remarks>
/// Scanning a handful of folders and two shortcut-directories costs next to nothing, but
/// re-reading on every visit would make this page feel slower than it is. <see cref="RefreshIfNeeded"/>
/// is what the page calls on Loaded; the Refresh button calls <see cref="RefreshAsync"/>.
/// </remarks>
public sealed class StartupStore
{
    private readonly Microsoft.UI.Dispatching.DispatcherQueue queue;
    private readonly StartupScanner _scanner;

    public StartupStore(Microsoft.UI.Dispatching.DispatcherQueue queue)
    {
        this.queue = queue;
        _scanner = new StartupScanner();
        Items = [];
    }

    public IReadOnlyList<StartupItem> Items { get; private set; }
    public bool IsLoading { get; private set; }
    public bool HasLoaded { get; private set; }

    /// <summary>Set when the last scan or toggle failed; the page shows it instead of a blank list.</summary>
    public string? Error { get; private set; }

    /// <summary>Raised on the UI thread whenever something a table is drawn from has changed.</summary>
    public event Action? Changed;

    public void RefreshIfNeeded()
    {
        if (!HasLoaded && !IsLoading)
        {
            _ = RefreshAsync();
        }
    }

    /// <summary>Found on a thread that can block, then published where the page is.</summary>
    public async Task RefreshAsync()
    {
        // Only one scan runs at a time. A second call while one is in flight returns at once
        // without waiting for it.
        if (IsLoading) return;
        IsLoading = true;
        // Raised straight away on the caller's thread, so the page can show the loading state
        // before the scan starts.
        Changed?.Invoke();
        try
        {
            Items = await Task.Run(_scanner.Scan);
            Error = null;
        }
        catch (Exception ex)
        {
            // Items keep the previous list on failure, and only the error text is replaced.
            Error = "Başlangıç öğeleri okunamadı: " + ex.Message;
        }
        IsLoading = false;
        // Set even after a failure, so RefreshIfNeeded does not retry. Only an explicit
        // RefreshAsync scans again.
        HasLoaded = true;
        // Posted through the queue so handlers run on the UI thread, as Changed promises.
        queue.TryEnqueue(() => Changed?.Invoke());
    }

    /// <summary>
    /// With no kinds given, nothing matches and the result is empty.
    /// </summary>
    public IEnumerable<StartupItem> Of(params StartupItemKind[] kinds) =>
        Items.Where(i => kinds.Contains(i.Kind));

    /// <remarks>
    /// Returns the failure text instead of throwing: the page always has a dialog to show it in,
    /// and the exceptions the layer throws are about files and the registry, not about code bugs.
    /// </remarks>
    public string? SetEnabled(StartupItem item, bool enabled)
    {
        try
        {
            _scanner.SetEnabled(item, enabled);
        }
        catch (Exception ex) when (ex is StartupItemException
                                               or IOException
                                               or System.Security.SecurityException
                                               or UnauthorizedAccessException)
        {
            return ex.Message;
        }

        // Patched in place of a rescan. Only the item with the same Id is replaced with its new
        // state, and the others keep their instances.
        Items = [.. Items.Select(i => i.Id == item.Id ? i with { IsEnabled = enabled } : i)];
        // Raised directly on whatever thread called this, with no hop through the queue.
        Changed?.Invoke();
        return null;
    }
}
