using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;
using Windows.UI.Text;

namespace Vites.App.Controls.Gauges;

/// <summary>
/// A null Color leaves that zone unpainted. GaugeZones skips it and ColorAt returns null, so
/// callers need their own fallback.
/// </summary>
public readonly record struct GaugeZone(double To, Theme.Kadran.Token? Color);

public static class Zones
{
    /// <summary>Load's instrument zones: up to 60 normal, up to 85 caution, beyond that risk.</summary>
    public static readonly GaugeZone[] Load =
    {
        new(60, Theme.Kadran.Token.Fg),
        new(85, Theme.Kadran.Token.Warn),
        new(100, Theme.Kadran.Token.Crit),
    };

    /// <summary>
    /// Zones must come in ascending To order. Each zone but the last covers the values below its
    /// To, and the last one catches everything else, so its own To is never read. With Load, 59
    /// gives Fg, 60 gives Warn, and 85 or 150 give Crit. An empty list gives the fallback.
    /// </summary>
    public static Theme.Kadran.Token? ColorAt(IReadOnlyList<GaugeZone> zones, double value, Theme.Kadran.Token? fallback)
    {
        if (zones.Count == 0)
        {
            return fallback;
        }

        for (var i = 0; i < zones.Count - 1; i++)
        {
            if (value < zones[i].To)
            {
                return zones[i].Color;
            }
        }

        return zones[zones.Count - 1].Color;
    }
}

public sealed class GaugeTrack : GaugePart
{
    public double Width { get; set; } = 24;
    public Theme.Kadran.Token Color { get; set; } = Theme.Kadran.Token.Faint;
    public double Opacity { get; set; } = 1;
    public bool RoundCap { get; set; } = true;
    public double Offset { get; set; }

    /// <summary>
    /// The track always spans the whole scale, whatever the value.
    /// </summary>
    public override void Draw(GaugeSurface s) =>
        s.Stroke([s.Context.Scale.Points(s.Context.Scale.Start, s.Context.Scale.End, Offset)],
            Theme.Kadran.Brush(Color, Opacity), Width, GaugeSurface.Cap(RoundCap));
}

/// The arc from the minimum to the value — or between explicit bounds.
public sealed class GaugeArc : GaugePart
{
    public double Width { get; set; } = 24;
    public Theme.Kadran.Token Color { get; set; } = Theme.Kadran.Token.Fg;
    public double Opacity { get; set; } = 1;
    public bool RoundCap { get; set; } = true;
    public double Offset { get; set; }
    public double? From { get; set; }
    public double? To { get; set; }

    public override bool FollowsValue => true;

    public override void Draw(GaugeSurface s)
    {
        var g = s.Context;
        var a = From ?? g.Min;
        var b = To ?? g.Value;
        // From and To may come in either order. A zero-length arc, as when the value sits at the
        // minimum, is not drawn.
        var t1 = g.Position(Math.Min(a, b));
        var t2 = g.Position(Math.Max(a, b));
        if (t2 > t1)
        {
            s.Stroke([g.Scale.Points(t1, t2, Offset)], Theme.Kadran.Brush(Color, Opacity), Width, GaugeSurface.Cap(RoundCap));
        }
    }
}

/// The arc from the minimum to the value, divided into coloured parts in proportion to their weights.
public sealed class GaugeStack : GaugePart
{
    public List<(double Part, Theme.Kadran.Token Color)> Parts { get; set; } = new();
    public double Width { get; set; } = 24;
    public bool RoundCap { get; set; }
    public double Offset { get; set; }
    public double Gap { get; set; }

    public override bool FollowsValue => true;

