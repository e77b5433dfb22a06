/*
 * Rebuilds the market window from the simulation catalog and the current player and rig state. It
 * shows a wallet and standing header, then one scrolling list with software, hardware and, when
 * the player can use it, quantum processor access. Each offer row has a buy button that sends a
 * command through G.Do. A button is disabled when standing or credits fall short at the time of
 * the rebuild. Offers the player already holds are filtered out.
 */
using System.Linq;
using Godot;
using Ralnoza.Core;
using Ralnoza.Core.Rig;

namespace Ralnoza.Game.Os.Nox;

/// The shadow market: software, hardware and access time on a quantum processor.
/// Standing and credits decide what can be had.
public partial class MarketApp : NoxWindow
{
    protected override string TitleKey => "ui.market.title";
    protected override Vector2 DefaultSize => new(680f, 640f);

    protected override void Rebuild()
    {
        // Clearing first keeps a repeated rebuild from stacking a second copy of every row under
        // the old ones.
        Ui.Clear(Body);
        var c = G.Sim.Catalog;
        Body.AddChild(Ui.Row(14,
            Ui.Text(G.T("ui.wallet.clean"), 13, Palette.Dim),
            Ui.Text(Ui.Credits(S.Player.CleanCredits), 14, Palette.Ok),
            Ui.Text(G.T("ui.wallet.dirty"), 13, Palette.Dim),
            Ui.Text(Ui.Credits(S.Player.DirtyCredits), 14, Palette.Violet),
            Ui.Spacer(),
            Ui.Text(G.T("ui.board.standing"), 13, Palette.Dim),
            Ui.Text(S.Player.Standing.ToString(), 14, Palette.Cyan)));

        var (scroll, list) = Ui.ScrollList();
        Body.AddChild(scroll);

        list.AddChild(Ui.Heading(G.T("ui.market.software"), 15));
        list.AddChild(Ui.Wrapped(G.T("ui.market.software_hint"), 12, Palette.Faint));
        // Only tools not yet in the rig's software are listed, grouped by family and then ordered
        // by version within each family.
        foreach (var t in c.Tools.Values.Where(t => !S.Rig.Software.Contains(t.Id))
                     .OrderBy(t => t.Family).ThenBy(t => t.Version))
        {
            bool locked = S.Player.Standing < t.MinStanding;
            // Software may be paid from clean and dirty credits together, so 300 clean plus 200
            // dirty covers a price of 450.
            bool canAfford = S.Player.CleanCredits + S.Player.DirtyCredits >= t.Price;
            // The buy lambda captures only this local id rather than the whole tool.
            var id = t.Id;
            var name = Ui.Text(ToolsApp.ToolName(t), 14);
            name.CustomMinimumSize = new Vector2(150, 0);
            var desc = Ui.Expand(Ui.Text(G.T($"tool.{t.Family}.desc"), 12, Palette.Dim));
            desc.ClipText = true;
            // The description is clipped to fit the row, so the full text is repeated in the
            // tooltip. A Godot label ignores the mouse by default, so the next line sets Stop to
            // let hovering show the tooltip.
            desc.TooltipText = G.T($"tool.{t.Family}.desc");
            desc.MouseFilter = Control.MouseFilterEnum.Stop;
            var buy = Ui.Btn(Ui.Credits(t.Price), () => G.Do(new BuySoftwareCommand(id)), ButtonKind.Primary);
            buy.CustomMinimumSize = new Vector2(96, 0);
            buy.Disabled = locked || !canAfford;
            var buyRow = Ui.Row(10, name, desc);
            if (t.MinStanding > 0)
                buyRow.AddChild(Ui.Text(G.T("ui.board.needs_standing", ("n", t.MinStanding)), 11,
                    locked ? Palette.Danger : Palette.Faint));
            buyRow.AddChild(buy);
            list.AddChild(buyRow);
        }

        list.AddChild(new HSeparator());
        list.AddChild(Ui.Heading(G.T("ui.market.hardware"), 15));
        list.AddChild(Ui.Wrapped(G.T("ui.market.hardware_hint"), 12, Palette.Faint));
        // A part counts as owned if it is installed, in inventory or still in a pending delivery,
        // so a part already on its way is not offered again.
        var owned = S.Rig.Installed.Values.Concat(S.Rig.Inventory).Concat(S.Deliveries.Select(d => d.PartId)).ToHashSet();
        // Parts with a price of zero or less never appear for sale.
        foreach (var p in c.Parts.Values.Where(p => p.Price > 0 && !owned.Contains(p.Id))
                     .OrderBy(p => p.Slot).ThenBy(p => p.Tier))
        {
            var id = p.Id;
            bool locked = S.Player.Standing < p.MinStanding;
            var name = Ui.Text(G.T($"part.{p.Id}.name"), 14);
            name.CustomMinimumSize = new Vector2(210, 0);
            var buy = Ui.Btn(Ui.Credits(p.Price), () => G.Do(new BuyPartCommand(id)), ButtonKind.Primary);
            buy.CustomMinimumSize = new Vector2(96, 0);
            // Unlike software, hardware can only be bought with clean credits.
            buy.Disabled = locked || S.Player.CleanCredits < p.Price;
            var pRow = Ui.Row(10, name,
                Ui.Text(G.T($"slot.{p.Slot.ToString().ToLowerInvariant()}"), 12, Palette.Dim),
                Ui.Expand(Ui.Text(RigApp.Describe(p), 12, Palette.Cyan)));
            if (p.MinStanding > 0)
                pRow.AddChild(Ui.Text(G.T("ui.board.needs_standing", ("n", p.MinStanding)), 11,
                    locked ? Palette.Danger : Palette.Faint));
            pRow.AddChild(buy);
            list.AddChild(pRow);
        }

        int own = GameQueries.OwnQubits(S, c), have = GameQueries.RentedQubits(S);
        // Taking the larger of owned and rented qubits means only sizes above what the player can
        // already reach are offered.
        int top = System.Math.Max(own, have);
        // The access section shows only when the player already has qubits of their own or rented,
        // or owns a tool that submits jobs to a QPU (a key breaker or quantum cracker).
        if (top == 0 && !S.Rig.Software.Any(id => c.Tools.TryGetValue(id, out var t) && t.Kind is ToolKind.KeyBreaker or ToolKind.QuantumCracker))
            return;                                            // without the means to submit, no point in the trade
        list.AddChild(new HSeparator());
        list.AddChild(Ui.Heading(G.T("ui.market.qpu"), 15));
        list.AddChild(Ui.Wrapped(G.T("ui.market.qpu_hint"), 12, Palette.Faint));
        if (own > 0)
            list.AddChild(Ui.Text(G.T("ui.market.qpu_own", ("qubits", own)), 13, Palette.Ok));
        if (have > 0)
            list.AddChild(Ui.Text(G.T("ui.market.qpu_have", ("qubits", have)), 13, Palette.Ok));
        foreach (int qubits in Balance.QpuSizes.Where(q => q > top))
        {
            // The player pays only the step up from the current rental. If 32 qubits cost 1000 and
            // the rented 16 cost 400, the button shows 600.
            long price = GameQueries.QpuPrice(c, qubits) - GameQueries.QpuPrice(c, have);
            var name = Ui.Text(G.T("ui.market.qpu_size", ("qubits", qubits)), 14);
            name.CustomMinimumSize = new Vector2(210, 0);
            var buy = Ui.Btn(Ui.Credits(price), () => G.Do(new RentQpuCommand(qubits)), ButtonKind.Primary);
            buy.CustomMinimumSize = new Vector2(96, 0);
            // Rentals are paid from clean credits only, using the difference price computed above.
            buy.Disabled = S.Player.CleanCredits < price;
            list.AddChild(Ui.Row(10, name, Ui.Spacer(), buy));
        }
    }
}
