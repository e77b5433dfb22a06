/*
 * Builds the game's desktop screen and keeps it in step with the shared game state held by
 * GameRoot. _Ready stacks the wallpaper, a window layer inset past the top bar and dock, fourteen
 * app windows keyed by string id, the dock, top bar, trace banner, alarm frame, toast column and
 * modal layer; each later child draws over the earlier ones. Every frame _Process copies clock,
 * credits, heat, fatigue, unread mail and trace progress into the widgets. While in the tree it
 * listens to GameRoot: single events become toasts, and event batches drive the day report, the
 * automatic skip of an empty day, saves and the game-over card.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Ralnoza.Core;
using Ralnoza.Core.Contracts;
using Ralnoza.Core.Loc;
using Ralnoza.Core.Mail;
using Ralnoza.Core.Time;
using Ralnoza.Core.Narration;
using Ralnoza.Core.Systems;
using Ralnoza.Core.Tools;
using Ralnoza.Game.App;

namespace Ralnoza.Game.Os.Nox;

/// <summary>The Nox OS: top bar, left dock with the app buttons, and a window layer over the
/// wallpaper.</summary>
public partial class NoxDesktop : Control {
    /// <summary>
    /// Shared by the window layer's top inset, the dock's top offset, the bar's own height and the
    /// trace banner's minimum height, so changing it moves all four together.
    /// </summary>
    private const float TopBarHeight = 46;
    /// <summary>
    /// Both the dock's right edge and the window layer's left inset, so windows never start under
    /// the dock.
    /// </summary>
    private const float DockWidth = 104;

    /// <summary>
    /// Filled only by AddWindow. OpenWindow, CloseWindow, Window&lt;T&gt; and the dock buttons all
    /// look windows up here by the same ids.
    /// </summary>
    private readonly Dictionary<string, NoxWindow> _windows = [];
    /// <summary>
    /// True from the batch that brings the day until the batch that brings the night. While set,
    /// every batch is appended to _report and HeatChanged toasts are suppressed.
    /// </summary>
    private bool _collectingReport;
    /// <summary>
    /// Events gathered for ShowReport. It is cleared and refilled when each new day starts.
    /// </summary>
    private readonly List<IGameEvent> _report = [];
    /// <summary>
    /// Set by ShowGameOver, so batches that arrive after the outcome is decided do not rebuild the
    /// card.
    /// </summary>
    private bool _gameOverShown;

    // Frames.
    private Control _windowLayer = null!;

    // HUD widgets.
    private VBoxContainer _toasts = null!;
    /// <summary>
    /// Assigned in BuildTopBar and BuildTraceBanner during _Ready, and rewritten by _Process each
    /// frame.
    /// </summary>
    private Label _clock = null!, _clean = null!, _dirty = null!, _heatValue = null!, _traceText = null!;
    private ProgressBar _night = null!, _heat = null!, _fatigue = null!, _traceBar = null!;
    private PanelContainer _traceBanner = null!;
    private Control _alarmFrame = null!;
    private Control _modal = null!;
    private Button _mailButton = null!;
    /// <summary>
    /// Seconds summed in _Process while a simulation exists. Only the trace banner's pulse reads
    /// it.
    /// </summary>
    private double _time;

    /// <summary>
    /// Read fresh on every access, so the desktop always talks to the current GameRoot instance.
    /// </summary>
    private static GameRoot G => GameRoot.Instance;
    /// <summary>
    /// Raised only by the top bar's stand button. The desktop leaves the response to whoever
    /// subscribes.
    /// </summary>
    public event Action? StandUpRequested;

    /// <summary>
    /// True while either the day report or the game-over card is showing.
    /// </summary>
    public bool ModalOpen => _modal.Visible;

    // --- Build ----------------------------------------------------------------

    public override void _Ready() {
        // Children added later draw on top, so the order below sets the stacking: the modal ends
        // up over everything and the wallpaper under everything.
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        Theme = Ui.BuildTheme();

        var wall = new Wallpaper();
        wall.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(wall);

        // Ignoring the mouse lets clicks on empty parts of the layer reach the wallpaper, while
        // the windows inside it still take their own input.
        _windowLayer = new Control { MouseFilter = MouseFilterEnum.Ignore };
        _windowLayer.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Window positions passed to AddWindow are relative to this inset corner, not to the
        // screen.
        _windowLayer.OffsetTop = TopBarHeight;
        _windowLayer.OffsetLeft = DockWidth;
        AddChild(_windowLayer);

        // Windows open in roughly the right place; nothing saves the layout between sessions.
        AddWindow("map", new MapApp(), new Vector2(8, 8), true);
        AddWindow("remote", new RemoteApp(), new Vector2(1056, 8), true);
        AddWindow("tools", new ToolsApp(), new Vector2(8, 556), true);
        AddWindow("board", new BoardApp(), new Vector2(416, 556), true);
        AddWindow("market", new MarketApp(), new Vector2(420, 120), false);
        AddWindow("rig", new RigApp(), new Vector2(520, 90), false);
        AddWindow("wallet", new WalletApp(), new Vector2(660, 200), false);
        AddWindow("term", new TerminalApp(), new Vector2(430, 300), false);
        AddWindow("mail", new MailApp(), new Vector2(500, 130), false);
        AddWindow("journal", new JournalApp(), new Vector2(1056, 736), true);
        AddWindow("docket", new CaseApp(), new Vector2(380, 150), false);
        AddWindow("mote", new SidekickApp(), new Vector2(1240, 96), false);
        AddWindow("editor", new EditorApp(), new Vector2(8, 40), false);
        AddWindow("manual", new ManualApp(), new Vector2(300, 60), false);

        BuildDock();
        BuildTopBar();
        BuildTraceBanner();

        // Full-screen but mouse-transparent, so showing it during a trace never blocks clicks.
        _alarmFrame = new AlarmFrame { MouseFilter = MouseFilterEnum.Ignore, Visible = false };
        _alarmFrame.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(_alarmFrame);

        // Anchored bottom-right and growing toward the beginning, so new toasts extend the column
        // up and left from a corner inset by 16 pixels.
        _toasts = Ui.Col(6);
        _toasts.SetAnchorsAndOffsetsPreset(LayoutPreset.BottomRight);
        _toasts.GrowHorizontal = GrowDirection.Begin;
        _toasts.GrowVertical = GrowDirection.Begin;
        _toasts.OffsetRight = -16;
        _toasts.OffsetBottom = -16;
        _toasts.MouseFilter = MouseFilterEnum.Ignore;
        AddChild(_toasts);

        // A plain Control keeps Godot's default Stop mouse filter. When visible, this full-rect
        // layer therefore swallows clicks meant for everything beneath it.
        _modal = new Control { Visible = false };
        _modal.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(_modal);
    }

    /// <summary>
    /// Subscriptions are paired with _ExitTree, so a desktop removed from the tree stops reacting
    /// to game events. Any new handler needs both lines.
    /// </summary>
    public override void _EnterTree() {
        G.GameEvent += OnGameEvent;
        G.EventBatch += OnEventBatch;
        G.CommandRefused += OnRefused;
    }

    public override void _ExitTree() {
        G.GameEvent -= OnGameEvent;
        G.EventBatch -= OnEventBatch;
        G.CommandRefused -= OnRefused;
    }

    /// <summary>Bring a window to the foreground (terminal JACK IN, menu items).</summary>
    public void OpenWindow(string id) {
        // An unknown id is ignored. Bringing the window forward is left to NoxWindow.Open.
        if (_windows.TryGetValue(id, out var w)) w.Open();
    }

    /// <summary>Close a window — no-op for an unknown id.</summary>
    public void CloseWindow(string id) {
        // Only hides the window; it stays in the layer and in _windows, keeping its position for
        // the next open.
        if (_windows.TryGetValue(id, out var w)) w.Visible = false;
    }

    /// <summary>A window by id, for apps that need to reach into another one.</summary>
    public T Window<T>(string id) where T : NoxWindow => (T)_windows[id];

    /// <summary>Hide the day report, unless the game is over.</summary>
    public void DismissReport() {
        // Once an outcome is set, the modal holds the game-over card, and it must stay up.
        if (G.State.Outcome == GameOutcome.None) _modal.Visible = false;
    }

    /// <summary>
    /// The indexer assignment means a repeated id replaces the dictionary entry.
    /// </summary>
    private void AddWindow(string id, NoxWindow window, Vector2 position, bool visible) {
        _windows[id] = window;
        window.Position = position;
        window.Visible = visible;
        _windowLayer.AddChild(window);
    }

    private void BuildDock() {
        var panel = new PanelContainer();
        // LeftWide spans the full height on the left. The top offset clears the bar and the right
        // offset sets the width.
        panel.SetAnchorsAndOffsetsPreset(LayoutPreset.LeftWide);
        panel.OffsetTop = TopBarHeight;
        panel.OffsetRight = DockWidth;
        var style = Ui.Box(Palette.Alpha(Palette.Bg1, 0.9f), null, 1, 2, 8);
        style.BorderColor = Palette.Line;
        style.BorderWidthRight = 1;
        panel.AddThemeStyleboxOverride("panel", style);

        var col = Ui.Col(6);
        foreach (var (id, key) in new[] {
            ("map", "ui.dock.map"), ("remote", "ui.dock.remote"), ("tools", "ui.dock.tools"),
            ("board", "ui.dock.board"), ("market", "ui.dock.market"), ("rig", "ui.dock.rig"),
            ("wallet", "ui.dock.wallet"), ("term", "ui.dock.term"), ("mail", "ui.dock.mail"),
            ("journal", "ui.dock.journal"), ("docket", "ui.dock.docket"), ("mote", "ui.dock.mote"),
            ("editor", "ui.dock.editor"), ("manual", "ui.dock.manual"),
        }) {
            // The click handler looks the window up by this id when pressed, not when the button
            // is built.
            string windowId = id;
            var btn = Ui.Btn(G.T(key), () => {
                // Tapping the front window's button closes it; tapping a hidden one brings it forward.
                var w = _windows[windowId];
                // The layer's last child draws on top. With fourteen windows, the front one has
                // index 13, so only a visible window at that index is closed; any other is opened.
                if (w.Visible && w.GetIndex() == _windowLayer.GetChildCount() - 1) w.Visible = false;
                else w.Open();
            });
            btn.CustomMinimumSize = new Vector2(0, 44);
            btn.AddThemeFontOverride("font", Ui.DisplayBold);
            btn.AddThemeFontSizeOverride("font_size", 16);
            col.AddChild(btn);
            // Kept so _Process can append the unread count and recolor the label every frame.
            if (windowId == "mail") _mailButton = btn;
        }
        col.AddChild(Ui.Spacer());
        // Two doors out of the apartment, and the game can be continued from any of them.
        col.AddChild(Ui.Btn(G.T("ui.dock.menu"), () => GameMenu.Instance?.Open("game"), kind: ButtonKind.Ghost,
            tooltip: G.T("ui.dock.menu.hint")));
        // Saves before closing, so leaving through the dock keeps the current state.
        col.AddChild(Ui.Btn(G.T("ui.dock.exit"), () => { G.Save(); G.CloseGame(); }, kind: ButtonKind.Ghost,
            tooltip: G.T("ui.dock.exit.hint")));
        panel.AddChild(col);
        AddChild(panel);
    }

    private void BuildTopBar() {
        var panel = new PanelContainer();
        // TopWide stretches across the screen; the bottom offset gives the bar its height.
        panel.SetAnchorsAndOffsetsPreset(LayoutPreset.TopWide);
        panel.OffsetBottom = TopBarHeight;
        var style = Ui.Box(Palette.Alpha(Palette.Bg1, 0.94f), null, 1, 2, 0);
        style.ContentMarginLeft = 16;
        style.ContentMarginRight = 12;
        style.BorderColor = Palette.Line;
        style.BorderWidthBottom = 1;
        panel.AddThemeStyleboxOverride("panel", style);

        var brand = Ui.Heading("NOX", 24, Palette.Cyan);
        // The handle is read once at build time. Later changes to it do not reach this label.
        var handle = Ui.Text("// " + G.State.Player.Handle, 14, Palette.Dim);

        // The empty texts are filled on the first _Process frame.
        _clock = Ui.Text("", 15);
        _night = Ui.Bar(Palette.Violet, height: 6, width: 160);
        _night.TooltipText = G.T("ui.top.night_hint");
        _clean = Ui.Text("", 14, Palette.Ok);
        _dirty = Ui.Text("", 14, Palette.Violet);
        _heat = Ui.Bar(Palette.Danger, height: 8, width: 120);
        _heatValue = Ui.Text("", 13);
        _fatigue = Ui.Bar(Palette.Warn, height: 8, width: 90);
        var heatLabel = Ui.Text(G.T("ui.top.heat"), 13, Palette.Dim);
        heatLabel.TooltipText = G.T("ui.top.heat_hint");
        // Labels ignore the mouse by default in Godot, so Stop is needed for their tooltips to
        // appear.
        heatLabel.MouseFilter = MouseFilterEnum.Stop;
        var fatigueLabel = Ui.Text(G.T("ui.top.fatigue"), 13, Palette.Dim);
        fatigueLabel.TooltipText = G.T("ui.top.fatigue_hint");
        fatigueLabel.MouseFilter = MouseFilterEnum.Stop;

        // The two spacers split the leftover width: the brand sits left, the clock and night bar
        // in the middle, and the money, meters and buttons on the right. The sleep button goes
        // through G.Do, so a refusal returns as a warning toast via OnRefused.
        panel.AddChild(Ui.Row(14,
            brand, handle,
            Ui.Spacer(),
            _clock, _night,
            Ui.Spacer(),
            _clean, _dirty,
            heatLabel, _heat, _heatValue,
            fatigueLabel, _fatigue,
            Ui.Btn(G.T("ui.top.stand"), () => StandUpRequested?.Invoke(), kind: ButtonKind.Ghost,
                tooltip: G.T("ui.top.stand_hint")),
            Ui.Btn(G.T("ui.top.sleep"), () => G.Do(new EndPhaseCommand()), tooltip: G.T("ui.top.sleep_hint"))));
        AddChild(panel);
    }

    private void BuildTraceBanner() {
        _traceBanner = new PanelContainer { Visible = false, MouseFilter = MouseFilterEnum.Ignore };
        // CenterTop with growth in both directions keeps the banner centred as its text widens
        // past 520 pixels.
        _traceBanner.SetAnchorsAndOffsetsPreset(LayoutPreset.CenterTop);
        _traceBanner.GrowHorizontal = GrowDirection.Both;
        _traceBanner.OffsetTop = 0;
        // The banner is as tall as the top bar and sits at offset 0, so it covers the middle of
        // the bar while a trace runs.
        _traceBanner.CustomMinimumSize = new Vector2(520, TopBarHeight);
        _traceBanner.AddThemeStyleboxOverride("panel", Ui.Box(new Color("2a0610"), Palette.Danger, 2, 2, 4));
        _traceText = Ui.Text("", 18, Palette.Danger);
        _traceText.AddThemeFontOverride("font", Ui.DisplayBold);
        _traceText.HorizontalAlignment = HorizontalAlignment.Center;
        _traceBar = Ui.Bar(Palette.Danger, 6);
        _traceBar.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _traceBanner.AddChild(Ui.Col(2, _traceText, _traceBar));
        AddChild(_traceBanner);
    }

    // --- Frame ----------------------------------------------------------------

    public override void _Process(double delta) {
        // No simulation loaded: the whole frame is skipped, including the pulse timer.
        if (G.Sim == null) return;
        _time += delta;
        var s = G.State;
        var catalog = G.Sim.Catalog;

        // At night the clock shows the formatted night time. Otherwise it shows the phase name,
        // whose key is built from the enum; Phase.Day gives "phase.day".
        _clock.Text = s.Clock.Phase == Phase.Night
            ? G.T("ui.top.clock", ("day", s.Clock.Day), ("time", ClockFormat.NightTime(s.Clock)))
            : G.T("ui.top.clock", ("day", s.Clock.Day), ("time", G.T("phase." + s.Clock.Phase.ToString().ToLowerInvariant())));
        // The night bar shows minutes used as a share of the catalog's night budget.
        _night.Value = s.Clock.NightMinutesUsed / catalog.Balance.NightMinutes;
        _clean.Text = Ui.Credits(s.Player.CleanCredits);
        _dirty.Text = "◆ " + Ui.Credits(s.Player.DirtyCredits);
        // Heat and fatigue are divided by 100, so both are treated as 0–100 scales. A heat of 37.6
        // fills 0.376 of the bar, and the label reads "38".
        _heat.Value = s.Player.Heat / 100;
        _heatValue.Text = ((int)Math.Round(s.Player.Heat)).ToString();
        _fatigue.Value = s.Player.Fatigue / 100;

        // Only unread Lattice mail counts; work mail never changes the dock label.
        int unread = s.Mail.Count(m => !m.Read && m.Box == MailBox.Lattice);
        _mailButton.Text = unread == 0 ? G.T("ui.dock.mail") : $"{G.T("ui.dock.mail")} ({unread})";
        // Reapplied every frame, so the label returns to normal text colour as soon as the count
        // drops to zero.
        _mailButton.AddThemeColorOverride("font_color", unread == 0 ? Palette.Text : Palette.Cyan);

        // Recomputed each frame from state and catalog. Its Active flag alone decides whether the
        // banner and the alarm frame show.
        var progress = TraceSystem.Progress(s, G.Sim.Catalog);
        bool alarm = progress.Active;
        _traceBanner.Visible = alarm;
        _alarmFrame.Visible = alarm;
        if (alarm) {
            // The percentage and countdown appear only while a running tool's catalog kind is
            // TraceTracker. Without one, the bar is hidden and the untracked text shows.
            bool readout = s.RunningTools.Any(t => G.Sim.Catalog.Tools[t.ToolId].Kind == ToolKind.TraceTracker);
            _traceBar.Visible = readout;
            _traceBar.Value = progress.Fraction;
            // Deliberately calm: this is late information, not an emergency.
            _traceText.Text = readout
                ? G.T("ui.trace.tracked", ("percent", (progress.Fraction * 100).ToString("0")), ("seconds", progress.SecondsLeft.ToString("0.0")))
                : G.T("ui.trace.untracked");
            // Alpha swings between 0.5 and 1.0 around 0.75. At nine radians per second, one pulse
            // takes about 0.7 seconds.
            _traceBanner.Modulate = new Color(1, 1, 1, 0.75f + 0.25f * (float)Math.Sin(_time * 9));
        }
    }

    /// <summary>
    /// Every refused command surfaces as a warning-coloured toast with its localized reason.
    /// </summary>
    private void OnRefused(LocText reason) => Toast(G.T(reason), Palette.Warn);

    private void OnGameEvent(IGameEvent e) {
        // A new connection brings the remote window forward, whether or not the narrator produces
        // a toast for it.
        if (e is ConnectionOpened) OpenWindow("remote");
        // Heat is reported per batch in the day report; it is too quiet for a toast of its own.
        if (e is HeatChanged && (_collectingReport || G.State.Clock.Phase != Phase.Night)) return;
        // Events the narrator has no text for yield null and produce no toast.
        if (EventNarrator.Describe(e, G.Sim.Catalog) is { } msg) Toast(G.T(msg.Text), TerminalApp.ToneColor(msg.Tone));
    }

    private void OnEventBatch(IReadOnlyList<IGameEvent> batch) {
        // Once an outcome is set, nothing in the batch is collected or acted on.
        if (G.State.Outcome != GameOutcome.None) {
            // Idempotent: between busts and the main menu, state can keep changing (a fine being
            // paid), and every one of those notifications replays this — we don't want the screen
            // torn down and rebuilt on each of them.
            if (!_gameOverShown) ShowGameOver();
            return;
        }
        // The batch that brings the day starts a fresh report that includes that batch itself.
        if (batch.OfType<PhaseChanged>().Any(p => p.Phase == Phase.Day)) {
            _collectingReport = true;
            _report.Clear();
            _report.AddRange(batch);
            // Every day start is saved before the schedule is checked.
            G.Save();
            // The day's schedule is always jumped through: the player's business is after hours. A
            // run shortened deliberately (below the floor) stands; so does a bust.
            if (G.State.DayJob.Today.Count == 0) {
                G.Do(new EndPhaseCommand());
                if (G.State.Outcome == GameOutcome.None) G.Do(new EndPhaseCommand());
            }
        } else {
            // Batches between day and night only accumulate for the report.
            if (_collectingReport) _report.AddRange(batch);
            // Night arrival saves and ends collection. The report only shows if a day start was
            // seen since the last night, so a night reached without one shows nothing.
            if (batch.OfType<PhaseChanged>().Any(p => p.Phase == Phase.Night)) {
                G.Save();
                if (_collectingReport) ShowReport();
                _collectingReport = false;
            }
        }
    }

    // --- Modals ---------------------------------------------------------------

    private void ShowReport() {
        // Clears any earlier card so the report never stacks on a previous modal.
        Ui.Clear(_modal);
        var shade = new ColorRect { Color = new Color(0, 0, 0, 0.72f) };
        shade.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _modal.AddChild(shade);

        var lines = Ui.Col(6);
        foreach (var e in _report) {
            (string Text, Color Color)? line = e switch {
                SalaryPaid p => (G.T("report.salary", ("amount", Ui.Credits(p.Amount))), Palette.Ok),
                PartDelivered d => (G.T("report.delivered", ("part", G.T($"part.{d.PartId}.name"))), Palette.Cyan),
                LaunderingCompleted l => (G.T("report.laundered", ("amount", Ui.Credits(l.AmountOut))), Palette.Ok),
                InvestigationOpened t => (G.T("report.investigation_opened", ("host", HostName(t.TargetHostId))), Palette.Danger),
                InvestigationAdvanced a => (G.T("report.investigation_advanced", ("host", HostName(a.NowAtHostId))), Palette.Danger),
                InvestigationDelayed d => (G.T("report.investigation_delayed", ("host", HostName(d.AtHostId))), Palette.Warn),
                InvestigationWentCold c => (G.T("report.investigation_cold", ("host", HostName(c.AtHostId))), Palette.Ok),
                PlayerIdentified => (G.T("report.identified"), Palette.Danger),
                HeatChanged h => (G.T("report.heat", ("old", h.Old.ToString("0")), ("new", h.New.ToString("0"))) + "  " + G.T(h.ReasonKey), h.New > h.Old ? Palette.Danger : Palette.Ok),
                FatigueChanged f => (G.T(f.New > f.Old ? "report.tired" : "report.rested"), f.New > f.Old ? Palette.Warn : Palette.Ok),
                PhaseChanged { Forced: true } => (G.T("report.forced"), Palette.Warn),
                FinePaid f => (G.T("report.fine", ("amount", Ui.Credits(f.Amount))), Palette.Danger),
                RentPaid { Shortfall: 0 } r => (G.T("report.rent", ("amount", Ui.Credits(r.Paid))), Palette.Dim),
                RentPaid r => (G.T("report.rent_short", ("amount", Ui.Credits(r.Shortfall))), Palette.Danger),
                Promoted p => (G.T("report.promoted", ("salary", Ui.Credits(p.Salary))), Palette.Ok),
                Fired => (G.T("report.fired"), Palette.Danger),
                SuspicionChanged s when s.New > s.Old => (G.T("report.suspicion", ("old", s.Old.ToString("0")), ("new", s.New.ToString("0"))) + "  " + G.T(s.ReasonKey), Palette.Warn),
                EvidenceSeized ev => (G.T("report.seized", ("parts", ev.Parts), ("files", ev.Files)), Palette.Danger),
                ContractFailed => (G.T("toast.contract_failed"), Palette.Danger),
                // Both two-liners already wait in the inbox with full text, and the drawing has them.
                ContractsOffered { Count: 1 } => (G.T("toast.contract_offered"), Palette.Cyan),
                ContractsOffered c => (G.T("report.offers", ("count", c.Count)), Palette.Cyan),
                _ => null,
            };
            // line stays null for unforced phase changes, suspicion that does not rise, and any
            // other event type. Arm order matters: rent with zero shortfall and a single contract
            // offer must precede their general arms, or those would catch them first.
            if (line is { } shown) lines.AddChild(Ui.Wrapped("›  " + shown.Text, 14, shown.Color));
        }
        // Mail is summarised as a headline only — the full texts wait in the inbox, and one
        // correspondent writes in the day's voice so that this column would steal it.
        var opened = _report.OfType<MailReceived>().Select(m => G.State.Mail.FirstOrDefault(x => x.Id == m.MailId)).OfType<MailMessage>().ToList();
        if (opened.Any(m => m.Box == MailBox.Lattice)) lines.AddChild(Ui.Wrapped("›  " + G.T("report.mail"), 14, Palette.Cyan));
        if (opened.Any(m => m.Box == MailBox.Work)) lines.AddChild(Ui.Wrapped("›  " + G.T("report.work_mail"), 14, Palette.Dim));
        // Mail headlines count as lines, so the nothing-happened text only appears when neither
        // events nor mail produced a line.
        if (lines.GetChildCount() == 0) lines.AddChild(Ui.Wrapped(G.T("report.nothing"), 14, Palette.Dim));

        // Continue only hides the modal; the collected events stay until the next day clears them.
        var card = Ui.Card(Ui.Col(14,
            Ui.Heading(G.T("report.title", ("day", G.State.Clock.Day)), 30, Colors.White),
            Ui.Wrapped(G.T("report.interlude"), 14, Palette.Dim),
            new HSeparator(), lines, new HSeparator(),
            Ui.Row(8, Ui.Spacer(), Ui.Btn(G.T("report.continue"), () => _modal.Visible = false, kind: ButtonKind.Primary))),
            Palette.Alpha(Palette.Cyan, 0.5f));
        card.CustomMinimumSize = new Vector2(620, 0);
        var center = new CenterContainer();
        center.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        center.AddChild(card);
        _modal.AddChild(center);
        _modal.Visible = true;
    }

    private void ShowGameOver() {
        // Set first, so any batch arriving later finds the card already built.
        _gameOverShown = true;
        Ui.Clear(_modal);
        var shade = new ColorRect { Color = new Color(0.08f, 0, 0.02f, 0.86f) };
        shade.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _modal.AddChild(shade);
        var state = G.State;
        // Ironman decides both the closing warning and whether the back button erases the save.
        bool ironman = state.Difficulty == Difficulty.Ironman;
        var title = Ui.Heading(G.T("gameover.title"), 72, Palette.Danger);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        // Only contracts in the Completed state count toward the cleared total.
        int cleared = state.Contracts.Count(c => c.State == ContractState.Completed);
        var card = Ui.Card(Ui.Col(16, title,
            Ui.Wrapped(G.T("gameover.body"), 16),
            Ui.Wrapped(G.T("gameover.stats", ("day", state.Clock.Day), ("rank", G.T("rank." + Standing.RankOf(state.Player.Standing))), ("contracts", cleared)), 14, Palette.Dim),
            Ui.Wrapped(G.T(ironman ? "gameover.ironman" : "gameover.retry"), 14, ironman ? Palette.Danger : Palette.Warn),
            Ui.Row(8, Ui.Spacer(), Ui.Btn(G.T("gameover.back"), () => {
                // Ironman's save file is a tombstone; everywhere else, reloading it is a do-over.
                if (ironman) G.EraseSave();
                // The game closes in either difficulty; only the erase step depends on ironman.
                G.CloseGame();
            }, kind: ButtonKind.Danger))), Palette.Danger);
        card.CustomMinimumSize = new Vector2(640, 0);
        var center = new CenterContainer();
        center.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        center.AddChild(card);
        _modal.AddChild(center);
        _modal.Visible = true;
    }

    /// <summary>
    /// Falls back to the raw id when the host is not in the world, so report lines always have a
    /// name.
    /// </summary>
    private static string HostName(string hostId) => G.State.World.Hosts.TryGetValue(hostId, out var h) ? h.Name : hostId;

    private void Toast(string text, Color accent) {
        var style = Ui.Box(Palette.Alpha(Palette.Bg2, 0.96f), null, 1, 2, 10);
        style.BorderColor = accent;
        style.BorderWidthLeft = 3;
        // Toasts ignore the mouse and are at least 360 pixels wide, so they never catch clicks.
        var toast = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, CustomMinimumSize = new Vector2(360, 0) };
        toast.AddThemeStyleboxOverride("panel", style);
        var label = Ui.Wrapped(text, 14);
        label.MouseFilter = MouseFilterEnum.Ignore;
        toast.AddChild(label);
        _toasts.AddChild(toast);
        while (_toasts.GetChildCount() > 6) _toasts.GetChild(0).Free();
        // Each toast waits 4.5 seconds, fades its alpha to zero over 0.6 seconds, and then queues
        // itself for freeing, about 5.1 seconds in all.
        var tw = toast.CreateTween();
        tw.TweenInterval(4.5);
        tw.TweenProperty(toast, "modulate:a", 0.0, 0.6);
        tw.TweenCallback(Callable.From(toast.QueueFree));
    }
}