    public override void Draw(GaugeSurface s)
    {
        var g = s.Context;
        var total = Parts.Sum(p => p.Part);
        // This is negative when the value is under the minimum. The pieces then run backwards and
        // the t2 > t1 test skips them all. A zero total also draws nothing.
        var span = g.Value - g.Min;
        var value = g.Min;
        for (var i = 0; i < Parts.Count; i++)
        {
            // Each part takes its share of the value range. Parts weighted 1 and 3, with Min 0 and
            // Value 40, cover 0–10 and 10–40.
            var next = value + (total > 0 ? span * Parts[i].Part / total : 0);
            var half = Gap / 2;
            // Gap is measured in scale positions, not values. Half of it comes off each inner end,
            // and the outer ends stay flush.
            var t1 = g.Position(value) + (i == 0 ? 0 : half);
            var t2 = g.Position(next) - (i == Parts.Count - 1 ? 0 : half);
            if (t2 > t1)
            {
                s.Stroke([g.Scale.Points(t1, t2, Offset)], Theme.Kadran.Brush(Parts[i].Color), Width, GaugeSurface.Cap(RoundCap));
            }

            value = next;
        }
    }
}

/// A band across the whole scale, divided at the zone boundaries, each part in its zone's colour.
public sealed class GaugeZones : GaugePart
{
    public IReadOnlyList<GaugeZone> Zones { get; set; } = Array.Empty<GaugeZone>();
    public double Width { get; set; } = 8;
    public bool RoundCap { get; set; }
    public bool? RoundEndCap { get; set; }
    public double Opacity { get; set; } = 1;
    public double Offset { get; set; }
    public double Gap { get; set; }

    public override void Draw(GaugeSurface s)
    {
        var g = s.Context;
        var from = g.Min;
        for (var i = 0; i < Zones.Count; i++)
        {
            var first = i == 0;
            var last = i == Zones.Count - 1;
            // Each boundary is clamped between the previous one and Max, so unsorted or
            // out-of-range boundaries give empty pieces instead of overlapping ones. The last zone
            // always reaches Max.
            var to = last ? g.Max : Math.Min(Math.Max(Zones[i].To, from), g.Max);
            var half = Gap / 2;
            var t1 = g.Position(from) + (first ? 0 : half);
            var t2 = g.Position(to) - (last ? 0 : half);
            // This is advanced before the skip below, so an empty or uncoloured zone still moves
            // the start of the next one.
            from = to;
            if (t2 <= t1 || Zones[i].Color is not { } color)
            {
                continue;
            }

            var brush = Theme.Kadran.Brush(color, Opacity);
            // The stroke is drawn without caps. The discs below round the ends, so each end can
            // choose its own shape.
            s.Stroke([g.Scale.Points(t1, t2, Offset)], brush, Width, GaugeSurface.Cap(false));
            // Inner ends round with RoundCap; the outer ends of the band may override it with RoundEndCap.
            if (first ? RoundEndCap ?? RoundCap : RoundCap)
            {
                s.Disc(g.Scale.PointAt(t1, Offset), Width / 2, brush);
            }

            if (last ? RoundEndCap ?? RoundCap : RoundCap)
            {
                s.Disc(g.Scale.PointAt(t2, Offset), Width / 2, brush);
            }
        }
    }
}

/// Lines across the arc, reading from the minimum.
internal static class CrossLines
{
    public static void Draw(GaugeSurface s, IEnumerable<double> values, Func<double, double> length, double width,
        Func<double, Theme.Kadran.Token> color, double opacity, bool roundCap, double offset)
    {
        var g = s.Context;
        // Each maximal same-colour run drawn as ONE stroke with caps — not one stroke per
        // mark: a per-mark rounded stroke caps each unit of a run, and units pitched
        // closer than the cap's diameter merge, which reads as a blocky bar.
        var runs = new List<(Theme.Kadran.Token Color, List<IReadOnlyList<Point>> Lines)>();
        foreach (var value in values)
        {
            var half = length(value) / 2;
            var t = g.Position(value);
            var c = color(value);
            // Only neighbouring values join a run, so a colour that comes back later starts a new
            // stroke. Values are drawn in the order given.
            if (runs.Count == 0 || runs[^1].Color != c)
            {
                runs.Add((c, new List<IReadOnlyList<Point>>()));
            }

            // The line is centred on the offset, with half its length on either side.
            runs[^1].Lines.Add(new[] { g.Scale.PointAt(t, offset - half), g.Scale.PointAt(t, offset + half) });
        }

        foreach (var (c, lines) in runs)
        {
            s.Stroke(lines, Theme.Kadran.Brush(c, opacity), width, GaugeSurface.Cap(roundCap));
        }
    }
}

