// A plain stand-in for the Godot engine API (not Godot): control layout (anchors, offsets, presets, minimum
// sizes) and the containers, approximately as Godot sorts them, so sizes and click positions are consistent.
namespace Godot;

public partial class Control
{
    private static readonly float[][] Presets =
    [
        [0, 0, 0, 0], [1, 0, 1, 0], [0, 1, 0, 1], [1, 1, 1, 1], [0, .5f, 0, .5f], [.5f, 0, .5f, 0], [1, .5f, 1, .5f],
        [.5f, 1, .5f, 1], [.5f, .5f, .5f, .5f], [0, 0, 0, 1], [0, 0, 1, 0], [1, 0, 1, 1], [0, 1, 1, 1], [.5f, 0, .5f, 1],
        [0, .5f, 1, .5f], [0, 0, 1, 1],
    ];

    internal static int Pass;
    internal static bool Laying;
    private readonly float[] _anchor = new float[4], _offset = new float[4];
    private int _minPass = -1;
    private Vector2 _min;
    internal Vector2 Pos, Sz;

    public float OffsetLeft { get => _offset[0]; set => _offset[0] = value; }
    public float OffsetTop { get => _offset[1]; set => _offset[1] = value; }
    public float OffsetRight { get => _offset[2]; set => _offset[2] = value; }
    public float OffsetBottom { get => _offset[3]; set => _offset[3] = value; }

    public Vector2 Position { get => Pos; set => SetRect(value, Sz); }
    public Vector2 Size { get => Sz; set => SetRect(Pos, value); }
    public Rect2 GetGlobalRect() => new(GlobalPos, Sz);
    /// <summary>
    /// The position is summed only through Control parents. Rotation, scale, pivot and any Node2D
    /// or CanvasLayer transform that Godot applies to a global position are not counted.
    /// </summary>
    internal Vector2 GlobalPos => Parent is Control p ? p.GlobalPos + Pos : Pos;
    public Vector2 GetParentAreaSize() => Parent is Control p ? p.Sz : GetViewport()?.VpSize ?? default;

    /// <summary>Outside a container a new rect is kept as offsets from the anchors; a container places its children itself.</summary>
    private void SetRect(Vector2 pos, Vector2 size)
    {
        if (Parent is not Container)
        {
            var area = GetParentAreaSize();
            _offset[0] = pos.X - _anchor[0] * area.X;
            _offset[1] = pos.Y - _anchor[1] * area.Y;
            _offset[2] = pos.X + size.X - _anchor[2] * area.X;
            _offset[3] = pos.Y + size.Y - _anchor[3] * area.Y;
        }
        Resize(pos, size);
    }

    internal void Resize(Vector2 pos, Vector2 size)
    {
        if (size != Sz) Redraw = true;
        (Pos, Sz) = (pos, size);
    }

    public void SetAnchorsAndOffsetsPreset(LayoutPreset preset, LayoutPresetMode resizeMode = LayoutPresetMode.Minsize, int margin = 0)
    {
        var min = CombinedMin();
        var w = resizeMode is LayoutPresetMode.Minsize or LayoutPresetMode.KeepHeight ? min.X : Sz.X;
        var h = resizeMode is LayoutPresetMode.Minsize or LayoutPresetMode.KeepWidth ? min.Y : Sz.Y;
        Presets[(int)preset].CopyTo(_anchor, 0);
        _offset[0] = Begin(_anchor[0], w, margin);
        _offset[1] = Begin(_anchor[1], h, margin);
        _offset[2] = End(_anchor[2], w, margin);
        _offset[3] = End(_anchor[3], h, margin);
    }

    private static float Begin(float anchor, float size, int margin) => anchor == 0 ? margin : anchor == 1 ? -size - margin : -size / 2;
    private static float End(float anchor, float size, int margin) => anchor == 0 ? size + margin : anchor == 1 ? -margin : size / 2;

