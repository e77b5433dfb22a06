/*
 * Builds the title screen as a Godot control that throws away and rebuilds its whole child tree
 * whenever the mode, difficulty or language changes. Build clears the children and then adds the
 * wallpaper, a shaded left column with the title and a card whose contents depend on the current
 * mode, and the footer labels. Name, handle and difficulty are kept in static fields, so typed
 * values survive each rebuild and later instances of this screen. StartNew reads those fields to
 * begin a game. Language changes reach Build through an event that is subscribed in _Ready and
 * removed in _ExitTree.
 */
using System;
using Godot;
using Ralnoza.Core;
using Ralnoza.Game.Os;
using Ralnoza.Game.Os.Nox;

namespace Ralnoza.Game.App;

/// Title and save-slot screens.
public partial class TitleScreen : Control
{
    private static GameRoot G => GameRoot.Instance!;

    /// <summary>
    /// Instance field whose default is Start, so each new screen opens on the start card even
    /// though the entered values persist.
    /// </summary>
    private Mode _mode;
    /// <summary>
    /// Updated on every keystroke by the TextChanged handlers, so each rebuild can refill the new
    /// LineEdit with what was typed.
    /// </summary>
    private static string _name = "";
    private static string _handle = "";
    private static Difficulty _difficulty = Difficulty.Operator;