public sealed class GaugeTicks : GaugePart
{
    public int Count { get; set; } = 10;
    public double Length { get; set; } = 12;
    public double Width { get; set; } = 2;
    public Func<double, Theme.Kadran.Token> Color { get; set; } = _ => Theme.Kadran.Token.Muted;
    public double Opacity { get; set; } = 1;
    public bool RoundCap { get; set; } = true;
    public double Offset { get; set; }

    public override void Draw(GaugeSurface s) =>
        CrossLines.Draw(s, s.Context.TickValues(Count), _ => Length, Width, Color, Opacity, RoundCap, Offset);
}

public sealed class GaugeTickFill : GaugePart
{
    public int Count { get; set; } = 40;
    public Func<double, Theme.Kadran.Token> Color { get; set; } = _ => Theme.Kadran.Token.Fg;
    public Func<double, Theme.Kadran.Token> DimColor { get; set; } = _ => Theme.Kadran.Token.Faint;
    public double Length { get; set; } = 12;
    public double Width { get; set; } = 2;
    public bool RoundCap { get; set; } = true;
    public double? LitLength { get; set; }
    public double Offset { get; set; }
    public double? From { get; set; }
    public double? To { get; set; }

    /// Ticks between From and To are lit; by default from the minimum to the value.
    public override bool FollowsValue => true;

    /// Only the first and last lit tick change the row, so values that light the same ticks share a key.
    public override object DrawKey(GaugeContext g)
    {
        var tail = From ?? g.Min;
        var head = To ?? g.Value;
        var ticks = g.TickValues(Count);
        var first = -1;
        var last = -1;
        for (var i = 0; i < ticks.Count; i++)
        {
            if (IsLit(g, ticks[i], tail, head))
            {
                if (first < 0)
                {
                    first = i;
                }

                last = i;
            }
        }

        // This is (-1, -1) when no tick is lit.
        return (first, last);
    }

    private static bool IsLit(GaugeContext g, double v, double tail, double head)
    {
        // The tolerance scales with the range. On 0–100 it is 0.0001, so a tick at 50 still lights
        // when the value reads 49.99995. Equal tail and head light nothing, so a value at the
        // minimum leaves the row dark.
        var eps = Math.Abs(g.Max - g.Min) * 1e-6;
        return head != tail && v >= Math.Min(tail, head) - eps && v <= Math.Max(tail, head) + eps;
    }

    public override void Draw(GaugeSurface s)
    {
        var g = s.Context;
        var ticks = g.TickValues(Count);
        var tail = From ?? g.Min;
        var head = To ?? g.Value;
        // Lit ticks take LitLength when it is set, along with the lit colour. Opacity is always 1
        // here.
        CrossLines.Draw(s, ticks, v => IsLit(g, v, tail, head) ? LitLength ?? Length : Length, Width,
            v => IsLit(g, v, tail, head) ? Color(v) : DimColor(v), 1, RoundCap, Offset);
    }
}

/// Line marks at explicit values, or at Count cuts of the scale; a closed scale also marks its minimum.
public sealed class GaugeMarks : GaugePart
{
    public IReadOnlyList<double>? Values { get; set; }
    public int? Count { get; set; }
    public double Length { get; set; } = 12;
    public double Width { get; set; } = 2;
    public Func<double, Theme.Kadran.Token> Color { get; set; } = _ => Theme.Kadran.Token.Fg;
    public double Opacity { get; set; } = 1;
    public bool RoundCap { get; set; } = true;
    public double Offset { get; set; }

