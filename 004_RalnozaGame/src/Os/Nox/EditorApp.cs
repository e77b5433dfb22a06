/*
 * A script editor window with a list of the rig's scripts on the left, a name field and code area
 * with save, run, stop, delete and help buttons, and a console underneath. Rebuild creates the
 * controls once, then opens the first script or a blank template. Saving and deleting go through
 * game commands, and the list is redrawn when the saved or deleted events arrive. Run saves first
 * and then starts the script, keeping the run's id in _watching. Each Tick looks that run up,
 * enables Stop only while it runs, and redraws the console and status only when its output count
 * or state has changed.
 */
using System;
using System.Linq;
using Godot;
using Ralnoza.Core;
using Ralnoza.Core.Rig;
using Ralnoza.Scripting;
using Button = Godot.Button;
using LineEdit = Godot.LineEdit;

namespace Ralnoza.Game.Os.Nox;

/// <summary>
/// Write, save and run scripts on the rig's compute.
/// </summary>
public partial class EditorApp : NoxWindow
{
    private CodeEdit _code = null!;
    private LineEdit _name = null!;
    private VBoxContainer _files = null!;
    private RichTextLabel _console = null!;
    private Label _status = null!;
    private Button _stop = null!;
    /// <summary>
    /// Set by the first Rebuild; until then Tick and OnGameEvent return early because the controls
    /// do not exist yet.
    /// </summary>
    private bool _built;

    /// <summary>What the console is showing. The run's Output list always
    /// begins with everything the console printed, so comparing lengths is
    /// enough to know whether it needs redrawing.</summary>
    private long? _watching;

    /// <summary>
    /// Output count and state last drawn. A new run resets them to -1 and null, which no real run
    /// matches, so the first Tick after Run always redraws.
    /// </summary>
    private int _shownLines = -1;
    private ScriptState? _shownState;

    protected override string TitleKey => "ui.editor.title";

    protected override Vector2 DefaultSize => new(980, 640);

    /// <summary>Saving or deleting a script changes what the file list shows.</summary>
    protected override void OnGameEvent(IGameEvent e)
    {
        // Events arriving before the window is built are ignored, since _files would still be
        // null.
        if (_built && e is ScriptSaved or ScriptDeleted) RefreshFiles();
    }

    protected override void Rebuild()
    {
        // Later Rebuild calls return here, so the typed name, code and console contents survive
        // them.
        if (_built) return;
        _built = true;

        _files = Ui.Col(4);
        var scroll = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
        };
        scroll.AddChild(_files);
        ((Control)_files).SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        var side = Ui.Col(8, Ui.Heading(G.T("ui.editor.files")), scroll,
            Ui.Btn(G.T("ui.editor.new"), New));
        side.CustomMinimumSize = new Vector2(200, 0);

        _name = Ui.Expand(new LineEdit { PlaceholderText = G.T("ui.editor.name") });
        _code = new CodeEdit
        {
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            GuttersDrawLineNumbers = true,
            IndentAutomatic = true,
            IndentSize = 2,
            IndentUseSpaces = true,
            AutoBraceCompletionEnabled = true,
            HighlightCurrentLine = true,
            DrawTabs = false,
            SyntaxHighlighter = Highlighter(),
        };
        _code.AddThemeFontOverride("font", Ui.Mono);
        _code.AddThemeFontSizeOverride("font_size", 14);
        _code.AddThemeStyleboxOverride("normal", Ui.Box(Palette.Bg0, Palette.Line));
        _code.AddThemeStyleboxOverride("focus", Ui.Box(Palette.Bg0, Palette.Alpha(Palette.Cyan, 0.6f)));
        _code.AddThemeColorOverride("font_color", Palette.Text);
        _code.AddThemeColorOverride("caret_color", Palette.Cyan);
        _code.AddThemeColorOverride("current_line_color", Palette.Alpha(Palette.Bg3, 0.6f));
        _code.AddThemeColorOverride("line_number_color", Palette.Faint);
        _code.AddThemeColorOverride("selection_color", Palette.Alpha(Palette.Cyan, 0.25f));

