using System.Collections.ObjectModel;
using Microsoft.UI.Dispatching;
using Vites.Core;

namespace Vites.App.Stores;

/// <summary>
/// Çalışan süreçler: 3 sn'de bir örnekleme, fark alarak CPU hesabı
/// (<see cref="ProcessMonitor"/>), sütun sıralama, arama ve sistem
/// süreçlerini gizleme.
/// </summary>
/// <para>
/// Satırlar süreç kimliğine göre yeniden kullanılır; görünüme sunulan liste
/// yalnız farklar uygulanarak güncellenir.
/// </para>
public sealed class ProcessStore
{
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(3);

    public ObservableCollection<ProcessRow> Rows { get; } = [];

    public string Query { get; set; } = "";
    public bool HideSystem { get; set; }
    public ProcessSort Sort { get; private set; } = ProcessSort.Cpu;
    public bool Descending { get; private set; } = true;

    /// <summary>
    /// Both totals cover every sampled process and ignore the search and HideSystem filters.
    /// </summary>
    public int TotalCount => _last.Count;
    public double TotalCpu => _last.Sum(p => p.CpuPercent);

    // Türkçe sıralama: ö/ü vs. alfabeye göre, Ordinal değil kültür temelli sıra.
    private static readonly System.Globalization.CultureInfo Turkish =
        System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>Liste güncellendiğinde tetiklenir.</summary>
    public event Action? Changed;

    private readonly ProcessMonitor _monitor = new();
    private readonly Dictionary<int, ProcessRow> _rows = new();
    private readonly DispatcherQueueTimer _timer;
    private IReadOnlyList<RunningProcess> _last = [];
    private bool _busy;

    private bool _warmedUp;  // İlk geçiş yalnız ısıtma; ilk görülen CPU değil ortalamadır
    private int _generation;  // Hızlı aç/kapa'da eski çağrının devamı yenisine karışmasın

    public ProcessStore(DispatcherQueue queue)
    {
        _timer = queue.CreateTimer();
        _timer.Interval = Interval;
        _timer.Tick += async (_, _) => await RefreshAsync();
    }

    /// <summary>
    /// Pencere görünürken örneklemeyi başlatır, gizliyken durdurur.
    /// </summary>
    /// <para>
    /// Yerel etkinlik akışı; arayüz iş parçacığında çağrılır, burada kilit yok.
    /// </para>
    public async void SetActive(bool active)
    {
        // Deactivating also bumps the generation, so awaits still pending from an earlier call see
        // a mismatch and stop.
        var generation = ++_generation;
        // If this happens mid-warmup, _warmedUp stays false and the warmup runs again on the next
        // activation.
        if (!active) { _timer.Stop(); return; }

        if (!_warmedUp)
        {
            // İlk örneğe en az bu kadar CPU zamanı biriksin; sonraki örnekler
            // asıl 3 sn periyoduna girince gerçek anlık değerleri verir.
            try { _last = await Task.Run(_monitor.Sample); }
            catch (Exception) { } // örnekleme ara ara patlayabiliyor; RefreshAsync yeniden dener
            if (generation != _generation) return;
            // Shows the list right away, even though its CPU values are not yet instantaneous.
            Apply();
            await Task.Delay(800);
            if (generation != _generation) return;
            _warmedUp = true;
        }

        await RefreshAsync();
        if (generation != _generation) return;
        _timer.Start();
    }

    public async Task RefreshAsync()
    {
        if (_busy) return;
        _busy = true;
        try
        {
            _last = await Task.Run(_monitor.Sample);
            Apply();
        }
        catch (Exception) { } // yeniden denenir; örnekleme ara ara patlayabiliyor
        finally { _busy = false; }
    }

    public void SortBy(ProcessSort sort)
    {
        // Choosing the same column flips the direction; a new column starts ascending for Name and
        // descending for the rest.
        if (Sort == sort) Descending = !Descending;
        else (Sort, Descending) = (sort, sort != ProcessSort.Name);
        Apply();
    }

    public void Apply()
    {
        var alive = new HashSet<int>();
        foreach (var p in _last)
        {
            alive.Add(p.Id);
            // Rows are reused by Id, so a process that is still running keeps the same object and
            // Reconcile can leave it in place.
            if (_rows.TryGetValue(p.Id, out var row)) row.Update(p);
            else _rows[p.Id] = new ProcessRow(p);
        }

        // Kapanan süreçlerin satırları atılır.
        foreach (var id in _rows.Keys.Where(k => !alive.Contains(k)).ToList())
            _rows.Remove(id);

        IEnumerable<ProcessRow> rows = _last.Select(p => _rows[p.Id]);
        if (HideSystem) rows = rows.Where(r => !r.Process.IsSystem);
        var query = Query.Trim();
        if (query.Length > 0)
            rows = rows.Where(r =>
                Turkish.CompareInfo.IndexOf(r.DisplayName, query, System.Globalization.CompareOptions.IgnoreCase) >= 0
                || Turkish.CompareInfo.IndexOf(r.Process.Name, query, System.Globalization.CompareOptions.IgnoreCase) >= 0
                || r.Process.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)
                                .StartsWith(query, StringComparison.Ordinal));

