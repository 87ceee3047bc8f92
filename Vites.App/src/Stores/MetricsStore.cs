using Microsoft.UI.Dispatching;
using Vites.Core;

namespace Vites.App.Stores;

/// <summary>
/// CPU, ağ ve diske ait snapshot'lar.
/// </summary>
/// <para>
/// Ağ hızları ikinci ölçümden itibaren geçerli olur; ilk örnek yalnız taban
/// sayaç olarak alınır ve geçmişe eklenmez.
/// </para>
public sealed class MetricsStore
{
    // 60 örnek × 2 sn = 2 dakikalık grafik.
    public const int HistoryLength = 60;

    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(2);

    // Pencere gizliyken grafiği çizen bir görünüm yok; ölçüm seyrekleşir.
    public static readonly TimeSpan HiddenInterval = TimeSpan.FromSeconds(10);

    public History Cpu { get; } = new(HistoryLength);
    public History NetIn { get; } = new(HistoryLength);
    public History NetOut { get; } = new(HistoryLength);

    public SystemSnapshot? Latest { get; private set; }
    public HardwareInfo? Hardware { get; private set; }
    public event Action? Changed;

    private readonly SystemMetrics _metrics = new();
    private readonly DispatcherQueueTimer _timer;
    private bool _busy;
    private bool _started;

    private bool _foreground = true;

    public MetricsStore(DispatcherQueue queue)
    {
        _timer = queue.CreateTimer();
        _timer.Interval = Interval;
        // The timer does not await ticks, so overlapping ticks are dropped by the _busy check in
        // TickAsync.
        _timer.Tick += async (_, _) => await TickAsync();
    }

    /// <summary>
    /// Donanım bilgisini okur, taban sayacı alır ve periyodik ölçümü başlatır.
    /// </summary>
    public async void Start()
    {
        try
        {
            Hardware = await Task.Run(HardwareInfo.Current);

            // Taban sayaç ikinci ölçüm için gerekli; iki okuma arasında sayaç
            // çözünürlüğünün üstünde bir açıklık kalsın diye kısa bir bekleme.
            await Task.Run(_metrics.Sample);
            await Task.Delay(700);
            // This second sample is the first whose network rates are measured against the
            // baseline, so the histories start with a valid value.
            await TickAsync();

            // SetForeground may have changed _foreground while Start was awaiting and returned
            // early, so the interval is chosen here.
            _timer.Interval = _foreground ? Interval : HiddenInterval;
            _timer.Start();
            // Set last so SetForeground only touches the timer once it is running.
            _started = true;
        }
        catch (Exception) { } // COM hatası: etkinlik sessiz kalır
    }

    /// <summary>
    /// Pencere gizlenmişken ölçüm beş kat yavaşlar; <see cref="ProcessStore.SetActive"/> ile aynı duruş.
    /// </summary>
    /// <para>
    /// Yerel etkinlik akışı; arayüz iş parçacığında çağrılır, burada kilit yok.
    /// </para>
    public void SetForeground(bool foreground)
    {
        if (_foreground == foreground) return;
        _foreground = foreground;

        // Ölçüm henüz başlamadıysa zamanlayıcıyı Start kurar.
        if (!_started) return;

        _timer.Stop();
        _timer.Interval = foreground ? Interval : HiddenInterval;
        _timer.Start();

        // Öne gelince bir sonraki periyodu beklemeden taze değer alınır.
        if (foreground) _ = TickAsync();
    }

    private async Task TickAsync()
    {
        // A tick that arrives while a sample is still running is skipped, not queued, so the
        // histories get no entry for it.
        if (_busy) return;
        _busy = true;
        try
        {
            var snap = await Task.Run(_metrics.Sample);
            Latest = snap;
            Cpu.Add(snap.Cpu.Total);
            NetIn.Add(snap.Network.InBytesPerSecond);
            NetOut.Add(snap.Network.OutBytesPerSecond);
            Changed?.Invoke();
        }
        catch (Exception) { } // bir alan erişilemezse diğerleri yine de gösterilsin
        finally { _busy = false; }
    }
}

/// <summary>
/// Sabit kapasiteli arabellek; dolunca en eski öğe düşer.
/// </summary>
public sealed class History : List<double>
{
    public History(int length) : base(length) { }

    public void Add(double value)
    {
        // Removing before adding keeps Count at or below the capacity set in the constructor, so
        // the list never grows: the 61st value pushes out the first.
        if (Count == Capacity) RemoveAt(0);
        base.Add(value);
    }
}
