/*
 * A base class for movable in-game windows, plus a shared colour table. Each window builds a
 * framed panel with a title bar and a close button, and gives subclasses a Body column to fill.
 * Game events, language changes and visibility changes only set a dirty flag. The next visible
 * frame then refreshes the title and calls Rebuild once, so several events in one frame cost a
 * single rebuild. Dragging the title bar moves the window within its parent, and clicking it
 * raises and highlights it among sibling windows.
 */
using Godot;
using Ralnoza.Core;
using Ralnoza.Game.App;
using Ralnoza.Game.Audio;

namespace Ralnoza.Game.Os;

/// <summary>Base for Nox OS windows: themed frame, draggable title bar, close button, and lazy
/// (dirty-flag driven) content refresh.</summary>
public abstract partial class NoxWindow : PanelContainer
{
    /// <summary>
    /// Starts true so the first visible frame builds the content even if no event has arrived yet.
    /// </summary>
    private bool _dirty = true;
    private bool _dragging;
    private Label _title = null!;
    private StyleBoxFlat _frame = null!;

    protected abstract string TitleKey { get; }
    protected abstract Vector2 DefaultSize { get; }
    protected VBoxContainer Body { get; private set; } = null!;
    protected static GameRoot G => GameRoot.Instance;
    protected static GameState S => GameRoot.Instance.State;

    public override void _Ready()
    {
        CustomMinimumSize = DefaultSize;
        Size = DefaultSize;
        _frame = Ui.Box(Palette.Bg1, Palette.Line, 1);
        _frame.ShadowColor = new Color(0, 0, 0, 0.5f);
        _frame.ShadowSize = 12;
        AddThemeStyleboxOverride("panel", _frame);

        var root = Ui.Col();
        AddChild(root);

        // Title bar (drag handle)
        var titleBar = new PanelContainer { MouseDefaultCursorShape = CursorShape.Move };
        var barStyle = Ui.Box(Palette.Bg2);
        barStyle.ContentMarginLeft = 12;
        barStyle.ContentMarginRight = 4;
        barStyle.ContentMarginTop = 3;
        barStyle.ContentMarginBottom = 3;
        barStyle.BorderColor = Palette.Line;
        barStyle.BorderWidthBottom = 1;
        titleBar.AddThemeStyleboxOverride("panel", barStyle);
        _title = Ui.Heading(size: 17, color: Palette.Cyan);
        // Without this, clicks on the label would not reach the title bar's input handler, and
        // dragging would fail over the text.
        _title.MouseFilter = MouseFilterEnum.Ignore;
        var closeBtn = Ui.Btn("✕", () => { Visible = false; AudioDirector.Instance?.Play("sfx.ui.window.close"); }, ButtonKind.Ghost);
        titleBar.AddChild(Ui.Row(8, _title, Ui.Spacer(), closeBtn));
        titleBar.GuiInput += OnTitleBarInput;
        root.AddChild(titleBar);

        var margin = new MarginContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        foreach (var side in new[] { "margin_left", "margin_right", "margin_top", "margin_bottom" })
            margin.AddThemeConstantOverride(side, 12);
        Body = Ui.Col(8);
        margin.AddChild(Body);
        root.AddChild(margin);

        // Events that arrive while hidden only set the flag, and no rebuild runs while hidden;
        // showing the window again forces a fresh build.
        VisibilityChanged += MarkDirty;
    }

    public override void _EnterTree()
    {
        // Subscribed here and removed in _ExitTree, so a window taken out of the tree stops
        // receiving events.
        GameRoot.Instance.GameEvent += OnGameEvent;
        GameRoot.Instance.LanguageChanged += MarkDirty;
        MarkDirty();
    }

    public override void _ExitTree()
    {
        GameRoot.Instance.GameEvent -= OnGameEvent;
        GameRoot.Instance.LanguageChanged -= MarkDirty;
    }

    public override void _Process(double delta)
    {
        if (!Visible || GameRoot.Instance.Sim == null) return;
        if (_dirty)
        {
            // Cleared before Rebuild runs, so a MarkDirty raised during Rebuild schedules another
            // rebuild on the next frame instead of being lost.
            _dirty = false;
            _title.Text = GameRoot.Instance.T(TitleKey).ToUpperInvariant();
            Rebuild();
        }
        // Runs every visible frame after any pending rebuild, whether or not content changed.
        Tick(delta);
    }

    public override void _GuiInput(InputEvent @event)
    {
        if (@event is InputEventMouseButton { Pressed: true }) Focus();
    }

    public void Focus()
    {
        MoveToFront();
        // Gives the highlight border only to this window and resets it on every sibling NoxWindow,
        // so at most one sibling is highlighted.
        foreach (Node n in GetParent().GetChildren())
            if (n is NoxWindow w)
                w._frame.BorderColor = w == this ? Palette.Alpha(Palette.Cyan, 0.55f) : Palette.Line;
    }

    public void Open()
    {
        // The open sound plays only on a hidden-to-visible change; reopening a window that is
        // already visible only refocuses it.
        if (!Visible) AudioDirector.Instance?.Play("sfx.ui.window.open");
        Visible = true;
        Focus();
        MarkDirty();
    }

    public void MarkDirty() => _dirty = true;

    protected virtual void OnGameEvent(IGameEvent e) => MarkDirty();

    protected virtual void Tick(double delta) { }

    protected abstract void Rebuild();

    private void OnTitleBarInput(InputEvent @event)
    {
        if (@event is InputEventMouseButton { ButtonIndex: MouseButton.Left } mb)
        {
            _dragging = mb.Pressed;
            if (mb.Pressed) Focus();
        }
        else if (@event is InputEventMouseMotion m && _dragging)
        {
            var parentSize = GetParentAreaSize();
            var pos = Position + m.Relative;
            // At least 60 pixels stay inside the parent on each side. For a 400-wide window in a
            // 1280-wide parent, X is held in the range -340 to 1220.
            pos.X = Mathf.Clamp(pos.X, 60 - Size.X, parentSize.X - 60);
            // The top edge cannot go above the parent, and at least 30 pixels stay visible at the
            // bottom, so the title bar can still be grabbed.
            pos.Y = Mathf.Clamp(pos.Y, 0, parentSize.Y - 30);
            Position = pos;
        }
    }
}

/// <summary>Terminal palette as Godot colors.</summary>
public static class Palette
{
    public static readonly Color Bg0 = new("04060a");
    public static readonly Color Bg1 = new("0a0f17");
    public static readonly Color Bg2 = new("101826");
    public static readonly Color Bg3 = new("18233a");
    public static readonly Color Line = new("1f2d44");
    public static readonly Color LineBright = new("2f4a6b");
    public static readonly Color Cyan = new("27e0ff");
    public static readonly Color Violet = new("8b5cff");
    public static readonly Color Text = new("c9d6e6");
    public static readonly Color Dim = new("6b7c93");
    public static readonly Color Faint = new("3d4b5f");
    public static readonly Color Warn = new("ffb347");
    public static readonly Color Danger = new("ff4d6a");
    public static readonly Color Ok = new("3dffb0");

    /// <summary>
    /// Keeps the colour's RGB channels and replaces its alpha.
    /// </summary>
    public static Color Alpha(Color color, float alpha) => new(color.R, color.G, color.B, alpha);
}