    private enum Mode { Start, Load, Settings }

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        Theme = Ui.BuildTheme();
        // Redraws every translated string when the language switches; the unsubscribe in _ExitTree
        // stops the root from calling Build on a freed control.
        G.LanguageChanged += Build;
        Build();
    }

    public override void _ExitTree() => G.LanguageChanged -= Build;

    private void Build()
    {
        // Build runs many times, and without this clear each rebuild would add a second copy of
        // the layout.
        Ui.Clear(this);
        var sky = new Wallpaper { ArtId = "art.keyart.title", Dim = 0.25f };
        sky.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(sky);

        var title = Ui.Text(G.T("app.title").ToUpperInvariant(), 112, Palette.Cyan);
        title.AddThemeFontOverride("font", Ui.DisplayBold);
        var tag = Ui.Text(G.T("app.tagline"), 24, Palette.Violet);

        var name = new LineEdit { PlaceholderText = G.T("title.name.placeholder"), Text = _name, MaxLength = 32 };
        var handle = new LineEdit { PlaceholderText = G.T("title.handle.placeholder"), Text = _handle, MaxLength = 20 };
        // Stores text in the static field because the LineEdit itself is discarded on the next
        // rebuild, so StartNew cannot read it later.
        name.TextChanged += text => _name = text;
        handle.TextChanged += text => _handle = text;

        VBoxContainer panel;
        if (_mode == Mode.Settings)
        {
            panel = Ui.Col(10, new SettingsPanel(),
                Ui.Btn(G.T("title.back"), () => { _mode = Mode.Start; Build(); }));
        }
        else if (_mode == Mode.Load)
        {
            var scroll = new ScrollContainer
            {
                CustomMinimumSize = new(0, 420),
                HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            };
            var list = new SaveList { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            scroll.AddChild(list);
            panel = Ui.Col(10, Ui.Heading(G.T("title.load")), scroll,
                Ui.Btn(G.T("title.back"), () => { _mode = Mode.Start; Build(); }));
        }
        else
        {
            // The hint key comes from the lowercased enum name, so Operator gives
            // "difficulty.operator.hint".
            panel = Ui.Col(10,
                Ui.Text(G.T("title.name"), 13, Palette.Dim), name,
                Ui.Text(G.T("title.handle"), 13, Palette.Dim), handle,
                Ui.Text(G.T("title.difficulty"), 13, Palette.Dim),
                DifficultyRow(),
                Ui.Wrapped(G.T("difficulty." + _difficulty.ToString().ToLowerInvariant() + ".hint"),
                    12, Palette.Faint),
                Ui.Btn(G.T("title.new_game"), StartNew, ButtonKind.Primary));
            // Continue and Load are added only when a save exists.
            if (G.HasSave)
            {
                panel.AddChild(Ui.Row(8,
                    Ui.Expand(Ui.Btn(G.T("title.continue"), () => G.LoadLatest(),
                        ButtonKind.Normal, G.T("title.continue_hint"))),
                    Ui.Expand(Ui.Btn(G.T("title.load"), () => { _mode = Mode.Load; Build(); }))));
            }
            // The button shows the other language's name; pressing it sets "en" when the current
            // language is "de", and "de" for any other code.
            panel.AddChild(Ui.Row(8,
                Ui.Expand(Ui.Btn(G.Language == "de" ? "English" : "Deutsch",
                    () => G.SetLanguage(G.Language == "de" ? "en" : "de"))),
                Ui.Expand(Ui.Btn(G.T("title.settings"), () => { _mode = Mode.Settings; Build(); })),
                Ui.Expand(Ui.Btn(G.T("title.quit"), () => GetTree().Quit(), ButtonKind.Ghost))));
        }

        var card = Ui.Card(panel, Palette.Line, Palette.Alpha(Palette.Bg1, 0.92f));
        // The start card is 420 wide, while the Settings and Load panels get 600.
        card.CustomMinimumSize = new(_mode == Mode.Start ? 420 : 600, 0);

        var stack = Ui.Col(14, title, tag, new Control { CustomMinimumSize = new(0, 24) }, card);
        stack.Alignment = BoxContainer.AlignmentMode.Center;
        card.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;

        // The shade ignores the mouse so clicks pass through it to the controls above.
        var shade = new ColorRect { Color = new Color(0.01f, 0.02f, 0.04f, 0.55f), MouseFilter = MouseFilterEnum.Ignore };
        shade.SetAnchorsAndOffsetsPreset(LayoutPreset.LeftWide);
        // Matches the margin's right offset, so the darkened strip lies behind the whole text
        // column.
        shade.OffsetRight = 760;
        AddChild(shade);
        var margin = new MarginContainer { };
        margin.SetAnchorsAndOffsetsPreset(LayoutPreset.LeftWide);
        margin.OffsetRight = 760;
        margin.AddThemeConstantOverride("margin_left", 96);
        margin.AddThemeConstantOverride("margin_right", 40);
        margin.AddChild(stack);
        AddChild(margin);

        var foot = Ui.Text(G.T("title.footer"), 12, Palette.Faint);
        foot.SetAnchorsAndOffsetsPreset(LayoutPreset.BottomWide);
        foot.HorizontalAlignment = HorizontalAlignment.Center;
        // Places the label 36 px above the bottom edge, on the same line as the version label.
        foot.OffsetTop = -36;
        AddChild(foot);
        var version = Ui.Text(G.T("app.version", ("version", G.BuildInfo.Version)), 12, Palette.Dim);
        version.SetAnchorsAndOffsetsPreset(LayoutPreset.BottomWide);
        version.HorizontalAlignment = HorizontalAlignment.Right;
        version.OffsetTop = -36;
        version.OffsetRight = -24;
        version.MouseFilter = MouseFilterEnum.Ignore;
        AddChild(version);
    }

    private Control DifficultyRow()
    {
        var row = Ui.Row(6);
        foreach (var difficulty in Enum.GetValues<Difficulty>())
        {
            // The lambda uses this copy, and pressing a button stores it and rebuilds, so the
            // Primary style moves to the chosen difficulty.
            var choice = difficulty;
            var button = Ui.Expand(Ui.Btn(
                G.T("difficulty." + difficulty.ToString().ToLowerInvariant()),
                () => { _difficulty = choice; Build(); },
                choice == _difficulty ? ButtonKind.Primary : ButtonKind.Normal));
            row.AddChild(button);
        }
        return row;
    }

    private void StartNew()
    {
        // Blank or whitespace-only entries fall back to translated defaults, and other entries are
        // trimmed, so "  ab  " becomes "ab".
        var name = string.IsNullOrWhiteSpace(_name) ? G.T("title.name.default") : _name.Trim();
        var handle = string.IsNullOrWhiteSpace(_handle) ? G.T("title.handle.default") : _handle.Trim();
        G.NewGame(name, handle, _difficulty);
    }

}
