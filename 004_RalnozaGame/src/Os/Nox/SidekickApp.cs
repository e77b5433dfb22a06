/*
 * Runs the sidekick chat window. Rebuild recreates every control from the fields below whenever
 * the window is marked dirty. Ask sends the player's message, game state and earlier turns to the
 * chosen AI provider, or to scripted rules when there is none, and awaits the reply. It logs the
 * reply and keeps any proposed shell lines. Run passes chosen lines through the shell interpreter,
 * hands resulting commands to the game, and drops each executed line from the proposals.
 */
namespace Ralnoza.Game.Os.Nox;

using System.Collections.Generic;
using System.Linq;
using Godot;
using Ralnoza.Ai.Sidekick;
using Ralnoza.Core;
using Ralnoza.Core.Tools;
using Ralnoza.Game.App;

/// <summary>MOTE, if the player owns him (sidekick:mote|mara — a tool, chapter 10).
/// He advises and proposes with one-click execution for real devices; without an
/// intelligence he stays guided and says so.</summary>
public partial class SidekickApp : NoxWindow
{
    /// <summary>
    /// Only completed exchanges land here, two turns per question (player, then MOTE), and a copy
    /// is sent back with every new question.
    /// </summary>
    private readonly List<SidekickTurn> _history = [];
    /// <summary>
    /// Display-only transcript: greeting, spoken hints, fallback warnings and executed shell lines
    /// also go here, never into _history.
    /// </summary>
    private readonly List<(string Who, string Text, Color Color)> _log = [];
    /// <summary>
    /// Replaced whole by each Ask; Run removes lines one by one as they execute.
    /// </summary>
    private List<string> _proposed = [];
    /// <summary>
    /// While true, Ask returns at once, and Rebuild disables the entry and both ask buttons.
    /// </summary>
    private bool _thinking;
    private bool _greeted;
    /// <summary>
    /// Keeps typed text across rebuilds, because Rebuild throws away the LineEdit and makes a new
    /// one each time.
    /// </summary>
    private string _draft = "";

    protected override string TitleKey => "ui.mote.title";
    protected override Vector2 DefaultSize => new(560, 600);

    private static AiHub Ai => GameRoot.Instance.Ai;

    public override void _EnterTree()
    {
        base._EnterTree();
        // Paired with the unsubscribe in _ExitTree so the hub's Changed event no longer reaches a
        // window that has left the tree.
        Ai.Changed += MarkDirty;
    }

    public override void _ExitTree()
    {
        base._ExitTree();
        Ai.Changed -= MarkDirty;
    }

    protected override void OnGameEvent(IGameEvent e)
    {
        if (e is SidekickSpoke spoke)
        {
            // Greeting first means the hello line comes before the first spoken hint, even if the
            // window was never rebuilt while owned.
            Greet();
            _log.Add(("MOTE", G.T(spoke.Key), Palette.Violet));
            MarkDirty();
        }
        else if (e is SoftwareBought)
        {
            MarkDirty();
        }
    }

    private void Greet()
    {
        if (_greeted)
        {
            return;
        }

        _greeted = true;
        _log.Add(("MOTE", G.T("ui.mote.hello"), Palette.Violet));
    }

