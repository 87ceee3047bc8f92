/*
 * Reads the first command-line argument and prints one of four Turkish-language console reports: a
 * hardware and system-metrics snapshot, the top processes by CPU, startup items grouped by kind,
 * or cleanup categories with their sizes. Each branch creates its own Vites.Core object, reads
 * from it, and formats values with Format, DisplayNames and the local Col helper. The snapshot and
 * top branches sample twice with a pause in between and print only the second result. An unknown
 * command or unknown cleanup category prints the valid choices and sets exit code 64.
 */
using System.Text;
using Vites.Core;

// UTF-8 output lets Turkish letters and symbols such as ·, ↓ and ↑ print.
Console.OutputEncoding = Encoding.UTF8;
// With no arguments the snapshot report runs. Extra arguments are ignored except by cleanup.
var command = args.FirstOrDefault() ?? "snapshot";
switch (command)
{
    case "snapshot":
        var hardware = HardwareInfo.Current();
        Console.WriteLine($"{hardware.HostName} · {hardware.Model} · {hardware.Chip} · {hardware.PhysicalCores} çekirdek / {hardware.LogicalCores} iş parçacığı · {Format.Bytes(hardware.MemoryTotal)} · {hardware.OsVersion}");
        var metrics = new SystemMetrics();
        // This first sample's result is discarded. The printed sample comes from the same instance
        // one second later.
        metrics.Sample();
        Thread.Sleep(1000);
        var snap = metrics.Sample();
        var mem = snap.Memory;
        Console.WriteLine($"CPU       {Format.Percent(snap.Cpu.Total)}  (kullanıcı {Format.Percent(snap.Cpu.User)}, sistem {Format.Percent(snap.Cpu.System)})");
        Console.WriteLine("Çekirdek  " + string.Join(' ', snap.Cpu.PerCore.Select(c => Format.Percent(c, 0))));
        Console.WriteLine($"Bellek    {Format.Bytes(mem.Used)} / {Format.Bytes(mem.Total)}  baskı: {DisplayNames.Title(mem.Pressure)}  takas: {Format.Bytes(mem.SwapUsed)} / {Format.Bytes(mem.SwapTotal)}");
        Console.WriteLine($"          önbellek {Format.Bytes(mem.Cached)}, çekirdek {Format.Bytes(mem.Kernel)}, sıkıştırılmış {Format.Bytes(mem.Compressed)}, ayrılmış {Format.Bytes(mem.CommitUsed)} / {Format.Bytes(mem.CommitLimit)}");
        Console.WriteLine($"Disk      {snap.Disk.Root}  {Format.Bytes(snap.Disk.Used)} / {Format.Bytes(snap.Disk.Total)}  boş: {Format.Bytes(snap.Disk.Available)}");
        Console.WriteLine("Ağ        ↓ " + Format.Rate(snap.Network.InBytesPerSecond) + "  ↑ " + Format.Rate(snap.Network.OutBytesPerSecond));
        // LimitFraction is multiplied by 100 before formatting, so a fraction of 0.85 prints as 85
        // percent with no decimals.
        Console.WriteLine($"Hız       {Format.Frequency(snap.Frequency.CurrentMhz)} / {Format.Frequency(snap.Frequency.MaxMhz)}  sınır: {Format.Percent(snap.Frequency.LimitFraction * 100, 0)}  termal: {DisplayNames.Title(snap.Thermal)}   açık: {Format.Duration(snap.Uptime)}");
        Console.WriteLine($"Sayılar   {snap.Counts.Processes} süreç, {snap.Counts.Threads} iş parçacığı, {snap.Counts.Handles} tanıtıcı");
        if (snap.Battery is { } b)
        {
            // Charging takes precedence over plugged in. Only when both are false is the state
            // "pilde".
            var state = b.IsCharging ? "şarj oluyor" : b.IsPluggedIn ? "fişte" : "pilde";
            // Unknown health or power prints "?". A null remaining time is left out entirely.
            var health = b.HealthPercent is { } h ? Format.Percent(h, 0) : "?";
            // Invariant culture fixes the decimal separator as a dot, whatever the current culture
            // is.
            var power = b.PowerWatts is { } w ? $"{w.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)} W" : "?";
            var remaining = b.TimeRemainingMinutes is { } mm ? "  kalan: " + Format.Duration(TimeSpan.FromMinutes(mm)) : "";
            Console.WriteLine($"Pil       %{b.Percentage} {state}  döngü: {b.CycleCount?.ToString() ?? "?"}  sağlık: {health}  güç: {power}{remaining}");
        }
        else Console.WriteLine("Pil       yok");
        break;
    case "top":
        var monitor = new ProcessMonitor();
        // Same two-sample pattern as the snapshot, with a two-second interval.
        monitor.Sample();
        Thread.Sleep(2000);
        // CPU ties are broken by memory, descending. The full list is kept, so the final count
        // also includes processes beyond the 20 shown.
        var top = monitor.Sample().OrderByDescending(p => p.CpuPercent).ThenByDescending(p => p.MemoryBytes).ToList();
        Console.WriteLine(Col("PID", 8) + Col("CPU", 7) + Col("Bellek", 11) + Col("Ad", 30) + "Açıklama");
        foreach (var p in top.Take(20))
        {
            // Falls back from the known service title to the process description, then to
            // "(sistem)" for system processes, otherwise an empty string.
            var desc = p.KnownService?.Title ?? p.Description ?? (p.IsSystem ? "(sistem)" : "");
            Console.WriteLine(Col(p.Id.ToString(), 8) + Col(p.CpuPercent.ToString("F1", System.Globalization.CultureInfo.InvariantCulture), 7) + Col(Format.Bytes(p.MemoryBytes), 11) + Col(p.Name, 30) + desc);
        }
        Console.WriteLine($"{top.Count} süreç");
        break;
    case "launch":
        var items = new StartupScanner().Scan();
        // Groups appear in the order their first item occurs in the Scan result.
        foreach (var group in items.GroupBy(i => i.Kind))
        {
            Console.WriteLine($"\n{group.Key.Title()}{(group.Key.IsEditable() ? "" : " (salt okunur)")}");
            foreach (var item in group)
            {
                // Disabled takes precedence over running.
                var status = !item.IsEnabled ? "kapalı" : item.IsRunning ? "çalışıyor" : "etkin";
                Console.WriteLine($"  {Col(status, 11)}{Col(item.Name, 40)}{Col(item.Publisher ?? "", 28)}{item.ExecutablePath}");
            }
        }
        Console.WriteLine($"\n{items.Count} öğe, {items.Count(i => i.IsEnabled)} etkin");
        break;
    case "cleanup":
        var scanner = new CleanupScanner();
        // A second argument switches to listing the 15 largest items of the category whose Id
        // matches it exactly.
        if (args.Length > 1)
        {
            var category = CleanupScanner.Categories.FirstOrDefault(c => c.Id == args[1]);
            if (category is null)
            {
                Console.WriteLine("Kategoriler: " + string.Join(", ", CleanupScanner.Categories.Select(c => c.Id)));
                Environment.ExitCode = 64;
                break;
            }
            foreach (var (path, bytes) in scanner.LargestItems(category, 15))
                Console.WriteLine($"{Col(Format.Bytes(bytes), 12)}{path}");
            break;
        }
        // Counts only categories that exist and use RecycleContents. Other modes are still listed
        // but add nothing to the total.
        ulong safe = 0;
        foreach (var category in CleanupScanner.Categories)
        {
            var result = scanner.Measure(category);
            if (!result.Exists) continue;
            if (category.Mode == CleanupMode.RecycleContents) safe += result.Bytes;
            Console.WriteLine($"{Col(category.Title, 30)}{Col(Format.Bytes(result.Bytes), 12)}{Col($"{result.ItemCount} öğe", 12)}{category.Risk.Title()}{(category.Mode == CleanupMode.ShowOnly ? " (yalnızca göster)" : "")}");
        }
        Console.WriteLine($"\nGeri Dönüşüm Kutusu'na güvenle taşınabilecek: {Format.Bytes(safe)}");
        // Queries the recycle bin on the root of the system directory's drive. A null result is
        // printed as "kutu kapalı".
        var bin = RecycleBin.FreeSpace(Path.GetPathRoot(Environment.SystemDirectory));
        Console.WriteLine($"Kutuda boş yer: {(bin is { } free ? Format.Bytes(free) : "kutu kapalı")} (alan, kutu boşaltılınca açılır)");
        break;
    default:
        Console.WriteLine("Kullanım: vitesctl [snapshot|top|launch|cleanup]");
        Environment.ExitCode = 64;
        break;
}

// Pads with spaces or truncates to exactly w characters. For example, Col("PID", 8) gives "PID"
// plus five spaces, and a 35-character name in width 30 loses its last five characters. No
// separator is added, so full-width columns touch.
static string Col(string s, int w) => s.Length >= w ? s[..w] : s + new string(' ', w - s.Length);
