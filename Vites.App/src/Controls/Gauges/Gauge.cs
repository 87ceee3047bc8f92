using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Path = Microsoft.UI.Xaml.Shapes.Path;
using Windows.Foundation;
using Windows.UI.Text;

namespace Vites.App.Controls.Gauges;

public static class GaugeMath
{
    /// <summary>
    /// When lo &gt; hi, the result is always hi.
    /// </summary>
    public static double Clamp(double v, double lo, double hi) => Math.Min(hi, Math.Max(lo, v));

    // graus em sentido horário a partir da base
    public static Point Polar(double radius, double angle)
    {
        // The +90° makes angle 0 point straight down in screen coordinates, where y grows
        // downward. Example: Polar(10, 0) = (0, 10) and Polar(10, 90) = (-10, 0).
        var a = (angle + 90d) * Math.PI / 180d;
        return new Point(radius * Math.Cos(a), radius * Math.Sin(a));
    }

    public static List<double> StepValues(double min, double max, int intervals)
    {
        // Zero or negative intervals count as 1. Example: (0, 100, 4) gives 0, 25, 50, 75, 100.
        var n = Math.Max(1, intervals);
        return [.. Enumerable.Range(0, n + 1).Select(i => min + (max - min) * i / n)];
    }

    // cortes interiores de um eixo contínuo: os valores de uma paragem sem os extremos do
    // intervalo.
    public static List<double> CutValues(double min, double max, int segments)
    {
        var s = StepValues(min, max, segments);
        // Example: (0, 100, 4) gives 25, 50, 75. One segment gives an empty list.
        return [.. s.Skip(1).Take(Math.Max(0, s.Count - 2))];
    }

    // A caixa de envolvimento do arco: o centro, os dois extremos e cada múltiplo de 90°
    // que o arco atravessa, com a margem à volta.
    public static Rect ArcBox(double radius, double from, double to, double padding)
    {
        // The sweep is kept between 0 and 360 degrees past `from`, so a reversed range collapses
        // to a single point.
        var sweep = from + Clamp(to - from, 0, 360);
        var pts = new List<Point> { new(0, 0), Polar(radius, from), Polar(radius, sweep) };
        // With the Dial defaults (40 to 320), this adds 90, 180 and 270, which are the left, top
        // and right extremes.
        for (var a = Math.Ceiling(from / 90) * 90; a <= sweep; a += 90) pts.Add(Polar(radius, a));
        var minX = pts.Min(p => p.X) - padding;
        var minY = pts.Min(p => p.Y) - padding;
        return new Rect(minX, minY, pts.Max(p => p.X) + padding - minX,
            pts.Max(p => p.Y) + padding - minY);
    }
}

// A geometria do eixo: um arco com raio e ângulos de início e fim, ou um segmento
// horizontal ou vertical centrado na origem. `offset` afasta o ponto do eixo.
public sealed class GaugeScale
{
    private GaugeScale(bool arc, double radius, bool vertical, double start, double end)
    {
        IsArc = arc;
        Radius = radius;
        Vertical = vertical;
        Start = start;
        End = end;
    }

    public bool IsArc { get; }
    public double Radius { get; }
    public bool Vertical { get; }
    public double Start { get; }
    public double End { get; }

    public bool Closed => IsArc && End - Start >= 360;

    public static GaugeScale Arc(double radius, double start, double end) => new(true, radius, false, start, end);

    // os dois sentidos partem do mesmo centro.
    public static GaugeScale Line(bool vertical, double length) => new(false, 0, vertical, -length / 2, length / 2);

    public Point PointAt(double position, double offset = 0)
    {
        // For a vertical line, larger positions go up (y = -position) and the offset moves left.
        // For a horizontal line, the offset moves up.
        if (!IsArc)
            return Vertical ? new Point(-offset, -position) : new Point(position, -offset);
        return GaugeMath.Polar(Radius + offset, position);
    }

    // um segmento só precisa dos dois extremos; um arco segue em passos de cerca de 3°.
    public List<Point> Points(double from, double to, double offset = 0)
    {
        var pts = new List<Point>();
        if (to <= from) return pts;
        if (!IsArc) return [PointAt(from, offset), PointAt(to, offset)];
        var sweep = Math.Min(to - from, 360);
        // At least 2 steps are taken. Example: a 90° sweep gives 30 steps and 31 points.
        var n = Math.Max(2, (int)Math.Ceiling(sweep / 3));
        for (var i = 0; i <= n; i++) pts.Add(GaugeMath.Polar(Radius + offset, from + sweep * i / n));
        return pts;
    }
}

