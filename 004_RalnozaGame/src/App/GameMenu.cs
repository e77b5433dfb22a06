/*
 * Pause overlay that hides the game behind a dimmed card with three tabs: saving and loading,
 * settings, and a problem report. It is a canvas layer holding one root control that stays hidden
 * until Open. Open resets the per-visit fields, grabs a screenshot, pauses GameRoot and draws the
 * menu. Every action (tab switch, save, report) updates fields such as _page, _notice or
 * _reportWritten and then calls Rebuild, which clears and redraws the whole tree from those
 * fields. GameRoot's SimulationChanged event closes the menu, and LanguageChanged redraws it.
 */
using System;
using Godot;
using Ralnoza.Core;
using Ralnoza.Core.Persistence;
using Ralnoza.Core.Recording;
using Ralnoza.Game.Os;

namespace Ralnoza.Game.App;

/// <summary>Pause menu: resume, save as, load, settings, problem report, quit to title.
/// Opening it pauses the simulation.</summary>
public partial class GameMenu : CanvasLayer
{
	/// <summary>
	/// Set in _EnterTree and cleared in _ExitTree only if it still points at this node, so a newer
	/// menu's registration is not wiped.
	/// </summary>
	public static GameMenu Instance { get; private set; } = null!;

	private static GameRoot G => GameRoot.Instance;

	private Control _root = null!;
	private string _page = "game";
	private string _saveName = "";
	private string? _notice;
	private Color _noticeColor = Palette.Ok;
	/// <summary>
	/// Result of the last report written during this visit; Open resets it to null, so the
	/// confirmation lines only show after WriteReport succeeds.
	/// </summary>
	private (bool Verified, string Path)? _reportWritten;
	private string _reportNote = "";
	/// <summary>
	/// Screenshot taken at Open and handed to G.WriteReport; it stays null under the headless
	/// display server.
	/// </summary>
	private Image? _picture;
	public bool IsOpen => _root.Visible;

	public override void _EnterTree() => Instance = this;
	public override void _ExitTree()
	{
		if (Instance == this) Instance = null!;
		// Unhooks the handlers added in _Ready, so GameRoot stops calling Close and Rebuild on
		// this node once it leaves the tree.
		G.SimulationChanged -= Close;
		G.LanguageChanged -= Rebuild;
	}

	public override void _Ready()
	{
		Layer = 50;
		_root = new Control { Visible = false, Theme = Os.Ui.BuildTheme() };
		_root.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
		AddChild(_root);
		G.SimulationChanged += Close;
		G.LanguageChanged += Rebuild;
	}

	public override void _Input(InputEvent @event)
	{
		if (@event is not InputEventKey { Pressed: true, Echo: false } k) return;
		// F10 both opens and closes the menu, but Escape only closes it; an Escape press while the
		// menu is hidden is left for other handlers.
		if (k.Keycode == Key.F10 || (k.Keycode == Key.Escape && IsOpen))
		{
			Toggle();
			GetViewport().SetInputAsHandled();
		}
	}

	public void Toggle() { if (IsOpen) Close(); else Open(); }

	public void Open(string page = "game")
	{
		// Opening does nothing without a running simulation or once the game has an outcome.
		if (G.Sim == null || G.State.Outcome != GameOutcome.None) return;
		_page = page;
		_notice = null;
		_reportWritten = null;
		_saveName = SaveSlots.SuggestName(G.State);
		// Captured before the menu is drawn over the game.
		_picture = DisplayServer.GetName() == "headless" ? null : GetViewport().GetTexture().GetImage();
		_root.Visible = true;
		G.Paused = true;
		Input.MouseMode = Input.MouseModeEnum.Visible;
		Rebuild();
	}

	public void Close()
	{
		// Close is also an event handler, so it must cope with being called after the root control
		// has been freed.
		if (!GodotObject.IsInstanceValid(_root)) return;
		_root.Visible = false;
		G.Paused = false;
	}

	private void Rebuild()
	{
		// A language change while the menu is hidden draws nothing; the next Open rebuilds with
		// the new strings.
		if (!_root.Visible || G.Sim == null) return;
		Os.Ui.Clear(_root);
		var dim = new ColorRect { Color = new Color(0, 0, 0, 0.78f) };
		dim.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
		_root.AddChild(dim);

		var title = Os.Ui.Heading(G.T("ui.menu.title"), 34, Palette.Cyan);
		var tabs = Os.Ui.Row(8);
		foreach (var p in new[] { "game", "settings", "report" })
		{
			var target = p;
			// Switching tabs drops any save notice, so it only shows on the page that produced it.
			tabs.AddChild(Os.Ui.Btn(G.T("ui.menu.tab." + p), () => { _page = target; _notice = null; Rebuild(); }, _page == p ? Os.ButtonKind.Primary : Os.ButtonKind.Normal));
		}
		var body = Os.Ui.Col(12);
		body.CustomMinimumSize = new Vector2(0, 520);
		// Any page name other than settings or report shows the game page.
		switch (_page)
		{
			case "settings":
				body.AddChild(new SettingsPanel());
				break;
			case "report":
				BuildReportPage(body);
				break;
			default:
				BuildGamePage(body);
				break;
		}
		var card = Os.Ui.Card(Os.Ui.Col(14,
			Os.Ui.Row(12, title, Os.Ui.Spacer(), Os.Ui.Btn(G.T("ui.menu.resume"), Close, ButtonKind.Primary, G.T("ui.menu.resume_hint"))),
			tabs, new HSeparator(), body, new HSeparator(),
			Os.Ui.Row(10, Os.Ui.Text(G.T("ui.menu.paused"), 12, Palette.Faint), Os.Ui.Text(G.T("app.version", ("version", G.BuildInfo.Version)), 12, Palette.Faint), Os.Ui.Spacer(),
				Os.Ui.Btn(G.T("ui.menu.to_title"), () => { G.Save(); G.CloseGame(); }, ButtonKind.Ghost, G.T("ui.dock.exit.hint")),
				Os.Ui.Btn(G.T("ui.menu.quit"), () => { G.Save(); GetTree().Quit(); }, ButtonKind.Ghost, G.T("ui.menu.quit_hint")))),
			Palette.Alpha(Palette.Cyan, 0.5f), Palette.Bg1);
		card.CustomMinimumSize = new Vector2(820, 0);
		var center = new CenterContainer();
		center.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
		center.AddChild(card);
		_root.AddChild(center);
	}

