/*
 * Keeps player heat between 0 and 100 and escalates through stages as it rises. Add scales gains,
 * clamps the result and emits the change. It then raises HeatStage past each threshold crossed,
 * firing that stage's consequence once. The stage drops only after heat falls more than
 * HeatStageRearm below a threshold, so a stage can fire again only after a real drop. Stage 1
 * sends mail, stage 2 levies a fine, stage 3 is a raid, and any later stage ends the game.
 */
namespace Ralnoza.Core.Systems;

using Ralnoza.Core.Loc;

/// <summary>Heat accounting and the enforcer's slow walk up to your door.</summary>
internal static class HeatSystem
{
    /// <summary>The one signature on the enforcement mail.</summary>
    public const string InvestigatorName = "Det. S. Reyes · MCCU";

    public static void Add(SimContext ctx, double amount, string reasonKey)
    {
        var p = ctx.State.Player;
        // Only gains are scaled; reductions apply at face value.
        if (amount > 0) amount *= ctx.Balance.HeatGainFactor;
        var before = p.Heat;
        var after = Math.Clamp(before + amount, 0, 100);
        // When clamping leaves heat unchanged, no event is sent and no stage logic runs.
        if (after == before) return;
        p.Heat = after;
        ctx.Emit(new HeatChanged(before, after, reasonKey));

        var thresholds = Balance.HeatThresholds;
        // HeatStage counts thresholds crossed. With thresholds 30, 60, 90 and heat jumping from 20
        // to 65, stages 1 and 2 both fire, in order.
        while (p.HeatStage < thresholds.Count && after >= thresholds[p.HeatStage])
        {
            p.HeatStage++;
            Trigger(ctx, p.HeatStage);
            // Stops escalating once a stage has ended the game.
            if (ctx.State.Outcome != GameOutcome.None) return;
        }
        // With rearm 10 and the stage-2 threshold at 60, stage 2 is kept until heat drops below
        // 50.
        while (p.HeatStage > 0 && after < thresholds[p.HeatStage - 1] - ctx.Balance.HeatStageRearm)
            p.HeatStage--;
    }

    private static void Trigger(SimContext ctx, int stage)
    {
        var s = ctx.State;
        ctx.Emit(new HeatStageReached(stage));
        switch (stage)
        {
            case 1:
                Mail(ctx, stage);
                break;
            case 2:
            {
                // The fine is capped at clean credits so the balance never goes negative; dirty
                // credits are never touched.
                var fine = Math.Min(s.Player.CleanCredits, ctx.Balance.HeatFine);
                s.Player.CleanCredits -= fine;
                ctx.Emit(new FinePaid(fine));
                ctx.Emit(new CreditsChanged(s.Player.CleanCredits, s.Player.DirtyCredits));
                Mail(ctx, stage, ("amount", fine));
                break;
            }
            case 3:
            {
                // the raid: your gear is evidence, running decrypters are stopped
                var items = s.Rig.Inventory.Count + s.Deliveries.Count;
                // Counts are taken before clearing, so EvidenceSeized reports what was lost.
                var files = s.Rig.Files.Count;
                s.Rig.Inventory.Clear();
                s.Deliveries.Clear();      // paid-for parts, equipment on its way — gone
                s.Rig.Files.Clear();       // and the files stored on the rig
                // Only decrypters are stopped. The catalog indexer expects each running tool's id
                // to be in the catalog.
                foreach (var t in s.RunningTools.Where(t => ctx.Catalog.Tools[t.ToolId].Kind == ToolKind.Decrypter).ToList())
                {
                    s.RunningTools.Remove(t);
                    ctx.Emit(new ToolStopped(t.Id, t.ToolId));
                }
                ctx.Emit(new EvidenceSeized(items, files));
                ContractSystem.CheckFeasibility(ctx);
                Mail(ctx, stage);
                break;
            }
            default:
                // Outcome is set first, because Add checks it to stop the escalation loop.
                s.Outcome = GameOutcome.Busted;
                if (s.Connection != null) ConnectionSystem.Disconnect(ctx, CloseReason.Traced);
                ctx.Emit(new GameEnded(GameOutcome.Busted));
                break;
        }
    }

    /// <summary>
    /// Mail keys are built from the stage number, so stages 1 to 3 each need matching subject and
    /// body keys.
    /// </summary>
    private static void Mail(SimContext ctx, int stage, params (string, object)[] args) =>
        MailSystem.Send(ctx, InvestigatorName, $"mail.reyes.stage{stage}.subject", $"mail.reyes.stage{stage}.body", args);
}