public sealed class GaugeContext
{
    public double Value { get; init; }
    public double Min { get; init; }
    public double Max { get; init; } = 100;
    public required GaugeScale Scale { get; init; }

    public double Radius => Scale.Radius;

    public double Position(double v)
    {
        var span = Max - Min;
        // The value is clamped into the range, which also works when Min > Max. An empty range
        // maps to Start. Example: Min 0, Max 100, Start 40, End 320 and v = 50 give 180.
        var t = span == 0 ? 0 : (GaugeMath.Clamp(v, Math.Min(Min, Max), Math.Max(Min, Max)) - Min) / span;
        return Scale.Start + t * (Scale.End - Scale.Start);
    }

    public List<double> TickValues(int count)
    {
        var values = GaugeMath.StepValues(Min, Max, count);
        if (Scale.Closed) values.RemoveAt(values.Count - 1); // o 360° coincide com o início
        return values;
    }
}

public sealed class GaugeSurface
{
    private readonly Canvas _canvas;

    internal GaugeSurface(Canvas canvas, GaugeContext context, Rect box, Size size)
    {
        _canvas = canvas;
        Context = context;
        // This is a uniform scale that fits the box inside the size, with centering in the other
        // direction. The Max(…, 1) guards a zero-sized box. Example: a 496 box in 248×300 gives
        // Scale 0.5, Tx 124 and Ty 150.
        Scale = Math.Min(size.Width / Math.Max(box.Width, 1), size.Height / Math.Max(box.Height, 1));
        Tx = (size.Width - box.Width * Scale) / 2 - box.X * Scale;
        Ty = (size.Height - box.Height * Scale) / 2 - box.Y * Scale;
    }

    public GaugeContext Context { get; }
    public double Scale { get; }
    public double Tx { get; }
    public double Ty { get; }

    public Point Map(Point p) => new(p.X * Scale + Tx, p.Y * Scale + Ty);

    public void Stroke(IEnumerable<IReadOnlyList<Point>> lines, Brush brush, double width, PenLineCap cap)
    {
        var geom = new PathGeometry();
        foreach (var line in lines)
        {
            // Lines with fewer than two points are skipped, and when no lines remain nothing is
            // added to the canvas.
            if (line.Count < 2) continue;
            var figure = new PathFigure { StartPoint = Map(line[0]), IsFilled = false };
            var seg = new PolyLineSegment();
            foreach (var p in line.Skip(1)) seg.Points.Add(Map(p));
            figure.Segments.Add(seg);
            geom.Figures.Add(figure);
        }
        if (geom.Figures.Count == 0) return;
        _canvas.Children.Add(new Path
        {
            Data = geom,
            Stroke = brush,
            StrokeThickness = Math.Max(0.5, width * Scale),
            StrokeStartLineCap = cap,
            StrokeEndLineCap = cap,
            StrokeLineJoin = PenLineJoin.Round,
        });
    }

    public void Fill(IEnumerable<IReadOnlyList<Point>> polygons, IEnumerable<(Point At, double R)> discs, Brush brush)
    {
        // With Nonzero filling, overlapping polygons and discs are filled as one union, with no
        // holes.
        var group = new GeometryGroup { FillRule = FillRule.Nonzero };
        foreach (var poly in polygons)
        {
            // Each polygon needs at least one point.
            var figure = new PathFigure { StartPoint = Map(poly[0]), IsClosed = true, IsFilled = true };
            var seg = new PolyLineSegment();
            foreach (var p in poly.Skip(1)) seg.Points.Add(Map(p));
            figure.Segments.Add(seg);
            var g = new PathGeometry();
            g.Figures.Add(figure);
            group.Children.Add(g);
        }
        foreach (var (at, r) in discs)
        {
            group.Children.Add(new EllipseGeometry { Center = Map(at), RadiusX = r * Scale, RadiusY = r * Scale });
        }
        _canvas.Children.Add(new Path { Data = group, Fill = brush });
    }

    public void Disc(Point center, double radius, Brush brush) =>
        Fill([], [(center, radius)], brush);

    public void Text(string text, Point at, double size, FontWeight weight, Brush brush, bool mono = false, bool uppercase = false)
    {
        var fs = size * Scale;
        // Text that would render below 1px, or that is empty, is not drawn.
        if (fs < 1 || string.IsNullOrEmpty(text)) return;
        var tb = new TextBlock
        {
            Text = uppercase ? Theme.Kadran.Upper(text) : text,
            FontSize = fs,
            FontWeight = weight,
            Foreground = brush,
            CharacterSpacing = uppercase ? 100 : 0,
        };
        if (mono) tb.FontFamily = Theme.Kadran.Mono;
        // Measuring with unlimited space gives the natural size, which is used to center the text
        // on `at`.
        tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var c = Map(at);
        Canvas.SetLeft(tb, c.X - tb.DesiredSize.Width / 2);
        Canvas.SetTop(tb, c.Y - tb.DesiredSize.Height / 2);
        _canvas.Children.Add(tb);
    }

