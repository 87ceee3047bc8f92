/*
 * Builds a dashboard page of six metric panels (processor, memory, disk, network, battery, system)
 * under a header and an alert board, and refreshes them from a shared MetricsStore. The
 * constructor creates the panels, then subscribes to the store's Changed event; each refresh runs
 * Update, which fills the header from the hardware record and hands the latest snapshot to one
 * Update method per panel. Refreshes are skipped while the page is inactive, and reactivation
 * triggers one catch-up refresh. The processor history that feeds the sustained-load alert lives
 * in this class, so it only grows from snapshots that Update actually sees.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Vites.App.Controls;
using Vites.App.Controls.Gauges;
using Vites.App.Stores;
using Vites.App.Theme;
using Vites.Core;
using static Vites.App.Controls.K;
using static Vites.App.Theme.Kadran;

namespace Vites.App.Pages;

public sealed class DashboardPage : UserControl
{
    /// <summary>
    /// Invariant culture keeps percentages, counts and watt readings formatted with '.' decimals
    /// whatever the user's locale is.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Turkish culture is used only for "N0" grouping of large counts, so 52000 is shown as
    /// "52.000".
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
    private readonly MetricsStore _store;
    private readonly TextBlock _host;
    private readonly TextBlock _hardware;
    private readonly StatusChip _thermalChip;
    private readonly StatusChip _liveChip;
    /// <summary>
    /// Starts true, so the constructor's own Update call and early Changed events render
    /// immediately.
    /// </summary>
    private bool _active = true;

    public DashboardPage(MetricsStore store)
    {
        _store = store;

        _host = Text("", 26, Token.Fg, semibold: true);
        _hardware = Text("", 12.5, Token.Muted);
        _thermalChip = new StatusChip("", Token.Ok);
        // The chip text follows the store's sampling interval; an Interval of 2 seconds reads
        // "canlı · 2 sn".
        _liveChip = new StatusChip($"canlı · {MetricsStore.Interval.TotalSeconds:0} sn", Token.Signal);

        // A star column for the host name and hardware line takes the spare width, and an auto
        // column keeps the chips at their natural size on the right.
        var header = new Grid { ColumnSpacing = 12, Margin = new Thickness(0, 0, 0, 4) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _hardware.TextWrapping = TextWrapping.Wrap;
        // Two lines are allowed because the joined hardware description can be long.
        _hardware.MaxLines = 2;
        header.Children.Add(Stack(2, _host, _hardware));
        var badges = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        badges.Children.Add(_thermalChip);
        badges.Children.Add(_liveChip);
        Grid.SetColumn(badges, 1);
        header.Children.Add(badges);

        // The panel builders also configure the gauges held in field initializers, so they must
        // run before the first Update assigns values to those gauges.
        var cpu = CpuPanel();
        var memory = MemoryPanel();
        var disk = DiskPanel();
        var network = NetworkPanel();
        var battery = BatteryPanel();
        var system = SystemPanel();

        _alertBoard = new AlertBoard();

        var grid = new AdaptiveGrid { MinItemWidth = 300, Spacing = 14 };
        foreach (var panel in new[] { cpu, memory, disk, network, battery, system })
            grid.Children.Add(panel);

        var content = Stack(18, header, _alertBoard, grid);
        content.Padding = new Thickness(28, 4, 28, 28);
        content.MaxWidth = 1400;
        // Disabling horizontal scrolling makes the ScrollViewer lay the content out at its own
        // width, so the adaptive grid reflows its columns instead of scrolling sideways.
        Content = new ScrollViewer { Content = content, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };

        // The handler checks _active at event time; while hidden the page ignores changes and
        // relies on IsActive to refresh once it is shown again.
        _store.Changed += () => { if (_active) Update(); };
        // Renders at once, so a store that already holds data appears without waiting for the next
        // change.
        Update();
    }

    /// <summary>
    /// Setting the same value again does nothing; switching to true calls Update right away so the
    /// panels catch up on every change skipped while inactive.
    /// </summary>
    public bool IsActive
    {
        get => _active;
        set
        {
            if (_active == value)
                return;
            _active = value;
            if (value) Update();
        }
    }

    /// <summary>
    /// Rounds to a whole number with no decimals, so 42.6 becomes "43%".
    /// </summary>
    private static string Pct(double value) => value.ToString("0", Inv) + "%";

    /// <summary>
    /// Raised when an alert on the board is activated, carrying the section that alert points to.
    /// </summary>
    public event Action<Section>? Navigate;

    // En düşük ardışık beş örnek — tek bir zirve değil, süregiden yük.
    private readonly AlertBoard _alertBoard;
    /// <summary>
    /// Five samples at the store's interval form the sustained-load window.
    /// </summary>
    private const int CpuWindow = 5;
    private readonly Queue<double> _recentCpu = new();
    /// <summary>
    /// Holds the timestamp of the last enqueued snapshot so the same snapshot is never counted
    /// twice.
    /// </summary>
    private DateTime _lastCpuSample;

    /// <summary>
    /// Returns the minimum of the last five distinct snapshots' total CPU, so one spike cannot
    /// raise it; e.g. 95, 97, 40, 96, 98 gives 40.
    /// </summary>
    private double SustainedCpu(SystemSnapshot s)
    {
        // Repeated Update calls on an unchanged snapshot, such as one triggered by reactivation,
        // skip the enqueue.
        if (s.Timestamp != _lastCpuSample)
        {
            _lastCpuSample = s.Timestamp;
            _recentCpu.Enqueue(s.Cpu.Total);
            while (_recentCpu.Count > CpuWindow)
                _recentCpu.Dequeue();
        }
        // Until five samples have been collected the value is 0, which keeps a sustained-load
        // alert from firing early.
        return _recentCpu.Count == CpuWindow ? _recentCpu.Min() : 0;
    }

    // --- CPU ---

    private readonly StatusChip _cpuChip = new("", Token.Ok);
    private readonly Gauge _cpuDial = Gauge.Dial(0, 100, 40, 320, 200, 26);
    private readonly GaugeArc _cpuArc = new() { Width = 8, RoundCap = false, Offset = 8 };
    private readonly Readout _cpuUser = new("kullanıcı", 15);
    private readonly Readout _cpuSystem = new("sistem", 15, HorizontalAlignment.Center);
    private readonly Readout _cpuCores = new("çekirdek", 15, HorizontalAlignment.Right);
    private readonly Grid _cores = new() { ColumnSpacing = 4, Height = 46 };
    private readonly List<SegmentMeter> _coreMeters = new();
    private readonly Sparkline _cpuSpark = new(34) { Max = 100 };
    private readonly StatRow _cpuSpeed = new("Hız");

    /// <summary>
    /// Lays three readouts side by side with 8 units of spacing.
    /// </summary>
    private static Grid Row3(UIElement left, UIElement center, UIElement right) =>
        Columns(8, left, center, right);

    private Border CpuPanel()
    {
        _cpuDial.MaxGaugeWidth = 260;
        // Layers are passed in drawing order: track, red zone from 85 to 100, the live arc, minor
        // and major ticks, labels, needle, hub and the text readouts.
        _cpuDial.With(
            new GaugeTrack { Width = 8, RoundCap = false, Offset = 8 },
            new GaugeZones
            {
                Zones =
                [
                    new GaugeZone(85, null),
                    new GaugeZone(100, Token.Crit),
                ],
                Width = 8,
                Offset = 8,
            },
            _cpuArc,
            new GaugeTicks { Count = 50, Length = 10, Width = 2, Color = _ => Token.Faint, Offset = -14 },
            new GaugeTicks { Count = 10, Length = 22, Width = 4, Color = v => v >= 85 ? Token.Crit : Token.Fg, RoundCap = false, Offset = -20 },
            new GaugeTickLabels { Count = 10, Offset = -60, FontSize = 20, Color = v => v >= 85 ? Token.Crit : Token.Muted },
            new GaugeNeedle { Pointer = true, Length = 0.74, Width = 16, Color = Token.Signal, Tail = 34 },
            new GaugeHub { Radius = 15, Color = Token.Fg, Ring = 6 },
            new GaugeValue { Y = 150, FontSize = 52, Format = v => v.ToString("0", Inv) + "%" },
            new GaugeText { Text = "yük", Y = 196, FontSize = 17, Weight = FontWeights.SemiBold, Mono = true, Color = Token.Muted, Uppercase = true }
        );
        ToolTipService.SetToolTip(_cores, "Çekirdek başına kullanım");
        // The chip at the end of the call is the panel's header badge, which UpdateCpu later sets
        // to the total load.
        return K.Panel("\uE9D9", "İşlemci", Stack(14, _cpuDial, Row3(_cpuUser, _cpuSystem, _cpuCores), _cores, _cpuSpark, _cpuSpeed), _cpuChip);
    }

    private void UpdateCpu(SystemSnapshot s)
    {
        var total = s.Cpu.Total;
        // The tone helpers receive a 0–1 fraction, hence the division; a total of 72 is passed as
        // 0.72.
        _cpuChip.Set(Pct(total), Tone.Status(total / 100));
        _cpuArc.Color = Tone.Fill(total / 100);
        _cpuDial.Value = total;
        // Invalidate follows the value and arc colour changes, so the dial redraws with both in
        // the same pass.
        _cpuDial.Invalidate();
        _cpuUser.Set(Pct(s.Cpu.User), "", Token.Fg);
        _cpuSystem.Set(Pct(s.Cpu.System), "", Token.Fg);
        _cpuCores.Set(s.Cpu.PerCore.Count.ToString(Inv), "", Token.Fg);

        // Meters are rebuilt only when the core count differs, as on the first snapshot, rather
        // than on every refresh.
        if (_coreMeters.Count != s.Cpu.PerCore.Count)
        {
            _cores.Children.Clear();
            _cores.ColumnDefinitions.Clear();
            _coreMeters.Clear();
            // One equal-width star column per core, with each meter pinned to its own column
            // index.
            for (var i = 0; i < s.Cpu.PerCore.Count; i++)
            {
                _cores.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var meter = new SegmentMeter();
                Grid.SetColumn(meter, i);
                _cores.Children.Add(meter);
                _coreMeters.Add(meter);
            }
        }
        // Per-core values are percentages; a core at 35 sets its meter to 0.35.
        for (var i = 0; i < _coreMeters.Count; i++)
            _coreMeters[i].Fraction = s.Cpu.PerCore[i] / 100;

        // The sparkline draws the store's CPU history, not only the current snapshot.
        _cpuSpark.Set((_store.Cpu, Token.Signal));
        // A maximum of zero or less means no frequency data, and the row shows a dash.
        _cpuSpeed.Value = s.Frequency.MaxMhz > 0
            ? Format.Frequency(s.Frequency.CurrentMhz) + " / " + Format.Frequency(s.Frequency.MaxMhz)
            : "—";
    }

    // --- Bellek ---

    private readonly StatusChip _memChip = new("", Token.Ok);
    private readonly Gauge _memDial = Gauge.Dial(0, 100, 180, 540, 200, 16);
    /// <summary>
    /// The stack segment ring is kept as a field so UpdateMemory can replace its parts on each
    /// refresh.
    /// </summary>
    private readonly GaugeStack _memStack = new() { Width = 36 };
    private readonly GaugeText _memUsed = new() { Y = -14, FontSize = 50, Weight = FontWeights.SemiBold };
    private readonly GaugeText _memTotal = new() { Y = 36, FontSize = 21, Color = Token.Muted };
    private readonly StatRow _memOther = new("Süreçler ve diğer", Token.Fg);
    private readonly StatRow _memKernel = new("Çekirdek havuzları", Token.Info);
    private readonly StatRow _memCompressed = new("Sıkıştırılmış", Token.Signal);
    private readonly StatRow _memCached = new("Önbellek (bekleme)", Token.Faint);
    private readonly StatRow _memCommit = new("Ayrılmış (commit)");
    private readonly StatRow _memSwap = new("Disk belleği");

    private Border MemoryPanel()
    {
        _memDial.MaxGaugeWidth = 220;
        // Wide marks in the surface colour are drawn over the 36-wide stack to cut it into 48
        // segments.
        _memDial.With(
            new GaugeTrack { Width = 36, RoundCap = false },
            _memStack,
            new GaugeMarks { Count = 48, Length = 40, Width = 4, Color = _ => Token.Surface, RoundCap = false },
            new GaugeTicks { Count = 48, Length = 6, Width = 2, Color = _ => Token.Faint, Offset = -36 },
            _memUsed,
            _memTotal,
            new GaugeValue { Y = 76, FontSize = 18, Weight = FontWeights.SemiBold, Color = Token.Muted, Format = v => "%" + v.ToString("0", Inv) }
        );

        var breakdown = Stack(6, _memOther, _memKernel, _memCompressed, _memCached, _memCommit, _memSwap);

        return K.Panel("\uE964", "Bellek", Stack(14, _memDial, breakdown), _memChip);
    }

    private void UpdateMemory(SystemSnapshot s)
    {
        var m = s.Memory;
        // The chip names the memory pressure level and takes its colour from the matching tone.
        _memChip.Set("baskı · " + DisplayNames.Title(m.Pressure), Tone.ForPressure(m.Pressure));

        // Yığın: Used geri kalanı kapsadığı için fiziksel toplamla çakışmaz.
        var kernel = Math.Min(m.Kernel, m.Used);
        // Each part is clamped to what remains of Used, so the three parts are never negative and
        // always add up to Used. Example: Used 8 GB, Kernel 1 GB, Compressed 9 GB gives kernel 1
        // GB, compressed 7 GB and other 0.
        var compressed = Math.Min(m.Compressed, m.Used - kernel);
        var other = m.Used - kernel - compressed;
        // Cached memory stays out of the ring and appears only as a row below.
        _memStack.Parts =
        [
            ((double)other, Token.Fg),
            ((double)kernel, Token.Info),
            ((double)compressed, Token.Signal),
        ];

        _memUsed.Text = Format.Bytes(m.Used);
        _memTotal.Text = "/ " + Format.Bytes(m.Total);
        // The dial value drives the "%NN" readout at the bottom of the gauge; the ring itself
        // shows byte parts.
        _memDial.Value = m.UsedFraction * 100;
        _memDial.Invalidate();

        _memOther.Value = Format.Bytes(other);
        _memKernel.Value = Format.Bytes(kernel);
        _memCompressed.Value = Format.Bytes(compressed);
        _memCached.Value = Format.Bytes(m.Cached);
        _memCommit.Value = Format.Bytes(m.CommitUsed) + " / " + Format.Bytes(m.CommitLimit);
        // A swap total of zero shows "yok" rather than "0 / 0".
        _memSwap.Value = m.SwapTotal > 0
            ? Format.Bytes(m.SwapUsed) + " / " + Format.Bytes(m.SwapTotal)
            : "yok";
    }

    // --- Disk ---

    private readonly StatusChip _diskChip = new("", Token.Ok);
    private readonly TextBlock _diskFree = Text("—", 30, Token.Fg, semibold: true);
    private readonly LinearMeter _diskBar = new(18, 400, 0.9, false, 5);
    private readonly StatRow _diskUsed = new("Kullanılan", Token.Fg);
    private readonly StatRow _diskTotal = new("Toplam", Token.Faint);

    private Border DiskPanel()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        row.Children.Add(_diskFree);
        var unit = Text("boş", 13, Token.Muted);
        unit.VerticalAlignment = VerticalAlignment.Bottom;
        unit.Margin = new Thickness(0, 0, 0, 6);
        row.Children.Add(unit);

        // The caption states the colour thresholds in words; the bar and dot colours themselves
        // come from Tone.DiskFill.
        var caption = Text("Çubuk %80'de sarıya döner. Kırmızı çizgi %90 doluluk: "
            + "boş alan %10'un altına inince güncellemeler, disk belleği ve geçici dosyalar için yer daralır.",
            11, Token.Muted);
        caption.TextWrapping = TextWrapping.Wrap;
        caption.TextTrimming = TextTrimming.None;
        return K.Panel("\uEDA2", "Disk", Stack(14, row, _diskBar, Stack(6, _diskUsed, _diskTotal), caption), _diskChip);
    }

    private void UpdateDisk(SystemSnapshot s)
    {
        var d = s.Disk;
        // Trimming the trailing backslash turns a root such as "C:\" into "C:", so the chip reads
        // "C: · 63% dolu".
        _diskChip.Set(d.Root.TrimEnd('\\') + " · " + Pct(d.UsedFraction * 100) + " dolu", Tone.DiskStatus(d.UsedFraction));
        _diskFree.Text = Format.Bytes(d.Available);
        _diskBar.Set(d.UsedFraction, Tone.DiskFill(d.UsedFraction));
        _diskUsed.Value = Format.Bytes(d.Used);
        // The dot beside the used-space row takes the same colour as the bar.
        _diskUsed.SetDot(Tone.DiskFill(d.UsedFraction));
        _diskTotal.Value = Format.Bytes(d.Total);
    }

    // --- Ağ ---

    private static double NetFraction(double bps) =>
        Math.Min(1, Math.Log10(1 + bps / 1e3) / Math.Log10(100001));

    /// <summary>
    /// The range runs from -1 to 1 so upload can be drawn on the negative side and download on the
    /// positive side of the same dial.
    /// </summary>
    private readonly Gauge _netDial = Gauge.Dial(-1, 1, 90, 270, 200, 30, true);
    /// <summary>
    /// The upload arc ends at 0; UpdateNetwork moves only its From end into negative values.
    /// </summary>
    private readonly GaugeArc _netUp = new()
    {
        Width = 26,
        Color = Token.Signal,
        RoundCap = false,
        To = 0,
    };
    private readonly Readout _netOut = new("↑ yükleme", 17);
    private readonly Readout _netIn = new("indirme ↓", 17, HorizontalAlignment.Right);
    private readonly Sparkline _netSpark = new(34, false);
    private readonly StatRow _netTotalIn = new("Toplam alınan", Token.Fg);
    private readonly StatRow _netTotalOut = new("Toplam gönderilen", Token.Signal);

    private Border NetworkPanel()
    {
        // Reference marks at 1 kB/s, 100 kB/s and 10 MB/s are converted with the same scale as the
        // live values so they line up with the arcs.
        var magnitudes = new[] { 1e3, 100e3, 10e6 }.Select(NetFraction).ToList();
        _netDial.MaxGaugeWidth = 300;
        // Layers include a download arc starting at 0, the upload arc, segment cuts, the three
        // mirrored magnitude marks and a long centre mark at zero.
        _netDial.With(
            new GaugeTrack { Width = 26, RoundCap = false },
            new GaugeArc { Width = 26, Color = Token.Fg, RoundCap = false, From = 0 },
            _netUp,
            new GaugeMarks { Count = 40, Length = 28, Width = 3, Color = _ => Token.Surface, RoundCap = false },
            new GaugeTicks { Count = 20, Length = 8, Width = 2, Color = _ => Token.Faint, Offset = -26 },
            new GaugeMarks { Values = magnitudes.Concat(magnitudes.Select(d => -d)).ToList(), Length = 14, Width = 2.5, Color = _ => Token.Muted, Offset = -28 },
            new GaugeMarks { Values = [0], Length = 44, Width = 4, Color = _ => Token.Fg, RoundCap = false, Offset = 4 }
        );

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.Children.Add(_netOut);
        Grid.SetColumn(_netIn, 1);
        grid.Children.Add(_netIn);

        // The header badge is a fixed label saying the dial uses a log scale.
        return K.Panel("\uE968", "Ağ", Stack(14, _netDial, grid, _netSpark, Stack(6, _netTotalIn, _netTotalOut)), Label("log ölçek", Token.Muted, 9));
    }

    private void UpdateNetwork(SystemSnapshot s)
    {
        var n = s.Network;
        // Upload fills from zero towards the negative end, so 100 kB/s out draws an arc from about
        // -0.40 to 0.
        _netUp.From = -NetFraction(n.OutBytesPerSecond); // Negatif yönde, sola akarak.
        _netDial.Value = NetFraction(n.InBytesPerSecond);
        _netDial.Invalidate();
        _netOut.Set(Format.Rate(n.OutBytesPerSecond), "", Token.Signal);
        _netIn.Set(Format.Rate(n.InBytesPerSecond), "", Token.Fg);
        // Two series share one sparkline: incoming history and outgoing history, each in its own
        // colour.
        _netSpark.Set((_store.NetIn, Token.Fg), (_store.NetOut, Token.Signal));
        _netTotalIn.Value = Format.Bytes(n.TotalIn);
        _netTotalOut.Value = Format.Bytes(n.TotalOut);
    }

    // --- Pil ---

    private Border? _batteryPanel;
    private readonly StatusChip _batteryChip = new("", Token.Ok);
    private readonly Gauge _batteryDial = Gauge.Dial(0, 100, 40, 320, 200, 22);
    private readonly GaugeTickFill _batteryFill = new() { Count = 40, Length = 30, LitLength = 40, Width = 7 };
    private readonly GaugeText _batteryText = new() { Y = -6, FontSize = 70, Weight = FontWeights.SemiBold };
    private readonly GaugeText _batteryCaption = new() { Y = 52, FontSize = 17, Weight = FontWeights.SemiBold, Mono = true, Color = Token.Muted, Uppercase = true };
    private readonly GaugeText _batteryPower = new() { Y = 184, FontSize = 26, Weight = FontWeights.SemiBold, Color = Token.Signal };
    private readonly StatRow _batteryHealth = new("Pil sağlığı");
    private readonly LinearMeter _batteryHealthBar = new(8, 400, 0.8);
    private readonly StatRow _batteryCycles = new("Döngü sayısı");
    private readonly StatRow _batteryCapacity = new("Kapasite");
    private readonly StatRow _batteryRemaining = new("Kalan");

    private Border BatteryPanel()
    {
        _batteryDial.MaxGaugeWidth = 220;
        // Tick labels with Count 4 are added without colour rules; the lit tick fill carries the
        // state colour.
        _batteryDial.With(_batteryFill, new GaugeTickLabels { Count = 4, Offset = -52, FontSize = 18 }, _batteryText, _batteryCaption, _batteryPower);

        _batteryPanel = K.Panel("\uE83F", "Pil ve Güç", Stack(14, _batteryDial, Stack(6, Stack(4, _batteryHealth, _batteryHealthBar), _batteryCycles, _batteryCapacity, _batteryRemaining)), _batteryChip);
        // The panel starts hidden and UpdateBattery reveals it only when a snapshot reports a
        // battery.
        _batteryPanel.Visibility = Visibility.Collapsed; // Pil yoksa (masaüstü, VM) sezgide çıkar — boş paneli göstermem.
        return _batteryPanel;
    }

    private void UpdateBattery(SystemSnapshot s)
    {
        // Returns early if BatteryPanel has not built the panel yet.
        if (_batteryPanel is null)
            return;
        var b = s.Battery;
        // A snapshot without battery data hides the panel again, so a battery that disappears is
        // not left showing stale values.
        if (b is null)
        {
            _batteryPanel.Visibility = Visibility.Collapsed;
            return;
        }

        _batteryPanel.Visibility = Visibility.Visible;
        // Charging takes precedence over plugged-in, which takes precedence over running on
        // battery, for both the text and the colour.
        _batteryChip.Set(b.IsCharging ? "şarj oluyor" : b.IsPluggedIn ? "fişe takılı" : "pilde", b.IsCharging ? Token.Ok : b.IsPluggedIn ? Token.Info : Token.Muted);
        // Below the alert floor the charge shows critical even while charging; otherwise charging
        // shows green and discharging the normal foreground.
        var lit = b.Percentage < Alerts.BatteryFloor ? Token.Crit : b.IsCharging ? Token.Ok : Token.Fg;
        // The colour rule ignores the tick value, so every lit tick gets the same colour.
        _batteryFill.Color = _ => lit;
        // The percent sign goes first in this Turkish-style readout, e.g. "%76".
        _batteryText.Text = "%" + b.Percentage.ToString(Inv);
        _batteryCaption.Text = b.IsCharging ? "şarj" : "şarj düzeyi";
        // With no power reading the text is empty rather than a dash, leaving the slot on the dial
        // blank.
        _batteryPower.Text = b.PowerWatts is { } w ? w.ToString("0.0", Inv) + " W" : "";
        _batteryDial.Value = b.Percentage;
        _batteryDial.Invalidate();

        // Row and bar are hidden together when health is unknown, so no empty bar appears.
        _batteryHealth.Visibility = _batteryHealthBar.Visibility = b.HealthPercent is null ? Visibility.Collapsed : Visibility.Visible;
        if (b.HealthPercent is { } h)
        {
            _batteryHealth.Value = Pct(h);
            // Health under 80 percent turns the bar to the warning colour; 78 gives 0.78 in
            // warning.
            _batteryHealthBar.Set(h / 100, h < 80 ? Token.Warn : Token.Ok);
        }
        _batteryCycles.Value = b.CycleCount?.ToString(Inv) ?? "—";
        // Capacity is shown only when both full-charge and design values exist, e.g. "48.500 /
        // 52.000 mWh"; otherwise a dash.
        _batteryCapacity.Value = b is { FullChargeCapacity: { } full, DesignCapacity: { } design }
            ? full.ToString("N0", Tr) + " / " + design.ToString("N0", Tr) + " mWh"
            : "—";
        _batteryRemaining.Value = b.TimeRemainingMinutes is { } m ? Format.Duration(TimeSpan.FromMinutes(m)) : "—";
    }

    // --- Sistem ---

    private readonly StatusChip _systemChip = new("", Token.Ok);
    /// <summary>
    /// Four units on this dial give four equal zones, one per thermal level.
    /// </summary>
    private readonly Gauge _thermalDial = Gauge.Dial(0, 4, 90, 270, 200, 30, true);
    private readonly TextBlock _advice = Text("", 11, Token.Muted);
    private readonly LinearMeter _limitBar = new(8, 400);
    private readonly TextBlock _limitValue = Text("", 11, Token.Fg);
    private readonly StatRow _uptime = new("Açık kalma süresi");
    private readonly StatRow _logical = new("Mantıksal çekirdek");
    private readonly StatRow _counts = new("Süreç / iş parçacığı");
    private readonly StatRow _handles = new("Tanıtıcı");

    private Border SystemPanel()
    {
        _thermalDial.MaxGaugeWidth = 230;
        // Zone boundaries at 1, 2, 3 and 4 split the arc into bands coloured ok, warn, signal and
        // crit, separated by small gaps.
        _thermalDial.With(
            new GaugeZones
            {
                Zones =
                [
                    new GaugeZone(1, Token.Ok),
                    new GaugeZone(2, Token.Warn),
                    new GaugeZone(3, Token.Signal),
                    new GaugeZone(4, Token.Crit),
                ],
                Width = 16,
                RoundEndCap = true,
                Gap = 3,
            },
            new GaugeTicks { Count = 16, Length = 8, Width = 2, Color = _ => Token.Faint, Offset = -24 },
            new GaugeNeedle { Pointer = true, Length = 0.78, Width = 14, Color = Token.Fg, Tail = 0 },
            new GaugeHub { Radius = 14, Color = Token.Fg, Ring = 5 }
        );

        _advice.TextWrapping = TextWrapping.Wrap;
        _advice.TextTrimming = TextTrimming.None;
        _advice.TextAlignment = TextAlignment.Center;
        _advice.HorizontalAlignment = HorizontalAlignment.Center;

        // The fixed 40-wide column keeps the percentage text aligned whatever width the bar gets.
        var limitRow = new Grid { ColumnSpacing = 10 };
        limitRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        limitRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
        limitRow.Children.Add(_limitBar);
        _limitValue.FontFamily = Kadran.Mono;
        _limitValue.HorizontalAlignment = HorizontalAlignment.Right;
        Grid.SetColumn(_limitValue, 1);
        limitRow.Children.Add(_limitValue);

        ToolTipService.SetToolTip(limitRow, "İşlemcinin şu an çıkabileceği en yüksek hızın nominal hızına oranı. Isı ya da güç kısıtında düşer.");

        return K.Panel("\uE9CA", "Sistem", Stack(14, _thermalDial, _advice, Stack(6, Label("izin verilen işlemci hızı", Token.Muted, 9), limitRow), Stack(6, _uptime, _logical, _counts, _handles)), _systemChip);
    }

    /// <summary>
    /// Each level is placed at the middle of its zone so the needle points to the centre of the
    /// coloured band; Serious sits at 2.5, between the 2 and 3 boundaries. Every level not named
    /// here, including the normal one, maps to 0.5.
    /// </summary>
    private static double ThermalIndex(ThermalLevel t) => t switch
    {
        ThermalLevel.Fair => 1.5,
        ThermalLevel.Serious => 2.5,
        ThermalLevel.Critical => 3.5,
        _ => 0.5,
    };

    /// <summary>
    /// Matches the zones chosen by ThermalIndex; any unnamed level gets the full-speed message.
    /// </summary>
    private static string Advice(ThermalLevel t) => t switch
    {
        ThermalLevel.Fair => "Hız biraz kısılmış; güç planı ya da hafif ısınma olabilir.",
        ThermalLevel.Serious => "İşlemci belirgin biçimde yavaşlatılıyor. Süreçler ekranından yükü kontrol et.",
        ThermalLevel.Critical => "Hız ciddi biçimde kısılmış. Ağır işleri durdur; havalandırmayı ve güç ayarını kontrol et.",
        _ => "İşlemci tam hızda çalışabiliyor; ısı ya da güç kısıtı yok.",
    };

    private void UpdateSystem(SystemSnapshot s)
    {
        _systemChip.Set(DisplayNames.Title(s.Thermal), Tone.ForThermal(s.Thermal));
        _thermalDial.Value = ThermalIndex(s.Thermal);
        _advice.Text = Advice(s.Thermal);
        var limit = s.Frequency.LimitFraction;
        // At 0.95 or above the bar is green, from 0.8 it is amber, below that red; 0.87 gives an
        // amber bar labelled "87%".
        _limitBar.Set(limit, limit >= 0.95 ? Token.Ok : limit >= 0.8 ? Token.Warn : Token.Crit);
        _limitValue.Text = Pct(limit * 100);
        _uptime.Value = Format.Duration(s.Uptime);
        // The hardware record's logical core count takes precedence; before it is available the
        // snapshot's per-core count is used.
        _logical.Value = (_store.Hardware?.LogicalCores ?? s.Cpu.PerCore.Count).ToString(Inv);
        _counts.Value = s.Counts.Processes.ToString("N0", Tr) + " / " + s.Counts.Threads.ToString("N0", Tr);
        _handles.Value = s.Counts.Handles.ToString("N0", Tr);
    }

    // --- Güncelleme ---

    private void Update()
    {
        var hardware = _store.Hardware;
        if (hardware is not null)
        {
            _host.Text = hardware.HostName;
            // Blank parts are dropped before joining, so a missing model or chip leaves no empty "
            // ·  · " gap.
            _hardware.Text = string.Join(" · ", new[]
            {
                hardware.Model,
                hardware.Chip,
                $"{hardware.PhysicalCores} çekirdek / {hardware.LogicalCores} iş parçacığı",
                Format.Bytes(hardware.MemoryTotal),
                hardware.OsVersion,
            }.Where(x => !string.IsNullOrWhiteSpace(x)));
        }

        var s = _store.Latest;
        // Without a snapshot only the thermal chip shows a measuring state; the panels keep
        // whatever they last displayed.
        if (s is null)
        {
            _thermalChip.Set("termal · ölçülüyor", Token.Muted);
            return;
        }

        _thermalChip.Set("termal · " + DisplayNames.Title(s.Thermal), Tone.ForThermal(s.Thermal));
        // SustainedCpu runs here, once per Update, so its sample window advances before the alerts
        // are evaluated; the callback forwards an alert's section to Navigate.
        _alertBoard.Set(Alerts.All(s, SustainedCpu(s)), section => Navigate?.Invoke(section));
        // Each panel reads only the snapshot and the store, so the order of these calls does not
        // change what they display.
        UpdateCpu(s);
        UpdateMemory(s);
        UpdateDisk(s);
        UpdateNetwork(s);
        UpdateBattery(s);
        UpdateSystem(s);
    }
}
