// A plain stand-in for the Godot engine API (not Godot): canvas items and the controls the game builds, with
// their signals, theme lookups and minimum sizes. Nothing is drawn; _Draw runs when a redraw is due.
using System.Text;

namespace Godot;

public enum HorizontalAlignment { Left, Center, Right, Fill }
public enum VerticalAlignment { Top, Center, Bottom, Fill }

public class CanvasItem : Node
{
    private bool _visible = true;
    internal bool Redraw = true;

    public event Action? VisibilityChanged;
    public Color Modulate { get; set; } = Colors.White;

    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value) return;
            _visible = value;
            NotifyVisibility();
        }
    }

    /// <summary>Like Godot, tells this item and every descendant that is itself visible.</summary>
    private void NotifyVisibility()
    {
        Redraw = true;
        if (this is Control c && !IsVisibleInTree()) c.DropFocus();
        StandIn.Safe(() => VisibilityChanged?.Invoke());
        foreach (var child in Kids.ToArray())
            if (child is CanvasItem { _visible: true } item) item.NotifyVisibility();
    }

    public bool IsVisibleInTree()
    {
        for (Node? n = this; n is CanvasItem item; n = n.Parent)
            if (!item._visible) return false;
        return Inside;
    }

    public void QueueRedraw() => Redraw = true;
    public void MoveToFront() => Parent?.MoveChild(this, -1);
    internal override void OnEnterTree() => Redraw = true;

    public virtual void _Draw() { }
    public void DrawArc(Vector2 center, float radius, float startAngle, float endAngle, int pointCount, Color color,
        float width = -1, bool antialiased = false) { }
    public void DrawCircle(Vector2 position, float radius, Color color) { }
    public void DrawLine(Vector2 from, Vector2 to, Color color, float width = -1, bool antialiased = false) { }
    public void DrawRect(Rect2 rect, Color color, bool filled = true, float width = -1, bool antialiased = false) { }
    public void DrawString(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left,
        float width = -1, int fontSize = 16, Color? modulate = null,
        TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
        TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal) { }
    public void DrawTexture(Texture2D texture, Vector2 position, Color? modulate = null) { }
    public void DrawTextureRect(Texture2D texture, Rect2 rect, bool tile, Color? modulate = null, bool transpose = false) { }
}

public partial class Control : CanvasItem
{
    [Flags] public enum SizeFlags { ShrinkBegin = 0, Fill = 1, Expand = 2, ExpandFill = 3, ShrinkCenter = 4, ShrinkEnd = 8 }
    public enum LayoutPreset
    {
        TopLeft, TopRight, BottomLeft, BottomRight, CenterLeft, CenterTop, CenterRight, CenterBottom, Center,
        LeftWide, TopWide, RightWide, BottomWide, VcenterWide, HcenterWide, FullRect,
    }
    public enum LayoutPresetMode { Minsize, KeepWidth, KeepHeight, KeepSize }
    public enum GrowDirection { Begin, End, Both }
    public enum MouseFilterEnum { Stop, Pass, Ignore }
    public enum FocusModeEnum { None, Click, All }
    public enum CursorShape { Arrow = 0, PointingHand = 2, Move = 13 }
    public class MethodName { public static readonly StringName GrabFocus = "grab_focus"; }
    public delegate void GuiInputEventHandler(InputEvent @event);

    public event GuiInputEventHandler? GuiInput;
    public event Action? MouseEntered, MouseExited;

    private readonly System.Collections.Generic.Dictionary<string, object> _overrides = [];

    public Vector2 CustomMinimumSize { get; set; }
    public SizeFlags SizeFlagsHorizontal { get; set; } = SizeFlags.Fill;
    public SizeFlags SizeFlagsVertical { get; set; } = SizeFlags.Fill;
    public MouseFilterEnum MouseFilter { get; set; }
    public FocusModeEnum FocusMode { get; set; }
    public GrowDirection GrowHorizontal { get; set; } = GrowDirection.End;
    public GrowDirection GrowVertical { get; set; } = GrowDirection.End;
    public CursorShape MouseDefaultCursorShape { get; set; }
    public string TooltipText { get; set; } = "";
    public bool ClipContents { get; set; }
    public Theme Theme { get; set; } = null!;

    public virtual void _GuiInput(InputEvent @event) { }
    public void AcceptEvent() => GetViewport()?.Accept();

    public void GrabFocus()
    {
        if (FocusMode == FocusModeEnum.None || !Inside) return;
        GetViewport().KeyFocus = this;
    }

    internal bool HasFocus => Inside && GetViewport().KeyFocus == this;