    public static PenLineCap Cap(bool round) => round ? PenLineCap.Round : PenLineCap.Flat;
}

public abstract class GaugePart
{
    public abstract void Draw(GaugeSurface s);

    // Uma peça constante desenha-se uma vez; só as peças que seguem o valor se
    // redesenham durante as animações.
    public virtual bool FollowsValue => false;

    // Chave do desenho de uma peça seguidora: se for igual à do último desenho, a camada
    // não se redesenha.
    public virtual object? DrawKey(GaugeContext g) => null;
}

public sealed class Gauge : Grid
{
    private static readonly TimeSpan AnimationLength = TimeSpan.FromMilliseconds(500);

    // no máximo cerca de 66 quadros por segundo durante a animação
    private static readonly TimeSpan MinFrame = TimeSpan.FromMilliseconds(15);

    // cada camada: o seu Canvas, as peças que desenha e a chave do último desenho
    private sealed class Layer(bool followsValue)
    {
        public Canvas Canvas { get; } = new();
        public bool FollowsValue { get; } = followsValue;
        public List<GaugePart> Parts { get; } = [];
        public object? Key { get; set; }
    }

    private DateTime _lastFrame;

    private readonly GaugeScale _scale;
    private readonly Rect _box;
    private double _shown, _target;
    private double _animFrom;
    private DateTime _animStart;
    private bool _animating;

    private readonly List<Layer> _layers = [];
    /// <summary>
    /// -1 never matches a part count, so the first Redraw always builds the layers.
    /// </summary>
    private int _layeredParts = -1;

    private bool _first = true; // a primeira atribuição não anima

    public List<GaugePart> Parts { get; } = [];

    // teto da largura do instrumento
    public double MaxGaugeWidth { get; set; } = double.PositiveInfinity;
    public double Min { get; }
    public double Max { get; }

    public bool Animated { get; set; } = true;
    private Gauge(GaugeScale scale, Rect box, double min, double max)
    {
        _scale = scale;
        _box = box;
        Min = min;
        Max = max;
        _shown = _target = min;
        SizeChanged += (_, _) => Invalidate();
        Unloaded += (_, _) => StopAnimation(); // o quadro corria para sempre com o utilizador noutra página
        // A stopped animation left the pointer between two values: on return it shows the target.
        Loaded += (_, _) => { if (_shown != _target) { _shown = _target; Redraw(all: false); } };
    }

    // A caixa de envolvimento está centrada na origem: por omissão um quadrado de lado
    // 2×(raio+margem); com `fitContent` segue os pontos do próprio arco.
    public static Gauge Dial(double min = 0, double max = 100, double start = 40, double end = 320,
        double radius = 200, double padding = 48, bool fitContent = false)
    {
        var box = fitContent
            ? GaugeMath.ArcBox(radius, start, end, padding)
            : new Rect(-(radius + padding), -(radius + padding), 2 * (radius + padding), 2 * (radius + padding));
        return new Gauge(GaugeScale.Arc(radius, start, end), box, min, max)
        {
            HorizontalAlignment = HorizontalAlignment.Center,
        };
    }

    public static Gauge Bar(double min = 0, double max = 100, bool vertical = false, double length = 400,
        Thickness? padding = null)
    {
        var p = padding ?? (vertical ? new Thickness(16, 0, 16, 0) : new Thickness(0, 16, 0, 16));
        var half = length / 2;
        // as duas direções partilham o centro da caixa.
        var box = vertical
            ? new Rect(-p.Left, -half - p.Top, p.Left + p.Right, length + p.Top + p.Bottom)
            : new Rect(-half - p.Left, -p.Top, length + p.Left + p.Right, p.Top + p.Bottom);
        return new Gauge(GaugeScale.Line(vertical, length), box, min, max);
    }

    public Gauge With(params GaugePart[] parts)
    {
        Parts.AddRange(parts);
        Invalidate();
        return this;
    }