    protected override void Rebuild()
    {
        Ui.Clear(Body);
        // Recomputed on every rebuild; a tier of zero or less means the sidekick is not owned.
        int tier = ToolLibrary.SidekickTier(S.Rig, G.Sim.Catalog);
        if (tier <= 0)
        {
            Body.AddChild(Ui.Wrapped(G.T("ui.mote.not_owned"), 14, Palette.Dim));
            // If the grandparent is not a NoxDesktop, the cast yields null and the click does
            // nothing.
            Body.AddChild(Ui.Btn(G.T("ui.mote.open_market"), () =>
                    ((GetParent().GetParent() as NoxDesktop))?.OpenWindow("market"),
                ButtonKind.Primary));
            return;
        }

        Greet();

        // Brain picker: auto / named provider / off.
        var brain = new OptionButton
        {
            FocusMode = Control.FocusModeEnum.None,
            TooltipText = G.T("ui.mote.brain.hint"),
        };
        // The OptionButton item indices follow this list's order, which lets ItemSelected map an
        // index straight back through choices.
        List<string> choices = ["auto", .. AiHub.ProviderIds, "off"];
        foreach (string choice in choices)
        {
            string label = G.T("ui.mote.brain." + choice);
            // The unavailable suffix is added only once detection has run.
            if (AiHub.ProviderIds.Contains(choice) && Ai.Detected && !Ai.IsAvailable(choice))
            {
                label += "  (" + G.T("ui.mote.unavailable") + ")";
            }

            brain.AddItem(label);
        }

        // An unknown current choice gives IndexOf -1, and Max clamps it to item 0, "auto".
        brain.Selected = Mathf.Max(0, choices.IndexOf(Ai.Choice));
        brain.ItemSelected += i => Ai.Choose(choices[(int)i]);

        string? current = Ai.CurrentId;
        string status = current == null
            ? G.T("ui.mote.status.rules")
            : G.T("ui.mote.status.model", ("provider", G.T("ui.mote.brain." + current)), ("calls", Ai.Calls));

        // Tiers above 2 share the tier-2 label, so a tier of 3 reads "ui.mote.tier.2".
        Body.AddChild(Ui.Row(8,
            Ui.Text(G.T("ui.mote.tier." + Mathf.Min(tier, 2)), 13, Palette.Violet),
            Ui.Spacer(),
            Ui.Text(G.T("ui.mote.brain"), 12, Palette.Dim),
            brain));
        Body.AddChild(Ui.Text(status, 12, Ai.CurrentId == null ? Palette.Faint : Palette.Cyan));

        var view = new RichTextLabel
        {
            BbcodeEnabled = false,
            ScrollFollowing = true,
            SelectionEnabled = true,
            FocusMode = Control.FocusModeEnum.None,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
        };
        view.AddThemeFontSizeOverride("normal_font_size", 14);
        foreach ((string who, string text, Color color) in _log)
        {
            view.PushColor(color);
            view.AddText(who + "  ");
            view.Pop();
            view.AddText(text + "\n\n");
        }

        if (_thinking)
        {
            view.PushColor(Palette.Dim);
            view.AddText(G.T("ui.mote.thinking") + "\n");
            view.Pop();
        }

        var viewBox = new PanelContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        viewBox.AddThemeStyleboxOverride("panel",
            Ui.Box(Palette.Bg0, Palette.Line, 1, 2, 10));
        viewBox.AddChild(view);
        Body.AddChild(viewBox);

        // Proposals: real shell commands, run one at a time or all together.
        if (_proposed.Count > 0)
        {
            var run = new HFlowContainer();
            run.AddThemeConstantOverride("h_separation", 6);
            run.AddThemeConstantOverride("v_separation", 6);
            foreach (string action in _proposed)
            {
                string line = action;
                run.AddChild(Ui.Btn("▶ " + line, () => Run(new[] { line }),
                    ButtonKind.Primary, G.T("ui.mote.run")));
            }

            if (_proposed.Count > 1)
            {
                // Passes a copy because Run removes entries from _proposed while looping, and
                // looping over the live list would then throw.
                run.AddChild(Ui.Btn(G.T("ui.mote.run_all"), () => Run([.. _proposed])));
            }

            Body.AddChild(run);
        }

        var entry = Ui.Expand(new LineEdit
        {
            PlaceholderText = G.T("ui.mote.placeholder"),
            Text = _draft,
            Editable = !_thinking,
        });
        entry.TextChanged += text => _draft = text;
        entry.TextSubmitted += Ask;

        var ask = Ui.Btn(G.T("ui.mote.ask"), () => Ask(_draft), ButtonKind.Primary);
        var what = Ui.Btn(G.T("ui.mote.what_now"), () => Ask(G.T("ui.mote.what_now.prompt")));
        ask.Disabled = what.Disabled = _thinking;

        Body.AddChild(Ui.Row(8, entry, ask, what));
    }

    /// <summary>Talks to the chosen brain (cloud/local) or the advisor's rules.</summary>
    public async void Ask(string message)
    {
        if (_thinking || string.IsNullOrWhiteSpace(message) || G.Sim == null)
        {
            return;
        }

        // Ask is public, so ownership is checked here as well as in Rebuild.
        int tier = ToolLibrary.SidekickTier(S.Rig, G.Sim.Catalog);
        if (tier <= 0)
        {
            return;
        }

        // Clearing the proposals before the await hides old buttons, and MarkDirty shows the
        // player's line plus the thinking note.
        _draft = "";
        _proposed = [];
        _log.Add((G.T("ui.mote.you"), message, Palette.Cyan));
        _thinking = true;
        MarkDirty();

        // Any language other than "de" is sent as English; the route and history are copied so
        // later changes don't alter the question.
        var question = new SidekickQuestion(message, S, G.Sim.Catalog, [.. G.PlannedRoute], tier,
            G.Language == "de" ? "German" : "English",
            "MOTE", G.Content.Loc("en").Format("shell.help"),
            [.. _history]);
        // Kept for comparison after the await, to tell whether a new simulation replaced this one.
        Simulation forCaller = G.Sim;
        SidekickReply reply = await new SidekickService(Ai.Current).AskAsync(question);
        if (!IsInstanceValid(this) || !ReferenceEquals(G.Sim, forCaller))
        {
            return; // The run moved on while we waited.
        }

        // Model text wins; without it, the scripted key is translated.
        string text = reply.Text ?? G.T(reply.Scripted);
        // A model error still yields a reply, so the warning is logged just before the fallback
        // text.
        if (reply.ModelError != null)
        {
            _log.Add(("", G.T("ui.mote.fallback", ("error", reply.ModelError)), Palette.Warn));
        }

        _log.Add(("MOTE", text, Palette.Violet));
        _history.Add(new SidekickTurn(true, message));
        _history.Add(new SidekickTurn(false, text));
        _proposed = reply.Actions.ToList();
        _thinking = false;
        MarkDirty();
    }

    /// <summary>Executes shell lines through the one real shell pipeline.</summary>
    private void Run(IReadOnlyList<string> lines)
    {
        foreach (string line in lines)
        {
            // The interpreter edits the live route list, so this snapshot is the only way to see
            // whether it changed.
            var before = G.PlannedRoute.ToList();
            var result = Ralnoza.Core.Shell.ShellInterpreter.Run(
                line, S, G.Sim!.Catalog, G.PlannedRoute);
            if (!before.SequenceEqual(G.PlannedRoute))
            {
                G.NotifyRouteChanged();
            }

            _log.Add(("›", line, Palette.Dim));
            // Removes only the first matching entry if a line was proposed twice.
            _proposed.Remove(line);
            // A line that yields no command counts as done. If the game rejects a command, the
            // rest of the batch is skipped, and that line is already logged and removed.
            if (result.Command != null && !G.Do(result.Command).Ok)
            {
                break; // The mission rejected it; stop the batch there.
            }
        }

        MarkDirty();
    }
}