    /// <summary>The larger of CustomMinimumSize and what the control needs, worked out once per layout pass.</summary>
    internal Vector2 CombinedMin()
    {
        if (Laying && _minPass == Pass) return _min;
        var own = MinSize();
        _min = new(Math.Max(own.X, CustomMinimumSize.X), Math.Max(own.Y, CustomMinimumSize.Y));
        _minPass = Laying ? Pass : -1;
        return _min;
    }

    internal virtual Vector2 MinSize() => default;

    /// <summary>Places the control by its anchors and offsets in its parent's area, grown to its minimum size
    /// toward its grow direction, then lays out what is inside it.</summary>
    internal void Arrange(Vector2 area)
    {
        float l = _anchor[0] * area.X + _offset[0], t = _anchor[1] * area.Y + _offset[1];
        var pos = new Vector2(l, t);
        var size = new Vector2(_anchor[2] * area.X + _offset[2] - l, _anchor[3] * area.Y + _offset[3] - t);
        var min = CombinedMin();
        if (min.X > size.X)
        {
            pos.X += GrowHorizontal switch { GrowDirection.Begin => size.X - min.X, GrowDirection.Both => (size.X - min.X) / 2, _ => 0 };
            size.X = min.X;
        }
        if (min.Y > size.Y)
        {
            pos.Y += GrowVertical switch { GrowDirection.Begin => size.Y - min.Y, GrowDirection.Both => (size.Y - min.Y) / 2, _ => 0 };
            size.Y = min.Y;
        }
        Resize(pos, size);
        LayoutChildren();
    }

    internal virtual void LayoutChildren()
    {
        foreach (var child in Kids)
            if (child is Control { Visible: true } c) c.Arrange(Sz);
    }
}

public class Container : Control
{
    public Container() => MouseFilter = MouseFilterEnum.Pass;

    internal List<Control> Shown => Kids.OfType<Control>().Where(c => c.Visible).ToList();

    internal override void LayoutChildren()
    {
        Sort();
        foreach (var c in Shown) c.LayoutChildren();
    }

    internal virtual void Sort()
    {
        foreach (var c in Shown) Fit(c, default, Sz);
    }

    internal Vector2 Largest() => Shown.Aggregate(Vector2.Zero, (m, c) => Max(m, c.CombinedMin()));
    internal override Vector2 MinSize() => Largest();

    private static Vector2 Max(Vector2 a, Vector2 b) => new(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));

    /// <summary>Godot's fit_child_in_rect: a child that does not fill shrinks to its minimum at begin, centre or end.</summary>
    internal static void Fit(Control c, Vector2 pos, Vector2 size)
    {
        var min = c.CombinedMin();
        (pos.X, size.X) = Shrink(c.SizeFlagsHorizontal, pos.X, size.X, min.X);
        (pos.Y, size.Y) = Shrink(c.SizeFlagsVertical, pos.Y, size.Y, min.Y);
        c.Resize(pos, Max(size, min));
    }

    private static (float, float) Shrink(SizeFlags flags, float pos, float size, float min)
    {
        if (flags.HasFlag(SizeFlags.Fill)) return (pos, size);
        var free = size - min;
        return (flags.HasFlag(SizeFlags.ShrinkEnd) ? pos + free : flags.HasFlag(SizeFlags.ShrinkCenter) ? pos + MathF.Floor(free / 2) : pos, min);
    }
}

public class BoxContainer : Container
{
    public enum AlignmentMode { Begin, Center, End }
    internal bool Vertical;
    public AlignmentMode Alignment { get; set; }

    private float Along(Vector2 v) => Vertical ? v.Y : v.X;
    private float Across(Vector2 v) => Vertical ? v.X : v.Y;

    internal override Vector2 MinSize()
    {
        var kids = Shown;
        float along = Constant("separation", 4) * Math.Max(0, kids.Count - 1), across = 0;
        foreach (var c in kids)
        {
            var m = c.CombinedMin();
            along += Along(m);
            across = Math.Max(across, Across(m));
        }
        return Vertical ? new(across, along) : new(along, across);
    }