    internal void DropFocus()
    {
        if (GetViewport() is not { } vp) return;
        if (vp.KeyFocus == this) vp.KeyFocus = null;
        if (vp.MouseFocus == this) vp.MouseFocus = null;
        if (vp.Hover == this) vp.Hover = null;
    }

    internal override void OnExitTree() => DropFocus();

    /// <summary>Godot's order for one control: the gui_input signal, then _GuiInput, then the control's own handling.</summary>
    internal void CallGui(InputEvent e, Viewport vp)
    {
        StandIn.Safe(() => GuiInput?.Invoke(e));
        if (vp.Handled) return;
        StandIn.Safe(() => _GuiInput(e));
        if (vp.Handled) return;
        StandIn.Safe(() => HandleGui(e));
    }

    internal virtual void HandleGui(InputEvent e) { }
    internal void RaiseHover(bool entered) => StandIn.Safe(() => (entered ? MouseEntered : MouseExited)?.Invoke());

    /// <summary>What the runner prints for this control, and the texts a click can name it by.</summary>
    internal virtual string? ScreenText => null;
    internal virtual IEnumerable<string> Names => [];

    // ------------------------------------------------------------- theme

    public void AddThemeColorOverride(StringName name, Color color) => _overrides["color/" + name] = color;
    public void AddThemeConstantOverride(StringName name, int constant) => _overrides["constant/" + name] = constant;
    public void AddThemeFontSizeOverride(StringName name, int fontSize) => _overrides["font_size/" + name] = fontSize;
    public void AddThemeFontOverride(StringName name, Font font) => Override("font/" + name, font);
    public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) => Override("stylebox/" + name, stylebox);

    private void Override(string key, object? value)
    {
        if (value is null) _overrides.Remove(key);
        else _overrides[key] = value;
    }

    /// <summary>An override, else the nearest theme up the tree that has the item for this control's class.</summary>
    private object? Themed(string kind, string name)
    {
        if (_overrides.TryGetValue(kind + "/" + name, out var value)) return value;
        for (Node? n = this; n is Control c; n = n.Parent)
            if (c.Theme is { } theme)
                for (var type = GetType(); type != typeof(CanvasItem); type = type.BaseType!)
                    if (type.Namespace == "Godot" && theme.Items.TryGetValue($"{kind}/{type.Name}/{name}", out value)) return value;
        return null;
    }

    internal int Constant(string name, int fallback) => Themed("constant", name) as int? ?? fallback;
    internal StyleBox? Style(string name) => Themed("stylebox", name) as StyleBox;

    internal int FontSize(string name = "font_size")
    {
        if (Themed("font_size", name) is int size) return size;
        for (Node? n = this; n is Control c; n = n.Parent)
            if (c.Theme is { DefaultFontSize: > 0 } theme) return theme.DefaultFontSize;
        return 16;
    }

    /// <summary>The stand-in's text metric: 8 px a character and 1.4 lines of height at size 16.</summary>
    internal static Vector2 TextSize(string text, int fontSize)
    {
        var lines = text.Split('\n');
        return new(lines.Max(l => l.Length) * fontSize / 2f, lines.Length * LineHeight(fontSize));
    }

    internal static float LineHeight(int fontSize) => MathF.Ceiling(fontSize * 1.4f);
    internal Vector2 Padding(string style) => Style(style)?.Padding ?? default;
}

public class Label : Control
{
    public Label() => MouseFilter = MouseFilterEnum.Ignore;
    public string Text { get; set; } = "";
    public TextServer.AutowrapMode AutowrapMode { get; set; }
    public bool ClipText { get; set; }
    public HorizontalAlignment HorizontalAlignment { get; set; }
    public VerticalAlignment VerticalAlignment { get; set; }

    internal override Vector2 MinSize()
    {
        var size = FontSize();
        var text = TextSize(Text, size);
        if (AutowrapMode == TextServer.AutowrapMode.Off) return ClipText ? new(0, text.Y) : text;
        // Wrapped text needs no width of its own and is as tall as its lines at the width it was given.
        var perLine = (int)(Sz.X / (size / 2f));
        if (perLine < 1) return new(0, text.Y);
        return new(0, Text.Split('\n').Sum(p => Math.Max(1, (p.Length + perLine - 1) / perLine)) * LineHeight(size));
    }

    internal override string? ScreenText => Text.Length == 0 ? null : Text;
    internal override IEnumerable<string> Names => [Text];
}

public class BaseButton : Control
{
    private bool _down;
    public event Action? Pressed;
    public bool Disabled { get; set; }
    public BaseButton() => FocusMode = FocusModeEnum.All;

