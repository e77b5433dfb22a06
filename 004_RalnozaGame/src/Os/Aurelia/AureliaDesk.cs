/*
 * Draws the work-desk screen as a Godot control and rebuilds its whole tree from game state
 * whenever a dirty flag is set. Game events, language changes and visibility changes set the flag,
 * and _Process does at most one rebuild per frame, only while the control is visible and a
 * simulation exists. Rebuild lays out a header with the focus and performance meters, a row of
 * three tabs and a footer. It then passes the left navigation column and the right content column
 * to the builder for the active tab. Clicks either change the local selection fields or send
 * commands through G.Do, and each marks the desk dirty so the next frame shows the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Ralnoza.Core;
using Ralnoza.Core.DayJob;
using Ralnoza.Core.Loc;
using Ralnoza.Core.Mail;
using Ralnoza.Core.Story;
using Ralnoza.Game.App;

namespace Ralnoza.Game.Os.Aurelia;

public partial class AureliaDesk : Control
{
    /// <summary>
    /// Palette shared by the theme and by the per-control overrides below.
    /// </summary>
    private static readonly Color Page = new("eef1f6");
    private static readonly Color Surface = Colors.White;
    private static readonly Color Border = new("d5dbe6");
    private static readonly Color Ink = new("1f2a3a");
    private static readonly Color Muted = new("6a778b");
    private static readonly Color Brand = new("2f6bff");
    private static readonly Color Good = new("1a9b6c");
    private static readonly Color Amber = new("c9820a");
    private static readonly Color Bad = new("cc3344");
    private static readonly Color CodeBack = new("f3f5f9");

    /// <summary>
    /// Starts true so the first visible frame with a simulation builds the screen.
    /// </summary>
    private bool _dirty = true;
    /// <summary>
    /// Definition id of the ticket shown on the right; cleared when a work day starts.
    /// </summary>
    private string? _selected;
    /// <summary>
    /// Index of the puzzle option the player picked; reset when another ticket is clicked and after
    /// each Work call.
    /// </summary>
    private int? _answer;
    private enum Tab { Tickets, Inbox, Chat }

    private Tab _tab;
    /// <summary>
    /// Id of the work mail shown in the detail pane; if that id is not in the current work mail, no
    /// detail is drawn.
    /// </summary>
    private long? _openMail;

    private static GameRoot G => GameRoot.Instance;

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        Theme = BuildTheme();
    }

    /// <summary>
    /// Subscriptions are paired with the unsubscriptions in _ExitTree so the static GameRoot keeps
    /// no handlers for a node outside the tree.
    /// </summary>
    public override void _EnterTree()
    {
        G.GameEvent += OnGameEvent;
        G.LanguageChanged += MarkDirty;
        // _Process skips hidden frames without clearing the flag, and this handler also requests a
        // redraw whenever the desk is shown or hidden.
        VisibilityChanged += MarkDirty;
    }

    public override void _ExitTree()
    {
        G.GameEvent -= OnGameEvent;
        G.LanguageChanged -= MarkDirty;
        VisibilityChanged -= MarkDirty;
    }

    private void MarkDirty() => _dirty = true;

    /// <summary>
    /// Entry point for other screens: jumps to the tickets tab with the given ticket open and,
    /// optionally, a puzzle option preselected.
    /// </summary>
    public void Select(string ticketId, int? answer = null)
    {
        _selected = ticketId;
        _answer = answer;
        _tab = Tab.Tickets;
        MarkDirty();
    }

    public void ShowChat()
    {
        _tab = Tab.Chat;
        MarkDirty();
    }

    /// <summary>
    /// Every game event triggers a redraw; a new work day also drops the previous day's selection
    /// and returns to the tickets tab.
    /// </summary>
    private void OnGameEvent(IGameEvent e)
    {
        if (e is WorkDayStarted)
        {
            _selected = null;
            _answer = null;
            _tab = Tab.Tickets;
        }

        MarkDirty();
    }

    public override void _Process(double delta)
    {
        // Returning before clearing the flag keeps the request pending until the desk is visible
        // and a simulation exists; Rebuild dereferences G.Sim with the null-forgiving operator, so
        // this check comes first.
        if (!_dirty || !IsVisibleInTree() || G.Sim == null)
        {
            return;
        }

        _dirty = false;
        Rebuild();
    }

    // ---------- theme & parts ----------

    private static Theme BuildTheme()
    {
        // The theme is inherited by every child: labels default to ink, buttons get boxes for each
        // state with an empty focus box, and tooltips are drawn light on ink.
        var theme = new Theme
        {
            DefaultFont = Ui.Display,
            DefaultFontSize = 18,
        };
        theme.SetColor("font_color", "Label", Ink);
        theme.SetStylebox("normal", "Button", Box(Surface, Border, 6, 10));
        theme.SetStylebox("hover", "Button", Box(new Color("f2f6ff"), Brand, 6, 10));
        theme.SetStylebox("pressed", "Button", Box(new Color("dfe9ff"), Brand, 6, 10));
        theme.SetStylebox("disabled", "Button", Box(new Color("f4f5f7"), new Color("e3e6ec"), 6, 10));
        theme.SetStylebox("focus", "Button", new StyleBoxEmpty());
        theme.SetColor("font_color", "Button", Ink);
        theme.SetColor("font_hover_color", "Button", Brand);
        theme.SetColor("font_pressed_color", "Button", Brand);
        theme.SetColor("font_disabled_color", "Button", new Color("a9b2c0"));
        theme.SetStylebox("panel", "TooltipPanel", Box(Ink, Ink, 4, 8));
        theme.SetColor("font_color", "TooltipLabel", Colors.White);
        theme.SetStylebox("background", "ProgressBar", Box(new Color("e3e7ee"), null, 4, 0));
        theme.SetStylebox("fill", "ProgressBar", Box(Brand, null, 4, 0));
        return theme;
    }

    /// <summary>
    /// A null border gives a transparent colour and zero width; radius and content margin are
    /// applied to all four sides.
    /// </summary>
    private static StyleBoxFlat Box(Color background, Color? border, int radius, float margin)
    {
        var b = new StyleBoxFlat { BgColor = background, BorderColor = border ?? Colors.Transparent };
        b.SetBorderWidthAll(border != null ? 1 : 0);
        b.SetCornerRadiusAll(radius);
        b.SetContentMarginAll(margin);
        return b;
    }

    /// <summary>
    /// Mono takes precedence over bold when both are set; wrap also makes the label fill
    /// horizontally so autowrap has a width to wrap against.
    /// </summary>
    private static Label Text(string text, int size = 18, Color? color = null, bool wrap = false,
        bool mono = false, bool bold = false)
    {
        var label = new Label { Text = text, VerticalAlignment = VerticalAlignment.Center };
        label.AddThemeFontSizeOverride("font_size", size);
        label.AddThemeColorOverride("font_color", color ?? Ink);
        if (mono)
        {
            label.AddThemeFontOverride("font", Ui.Mono);
        }
        else if (bold)
        {
            label.AddThemeFontOverride("font", Ui.DisplayBold);
        }

        if (wrap)
        {
            label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            label.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        }

        return label;
    }

    /// <summary>
    /// With an accent, the button becomes solid with white text, lightened by 0.12 on hover and
    /// darkened by 0.1 when pressed. The disabled state is not overridden, so it keeps the theme's
    /// grey box.
    /// </summary>
    private static Button Action(string text, Action onPressed, Color? accent = null, string? tooltip = null)
    {
        var button = new Button
        {
            Text = text,
            FocusMode = FocusModeEnum.None,
            MouseDefaultCursorShape = CursorShape.PointingHand,
            TooltipText = tooltip ?? "",
        };
        if (accent != null)
        {
            var c = accent.Value;
            button.AddThemeStyleboxOverride("normal", Box(c, c, 6, 10));
            button.AddThemeStyleboxOverride("hover", Box(c.Lightened(0.12f), c, 6, 10));
            button.AddThemeStyleboxOverride("pressed", Box(c.Darkened(0.1f), c, 6, 10));
            foreach (var state in new[] { "font_color", "font_hover_color", "font_pressed_color" })
            {
                button.AddThemeColorOverride(state, Colors.White);
            }
        }

        button.Pressed += onPressed;
        return button;
    }

    /// <summary>
    /// Wraps one control in a rounded panel; the margin is the inner padding on every side.
    /// </summary>
    private static PanelContainer Card(Control content, Color? background = null, Color? border = null,
        float margin = 16)
    {
        var panel = new PanelContainer();
        panel.AddThemeStyleboxOverride("panel", Box(background ?? Surface, border ?? Border, 8, margin));
        panel.AddChild(content);
        return panel;
    }

    /// <summary>
    /// Scale is fixed at 0 to 100, so focus and performance are drawn against that range; the fill
    /// colour is set per call.
    /// </summary>
    private static ProgressBar Meter(double value, Color fill, string tooltip)
    {
        var bar = new ProgressBar
        {
            MinValue = 0,
            MaxValue = 100,
            Value = value,
            ShowPercentage = false,
            CustomMinimumSize = new Vector2(150, 10),
            TooltipText = tooltip,
        };
        bar.AddThemeStyleboxOverride("fill", Box(fill, null, 4, 0));
        bar.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        return bar;
    }

    // ---------- layout ----------

    private void Rebuild()
    {
        // The previous tree is discarded on every rebuild, so no control survives between frames;
        // the handlers below capture fields and ids, not controls.
        Ui.Clear(this);
        var state = G.State;
        var job = state.DayJob;
        var balance = G.Sim!.Catalog.Balance;

        // Added first so it sits behind the body column.
        var page = new ColorRect { Color = Page };
        page.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(page);

        var body = Ui.Col();
        body.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(body);

        // Meter colours are picked by thresholds. Focus below 25 is amber. Performance below 30 is
        // red, 70 or more is green, and anything between, such as 50, is brand blue.
        var headerRow = Ui.Row(18,
            Text("aurelia", 34, Brand, bold: true),
            Text(G.T("desk.title"), 20, Muted),
            Ui.Spacer(),
            Text(G.T("desk.greeting", ("name", state.Player.CivilianName)), 18, Muted),
            Text(G.T("desk.focus"), 16, Muted),
            Meter(job.Focus, job.Focus < 25 ? Amber : Brand,
                G.T("desk.focus_hint")),
            Text(job.Focus.ToString(), 18, bold: true),
            Text(G.T("desk.performance"), 16, Muted),
            Meter(job.Performance, job.Performance < 30 ? Bad : job.Performance >= 70 ? Good : Brand,
                G.T("desk.performance_hint")),
            Text(job.Performance.ToString(), 18, bold: true));
        var header = new PanelContainer();
        var headerBox = Box(Surface, null, 0, 0);
        // Only the bottom edge gets a border, separating the header from the tabs.
        headerBox.ContentMarginLeft = headerBox.ContentMarginRight = 32;
        headerBox.ContentMarginTop = headerBox.ContentMarginBottom = 14;
        headerBox.BorderColor = Border;
        headerBox.BorderWidthBottom = 1;
        header.AddThemeStyleboxOverride("panel", headerBox);
        header.AddChild(headerRow);
        body.AddChild(header);

        var main = Ui.Row(24);
        main.SizeFlagsVertical = SizeFlags.ExpandFill;
        var paddedBody = new MarginContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        foreach (var side in new[] { "margin_left", "margin_right" })
        {
            paddedBody.AddThemeConstantOverride(side, 32);
        }

        foreach (var side in new[] { "margin_top", "margin_bottom" })
        {
            paddedBody.AddThemeConstantOverride(side, 24);
        }

        paddedBody.AddChild(main);
        body.AddChild(paddedBody);

        // The unread work-mail count is appended to the inbox tab; for example, 3 unread gives
        // "Inbox (3)" and 0 gives the plain label.
        var unread = state.Mail.Count(m => m.Box == MailBox.Work && !m.Read);
        var nav = Ui.Col(10);
        nav.CustomMinimumSize = new Vector2(420, 0);

        // The active tab is filled with brand colour. The chat tab gets a dot while a chat exists
        // with no answer yet.
        nav.AddChild(Ui.Row(8,
            Ui.Expand(Action(G.T("desk.tickets"), () => { _tab = Tab.Tickets; MarkDirty(); },
                _tab == Tab.Tickets ? Brand : null)),
            Ui.Expand(Action(unread > 0 ? $"{G.T("desk.inbox")} ({unread})" : G.T("desk.inbox"),
                () => { _tab = Tab.Inbox; MarkDirty(); }, _tab == Tab.Inbox ? Brand : null)),
            Ui.Expand(Action(job.Chat is { Answer: null } ? G.T("desk.chat") + "  ●" : G.T("desk.chat"),
                () => { _tab = Tab.Chat; MarkDirty(); }, _tab == Tab.Chat ? Brand : null))));
        main.AddChild(nav);

        var content = Ui.Col(14);
        content.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        main.AddChild(content);

        // Tickets is the default branch, so it also covers the initial tab value.
        switch (_tab)
        {
            case Tab.Inbox:
                BuildInbox(nav, content);
                break;
            case Tab.Chat:
                BuildChat(nav, content, job);
                break;
            default:
                BuildTickets(nav, content, job, balance);
                break;
        }

        // Number of today's unfinished tickets. The reminder text is empty when it is 0.
        var open = job.Today.Count(t => !t.Done);
        // Tech debt turns amber from one below the incident threshold; with a threshold of 5 it is
        // amber at 4 and above. Access level 0 shows the monitored warning in red instead of the
        // level.
        var footerRow = Ui.Row(22,
            Text(G.T("desk.debt", ("n", job.TechDebt), ("max", balance.TechDebtIncident)), 16,
                job.TechDebt >= balance.TechDebtIncident - 1 ? Amber : Muted),
            job.AccessLevel > 0
                ? Text(G.T("desk.access", ("n", job.AccessLevel)), 16, Muted)
                : Text(G.T("desk.monitored"), 16, Bad),
            Ui.Spacer(),
            Text(G.T("desk.footer"), 14, new Color("a9b2c0")),
            Ui.Spacer(),
            Text(open > 0 ? G.T("desk.open_left", ("n", open)) : "", 16, Amber),
            Action(G.T("desk.go_home"), GoHome, Ink, G.T("desk.go_home_hint")));
        var footer = new PanelContainer();
        var footerBox = Box(Surface, null, 0, 0);
        footerBox.ContentMarginLeft = footerBox.ContentMarginRight = 32;
        footerBox.ContentMarginTop = footerBox.ContentMarginBottom = 12;
        footerBox.BorderColor = Border;
        footerBox.BorderWidthTop = 1;
        footer.AddThemeStyleboxOverride("panel", footerBox);
        footer.AddChild(footerRow);
        body.AddChild(footer);
    }

    private void BuildTickets(VBoxContainer left, VBoxContainer right, DayJobState job, Balance balance)
    {
        var catalog = G.Sim!.Catalog;
        foreach (var ticket in job.Today)
        {
            // First throws if a ticket of the day has no matching catalog definition.
            var ticketDef = catalog.Tickets.First(t => t.Id == ticket.DefId);
            var selected = _selected == ticket.DefId;
            var id = ticket.DefId;
            var title = Text(G.T(ticketDef.Id + ".title"), 18, ticket.Done ? Muted : Ink, wrap: true,
                bold: !ticket.Done);
            var size = Text(G.T("desk.size." + ticketDef.Difficulty), 14, Colors.White, bold: true);
            size.HorizontalAlignment = HorizontalAlignment.Center;
            var badge = Card(size,
                ticketDef.Difficulty == 3 ? Bad : ticketDef.Difficulty == 2 ? Amber : Good, null, 4);
            badge.CustomMinimumSize = new Vector2(34, 0);
            badge.SizeFlagsVertical = SizeFlags.ShrinkCenter;

            var card = Card(Ui.Row(12, badge, title,
                Text(ticket.Done ? "✓" : "", 20, Good)),
                selected ? new("f2f6ff") : Surface, selected ? Brand : Border, 12);
            card.MouseDefaultCursorShape = CursorShape.PointingHand;
            // A left click selects this ticket and clears any picked answer, since option indices
            // belong to the previous ticket.
            card.GuiInput += @event =>
            {
                if (@event is InputEventMouseButton m && m.Pressed && m.ButtonIndex == MouseButton.Left)
                {
                    _selected = id;
                    _answer = null;
                    MarkDirty();
                }
            };
            left.AddChild(card);
        }

        // Null when nothing is selected or the selected id is not among today's tickets; the right
        // side then shows a prompt.
        var current = job.Today.FirstOrDefault(t => t.DefId == _selected);
        if (current == null)
        {
            right.AddChild(Card(Text(G.T("desk.select"), 18, Muted)));
            return;
        }

        var def = catalog.Tickets.First(t => t.Id == current.DefId);
        var detail = Ui.Col(14);
        detail.AddChild(Text(G.T(def.Id + ".title"), 28, Ink, wrap: true, bold: true));
        detail.AddChild(Card(Text(G.T(def.Id + ".body"), 16, Ink, wrap: true, mono: true),
            CodeBack, Border));

        if (current.Done)
        {
            // Done tickets are assumed to carry a resolution. Its enum name is lowercased to form
            // the message key.
            detail.AddChild(Text(G.T("desk.done." + current.Resolution!.Value.ToString().ToLowerInvariant()),
                18, Muted, wrap: true));
            // The verdict and explanation appear only when correctness was recorded.
            if (current.Correct is { } correct)
            {
                detail.AddChild(Text(G.T(correct ? "desk.correct" : "desk.wrong"), 20,
                    correct ? Good : Bad, bold: true));
                detail.AddChild(Text(G.T(def.Id + ".explain"), 17, Ink, wrap: true));
            }
        }
        else
        {
            if (def.Kind == TicketKind.Puzzle)
            {
                detail.AddChild(Text(G.T("desk.pick_answer"), 18, Muted));
                for (var option = 0; option < def.Options; option++)
                {
                    // The for variable is shared across iterations, so each handler needs its own
                    // copy; without it every button would record def.Options.
                    var choice = option;
                    var button = Action(G.T($"{def.Id}.option.{option}"),
                        () =>
                        {
                            _answer = choice;
                            MarkDirty();
                        }, _answer == option ? Brand : null);
                    button.Alignment = HorizontalAlignment.Left;
                    button.AddThemeFontOverride("font", Ui.Mono);
                    button.AddThemeFontSizeOverride("font_size", 15);
                    detail.AddChild(button);
                }
            }

            // Careful work costs focus per difficulty step; with 5 per step, a difficulty-3 ticket
            // costs 15. It is also disabled on a puzzle until an option is picked.
            var cost = balance.FocusCarefulPerDifficulty * def.Difficulty;
            var careful = Action(G.T("desk.careful", ("cost", cost)), () => Work(def.Id, Approach.Careful),
                Brand, G.T("desk.careful_hint"));
            careful.Disabled = job.Focus < cost || (def.Kind == TicketKind.Puzzle && _answer == null);
            var rush = Action(G.T("desk.rush", ("cost", balance.FocusRush)), () => Work(def.Id, Approach.Rush),
                tooltip: G.T("desk.rush_hint"));
            // Rush and delegate have flat costs and are disabled only when focus is below them.
            rush.Disabled = job.Focus < balance.FocusRush;
            var delegated = Action(G.T("desk.delegate", ("cost", balance.FocusDelegate)),
                () => Work(def.Id, Approach.Delegate), tooltip: G.T("desk.delegate_hint"));
            delegated.Disabled = job.Focus < balance.FocusDelegate;
            detail.AddChild(Ui.Row(10, careful, rush, delegated));
        }

        // The detail sits in a vertical-only scroll so long ticket bodies do not push the footer
        // off screen.
        var scroll = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            SizeFlagsVertical = SizeFlags.ExpandFill,
        };
        detail.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        scroll.AddChild(detail);
        var holder = Card(scroll);
        holder.SizeFlagsVertical = SizeFlags.ExpandFill;
        right.AddChild(holder);
    }

    private void BuildInbox(VBoxContainer left, VBoxContainer right)
    {
        // Only work mail is listed, in the reverse of its order in state.
        var messages = G.State.Mail.Where(m => m.Box == MailBox.Work).Reverse().ToList();
        // With no messages, only the notice is added; the loop and detail lookup then produce
        // nothing.
        if (messages.Count == 0)
        {
            left.AddChild(Text(G.T("desk.no_mail"), 17, Muted));
        }

        foreach (var message in messages)
        {
            var id = message.Id;
            var open = _openMail == id;
            var row = Card(Ui.Col(2,
                Text(message.Sender, 14, Brand),
                Text(G.T(message.SubjectKey), 18, message.Read ? Muted : Ink, wrap: true, bold: !message.Read)),
                open ? new("f2f6ff") : Surface, open ? Brand : Border, 12);
            row.MouseDefaultCursorShape = CursorShape.PointingHand;
            // Every click opens the message and sends a read command, even for mail already read.
            row.GuiInput += @event =>
            {
                if (@event is InputEventMouseButton m && m.Pressed && m.ButtonIndex == MouseButton.Left)
                {
                    _openMail = id;
                    G.Do(new ReadMailCommand(id));
                    MarkDirty();
                }
            };
            left.AddChild(row);
        }

        // Detail is drawn only if the open id is among the listed work messages.
        var message2 = messages.FirstOrDefault(m => m.Id == _openMail);
        if (message2 == null)
        {
            return;
        }

        var detail = Card(Ui.Col(12,
            Text(G.T(message2.SubjectKey), 26, Ink, wrap: true, bold: true),
            Text(message2.Sender, 15, Brand),
            Text(G.T(new LocText(message2.BodyKey, message2.Args)), 18, Ink, wrap: true)));
        detail.SizeFlagsVertical = SizeFlags.ExpandFill;
        right.AddChild(detail);
    }

    private void BuildChat(VBoxContainer left, VBoxContainer right, DayJobState job)
    {
        var catalog = G.Sim!.Catalog;
        // Team mood is coloured red for Talking, green for Covering and muted otherwise.
        var mood = GameQueries.TeamMood(G.State, catalog);
        left.AddChild(Card(Ui.Col(6,
            Text(G.T("desk.team"), 18, Ink, bold: true),
            Text(G.T("desk.team." + mood.ToString().ToLowerInvariant()), 15,
                mood == TeamMood.Talking ? Bad : mood == TeamMood.Covering ? Good : Muted, wrap: true)),
            margin: 12));
        foreach (var coworker in catalog.Coworkers.Where(c => !c.OutsideTeam))
        {
            // A coworker missing from the rapport map counts as 0. A score of 10 or more is warm
            // and -10 or less is cold, so 9 stays neutral.
            var score = job.Rapport.GetValueOrDefault(coworker.Id);
            var label = score >= 10 ? "warm" : score <= -10 ? "cold" : "neutral";
            left.AddChild(Card(Ui.Row(10,
                Text(coworker.Name, 17, Ink),
                Ui.Spacer(),
                Text(G.T("desk.rapport." + label), 15, score >= 10 ? Good : score <= -10 ? Bad : Muted)),
                margin: 12));
        }

        var chat = job.Chat;
        // Shows the empty notice when there is no chat or its definition is missing from the
        // catalog.
        var def = chat == null ? null : catalog.Chats.FirstOrDefault(c => c.Id == chat.DefId);
        if (chat == null || def == null)
        {
            right.AddChild(Card(Text(G.T("desk.chat.none"), 18, Muted)));
            return;
        }

        // Falls back to an empty name when the coworker id is not in the catalog.
        var from = catalog.Coworkers.FirstOrDefault(c => c.Id == def.Coworker)?.Name ?? "";
        var thread = Ui.Col(14);
        thread.AddChild(Text(from, 15, Brand));
        thread.AddChild(Card(Text(G.T(def.Id + ".line"), 18, Ink, wrap: true), CodeBack, Border));
        if (chat.Answer is { } answered)
        {
            thread.AddChild(Text(G.T("desk.chat.you"), 15, Muted));
            thread.AddChild(Card(Text(G.T($"{def.Id}.option.{answered}"), 18, Ink, wrap: true),
                new("f2f6ff"), Brand));
            thread.AddChild(Text(from, 15, Brand));
            thread.AddChild(Card(Text(G.T($"{def.Id}.reply.{answered}"), 18, Ink, wrap: true),
                CodeBack, Border));
            // The lead note appears when the chosen option carries any effect that sets the lead
            // author.
            if (def.Options[answered].Then.Any(e => e.Type == StoryEffectType.SetLeadAuthor))
            {
                thread.AddChild(Text(G.T("desk.chat.lead"), 16, Good, wrap: true));
            }
        }
        else
        {
            thread.AddChild(Text(G.T("desk.chat.answer"), 15, Muted));
            for (var option = 0; option < def.Options.Count; option++)
            {
                var choice = option;
                // The cost is the negated credit change: an option with CleanCredits -20 costs 20
                // and is disabled while the player holds fewer than 20. Zero or positive changes
                // never disable the button.
                long cost = -def.Options[option].CleanCredits;
                var button = Action(G.T($"{def.Id}.option.{option}"), () =>
                {
                    G.Do(new AnswerChatCommand(choice));
                });
                button.Alignment = HorizontalAlignment.Left;
                button.Disabled = cost > 0 && G.State.Player.CleanCredits < cost;
                thread.AddChild(button);
            }
        }

        var scroll = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            SizeFlagsVertical = SizeFlags.ExpandFill,
        };
        thread.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        scroll.AddChild(thread);
        var holder = Card(scroll);
        holder.SizeFlagsVertical = SizeFlags.ExpandFill;
        right.AddChild(holder);
    }

    private void Work(string ticketId, Approach approach)
    {
        // The picked answer is sent only with the careful approach, then cleared so the next
        // ticket starts with no option selected.
        G.Do(new WorkTicketCommand(ticketId, approach, approach == Approach.Careful ? _answer : null));
        _answer = null;
    }

    private void GoHome()
    {
        // Stops if the first phase end is rejected.
        if (!G.Do(new EndPhaseCommand()).Ok)
        {
            return;
        }

        // After a successful end, a second phase end is sent only while a simulation still exists
        // and no game outcome has been reached.
        if (G.Sim != null && G.State.Outcome == GameOutcome.None)
        {
            G.Do(new EndPhaseCommand());
        }
    }

}