    /// <summary>Every child gets its minimum; children that expand share what is left, dropping out while their
    /// share would be under their minimum (Godot's BoxContainer sort, without the pixel rounding).</summary>
    internal override void Sort()
    {
        var kids = Shown;
        var sep = Constant("separation", 4);
        var mins = kids.Select(c => Along(c.CombinedMin())).ToArray();
        var stretch = kids.Select(c => (Vertical ? c.SizeFlagsVertical : c.SizeFlagsHorizontal).HasFlag(SizeFlags.Expand)).ToArray();
        var sizes = (float[])mins.Clone();
        float diff = Math.Max(0, Along(Sz) - sep * Math.Max(0, kids.Count - 1) - mins.Sum());
        float avail = diff + mins.Where((_, i) => stretch[i]).Sum();
        // Each expanding child counts as one share here. Godot weights each share by the child's
        // SizeFlagsStretchRatio, which this stub does not read.
        int ratio = stretch.Count(s => s);
        var stretched = ratio > 0;
        while (ratio > 0)
        {
            var refit = true;
            for (var i = 0; i < kids.Count && refit; i++)
            {
                if (!stretch[i]) continue;
                var share = avail / ratio;
                if (share < mins[i])
                {
                    stretch[i] = false;
                    ratio--;
                    avail -= mins[i];
                    sizes[i] = mins[i];
                    refit = false;
                }
                else sizes[i] = share;
            }
            if (refit) break;
        }
        float at = stretched ? 0 : Alignment switch { AlignmentMode.Center => diff / 2, AlignmentMode.End => diff, _ => 0 };
        for (var i = 0; i < kids.Count; i++)
        {
            if (Vertical) Fit(kids[i], new(0, at), new(Sz.X, sizes[i]));
            else Fit(kids[i], new(at, 0), new(sizes[i], Sz.Y));
            at += sizes[i] + sep;
        }
    }
}

public class HBoxContainer : BoxContainer { }

public class VBoxContainer : BoxContainer
{
    public VBoxContainer() => Vertical = true;
}

public class MarginContainer : Container
{
    private Vector2 TopLeft => new(Constant("margin_left", 0), Constant("margin_top", 0));
    private Vector2 Margins => TopLeft + new Vector2(Constant("margin_right", 0), Constant("margin_bottom", 0));
    internal override Vector2 MinSize() => Largest() + Margins;

    internal override void Sort()
    {
        foreach (var c in Shown) Fit(c, TopLeft, Sz - Margins);
    }
}

public class PanelContainer : Container
{
    public PanelContainer() => MouseFilter = MouseFilterEnum.Stop;
    internal override Vector2 MinSize() => Largest() + Padding("panel");

    internal override void Sort()
    {
        var style = Style("panel");
        foreach (var c in Shown) Fit(c, style?.TopLeft ?? default, Sz - Padding("panel"));
    }
}

public class CenterContainer : Container
{
    internal override void Sort()
    {
        foreach (var c in Shown)
        {
            var min = c.CombinedMin();
            c.Resize(new(MathF.Floor((Sz.X - min.X) / 2), MathF.Floor((Sz.Y - min.Y) / 2)), min);
        }
    }
}

/// <summary>Scrolls vertically: its child is at least as tall as it needs and is moved up by the scroll.</summary>
public class ScrollContainer : Container
{
    public enum ScrollMode { Disabled, Auto, ShowAlways, ShowNever, Reserve }
    internal float Scroll;
    public ScrollContainer() => ClipContents = true;
    public ScrollMode HorizontalScrollMode { get; set; } = ScrollMode.Auto;

    internal override Vector2 MinSize() => HorizontalScrollMode == ScrollMode.Disabled ? new(Largest().X, 0) : default;

