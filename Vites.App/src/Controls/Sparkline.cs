using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Vites.App.Stores;
using Vites.App.Theme;
using Windows.Foundation;

namespace Vites.App.Controls;

/// <summary>
/// Geçmişin ince çizgi grafiği: her seri bir çoklu çizgi, en yeni örnek sağ kenarda; istenirse
/// çizginin altı soluk doldurulur.
/// </summary>
public sealed class Sparkline : Grid
{
    private readonly bool _fill;
    private (History Values, Kadran.Token Tone)[] _series = [];

    public Sparkline(double height, bool fill = true)
    {
        Height = height;
        _fill = fill;
        SizeChanged += (_, _) => Draw();
    }

    /// <summary>Ölçeğin sabit tepesi; verilmezse gösterilen verinin en büyüğü.</summary>
    public double? Max { get; set; }

    public void Set(params (History Values, Kadran.Token Tone)[] series)
    {
        _series = series;
        Draw();
    }

    private void Draw()
    {
        Children.Clear();
        var (w, h) = (ActualWidth, ActualHeight);
        if (w <= 0 || h <= 0) return;
        var top = Max ?? _series.SelectMany(s => s.Values).DefaultIfEmpty(0).Max();
        if (!(top > 0)) top = 1;
        foreach (var (values, tone) in _series)
        {
            if (values.Count < 2) continue;
            // Dolmamış geçmiş sağa yaslanır: 60 yuvadan son Count kadarı çizilir.
            var slots = Math.Max(values.Capacity, values.Count);
            var line = new PointCollection();
            for (var i = 0; i < values.Count; i++)
                line.Add(new Point(w * (slots - values.Count + i) / (slots - 1), h * (1 - Math.Clamp(values[i] / top, 0, 1))));
            if (_fill)
            {
                var area = new PointCollection { new Point(line[0].X, h) };
                foreach (var p in line) area.Add(p);
                area.Add(new Point(w, h));
                Children.Add(new Polygon { Points = area, Fill = Kadran.Brush(tone, 0.15) });
            }
            Children.Add(new Polyline { Points = line, Stroke = Kadran.Brush(tone), StrokeThickness = 1.5, StrokeLineJoin = PenLineJoin.Round });
        }
    }
}