    public override void Draw(GaugeSurface s)
    {
        var g = s.Context;
        // Values, when set, wins over Count. A Count of 1 or less with no Values draws no marks.
        var values = Values ?? (Count is { } n && n > 1
            ? (g.Scale.Closed ? new[] { g.Min } : Enumerable.Empty<double>())
                .Concat(GaugeMath.CutValues(g.Min, g.Max, n))
            : Array.Empty<double>());
        CrossLines.Draw(s, values, _ => Length, Width, Color, Opacity, RoundCap, Offset);
    }
}

/// Printed values along the arc, readable from the front; an offset inside the arc sits on the dial.
public sealed class GaugeTickLabels : GaugePart
{
    public int Count { get; set; } = 10;
    public double Offset { get; set; } = -48;
    public double FontSize { get; set; } = 16;
    public FontWeight Weight { get; set; } = FontWeights.Medium;
    public Func<double, string> Format { get; set; } = v => v.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
    public Func<double, Theme.Kadran.Token> Color { get; set; } = _ => Theme.Kadran.Token.Muted;

    public override void Draw(GaugeSurface s)
    {
        var g = s.Context;
        foreach (var value in g.TickValues(Count))
        {
            s.Text(Format(value), g.Scale.PointAt(g.Position(value), Offset), FontSize, Weight,
                Theme.Kadran.Brush(Color(value)), false, false);
        }
    }
}

/// The dial's moving part: a slim bar from hub to reach, or a pointer — a tapered bar and a
/// counterweight tail around the hub.
public sealed class GaugeNeedle : GaugePart
{
    /// <summary>
    /// This is a fraction of the dial radius.
    /// </summary>
    public double Length { get; set; } = 0.85;
    public double Width { get; set; } = 6;
    public Theme.Kadran.Token Color { get; set; } = Theme.Kadran.Token.Fg;
    public bool Pointer { get; set; }
    public double Tail { get; set; } = 30;
    /// The hand's own value, overriding the gauge's.
    public double? Value { get; set; }
    public Theme.Kadran.Token? TailColor { get; set; }

    public override bool FollowsValue => true;

    private static Point Add(Point a, Point b, double k = 1) => new(a.X + b.X * k, a.Y + b.Y * k);

    public override void Draw(GaugeSurface s)
    {
        var g = s.Context;
        var angle = g.Position(Value ?? g.Value);
        var tip = GaugeMath.Polar(g.Radius * Length, angle);
        var hub = new Point(0, 0);
        // A negative radius points the tail away from the tip, through the hub.
        var tail = GaugeMath.Polar(-Tail, angle);
        if (!Pointer)
        {
            s.Stroke([new[] { hub, tip }], Theme.Kadran.Brush(Color), Width, GaugeSurface.Cap(true));
            // A Tail of zero or less draws the bare hand.
            if (Tail > 0)
            {
                s.Stroke([new[] { hub, tail }], Theme.Kadran.Brush(TailColor ?? Color), Width,
                    GaugeSurface.Cap(true));
            }

            return;
        }

        // The ±90 give the two sides across the needle at the hub.
        var halfWidth = GaugeMath.Polar(Width / 2, angle - 90);
        var halfWidthEnd = GaugeMath.Polar(Width / 2, angle + 90);
        // The pointer narrows from full width at the hub to a fifth of it at the tip, where a disc
        // of that half-width rounds it off. Width 6 gives 3 on each side at the hub and 1.2 at the
        // tip.
        var tipHalfWidth = Width * 0.2;
        var tipHalfWidth1 = GaugeMath.Polar(tipHalfWidth, angle - 90);
        var tipHalfWidth2 = GaugeMath.Polar(tipHalfWidth, angle + 90);

        // Filled shapes rather than strokes for the pointer and its counterweight.
        s.Fill([new[] { Add(tip, tipHalfWidth1), Add(tip, tipHalfWidth2), halfWidthEnd, halfWidth }],
            [(tip, tipHalfWidth)], Theme.Kadran.Brush(Color));
        if (Tail > 0)
        {
            // The counterweight narrows from full width at the hub to 0.6 of it at its end.
            s.Fill([new[] { Add(tail, halfWidth, 0.6), Add(tail, halfWidthEnd, 0.6), halfWidthEnd, halfWidth }],
                Array.Empty<(Point center, double radius)>(), Theme.Kadran.Brush(TailColor ?? Color));
        }
    }
}

