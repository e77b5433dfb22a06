/*
 * Renders the contract board window. Rebuild clears the body, adds a header row with the player's
 * rank, standing progress and handle, then fills a scrolling list by calling Section once per
 * contract state in a fixed order. Each Section filters and sorts S.Contracts and turns each match
 * into a card through Card, which colours, disables or leaves out parts by the contract's state
 * and the player's standing. ArgsOf builds the translation arguments shared by titles, briefs and
 * objectives, and TitleOf exposes the same title text to other code. Card buttons either issue
 * commands through G.Do or edit G.PlannedRoute.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using Ralnoza.Core;
using Ralnoza.Core.Contracts;
using Ralnoza.Game.App;

namespace Ralnoza.Game.Os.Nox;

/// <summary>
/// Contract Board: public work offered to the player. Payout, client, standing requirement and
/// expiry on every card. docs/game-design/10-game-design.md.
///
/// Rebuild() wipes and regenerates the whole window from the current game state.
/// </summary>
public partial class BoardApp : NoxWindow
{
    protected override string TitleKey => "ui.board.title";

    protected override Vector2 DefaultSize => new(628, 464);

    protected override void Rebuild()
    {
        // Clearing first is what lets Rebuild run again and again without stacking duplicate rows;
        // Ui.Clear detaches each child before freeing it.
        Ui.Clear(Body);

        var standing = S.Player.Standing;
        // Names are the game's, not Godot's: a rank, a progress figure, not "25 / 50" on its own.
        var rank = G.T($"rank.{Core.Contracts.Standing.RankOf(standing)}");
        // When NextThreshold yields no int, only the bare standing is shown; with standing 25 and
        // a next threshold of 50 the text is "25 / 50".
        var next = Core.Contracts.Standing.NextThreshold(standing) is int n ? $"{standing} / {n}" : $"{standing}";
        Body.AddChild(Ui.Row(8,
            Ui.Text(rank, 16, Palette.Cyan),
            Ui.Text(G.T("ui.board.standing") + " " + next, 13, Palette.Dim),
            Ui.Spacer(),
            Ui.Text(G.T("ui.board.handle", ("handle", S.Player.Handle)), 13, Palette.Dim)));

        var (scroll, list) = Ui.ScrollList(10);
        Body.AddChild(scroll);

        // The order of these calls fixes the on-screen order, and a state with no contracts adds
        // nothing, not even its heading.
        Section(list, "ui.board.active", ContractState.Accepted);
        Section(list, "ui.board.offered", ContractState.Offered);
        Section(list, "ui.board.failed", ContractState.Failed);
        Section(list, "ui.board.done", ContractState.Completed);
    }

    private void Section(VBoxContainer list, string headingKey, ContractState state)
    {
        // Sorted by minimum standing, then payout, both ascending, so two cards needing 10 show
        // the 500 cr one before the 800 cr one. ToList materialises the query for the Count check
        // and the loop.
        var contracts = S.Contracts.Where(c => c.State == state).OrderBy(c => c.MinStanding).ThenBy(c => c.Payout)
            .ToList();
        if (contracts.Count == 0)
        {
            return;
        }

        var dim = state is ContractState.Completed or ContractState.Failed;
        list.AddChild(Ui.Heading(G.T(headingKey), 15,
            state == ContractState.Failed ? Palette.Danger : dim ? Palette.Dim : Palette.Cyan));
        foreach (var contract in contracts)
        {
            list.AddChild(Card(contract));
        }
    }

    /// <summary>
    /// A contract's display title, translated with the same arguments as its brief.
    /// </summary>
    public static string TitleOf(Core.Contracts.Contract contract)
        => GameRoot.Instance.T(contract.TitleKey ?? $"{contract.Id}.title", ArgsOf(contract));

    private static (string key, object value)[] ArgsOf(Core.Contracts.Contract contract)
    {
        var state = GameRoot.Instance.State;
        // The target host's name when the world knows the host, else its id.
        var args = new Dictionary<string, object?>
        {
            ["host"] = state.World.Hosts.TryGetValue(contract.TargetHostId, out var host) ? host.Name : contract.TargetHostId,
            ["file"] = contract.FileName,
        };
        // After the built-in keys, so a contract's own "host" or "file" overrides them.
        foreach (var (key, value) in contract.TextArgs)
        {
            args[key] = value;
        }
        // The null-forgiving cast lets a null value from TextArgs pass through as a null object
        // argument.
        return args.Select(a => (a.Key, (object)a.Value!)).ToArray();
    }

    private Control Card(Contract contract)
    {
        var client = S.World.Organisations.TryGetValue(contract.EmployerOrgId, out var org) ? org.Name : "";
        var dim = contract.State is ContractState.Completed or ContractState.Failed;
        // Only an offered contract can be blocked; the flag both reddens the standing requirement
        // and disables Accept.
        var blocked = contract.State == ContractState.Offered && S.Player.Standing < contract.MinStanding;
        var args = ArgsOf(contract);

        var title = Ui.Expand(Ui.Text(TitleOf(contract), 16, dim ? Palette.Dim : Colors.White));
        title.AddThemeFontOverride("font", Ui.DisplayBold);
        var payout = Ui.Text(Ui.Credits(contract.Payout), 15,
            dim ? Palette.Dim : contract.PaysClean ? Palette.Ok : Palette.Violet);

        var body = Ui.Col(6, Ui.Row(8, title, payout));
        // Completed and failed cards skip the brief and objective, keeping only the title, payout
        // and status row.
        if (!dim)
        {
            body.AddChild(Ui.Wrapped(G.T(contract.BriefKey ?? $"{contract.Id}.brief", args), 13, Palette.Text));
            // The objective key comes from the lowercased type name, so a type named Delete looks
            // up ui.board.objective.delete.
            body.AddChild(Ui.Wrapped(G.T($"ui.board.objective.{contract.Type.ToString().ToLowerInvariant()}", args),
                13, Palette.Cyan));
        }

        var status = Ui.Row(10,
            Ui.Text(G.T("ui.board.client", ("client", client)), 12, Palette.Dim),
            Ui.Text(G.T("ui.board.needs_standing", ("n", contract.MinStanding)), 12,
                blocked ? Palette.Danger : Palette.Faint));
        if (contract.PaysClean && !dim)
        {
            status.AddChild(Ui.Text(G.T("ui.board.clean_pay"), 12, Palette.Ok));
        }
        if (contract.State == ContractState.Offered && contract.ExpiresDay is int d)
        {
            // The warning colour marks an expiry day already reached, that is, ExpiresDay at or
            // before S.Clock.Day.
            status.AddChild(
                Ui.Text(G.T("ui.board.expires", ("day", d)), 12, d <= S.Clock.Day ? Palette.Warn : Palette.Faint));
        }
        status.AddChild(Ui.Spacer());

        // Copied into a local so the button lambdas capture just the id.
        var id = contract.Id;
        switch (contract.State)
        {
            case ContractState.Offered:
                var accept = Ui.Btn(G.T("ui.board.accept"), () => G.Do(new AcceptContractCommand(id)),
                    ButtonKind.Primary);
                accept.Disabled = blocked;
                status.AddChild(accept);
                break;
            case ContractState.Accepted:
                status.AddChild(Ui.Btn(G.T("ui.board.route"), () =>
                    {
                        // Route edits are ignored while S.Connection is set.
                        if (S.Connection is not null)
                        {
                            return;
                        }

                        // Remove then Add moves the target to the end without duplicating it, so a
                        // route of a, t, b becomes a, b, t.
                        G.PlannedRoute.Remove(contract.TargetHostId);
                        G.PlannedRoute.Add(contract.TargetHostId);
                        G.NotifyRouteChanged();
                    },
                    ButtonKind.Normal, G.T("ui.board.route.hint")));
                status.AddChild(Ui.Btn(G.T("ui.board.deliver"), () => G.Do(new CompleteContractCommand(id)),
                    ButtonKind.Primary));
                break;
        }
        body.AddChild(status);

        // Accepted cards get a half-alpha cyan border and failed cards a 0.4-alpha danger border;
        // every other state uses the plain line colour.
        var border = contract.State == ContractState.Accepted ? Palette.Alpha(Palette.Cyan, .5f)
            : contract.State == ContractState.Failed ? Palette.Alpha(Palette.Danger, .4f) : Palette.Line;

        return Ui.Card(body, border);
    }
}