    /// <summary>
    /// Unlike Godot, no scroll bars are laid out and there is no horizontal scroll offset. The
    /// child's width is never reduced for a bar, whether the mode is ShowAlways or Reserve.
    /// </summary>
    internal override void Sort()
    {
        foreach (var c in Shown)
        {
            var min = c.CombinedMin();
            var size = new Vector2(
                HorizontalScrollMode == ScrollMode.Disabled || c.SizeFlagsHorizontal.HasFlag(SizeFlags.Expand) ? Math.Max(Sz.X, min.X) : min.X,
                c.SizeFlagsVertical.HasFlag(SizeFlags.Expand) ? Math.Max(Sz.Y, min.Y) : min.Y);
            Scroll = Math.Clamp(Scroll, 0, Math.Max(0, size.Y - Sz.Y));
            Fit(c, new(0, -Scroll), size);
        }
    }
}

public class GridContainer : Container
{
    public int Columns { get; set; } = 1;

    private (float[] Widths, float[] Heights) Cells(List<Control> kids)
    {
        var cols = Math.Max(1, Columns);
        var widths = new float[cols];
        var heights = new float[(kids.Count + cols - 1) / cols];
        for (var i = 0; i < kids.Count; i++)
        {
            var m = kids[i].CombinedMin();
            widths[i % cols] = Math.Max(widths[i % cols], m.X);
            heights[i / cols] = Math.Max(heights[i / cols], m.Y);
        }
        return (widths, heights);
    }

    private Vector2 Gap => new(Constant("h_separation", 4), Constant("v_separation", 4));

    internal override Vector2 MinSize()
    {
        var (widths, heights) = Cells(Shown);
        return new(widths.Sum() + Gap.X * Math.Max(0, widths.Length - 1), heights.Sum() + Gap.Y * Math.Max(0, heights.Length - 1));
    }

    /// <summary>Columns and rows with an expanding child share the space left over.</summary>
    internal override void Sort()
    {
        var kids = Shown;
        var (widths, heights) = Cells(kids);
        var cols = widths.Length;
        Spread(widths, Sz.X - MinSize().X, i => kids.Where((_, k) => k % cols == i).Any(c => c.SizeFlagsHorizontal.HasFlag(SizeFlags.Expand)));
        Spread(heights, Sz.Y - MinSize().Y, i => kids.Where((_, k) => k / cols == i).Any(c => c.SizeFlagsVertical.HasFlag(SizeFlags.Expand)));
        for (var i = 0; i < kids.Count; i++)
        {
            int col = i % cols, row = i / cols;
            var pos = new Vector2(widths.Take(col).Sum() + Gap.X * col, heights.Take(row).Sum() + Gap.Y * row);
            Fit(kids[i], pos, new(widths[col], heights[row]));
        }
    }

    private static void Spread(float[] sizes, float extra, Func<int, bool> expands)
    {
        var grow = Enumerable.Range(0, sizes.Length).Where(expands).ToList();
        if (extra <= 0 || grow.Count == 0) return;
        foreach (var i in grow) sizes[i] += extra / grow.Count;
    }
}

/// <summary>Lays its children in lines, starting a new line where the next child would overrun the width.</summary>
public class FlowContainer : Container
{
    private float _height;
    internal override Vector2 MinSize() => new(Largest().X, Math.Max(_height, Largest().Y));

    internal override void Sort()
    {
        float hsep = Constant("h_separation", 4), vsep = Constant("v_separation", 4), x = 0, y = 0, line = 0;
        foreach (var c in Shown)
        {
            var m = c.CombinedMin();
            if (x > 0 && x + m.X > Sz.X)
            {
                (x, y, line) = (0, y + line + vsep, 0);
            }
            // Each child is placed at its minimum size. Godot also spreads the room left on a line
            // over that line's expanding children and applies the container's alignment, which
            // this stub does not do.
            Fit(c, new(x, y), m);
            x += m.X + hsep;
            line = Math.Max(line, m.Y);
        }
        _height = y + line;
    }
}

public class HFlowContainer : FlowContainer { }