/// The hub around the needle's pivot, with an optional ring.
public sealed class GaugeHub : GaugePart
{
    public double Radius { get; set; } = 12;
    public Theme.Kadran.Token Color { get; set; } = Theme.Kadran.Token.Fg;
    public Theme.Kadran.Token RingColor { get; set; } = Theme.Kadran.Token.Surface;
    public double Ring { get; set; }

    public override void Draw(GaugeSurface s)
    {
        if (Ring > 0)
        {
            // The ring disc is drawn first so the hub covers its centre, leaving a band Ring wide.
            s.Disc(new Point(0, 0), Radius + Ring, Theme.Kadran.Brush(RingColor));
        }

        s.Disc(new Point(0, 0), Radius, Theme.Kadran.Brush(Color));
    }
}

/// A dot on the arc at the value, with an optional halo.
public sealed class GaugeDot : GaugePart
{
    public double Radius { get; set; } = 10;
    public Theme.Kadran.Token Color { get; set; } = Theme.Kadran.Token.Fg;
    public double Offset { get; set; }
    public Theme.Kadran.Token HaloColor { get; set; } = Theme.Kadran.Token.Surface;
    public double Halo { get; set; }
    public double? Value { get; set; }

    public override bool FollowsValue => true;

    public override void Draw(GaugeSurface s)
    {
        var g = s.Context;
        var at = g.Scale.PointAt(g.Position(Value ?? g.Value), Offset);
        if (Halo > 0)
        {
            // The halo is drawn first so the dot sits on top of it.
            s.Disc(at, Radius + Halo, Theme.Kadran.Brush(HaloColor));
        }

        s.Disc(at, Radius, Theme.Kadran.Brush(Color));
    }
}

/// A fixed text on the dial.
public sealed class GaugeText : GaugePart
{
    public string Text { get; set; } = "";
    public double FontSize { get; set; } = 24;
    public FontWeight Weight { get; set; } = FontWeights.Medium;
    public Theme.Kadran.Token Color { get; set; } = Theme.Kadran.Token.Fg;
    public double X { get; set; }
    public double Y { get; set; }
    public bool Mono { get; set; }
    public bool Uppercase { get; set; }

    public override void Draw(GaugeSurface s) =>
        s.Text(Text, new Point(X, Y), FontSize, Weight, Theme.Kadran.Brush(Color), Mono, Uppercase);
}

/// The gauge's value as text at a fixed point on the dial.
public sealed class GaugeValue : GaugePart
{
    public double FontSize { get; set; } = 96;
    public FontWeight Weight { get; set; } = FontWeights.SemiBold;
    /// <summary>
    /// With this format, 41.6 and 42.4 both read "42" and so share a draw key.
    /// </summary>
    public Func<double, string> Format { get; set; } = v => v.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
    public Theme.Kadran.Token Color { get; set; } = Theme.Kadran.Token.Fg;
    public double X { get; set; }
    public double Y { get; set; }

    public override bool FollowsValue => true;

    /// The formatted text, not the value, so values that format alike share a key.
    public override object DrawKey(GaugeContext g) => Format(g.Value);

    public override void Draw(GaugeSurface s) =>
        s.Text(Format(s.Context.Value), new Point(X, Y), FontSize, Weight, Theme.Kadran.Brush(Color), false, false);
}

public sealed class LinearMeter : Grid
{
    private readonly Gauge _gauge;
    private readonly GaugeArc _arc;