    public double Value
    {
        get => _target;
        set
        {
            // NaN and infinities are shown as Min.
            if (!double.IsFinite(value)) value = Min;
            // The first assignment always draws, even when it equals the initial target, which is
            // Min.
            if (value == _target && !_first) return;
            _target = value;
            // Without a XamlRoot the gauge is not in a visual tree, so the value jumps there
            // directly. Only the first assignment redraws the constant layers.
            if (!Animated || _first || XamlRoot is null) // anima só quando visível
            {
                var initial = _first;
                _first = false;
                _shown = value;
                Redraw(all: initial);
                return;
            }
            // O ponteiro interpola a partir do valor mostrado.
            _animFrom = _shown;
            _animStart = DateTime.UtcNow;
            // Clearing the last frame time lets the next frame draw at once instead of waiting for
            // the 15 ms throttle.
            _lastFrame = default;
            if (!_animating)
            {
                _animating = true;
                CompositionTarget.Rendering += OnFrame;
            }
        }
    }

    private void OnFrame(object? sender, object e)
    {
        var now = DateTime.UtcNow;
        var rawT = Math.Min(1, (now - _animStart) / AnimationLength);
        // The last frame is never throttled, so the animation always ends exactly on the target.
        if (rawT < 1 && now - _lastFrame < MinFrame) return;
        _lastFrame = now;
        // Example: rawT 0.5 gives t = 0.875.
        var t = 1 - Math.Pow(1 - rawT, 3); // cubic out
        _shown = _animFrom + (_target - _animFrom) * t;
        Redraw(all: false); // só as camadas seguidoras: as peças constantes mantêm-se
        if (rawT >= 1) StopAnimation();
    }

    private void StopAnimation()
    {
        if (!_animating) return;
        _animating = false;
        CompositionTarget.Rendering -= OnFrame;
    }

    // A largura disponível decide a altura pela proporção da caixa; se a altura não
    // couber, é ela que decide a largura.
    protected override Size MeasureOverride(Size available)
    {
        var aspect = _box.Width / _box.Height;
        var width = Math.Min(available.Width, MaxGaugeWidth);
        // With unlimited width and no cap, the gauge falls back to 200.
        if (!double.IsFinite(width)) width = double.IsFinite(MaxGaugeWidth) ? MaxGaugeWidth : 200;
        // Example: the default Dial box is 496 square, giving aspect 1. The default horizontal Bar
        // box is 400×32, giving aspect 12.5.
        var height = width / aspect;
        if (double.IsFinite(available.Height) && height > available.Height)
        {
            height = available.Height;
            width = height * aspect;
        }
        foreach (UIElement child in Children) child.Measure(new Size(width, height));
        return new Size(width, height);
    }

    public void Invalidate() => Redraw(all: true);

    // As camadas só dependem das peças: refazem-se quando o número de peças muda.
    private void EnsureLayers()
    {
        // Parts should only be added. Swapping a part while keeping the count leaves the old
        // layering.
        if (_layeredParts == Parts.Count) return;
        Children.Clear();
        _layers.Clear();
        foreach (var part in Parts)
        {
            // peças constantes contíguas partilham uma camada; cada peça seguidora tem a sua
            if (_layers.Count == 0 || part.FollowsValue ||
                _layers[^1].FollowsValue)
            {
                var layer = new Layer(part.FollowsValue);
                Children.Add(layer.Canvas);
                _layers.Add(layer);
            }
            _layers[^1].Parts.Add(part);
        }
        _layeredParts = Parts.Count;
    }

    private void Redraw(bool all)
    {
        EnsureLayers();
        var ready = ActualWidth > 0 && ActualHeight > 0;
        var g = new GaugeContext { Value = _shown, Min = Min, Max = Max, Scale = _scale };
        var size = new Size(ActualWidth, ActualHeight);
        foreach (var layer in _layers)
        {
            if (!all && !layer.FollowsValue) continue;
            if (layer.FollowsValue)
            {
                // While the gauge has no size, the key stays null, so the first draw after sizing
                // is never skipped.
                var key = ready ? layer.Parts[0].DrawKey(g) : null;
                if (!all && key is not null && key.Equals(layer.Key)) continue;
                layer.Key = key;
            }
            // The canvas is cleared even when not ready, so no drawing made at a stale size
            // remains.
            layer.Canvas.Children.Clear();
            if (ready)
            {
                var surface = new GaugeSurface(layer.Canvas, g, _box, size);
                // Parts within a layer draw in list order, so later parts paint on top.
                foreach (var part in layer.Parts) part.Draw(surface);
            }
        }
    }
}

public static class GaugeBrush
{
    public static Brush Of(Theme.Kadran.Token token, double opacity = 1) => Theme.Kadran.Brush(token, opacity);
}
