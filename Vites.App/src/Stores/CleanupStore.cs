/*
 * Holds the cleanup page's per-category measurements and selection, and drives scanning and
 * cleaning through CleanupScanner. Categories are measured or cleaned one at a time inside
 * Task.Run, and the dictionaries and sets are updated after each await rather than inside the
 * background work. Raise sends Changed to the UI queue when it is called from another thread.
 * Cleaning processes the selected recyclable categories, starts a background rescan of exactly
 * those, and returns a summary text.
 */
using Microsoft.UI.Dispatching;
using Vites.Core;

namespace Vites.App.Stores;

/// <summary>
/// Temizlik kategorilerinin ölçümleri ve seçimi. Ölçme ve Geri Dönüşüm Kutusu'na taşıma arayüz
/// iş parçacığı dışında çalışır; <see cref="Changed"/> arayüz iş parçacığında tetiklenir.
/// </summary>
public sealed class CleanupStore
{
    private readonly DispatcherQueue _queue;
    private readonly CleanupScanner _scanner = new();
    /// <summary>
    /// Keyed by category Id; a failed measurement leaves the previous entry in place.
    /// </summary>
    private readonly Dictionary<string, CleanupMeasurement> _measurements = [];
    /// <summary>
    /// Ids being measured right now; it also stops the same category from being queued twice.
    /// </summary>
    private readonly HashSet<string> _scanning = [];
    /// <summary>
    /// Only ids of selectable categories get in, through Toggle or SelectSafe.
    /// </summary>
    private readonly HashSet<string> _selected = [];

    public CleanupStore(DispatcherQueue queue) => _queue = queue;

    public event Action? Changed;

    public IReadOnlyList<CleanupCategory> Categories => CleanupScanner.Categories;
    public IReadOnlySet<string> Scanning => _scanning;
    public IReadOnlySet<string> Selected => _selected;
    public bool HasScanned { get; private set; }
    public bool IsScanning => _scanning.Count > 0;
    public bool IsCleaning { get; private set; }

    /// <summary>Yalnız Clean'in taşıyabildiği kategoriler seçilir ve açılabilecek alana sayılır.</summary>
    public bool IsSelectable(CleanupCategory category) => category.Mode == CleanupMode.RecycleContents;

    public CleanupMeasurement? Measurement(CleanupCategory category) => _measurements.GetValueOrDefault(category.Id);

    /// <summary>
    /// Unmeasured categories add 0. LargestBytes is 0 before any measurement because of
    /// DefaultIfEmpty.
    /// </summary>
    public ulong CleanableBytes => Sum(Categories.Where(IsSelectable));
    public ulong SelectedBytes => Sum(Categories.Where(c => _selected.Contains(c.Id)));
    public ulong LargestBytes => _measurements.Values.Select(m => m.Bytes).DefaultIfEmpty(0UL).Max();

    /// <summary>
    /// Sums in ulong; e.g. measurements of 100 and 250 bytes plus one unmeasured category give 350.
    /// </summary>
    private ulong Sum(IEnumerable<CleanupCategory> categories) =>
        categories.Aggregate(0UL, (sum, c) => sum + (Measurement(c)?.Bytes ?? 0));

    public void Toggle(CleanupCategory category, bool on)
    {
        // Asking to turn on a non-selectable category takes the remove branch, so the set never
        // holds one.
        if (on && IsSelectable(category)) _selected.Add(category.Id);
        else _selected.Remove(category.Id);
        Raise();
    }

    /// <summary>Güvenli ve ölçülünce boş çıkmayan taşınabilir kategorileri seçer.</summary>
    public void SelectSafe()
    {
        foreach (var category in Categories)
            if (IsSelectable(category) && category.Risk == CleanupRisk.Safe && Measurement(category)?.Bytes > 0)
                _selected.Add(category.Id);
        Raise();
    }

    public void ScanIfNeeded()
    {
        // Skips when a scan has finished or one is already running.
        if (!HasScanned && !IsScanning) ScanAll();
    }

    /// <summary>
    /// Not awaited; ScanAsync catches only I/O and access errors, per category.
    /// </summary>
    public void ScanAll() => _ = ScanAsync(Categories);

    private async Task ScanAsync(IEnumerable<CleanupCategory> categories)
    {
        // Ölçülmekte olan kategori ikinci kez kuyruğa girmez.
        var pending = categories.Where(c => _scanning.Add(c.Id)).ToList();
        // If every category was already being scanned, nothing is raised.
        if (pending.Count == 0) return;
        Raise();
        // Sırayla ölçülür; her kategori bitince satırı hemen güncellenir.
        foreach (var category in pending)
        {
            try
            {
                _measurements[category.Id] = await Task.Run(() => _scanner.Measure(category));
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // Okunamayan kategori önceki ölçümüyle kalır.
            }
            // Removed whether or not the measurement succeeded, so IsScanning turns false when the
            // last one ends.
            _scanning.Remove(category.Id);
            Raise();
        }
        // Set even when some categories failed, and again after the rescan that follows a clean.
        HasScanned = true;
        Raise();
    }

    /// <summary>Seçilenleri Geri Dönüşüm Kutusu'na taşır, sonra onları yeniden ölçer; sonucu metin olarak verir.</summary>
    public async Task<string> CleanSelectedAsync()
    {
        // IsSelectable is checked again, so only RecycleContents categories reach Clean.
        var chosen = Categories.Where(c => _selected.Contains(c.Id) && IsSelectable(c)).ToList();
        if (chosen.Count == 0) return "Taşınacak kategori seçilmedi.";
        IsCleaning = true;
        Raise();
        var results = new List<CleanupResult>();
        foreach (var category in chosen)
        {
            try
            {
                results.Add(await Task.Run(() => _scanner.Clean(category)));
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // A failed category counts as zero moved, skipped and freed, and carries its
                // message as the error text.
                results.Add(new CleanupResult(0, 0, 0, $"{category.Title}: {error.Message}"));
            }
        }
        IsCleaning = false;
        Raise();
        // The rescan is not awaited; the summary returns while new sizes arrive.
        _ = ScanAsync(chosen);

        // Aggregate is used because Enumerable.Sum has no ulong overload.
        var freed = results.Aggregate(0UL, (sum, r) => sum + r.FreedBytes);
        var text = $"{results.Sum(r => r.MovedCount)} öğe ({Format.Bytes(freed)}) Geri Dönüşüm Kutusu'na taşındı; " +
                   "kutu boşaltılınca bu alan açılır.";
        // The pattern binds the total only when it is positive; e.g. 3 skipped adds a sentence
        // naming 3.
        if (results.Sum(r => r.SkippedCount) is > 0 and var skipped)
            text += $" {skipped} öğe kullanımda olduğu ya da taşınamadığı için atlandı.";
        // Only the first error message is added, after a blank line.
        if (results.Select(r => r.FirstError).FirstOrDefault(e => e is not null) is { } first)
            text += "\n\n" + first;
        return text;
    }

    private void Raise()
    {
        // On the UI thread the event runs directly; from another thread it is queued to run there.
        if (_queue.HasThreadAccess) Changed?.Invoke();
        else _queue.TryEnqueue(() => Changed?.Invoke());
    }
}