    /// A horizontal bar from 0 to 100, with an optional threshold mark, ticks and labels.
    public LinearMeter(double thickness = 10, double length = 400, double? threshold = null, bool ticks = false,
        int labels = 0)
    {
        // This is the bottom margin for whatever sits under the bar: 40 with labels, 18 with ticks
        // only, otherwise half the thickness plus 4 (9 for a thickness of 10).
        var bottom = labels > 0 ? 40 : ticks ? 18 : thickness / 2 + 4;
        _gauge = Gauge.Bar(0, 100, false, length,
            new Thickness(thickness / 2, thickness / 2 + 4, thickness / 2, bottom));
        _gauge.Parts.Add(new GaugeTrack { Width = thickness, RoundCap = labels == 0 });
        _arc = new GaugeArc { Width = thickness, RoundCap = labels == 0 };
        _gauge.Parts.Add(_arc);
        if (labels > 0)
        {
            // Marks cut across the bar in the surface colour.
            _gauge.Parts.Add(new GaugeMarks
            {
                Count = 40, Length = thickness + 2, Width = 2.5,
                Color = _ => Theme.Kadran.Token.Surface, RoundCap = false,
            });
        }

        // The threshold is a fraction like the one passed to Set, scaled to the 0–100 bar, so 0.8
        // marks 80.
        if (threshold is { } t)
        {
            // The threshold, in the critical colour.
            _gauge.Parts.Add(new GaugeMarks
            {
                Values = new[] { t * 100 }, Length = thickness + 12, Width = 3,
                Color = _ => Theme.Kadran.Token.Crit, RoundCap = false,
            });
        }

        if (ticks || labels > 0)
        {
            // Ticks and labels sit off the bar by 8 and 22 beyond its half thickness.
            _gauge.Parts.Add(new GaugeTicks { Count = 10, Length = 6, Width = 1.5, Offset = -(thickness / 2 + 8) });
        }

        if (labels > 0)
        {
            _gauge.Parts.Add(new GaugeTickLabels { Count = labels, Offset = -(thickness / 2 + 22), FontSize = 11 });
        }

        Children.Add(_gauge);
    }

    public void Set(double fraction, Theme.Kadran.Token tone)
    {
        _arc.Color = tone;
        // Fractions outside 0–1 pin the bar to one end. A fraction of 0.37 reads 37.
        _gauge.Value = GaugeMath.Clamp(fraction, 0, 1) * 100;
        _gauge.Invalidate();
    }
}

/// A row of segments lit up to the fraction, coloured by the load zones.
public sealed class SegmentMeter : Grid
{
    private readonly Gauge _gauge;

    public SegmentMeter(int segments = 10, bool vertical = true)
    {
        // The bar runs 0–100, so the Load zones colour the segments directly: below 60 Fg, below
        // 85 Warn, the rest Crit. Segment width is the pitch of a 400-long bar times a fill ratio.
        // Ten segments give a pitch of 40, so each is 24.8 wide upright or 22 wide flat, and the
        // rest is gap.
        _gauge = Gauge.Bar(0, 100, vertical, 400,
            vertical ? new Thickness(50, 12, 50, 12) : new Thickness(8));
        // The segment width is proportional to the segment pitch.
        _gauge.Parts.Add(new GaugeTickFill
        {
            Count = segments,
            // Zones, not hardcoded hues.
            Color = v => Zones.ColorAt(Zones.Load, v, Theme.Kadran.Token.Fg) ?? Theme.Kadran.Token.Fg,
            Length = vertical ? 100 : 16, Width = 400.0 / segments * (vertical ? 0.62 : 0.55), RoundCap = false,
        });
        Children.Add(_gauge);
    }

    public double Fraction
    {
        // The value is clamped like LinearMeter.Set, so 1.3 lights the whole row.
        set => _gauge.Value = GaugeMath.Clamp(value, 0, 1) * 100;
    }
}
