/*
 * Rebuilds the whole toolkit window on each Rebuild call. The window shows memory use against rig
 * capacity, a card for each running tool with a stop button, a start button for the best owned
 * trace tracker when that exact tool isn't running, and a sorted list of installed software. Stop
 * and start go through G.Do as commands. _bars ties each run id to its progress bar. This lets
 * Tick refresh progress between rebuilds, and the map is cleared together with Body.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using Ralnoza.Core;
using Ralnoza.Core.Rig;
using Ralnoza.Core.Tools;
using Ralnoza.Game.App;

namespace Ralnoza.Game.Os.Nox;

/// <summary>
/// The toolkit, as a window: what's installed, what's running, what a version costs
/// to hold in memory, and a quick start for the best owned tracker.
/// </summary>
public partial class ToolsApp : NoxWindow
{
    protected override string TitleKey => "ui.tools.title";
    protected override Vector2 DefaultSize => new(400, 464);

    /// <summary>
    /// Filled by Rebuild and read by Tick; the key is the running instance's Id, not the tool id.
    /// </summary>
    private readonly Dictionary<long, ProgressBar> _bars = new();

    protected override void Rebuild()
    {
        Ui.Clear(Body);
        _bars.Clear();
        var catalog = G.Sim.Catalog;
        var rig = RigStats.Compute(S.Rig, catalog);

        // Memory in use against the rig's total.
        double used = ToolLibrary.UsedMemoryGb(S, catalog);
        // The bar turns to the warning color above 85% use. Example: on a 16 GB rig, 14 GB used is
        // more than 13.6, so it shows Warn.
        var mem = Ui.Bar(used > rig.MemoryGb * 0.85 ? Palette.Warn : Palette.Violet);
        mem.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        // The bar takes a fraction of the total; a rig with zero memory shows 0 instead of
        // dividing by zero.
        mem.Value = rig.MemoryGb > 0 ? used / rig.MemoryGb : 0;
        Body.AddChild(Ui.Row(8, Ui.Text(G.T("ui.tools.memory"), 13, Palette.Dim),
            mem, Ui.Text($"{used:0.#} / {rig.MemoryGb:0.#} GB")));

        Body.AddChild(Ui.Heading(G.T("ui.tools.running")));
        if (S.RunningTools.Count == 0)
            Body.AddChild(Ui.Text(G.T("ui.tools.idle"), 13, Palette.Faint));

        foreach (var t in S.RunningTools)
        {
            var def = catalog.Tools[t.ToolId];
            var name = Ui.Expand(Ui.Text(
                ToolName(def) + (t.Arg == null ? "" : "  →  " + t.Arg), 13));
            name.ClipText = true;
            // The stop button's closure captures this run id.
            long runId = t.Id;
            var row = Ui.Row(8, name);
            if (t.State == ToolRunState.Holding)
                row.AddChild(Ui.Text(G.T("ui.tools.holding"), 11, Palette.Ok));
            row.AddChild(Ui.Btn("■", () => G.Do(new StopToolCommand(runId)),
                ButtonKind.Ghost, G.T("ui.tools.stop")));

            // Thinner bar, green while holding, cyan otherwise; its initial value is set here and
            // later updates come from Tick.
            var bar = Ui.Bar(t.State == ToolRunState.Holding ? Palette.Ok : Palette.Cyan, 6);
            bar.Value = t.Progress;
            _bars[t.Id] = bar;
            Body.AddChild(Ui.Card(Ui.Col(4, row, bar)));
        }

        Body.AddChild(new HSeparator());
        Body.AddChild(Ui.Heading(G.T("ui.tools.installed")));
        var tracker = ToolLibrary.BestOwned(S.Rig, catalog, ToolKind.TraceTracker);
        // The button is offered only when no running instance has that exact tool id.
        if (tracker != null && S.RunningTools.All(t => t.ToolId != tracker.Id))
            Body.AddChild(Ui.Btn(
                G.T("ui.tools.start", ("tool", ToolName(tracker))),
                () => G.Do(new StartToolCommand(tracker.Id)), ButtonKind.Normal, G.T("tool.tripwire.desc")));

        var (scroll, list) = Ui.ScrollList();
        Body.AddChild(scroll);
        // Installed ids missing from the catalog become null and are dropped by OfType; the rest
        // are sorted by kind, then version.
        foreach (var def in S.Rig.Software.Select(id => catalog.Tools.GetValueOrDefault(id))
                 .OfType<ToolDef>().OrderBy(d => d.Kind).ThenBy(d => d.Version))
        {
            var row = Ui.Row(8,
                Ui.Expand(Ui.Text(ToolName(def), 13)),
                Ui.Text(G.T($"toolkind.{def.Kind.ToString().ToLowerInvariant()}"), 12, Palette.Dim),
                Ui.Text($"{def.MemoryGb:0.#} GB", 12, Palette.Faint));
            // The tooltip is per family, so every version of a tool shows the same description.
            row.TooltipText = G.T($"tool.{def.Family}.desc");
            list.AddChild(row);
        }
    }

    protected override void Tick(double delta)
    {
        // Bars whose run has ended keep their last value until the next Rebuild removes them.
        foreach (var (runId, bar) in _bars)
        {
            var t = S.RunningTools.FirstOrDefault(t => t.Id == runId);
            if (t != null) bar.Value = t.Progress;
        }
    }

    /// <summary>A version's display name - the family's name plus its version number.</summary>
    public static string ToolName(ToolDef def) =>
        $"{GameRootText($"tool.{def.Family}.name")} v{def.Version}";

    /// <summary>
    /// Static members have no instance G, so text is resolved through GameRoot.Instance; for
    /// example, family "x" version 3 becomes the localized "tool.x.name" followed by " v3".
    /// </summary>
    private static string GameRootText(string key) => GameRoot.Instance.T(key);
}
