/*
 * Runs the in-game shell in a window: a scrolling colored transcript above a single input line.
 * Rebuild creates the controls once. Each submitted line is echoed, then interpreted against the
 * current state and the planned route, and its output is printed. Any command the interpreter
 * returns is then executed through G.Do. Game events are narrated into the same transcript. Up and
 * Down recall earlier lines. Type feeds text through the same path as the Enter key.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using Ralnoza.Core;
using Ralnoza.Core.Narration;
using Ralnoza.Core.Shell;

namespace Ralnoza.Game.Os.Nox;

/// <summary>The shell as an application, one window of its transcript. Game events are
/// narrated into the pane as they happen. <see cref="Type"/> submits a line as if the
/// player had typed it.</summary>
public partial class TerminalApp : NoxWindow
{
    /// <summary>
    /// Non-blank submitted lines in submission order; repeats are kept as separate entries.
    /// </summary>
    private readonly List<string> _history = new();
    /// <summary>
    /// Ranges from 0 to _history.Count, where Count means past the newest entry and shows an empty
    /// input.
    /// </summary>
    private int _historyIndex;
    private RichTextLabel _output = null!;
    private LineEdit _input = null!;
    private bool _built;

    protected override string TitleKey => "ui.term.title";
    protected override Vector2 DefaultSize => new(780, 440);

    public static Color ToneColor(Tone tone) => tone switch
    {
        Tone.Info => Palette.Cyan,
        Tone.Good => Palette.Ok,
        Tone.Warning => Palette.Warn,
        Tone.Bad => Palette.Danger,
        _ => Palette.Text,
    };

    protected override void Rebuild()
    {
        // The guard creates the controls and event subscriptions only once, so later calls keep
        // the existing transcript and handlers.
        if (_built) return;
        _built = true;
        _output = new RichTextLabel
        {
            BbcodeEnabled = true, ScrollFollowing = true,
            SelectionEnabled = true, FocusMode = FocusModeEnum.None, SizeFlagsVertical = SizeFlags.ExpandFill,
        };
        _output.AddThemeFontSizeOverride("normal_font_size", 14);
        var pane = new PanelContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        pane.AddThemeStyleboxOverride("panel", Ui.Box(Palette.Bg0, Palette.Line, 1, 2, 10));
        pane.AddChild(_output);
        Body.AddChild(pane);

        _input = Ui.Expand(new LineEdit { CaretBlink = true, ContextMenuEnabled = false });
        _input.TextSubmitted += Submit;
        _input.GuiInput += OnInputKey;
        Body.AddChild(Ui.Row(8,
            Ui.Text($"{S.Player.Handle}@nox ›", 14, Palette.Cyan), _input));
        Print(G.T("ui.term.welcome"), Palette.Dim);
        // Focus is requested again each time the window becomes visible, deferred to idle time so
        // it isn't lost during the current frame.
        VisibilityChanged += () => { if (Visible) _input.CallDeferred(Control.MethodName.GrabFocus); };
        _input.CallDeferred(Control.MethodName.GrabFocus);
    }

    protected override void OnGameEvent(IGameEvent e)
    {
        // Events that arrive before Rebuild are dropped, because _output does not exist yet.
        if (!_built) return;
        var beat = EventNarrator.Describe(e, G.Sim.Catalog);
        // Describe returns null for events that have no narration, and those events print nothing.
        if (beat != null) Print("  " + G.T(beat.Text), ToneColor(beat.Tone));
    }

    private void Submit(string line)
    {
        _input.Clear();
        if (string.IsNullOrWhiteSpace(line)) return;
        _history.Add(line);
        // Setting the index to Count means the next Up press recalls this line first.
        _historyIndex = _history.Count;
        Print("› " + line, Palette.Dim);

        // The interpreter receives the live route and may change it, so this copy is the
        // before-snapshot used for the comparison below.
        var plannedBefore = G.PlannedRoute.ToList();
        var result = ShellInterpreter.Run(line, S, G.Sim.Catalog, G.PlannedRoute);
        if (result.Clear) _output.Clear();
        // Raw text is printed as it stands; otherwise Text is a localization key.
        foreach (var l in result.Lines) Print(l.Raw ?? G.T(l.Text), ToneColor(l.Tone));
        if (!G.PlannedRoute.SequenceEqual(plannedBefore)) G.NotifyRouteChanged();

        // The command runs after its output lines are printed, so a failure message appears below
        // them.
        if (result.Command != null)
        {
            var res = G.Do(result.Command);
            if (!res.Ok && res.Error != null) Print("  " + G.T(res.Error), Palette.Warn);
        }
    }

    private void OnInputKey(InputEvent @event)
    {
        // Key releases are ignored, as is everything while the history is empty.
        if (@event is not InputEventKey k || !k.Pressed || _history.Count == 0) return;
        // Example: history ["ls","scan"] with index 2; Up gives 1 ("scan"), Up gives 0 ("ls"), a
        // further Up stays at 0; Down gives 1, then 2, which clears the input.
        if (k.Keycode == Key.Up)
            _historyIndex = Mathf.Max(0, _historyIndex - 1);
        else if (k.Keycode == Key.Down)
            _historyIndex = Mathf.Min(_history.Count, _historyIndex + 1);
        else
            return;
        _input.Text = _historyIndex < _history.Count ? _history[_historyIndex] : "";
        _input.CaretColumn = _input.Text.Length;
        // Consuming the event stops the LineEdit from also handling the arrow key itself.
        _input.AcceptEvent();
    }

    private void Print(string text, Color color)
    {
        // Push and Pop bracket the line so the color applies only to it.
        _output.PushColor(color);
        _output.AddText(text + "\n");
        _output.Pop();
    }

    public void Type(string line)
    {
        // Calls made before the window is built are ignored.
        if (_built) Submit(line);
    }
}