	private void BuildGamePage(VBoxContainer body)
	{
		body.AddChild(Os.Ui.Heading(G.T("ui.menu.save_as"), size: 16));
		// Ironman games get a warning in place of the name field and save button.
		if (G.State.Difficulty == Difficulty.Ironman)
		{
			body.AddChild(Os.Ui.Wrapped(G.T("error.save.ironman"), 13, Palette.Warn));
		}
		else
		{
			var edit = Os.Ui.Expand(new LineEdit { Text = _saveName, MaxLength = 32, PlaceholderText = G.T("ui.menu.save_name") });
			// Rebuild recreates the field from _saveName, so typed text must be copied back on
			// each change or a redraw would lose it.
			edit.TextChanged += t => _saveName = t;
			edit.TextSubmitted += _ => SaveAs();
			body.AddChild(Os.Ui.Row(8, edit, Os.Ui.Btn(G.T("ui.menu.save"), SaveAs, ButtonKind.Primary)));
		}
		if (_notice != null) body.AddChild(Os.Ui.Wrapped(_notice, 13, _noticeColor));
		body.AddChild(Os.Ui.Heading(G.T("ui.menu.saves"), size: 16));
		body.AddChild(Os.Ui.Wrapped(G.T("ui.menu.saves_hint"), 12, Palette.Faint));
		var list = new SaveList();
		// Loading a save closes the menu, which also unpauses.
		list.Loaded += Close;
		var scroll = new ScrollContainer { CustomMinimumSize = new Vector2(0, 360), HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
		list.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		scroll.AddChild(list);
		body.AddChild(scroll);
	}

	private void BuildReportPage(VBoxContainer body)
	{
		body.AddChild(Os.Ui.Heading(G.T("ui.report.title"), size: 16));
		body.AddChild(Os.Ui.Wrapped(G.T("ui.report.what"), 13, Palette.Text));
		body.AddChild(Os.Ui.Wrapped(G.T("ui.report.private"), 12, Palette.Faint));
		var note = new TextEdit
		{
			Text = _reportNote,
			PlaceholderText = G.T("ui.report.note"),
			CustomMinimumSize = new Vector2(0, 160),
			WrapMode = TextEdit.LineWrappingMode.Boundary,
		};
		note.AddThemeStyleboxOverride("normal", Os.Ui.Box(Palette.Bg0, Palette.Line, 1, 2, 8));
		note.AddThemeStyleboxOverride("focus", Os.Ui.Box(Palette.Bg0, Palette.Cyan, 1, 2, 8));
		// The note is kept in a field so it survives redraws and a failed write.
		note.TextChanged += () => _reportNote = note.Text;
		body.AddChild(note);
		body.AddChild(Os.Ui.Row(8,
			Os.Ui.Btn(G.T("ui.report.write"), WriteReport, ButtonKind.Primary),
			Os.Ui.Btn(G.T("ui.report.open_folder"), () => OS.ShellOpen(GameRoot.ReportFolder), ButtonKind.Normal),
			Os.Ui.Spacer()));
		if (_reportWritten is { } written)
		{
			body.AddChild(Os.Ui.Wrapped(G.T("ui.report.written", ("path", written.Path)), 13, Palette.Ok));
			body.AddChild(Os.Ui.Wrapped(G.T(written.Verified ? "ui.report.verified" : "ui.report.not_verified"), 13, written.Verified ? Palette.Dim : Palette.Warn));
		}
	}

	private void WriteReport()
	{
		// When WriteReport returns null, the previous result and the typed note are both left as
		// they were.
		if (G.WriteReport(_reportNote, _picture) is { } written)
		{
			_reportWritten = (written.Item1.Verified, written.Item2);
			_reportNote = "";
		}
		Rebuild();
	}

	private void SaveAs()
	{
		var error = G.SaveAs(_saveName);
		// A non-null error is a translation key. For example, a typed name of " base " is reported
		// as saved under "base".
		_notice = error == null ? G.T("ui.menu.saved", ("name", _saveName.Trim())) : G.T(error);
		_noticeColor = error == null ? Palette.Ok : Palette.Warn;
		Rebuild();
	}
}
