// A plain stand-in for the Godot engine API (not Godot): input events and their way through a viewport —
// _Input, then the GUI (the control under the mouse, or the focused one for keys), then _UnhandledInput.
namespace Godot;

public enum Key : long
{
    None = 0, Space = 32, E = 69, Escape = 4194305, Tab = 4194306, Backspace = 4194308, Enter = 4194309,
    Up = 4194320, Down = 4194322, F10 = 4194341,
}

public enum MouseButton : long { None, Left, Right, Middle }

public class InputEvent : Resource
{
    internal InputEvent Copy() => (InputEvent)MemberwiseClone();
}

public class InputEventFromWindow : InputEvent { }
public class InputEventWithModifiers : InputEventFromWindow { }

public class InputEventKey : InputEventWithModifiers
{
    public bool Pressed { get; set; }
    public bool Echo { get; set; }
    public Key Keycode { get; set; }
    public Key PhysicalKeycode { get; set; }
}

public class InputEventMouse : InputEventWithModifiers
{
    public Vector2 Position { get; set; }
    public Vector2 GlobalPosition { get; set; }
}

public class InputEventMouseButton : InputEventMouse
{
    public MouseButton ButtonIndex { get; set; }
    public bool Pressed { get; set; }
}

public class InputEventMouseMotion : InputEventMouse
{
    public Vector2 Relative { get; set; }
}

public static class Input
{
    public enum MouseModeEnum { Visible, Hidden, Captured, Confined, ConfinedHidden }
    private static readonly Queue<InputEvent> Buffered = new();
    /// <summary>
    /// The mode is only stored; nothing in this stub shows, hides, captures or confines a cursor as
    /// Godot does when it is set.
    /// </summary>
    public static MouseModeEnum MouseMode { get; set; }

    /// <summary>Like Godot, the event is buffered and goes through the tree at the start of the next frame.</summary>
    public static void ParseInputEvent(InputEvent @event) => Buffered.Enqueue(@event);

    internal static void Flush(Viewport root)
    {
        while (Buffered.TryDequeue(out var e)) root.PushInput(e);
    }
}

public partial class Viewport
{
    internal Control? KeyFocus, MouseFocus, Hover;
    internal bool Handled;
    private bool _accepted;
    private int _buttonsDown;

    public void SetInputAsHandled() => Handled = true;

    internal void Accept()
    {
        _accepted = true;
        Handled = true;
    }

    internal void PushInput(InputEvent e)
    {
        Handled = false;
        var nodes = All(this, intoSubViewports: false);
        for (var i = nodes.Count - 1; i >= 0 && !Handled; i--)
            if (nodes[i] is { Inside: true } node) StandIn.Safe(() => node._Input(e));
        if (!Handled) Gui(e);
        // Unlike Godot, which gives unhandled events to _ShortcutInput and _UnhandledKeyInput
        // before _UnhandledInput, this stub goes straight from the GUI to _UnhandledInput.
        for (var i = nodes.Count - 1; i >= 0 && !Handled; i--)
            if (nodes[i] is { Inside: true } node) StandIn.Safe(() => node._UnhandledInput(e));
    }

    private void Gui(InputEvent e)
    {
        switch (e)
        {
            case InputEventMouseButton click:
                // The control pressed keeps the mouse until every button is up, as in Godot.
                Control? target;
                if (click.Pressed)
                {
                    target = MouseFocus ??= ControlAt(click.Position);
                    if (target is null) return;
                    _buttonsDown++;
                    if (click.ButtonIndex == MouseButton.Left && target.FocusMode != Control.FocusModeEnum.None) target.GrabFocus();
                }
                else
                {
                    target = MouseFocus;
                    if (target is null) return;
                    if (--_buttonsDown <= 0) (_buttonsDown, MouseFocus) = (0, null);
                }
                if (Route(target, e)) Handled = true;
                break;
            case InputEventMouseMotion motion:
                var over = ControlAt(motion.Position);
                if (over != Hover)
                {
                    var old = Hover;
                    Hover = over;
                    old?.RaiseHover(false);
                    over?.RaiseHover(true);
                }
                if ((MouseFocus ?? over) is { } moved && Route(moved, e)) Handled = true;
                break;
            case InputEventKey key:
                if (KeyFocus is { Inside: true } focus && Route(focus, e)) Handled = true;
                else if (key is { Pressed: true, Keycode: Key.Tab }) { FocusNext(); Handled = true; }
                break;
        }
    }

    /// <summary>From the control up through its parents until one accepts the event, or a mouse event reaches a
    /// control that stops the mouse. True when the event stopped.</summary>
    private bool Route(Control control, InputEvent e)
    {
        _accepted = false;
        for (Node? n = control; n is CanvasItem; n = n.Parent)
        {
            if (n is not Control c) continue;
            if (c.MouseFilter != Control.MouseFilterEnum.Ignore) c.CallGui(Local(e, c), this);
            if (_accepted) return true;
            if (!c.Inside) return false;
            if (c.MouseFilter == Control.MouseFilterEnum.Stop && e is InputEventMouse) return true;
        }
        return false;
    }

    private static InputEvent Local(InputEvent e, Control c)
    {
        if (e is not InputEventMouse mouse) return e;
        var local = (InputEventMouse)mouse.Copy();
        local.Position = mouse.Position - c.GlobalPos;
        return local;
    }

    /// <summary>The GUI's roots (controls with no canvas item above them) by canvas layer, then tree order.</summary>
    internal List<Control> Roots() => All(this, intoSubViewports: false).OfType<Control>()
        .Where(c => c.Parent is not CanvasItem && c.IsVisibleInTree()).OrderBy(LayerOf).ToList();

    private static int LayerOf(Node n)
    {
        for (var p = n.Parent; p is not null and not Viewport; p = p.Parent)
            if (p is CanvasLayer layer) return layer.Layer;
        return 0;
    }

    /// <summary>The topmost control under the point that does not ignore the mouse.</summary>
    internal Control? ControlAt(Vector2 point)
    {
        var roots = Roots();
        for (var i = roots.Count - 1; i >= 0; i--)
            if (Find(roots[i], point) is { } hit) return hit;
        return null;
    }

    private static Control? Find(Control c, Vector2 point)
    {
        if (!c.Visible) return null;
        var rect = c.GetGlobalRect();
        if (!c.ClipContents || rect.HasPoint(point))
            for (var i = c.Kids.Count - 1; i >= 0; i--)
                if (c.Kids[i] is Control child && Find(child, point) is { } hit) return hit;
        return c.MouseFilter != Control.MouseFilterEnum.Ignore && rect.HasPoint(point) ? c : null;
    }

    private void FocusNext()
    {
        var focusable = Roots().SelectMany(r => All(r, intoSubViewports: false)).OfType<Control>()
            .Where(c => c.FocusMode == Control.FocusModeEnum.All && c.IsVisibleInTree()).ToList();
        if (focusable.Count == 0) return;
        KeyFocus = focusable[((KeyFocus is null ? -1 : focusable.IndexOf(KeyFocus)) + 1) % focusable.Count];
    }
}