        // Stop acts only on the watched run; after ShowHelp clears _watching the button does
        // nothing.
        _stop = Ui.Btn(G.T("ui.editor.stop"), () =>
        {
            if (_watching is { } id) G.Scripts?.Stop(id);
        }, ButtonKind.Danger);

        var bar = Ui.Row(8, _name,
            Ui.Btn(G.T("ui.editor.save"), () => Save()),
            Ui.Btn(G.T("ui.editor.run"), Run, ButtonKind.Primary, G.T("ui.editor.run_hint")),
            _stop,
            Ui.Btn(G.T("ui.editor.delete"), Delete, ButtonKind.Ghost),
            Ui.Btn("?", ShowHelp, ButtonKind.Ghost, G.T("ui.editor.help_hint")));

        _status = Ui.Text("", 12, Palette.Dim);
        _console = new RichTextLabel
        {
            ScrollFollowing = true,
            SelectionEnabled = true,
            FocusMode = Control.FocusModeEnum.None,
            CustomMinimumSize = new Vector2(0, 150),
        };
        _console.AddThemeFontSizeOverride("normal_font_size", 13);
        var consoleFrame = new PanelContainer();
        consoleFrame.AddThemeStyleboxOverride("panel", Ui.Box(Palette.Bg0, Palette.Line));
        consoleFrame.AddChild(_console);

        var editor = Ui.Col(8, bar, _code,
            Ui.Row(8, Ui.Heading(G.T("ui.editor.console"), 13, Palette.Dim),
                Ui.Spacer(), _status),
            consoleFrame);
        ((Control)editor).SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;

        var split = Ui.Row(12, side, editor);
        split.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        Body.AddChild(split);