        // Materialized because Reconcile walks it several times.
        var ordered = Order(rows).ToList();
        Reconcile(ordered);
        Changed?.Invoke();
    }

    private IEnumerable<ProcessRow> Order(IEnumerable<ProcessRow> rows)
    {
        // Eşit anahtarlarda sıra örnekten örneğe oynamasın diye ad ve kimlikle
        // bağ kırılır.
        var cmp = StringComparer.Create(Turkish, ignoreCase: true);
        IOrderedEnumerable<ProcessRow> ordered = Sort switch
        {
            ProcessSort.Name    => Descending ? rows.OrderByDescending(r => r.DisplayName, cmp) : rows.OrderBy(r => r.DisplayName, cmp),
            ProcessSort.Cpu     => Descending ? rows.OrderByDescending(r => CpuKey(r))         : rows.OrderBy(r => CpuKey(r)),
            ProcessSort.Memory  => Descending ? rows.OrderByDescending(r => r.Process.MemoryBytes) : rows.OrderBy(r => r.Process.MemoryBytes),
            ProcessSort.Threads => Descending ? rows.OrderByDescending(r => r.Process.ThreadCount) : rows.OrderBy(r => r.Process.ThreadCount),
            _                   => Descending ? rows.OrderByDescending(r => r.Process.Id)      : rows.OrderBy(r => r.Process.Id)
        };
        // Name is already the primary key here, so only Id breaks ties.
        return Sort switch
        {
            ProcessSort.Name => ordered.ThenBy(r => r.Process.Id),
            _ => ordered.ThenBy(r => r.DisplayName, cmp).ThenBy(r => r.Process.Id),
        };
    }

    // Sütun tek ondalık gösterir; anahtar da aynı hassasiyete yuvarlanır ki
    // görünmeyen farklar satırları oynatmasın.
    private static double CpuKey(ProcessRow row) => Math.Round(row.Process.CpuPercent, 1);

    /// <summary>
    /// Listeyi her seferinde yıkıp kurmak yerine yalnız farkları uygular:
    /// artık olmayanlar çıkarılır, yerinde kalabilenler korunur, eksikler eklenir.
    /// </summary>
    private void Reconcile(List<ProcessRow> desired)
    {
        // Kaldırma sondan başlar; kalan öğelerin indeksleri kaymaz.
        var keep = new HashSet<ProcessRow>(desired);
        // After this pass every remaining row is in desired, which the pos lookup below relies on.
        for (int i = Rows.Count - 1; i >= 0; i--)
            if (!keep.Contains(Rows[i])) Rows.RemoveAt(i);

        var pos = new Dictionary<ProcessRow, int>(desired.Count);
        for (int i = 0; i < desired.Count; i++) pos[desired[i]] = i;

        // Hedef sıraya göre en uzun artan altdizideki öğeler yerinde kalır;
        // diğerleri çıkarılıp doğru yere yeniden eklenir.
        var desiredPos = new int[Rows.Count];
        // For example, Rows [B, A, C] with desired [A, B, C] gives [1, 0, 2]; A and C form the
        // longest increasing run and stay, while B is removed and reinserted at index 1.
        for (int i = 0; i < desiredPos.Length; i++) desiredPos[i] = pos[Rows[i]];

        var keepMask = LongestIncreasing(desiredPos);
        // The kept rows are already in target order, so the insert loop can put each missing item
        // at its target index and restore the full order.
        for (int i = Rows.Count - 1; i >= 0; i--)
            if (!keepMask[i]) Rows.RemoveAt(i);

        // Eksik öğeler hedef konumlarına eklenir.
        for (int i = 0; i < desired.Count; i++)
            if (i >= Rows.Count || !ReferenceEquals(Rows[i], desired[i]))
                Rows.Insert(i, desired[i]);
    }

    /// <summary>
    /// Dizideki en uzun kesin artan altdizinin yerleri <c>true</c>
    /// (ikili aramayla O(n log n)).
    /// </summary>
    internal static bool[] LongestIncreasing(IReadOnlyList<int> values)
    {
        var tails = new List<int>();          // tails[k] = k+1 uzunluklu altdizinin son öğesinin indeksi
        var before = new int[values.Count];   // her öğe için altdizide bir önceki öğenin indeksi

        for (int i = 0; i < values.Count; i++)
        {
            int lo = 0, hi = tails.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                // The comparison is strict, so an equal value replaces a tail instead of extending
                // it.
                if (values[tails[mid]] < values[i]) lo = mid + 1;
                else hi = mid;
            }
            // Records the predecessor so one sequence can be rebuilt by walking back from the last
            // tail.
            before[i] = lo > 0 ? tails[lo - 1] : -1;
            if (lo == tails.Count) tails.Add(i); else tails[lo] = i;
        }

        var keep = new bool[values.Count];
        // Empty input leaves tails empty, so j is -1 and every entry stays false.
        int j = tails.Count > 0 ? tails[tails.Count - 1] : -1;
        while (j >= 0) { keep[j] = true; j = before[j]; }
        return keep;
    }
}