    /// <summary>A left click released inside the button presses it, as does Enter or Space while it has the focus.</summary>
    internal override void HandleGui(InputEvent e)
    {
        if (Disabled) return;
        if (e is InputEventMouseButton { ButtonIndex: MouseButton.Left } click)
        {
            if (click.Pressed) _down = true;
            else if (_down)
            {
                _down = false;
                if (new Rect2(default, Sz).HasPoint(click.Position)) Press();
            }
            AcceptEvent();
        }
        else if (e is InputEventKey { Pressed: true, Keycode: Key.Enter or Key.Space } && HasFocus)
        {
            Press();
            AcceptEvent();
        }
    }

    internal virtual void Press() => StandIn.Safe(() => Pressed?.Invoke());
}

public class Button : BaseButton
{
    public string Text { get; set; } = "";
    public HorizontalAlignment Alignment { get; set; } = HorizontalAlignment.Center;
    public bool ClipText { get; set; }

    internal override Vector2 MinSize()
    {
        var text = TextSize(Text, FontSize());
        return Padding("normal") + (ClipText ? new(0, text.Y) : text);
    }

    internal override string? ScreenText => Text.Length == 0 ? null : Disabled ? $"[{Text} (off)]" : $"[{Text}]";
    internal override IEnumerable<string> Names => [Text];
}

public class OptionButton : Button
{
    private readonly List<string> _items = [];
    private int _selected = -1;
    public delegate void ItemSelectedEventHandler(long index);
    public event ItemSelectedEventHandler? ItemSelected;

    public void AddItem(string label, int id = -1)
    {
        _items.Add(label);
        if (_selected < 0) Selected = 0;
    }

    public int Selected
    {
        get => _selected;
        set { _selected = value; Text = value >= 0 && value < _items.Count ? _items[value] : ""; }
    }

    /// <summary>A press opens Godot's list of items; here it takes the next one, as choosing from that list would.</summary>
    internal override void Press()
    {
        base.Press();
        if (_items.Count == 0) return;
        Selected = (_selected + 1) % _items.Count;
        StandIn.Safe(() => ItemSelected?.Invoke(_selected));
    }

    internal override Vector2 MinSize() => base.MinSize() + new Vector2(16, 0);
    internal override string? ScreenText => $"[{Text} ▾]";
}

public class LineEdit : Control
{
    private string _text = "";
    public delegate void TextChangedEventHandler(string newText);
    public delegate void TextSubmittedEventHandler(string newText);
    public event TextChangedEventHandler? TextChanged;
    public event TextSubmittedEventHandler? TextSubmitted;

    public LineEdit() => FocusMode = FocusModeEnum.All;
    public string PlaceholderText { get; set; } = "";
    public int MaxLength { get; set; }
    public bool Editable { get; set; } = true;
    public bool Secret { get; set; }
    public bool CaretBlink { get; set; }
    public bool ContextMenuEnabled { get; set; } = true;
    public int CaretColumn { get; set; }

    public string Text
    {
        get => _text;
        set
        {
            _text = value ?? "";
            if (MaxLength > 0 && _text.Length > MaxLength) _text = _text[..MaxLength];
            CaretColumn = Math.Min(CaretColumn, _text.Length);
        }
    }

    public void Clear()
    {
        Text = "";
        Changed();
    }

    /// <summary>Typed text, a character at a time, up to MaxLength.</summary>
    internal void Insert(string text)
    {
        foreach (var c in text)
        {
            if (!Editable || MaxLength > 0 && _text.Length >= MaxLength) return;
            _text += c;
            CaretColumn = _text.Length;
            Changed();
        }
    }

    private void Changed() => StandIn.Safe(() => TextChanged?.Invoke(_text));

    internal override void HandleGui(InputEvent e)
    {
        if (e is not InputEventKey { Pressed: true } key || !Editable) return;
        if (key.Keycode == Key.Enter) StandIn.Safe(() => TextSubmitted?.Invoke(_text));
        else if (key.Keycode == Key.Backspace && _text.Length > 0)
        {
            Text = _text[..^1];
            Changed();
        }
        else return;
        AcceptEvent();
    }

    internal override Vector2 MinSize() => Padding("normal") + new Vector2(4 * FontSize() / 2f, LineHeight(FontSize()));
    internal override string? ScreenText => $"<{PlaceholderText}: {(Secret ? new string('*', _text.Length) : _text)}{(HasFocus ? "_" : "")}>";
    internal override IEnumerable<string> Names => [PlaceholderText, _text];
}