        RefreshFiles();
        // With no saved scripts the editor starts on the template with an empty name.
        var first = System.Linq.Enumerable.FirstOrDefault(S.Rig.Scripts);
        if (first is not null) Open(first.Name);
        else New();
    }

    // ------------------ syntax colouring ------------------

    /// <summary>
    /// Highlighting, not intelligence — CodeEdit only colours what it is told,
    /// so these are just the tokens a file of this language is mostly made of.
    /// Anything else shows in the plain text colour.
    /// </summary>
    private static CodeHighlighter Highlighter()
    {
        var h = new CodeHighlighter
        {
            NumberColor = Palette.Warn,
            SymbolColor = Palette.Dim,
            FunctionColor = Palette.Cyan,
            MemberVariableColor = Palette.Text,
        };
        foreach (string kw in new[] {
            "const", "let", "var", "if", "else", "for", "of", "in", "while", "do",
            "return", "break", "continue", "function", "async", "await", "try", "catch",
            "finally", "throw", "new", "typeof", "true", "false", "null", "undefined" })
            h.AddKeywordColor(kw, Palette.Violet);
        h.AddKeywordColor("ql", Palette.Ok);
        h.AddColorRegion("//", "", Palette.Faint, true);
        h.AddColorRegion("/*", "*/", Palette.Faint, false);
        // Single, double and backtick strings all share one colour.
        h.AddColorRegion("'", "'", new Color("e6c07b"), false);
        h.AddColorRegion("\"", "\"", new Color("e6c07b"), false);
        h.AddColorRegion("`", "`", new Color("e6c07b"), false);
        return h;
    }

    private void RefreshFiles()
    {
        Ui.Clear(_files);
        // Names sort without regard to case, so "alpha", "Beta", "gamma" stay in that order. The
        // button whose name exactly matches the name field is drawn as Primary to mark the open
        // script.
        foreach (var s in S.Rig.Scripts.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase))
        {
            string name = s.Name;
            var b = Ui.Btn(name, () => Open(name),
                name == _name.Text ? ButtonKind.Primary : ButtonKind.Normal);
            b.Alignment = HorizontalAlignment.Left;
            b.ClipText = true;
            _files.AddChild(b);
        }
    }

    private void Open(string name)
    {
        // The match is exact and case-sensitive. An unknown name leaves the editor as it was, so
        // OpenAndRun then runs whatever is already in it.
        var s = S.Rig.Scripts.FirstOrDefault(s => s.Name == name);
        if (s == null) return;
        _name.Text = s.Name;
        _code.Text = s.Source;
        RefreshFiles();
    }

    private void New()
    {
        _name.Text = "";
        _code.Text = G.T("ui.editor.template");
        RefreshFiles();
    }

    private bool Save()
    {
        bool ok = G.Do(new SaveScriptCommand(_name.Text, _code.Text)).Ok;
        // The field is trimmed only after a successful save, so the name Run passes to Start is
        // the trimmed one.
        if (ok) _name.Text = _name.Text.Trim();
        return ok;
    }

    private void Delete()
    {
        // After a successful delete the editor falls back to the blank template.
        if (G.Do(new DeleteScriptCommand(_name.Text)).Ok) New();
    }

    private void Run()
    {
        // Without a script engine nothing happens, not even a save.
        if (G.Scripts == null) return;
        // A failed save also cancels the run, so code is started only after it has been saved.
        if (!Save()) return;
        var r = G.Scripts.Start(_name.Text, _code.Text);
        // The console switches to the new run. The reset markers force a redraw even when the new
        // run's first count and state equal the previous run's.
        _watching = r.Id;
        _shownLines = -1;
        _shownState = null;
    }

    /// <summary>Opens a script by name and runs it.</summary>
    public void OpenAndRun(string name)
    {
        Open(name);
        Run();
    }

    /// <summary>Shows the help text in the console and stops following any run.</summary>
    private void ShowHelp()
    {
        // With _watching cleared, Tick returns early and disables Stop, so the help text stays
        // until the next Run.
        _watching = null;
        _console.Clear();
        _console.AddText(G.T("ui.editor.help"));
        _status.Text = "";
    }

    protected override void Tick(double delta)
    {
        if (!_built) return;
        // The run is found again by id on every frame. If it is no longer in Runs, r is null and
        // the console keeps what it last showed.
        var r = _watching is not { } id ? null
            : G.Scripts?.Runs.FirstOrDefault(r => r.Id == id);
        _stop.Disabled = r is null || r.State != ScriptState.Running;

        // With 3 lines shown and the state still Running nothing is redrawn; a fourth line or a
        // change to Finished triggers a full redraw.
        if (r == null || (r.Output.Count == _shownLines && r.State == _shownState)) return;
        _shownLines = r.Output.Count;
        _shownState = r.State;

        _console.Clear();
        // The console is rebuilt from the whole Output list on each change instead of appending
        // only the new lines.
        foreach (string line in r.Output) _console.AddText(line + "\n");
        if (r.State == ScriptState.Failed && r.Error != null)
        {
            // An error that is a localisation key is shown translated.
            string message = G.Loc.Has(r.Error) ? G.T(r.Error) : r.Error;
            // The error is printed in the danger colour after the output, with its line number
            // when ErrorLine is set.
            _console.PushColor(Palette.Danger);
            _console.AddText(r.ErrorLine is { } e
                ? G.T("ui.editor.error_at", ("line", e), ("error", message))
                : message);
            _console.Pop();
        }

        // Any state other than Running, Finished or Failed shows as stopped in the warning colour.
        var (text, color) =
            r.State switch
            {
                ScriptState.Running => (G.T("ui.editor.state.running", ("name", r.Name)), Palette.Cyan),
                ScriptState.Finished => (G.T("ui.editor.state.finished", ("name", r.Name)), Palette.Ok),
                ScriptState.Failed => (G.T("ui.editor.state.failed", ("name", r.Name)), Palette.Danger),
                _ => (G.T("ui.editor.state.stopped", ("name", r.Name)), Palette.Warn),
            };
        _status.Text = text;
        // The colour override is replaced on every redraw, so it always matches the current state.
        _status.AddThemeColorOverride("font_color", color);
    }
}
