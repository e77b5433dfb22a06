/*
 * Draws the route window: a map view on top and a bottom row with three columns for the hop chain,
 * route stats and action buttons. _Ready builds those containers once, and Rebuild empties and
 * refills the three bottom columns from G.PlannedRoute and S.Connection. While the window is in
 * the tree, MarkDirty is subscribed to G.RouteChanged. The route can only be edited while
 * S.Connection is null, through the per-hop remove buttons, Clear and Connect. Each edit changes
 * G.PlannedRoute in place and then calls G.NotifyRouteChanged.
 */
using System;
using System.Collections.Generic;
using Godot;
using Ralnoza.Core;
using Ralnoza.Core.Net;
using Ralnoza.Core.Rig;
using Ralnoza.Core.Systems;
using Ralnoza.Core.World;

namespace Ralnoza.Game.Os.Nox;

/// <summary>
/// MAP — the connection route (NOX's main surface): the hop chain, stats, connect.
/// Top: the map. Bottom row: the chain, then stats + actions.
/// </summary>
public partial class MapApp : NoxWindow
{
    protected override string TitleKey => "ui.map.title";
    protected override Vector2 DefaultSize => new(1040, 540);

    private MapView _map = null!;
    private HFlowContainer _chain = null!;
    private VBoxContainer _stats = null!;
    private VBoxContainer _actions = null!;

    public override void _Ready()
    {
        base._Ready();
        _map = new MapView { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill };
        Body.AddChild(_map);

        _chain = new HFlowContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _chain.AddThemeConstantOverride("h_separation", 6);
        _chain.AddThemeConstantOverride("v_separation", 6);
        _stats = Ui.Col();
        _stats.CustomMinimumSize = new Vector2(190, 0);
        _actions = Ui.Col(6);
        _actions.CustomMinimumSize = new Vector2(170, 0);

        // The bottom row is 78 pixels tall at minimum, and the map view expands to fill the rest
        // of Body.
        var bottom = Ui.Row(16, _chain, _stats, _actions);
        bottom.CustomMinimumSize = new Vector2(0, 78);
        Body.AddChild(bottom);
    }

    public override void _EnterTree()
    {
        base._EnterTree();
        G.RouteChanged += MarkDirty;
    }

    public override void _ExitTree()
    {
        base._ExitTree();
        // Unsubscribing here stops the event from calling MarkDirty on a window that has left the
        // tree.
        G.RouteChanged -= MarkDirty;
    }

    protected override void Rebuild()
    {
        // The three columns are emptied first, because every child below is added again on each
        // rebuild.
        Ui.Clear(_chain);
        Ui.Clear(_stats);
        Ui.Clear(_actions);
        var route = G.PlannedRoute;
        var conn = S.Connection;
        var stats = RigStats.Compute(S.Rig, G.Sim.Catalog);

        if (route.Count == 0)
        {
            // Nothing plotted: the chain is empty — say what to do instead of
            // sitting silent while the player fumbles for the next step.
            var hint = Ui.Wrapped(G.T("ui.map.hint_empty"), 13, Palette.Dim);
            hint.CustomMinimumSize = new Vector2(520, 0);
            _chain.AddChild(hint);
        }
        else
        {
            // The player's own rig always leads the chain and has no remove button.
            _chain.AddChild(Chip("⌂", G.T("ui.map.your_rig"), Palette.Warn, null));
            for (int i = 0; i < route.Count; i++)
            {
                var host = S.World.Hosts[route[i]];
                bool isTarget = i == route.Count - 1;
                // The hop id is copied into a per-iteration local because the loop's i is shared
                // by every lambda and would read route.Count by the time a button is clicked.
                var id = route[i];
                // The remove action stays null while connected, so Chip shows no ✕ button and the
                // chain cannot be edited during a connection.
                Action? rm = conn == null ? () => { G.PlannedRoute.Remove(id); G.NotifyRouteChanged(); } : null;
                _chain.AddChild(Ui.Text("→", 14, Palette.Faint));
                _chain.AddChild(Chip(isTarget ? "◎" : (i + 1).ToString(), host.Name,
                    isTarget ? Palette.Violet : Palette.Cyan, rm));
            }
        }

        // The last host is the target, so relays are the other hops: 3 hosts give 2 relays, and an
        // empty route gives 0, not -1.
        int relays = Math.Max(0, route.Count - 1);
        _stats.AddChild(Stat(G.T("ui.map.relays"), $"{relays} / {stats.MaxRelays}",
            relays > stats.MaxRelays ? Palette.Danger : Palette.Text));
        if (route.Count > 0)
        {
            double buffer = TraceSystem.RouteBufferSeconds(S, G.Sim.Catalog, route);
            var bufRow = Stat(G.T("ui.map.buffer"), G.T("ui.seconds", ("s", buffer.ToString("0"))),
                buffer < 20 ? Palette.Warn : Palette.Ok);
            bufRow.TooltipText = G.T("ui.map.buffer_hint");
            _stats.AddChild(bufRow);
        }

        if (conn == null)
        {
            var go = Ui.Btn(G.T("ui.map.connect"),
                () => G.Do(new ConnectCommand(G.PlannedRoute.ToArray())), ButtonKind.Primary);
            go.Disabled = route.Count == 0;
            _actions.AddChild(go);
            var clear = Ui.Btn(G.T("ui.map.clear"), () => { G.PlannedRoute.Clear(); G.NotifyRouteChanged(); });
            clear.Disabled = route.Count == 0;
            _actions.AddChild(clear);
        }
        else
        {
            _stats.AddChild(Ui.Text(G.T("ui.map.connected"), 13, Palette.Ok));
            _actions.AddChild(Ui.Btn(G.T("ui.map.disconnect"),
                () => G.Do(new DisconnectCommand()), ButtonKind.Danger));
        }
    }

    private static Control Chip(string marker, string name, Color color, Action? remove)
    {
        var row = Ui.Row(6, Ui.Text(marker, 13, color), Ui.Text(name));
        if (remove != null)
        {
            var rm = Ui.Btn("✕", remove, ButtonKind.Ghost);
            rm.AddThemeFontSizeOverride("font_size", 11);
            row.AddChild(rm);
        }
        var panel = new PanelContainer();
        // The chip's border uses its marker colour at half opacity.
        panel.AddThemeStyleboxOverride("panel", Ui.Box(Palette.Bg2, Palette.Alpha(color, 0.5f), 1, 2, 5));
        panel.AddChild(row);
        return panel;
    }

    private static Control Stat(string name, string value, Color valueColor) =>
        Ui.Row(8, Ui.Text(name, 13, Palette.Dim), Ui.Spacer(), Ui.Text(value, 13, valueColor));
}