public class TextEdit : Control
{
    public enum LineWrappingMode { None, Boundary }
    public event Action? TextChanged;

    public TextEdit() => FocusMode = FocusModeEnum.All;
    public string Text { get; set; } = "";
    public string PlaceholderText { get; set; } = "";
    public bool DrawTabs { get; set; }
    public bool HighlightCurrentLine { get; set; }
    public SyntaxHighlighter SyntaxHighlighter { get; set; } = null!;
    public LineWrappingMode WrapMode { get; set; }

    internal void Insert(string text)
    {
        Text += text;
        StandIn.Safe(() => TextChanged?.Invoke());
    }

    internal override void HandleGui(InputEvent e)
    {
        if (e is not InputEventKey { Pressed: true } key) return;
        if (key.Keycode == Key.Enter) Insert("\n");
        else if (key.Keycode == Key.Backspace && Text.Length > 0)
        {
            Text = Text[..^1];
            StandIn.Safe(() => TextChanged?.Invoke());
        }
        else return;
        AcceptEvent();
    }

    internal override Vector2 MinSize() => Padding("normal");
    internal override string? ScreenText => $"<{PlaceholderText}: {Text.Replace("\n", " / ")}{(HasFocus ? "_" : "")}>";
    internal override IEnumerable<string> Names => [PlaceholderText, Text];
}

public class CodeEdit : TextEdit
{
    public bool AutoBraceCompletionEnabled { get; set; }
    public bool GuttersDrawLineNumbers { get; set; }
    public bool IndentAutomatic { get; set; }
    public int IndentSize { get; set; } = 4;
    public bool IndentUseSpaces { get; set; }
}

public class RichTextLabel : Control
{
    private readonly StringBuilder _text = new();
    public bool BbcodeEnabled { get; set; }
    public bool ScrollFollowing { get; set; }
    public bool SelectionEnabled { get; set; }
    public void AddText(string text) => _text.Append(text);
    public void Clear() => _text.Clear();
    public void PushColor(Color color) { }
    public void Pop() { }

    /// <summary>The last lines, as a scrolled-down transcript shows them.</summary>
    internal override string? ScreenText =>
        string.Join("\n", _text.ToString().Split('\n').Where(l => l.Length > 0).TakeLast(12)) is { Length: > 0 } shown ? shown : null;
}

public class ColorRect : Control
{
    public Color Color { get; set; } = Colors.White;
}

public class Separator : Control
{
    internal override Vector2 MinSize() => new(0, Constant("separation", 4));
}

public class HSeparator : Separator { }

public class Range : Control
{
    private double _value;
    public delegate void ValueChangedEventHandler(double value);
    public event ValueChangedEventHandler? ValueChanged;
    public double MinValue { get; set; }
    public double MaxValue { get; set; } = 100;
    public double Step { get; set; } = 1;

    /// <summary>Clamped to the range and snapped to the step; a change emits ValueChanged.</summary>
    public double Value
    {
        get => _value;
        set
        {
            var v = Math.Max(MinValue, Math.Min(MaxValue, value));
            if (Step > 0) v = Math.Min(MaxValue, Math.Round((v - MinValue) / Step) * Step + MinValue);
            if (v == _value) return;
            _value = v;
            StandIn.Safe(() => ValueChanged?.Invoke(v));
        }
    }
}

public class ProgressBar : Range
{
    public ProgressBar() => Step = 0.01;
    public bool ShowPercentage { get; set; } = true;
}

public class Slider : Range
{
    private double _grabbed;
    public delegate void DragEndedEventHandler(bool valueChanged);
    public event DragEndedEventHandler? DragEnded;
    public Slider() => FocusMode = FocusModeEnum.All;

    /// <summary>As in Godot, a left press on the (horizontal) track sets the value at that point (ValueChanged) and
    /// its release ends the drag (DragEnded, telling whether the value changed).</summary>
    internal override void HandleGui(InputEvent e)
    {
        if (e is not InputEventMouseButton { ButtonIndex: MouseButton.Left } click) return;
        if (click.Pressed)
        {
            _grabbed = Value;
            Value = MinValue + Math.Clamp(click.Position.X / Sz.X, 0, 1) * (MaxValue - MinValue);
        }
        else StandIn.Safe(() => DragEnded?.Invoke(Value != _grabbed));
        AcceptEvent();
    }

    internal override string? ScreenText => $"<slider: {Value}>";
    internal override IEnumerable<string> Names => ["slider"];
}

public class HSlider : Slider
{
    internal override Vector2 MinSize() => new(0, 16);
}
