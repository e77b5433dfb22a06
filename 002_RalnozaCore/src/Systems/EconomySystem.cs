/*
 * Handles the player's money and rig: buying parts and software, installing parts, laundering
 * dirty credits, deleting rig files, and saving or deleting scripts, plus two day-boundary hooks.
 * Command handlers return null on success or an error from SimContext.Err, and they check their
 * preconditions before changing any state. A bought part becomes a Delivery that EndOfWorkDay
 * moves into inventory. A laundering job holds dirty credits until Overnight pays them out as
 * clean credits minus a fee. Each credit change is followed by EmitCredits, so listeners always
 * get both balances together.
 */
namespace Ralnoza.Core.Systems;

using Ralnoza.Core.Economy;
using Ralnoza.Core.Loc;
using Ralnoza.Core.Rig;
using Ralnoza.Core.Tools;
using Ralnoza.Core.World;

/// <summary>World market, money laundering and the rig filesystem.</summary>
internal static class EconomySystem
{
    /// <summary>
    /// Reports both balances in one event, so callers emit it after changing either kind of credit.
    /// </summary>
    private static void EmitCredits(SimContext ctx) =>
        ctx.Emit(new CreditsChanged(ctx.State.Player.CleanCredits, ctx.State.Player.DirtyCredits));

    // -- world market -------------------------------------------------

    public static LocText? BuyPart(SimContext ctx, BuyPartCommand cmd)
    {
        var s = ctx.State;
        if (!ctx.Catalog.Parts.TryGetValue(cmd.PartId, out var part)) return SimContext.Err("error.shop.unknown_item");
        if (s.Player.Standing < part.MinStanding) return SimContext.Err("error.shop.standing", ("standing", part.MinStanding));
        // Parts are paid only from clean credits, unlike software, which spends dirty credits
        // first.
        if (s.Player.CleanCredits < part.Price) return SimContext.Err("error.shop.clean_funds", ("price", part.Price));
        s.Player.CleanCredits -= part.Price;
        // The part is paid for now but arrives later: ordered on day 5 with DeliveryDays 2, it
        // arrives on day 7, and EndOfWorkDay on day 7 moves it into inventory.
        var delivery = new Delivery { PartId = part.Id, ArrivesDay = s.Clock.Day + ctx.Balance.DeliveryDays };
        s.Deliveries.Add(delivery);
        ctx.Emit(new PartOrdered(part.Id, delivery.ArrivesDay));
        EmitCredits(ctx);
        return null;
    }

    // -- rig management -----------------------------------------------

    public static LocText? InstallPart(SimContext ctx, InstallPartCommand cmd)
    {
        var s = ctx.State;
        // The part must be in inventory and also known to the catalog; either failure gives the
        // same error.
        if (!s.Rig.Inventory.Contains(cmd.PartId) || !ctx.Catalog.Parts.TryGetValue(cmd.PartId, out var part))
            return SimContext.Err("error.rig.part_not_owned");
        // Hardware can't be swapped while a connection is open or any tool is running.
        if (s.Connection != null || s.RunningTools.Count > 0) return SimContext.Err("error.rig.busy");

        s.Rig.Inventory.Remove(part.Id);
        // previous is null when the slot was empty; otherwise the displaced part goes back to
        // inventory, so a swap never loses a part.
        s.Rig.Installed.TryGetValue(part.Slot, out var previous);
        if (previous != null) s.Rig.Inventory.Add(previous);
        s.Rig.Installed[part.Slot] = part.Id;
        if (part.Slot is RigSlot.Gpu or RigSlot.Cpu or RigSlot.Memory)
            s.Player.AbandonedCracks.Clear(); // resuming a half-finished crack is hardware + ice, not memory
        ctx.Emit(new PartInstalled(part.Id, previous));
        return null;
    }

    /// <summary>
    /// Repeats BuySoftware's ownership, standing and combined-funds checks without the catalog
    /// lookup; BuySoftware doesn't call this, so the two must change together.
    /// </summary>
    public static bool CanBuy(GameState s, ToolDef tool) =>
        !s.Rig.Software.Contains(tool.Id) && s.Player.Standing >= tool.MinStanding && s.Player.DirtyCredits + s.Player.CleanCredits >= tool.Price;

    public static LocText? BuySoftware(SimContext ctx, BuySoftwareCommand cmd)
    {
        var s = ctx.State;
        if (!ctx.Catalog.Tools.TryGetValue(cmd.ToolId, out var tool)) return SimContext.Err("error.shop.unknown_item");
        if (s.Rig.Software.Contains(tool.Id)) return SimContext.Err("error.shop.already_owned");
        if (s.Player.Standing < tool.MinStanding) return SimContext.Err("error.shop.standing", ("standing", tool.MinStanding));
        if (s.Player.DirtyCredits + s.Player.CleanCredits < tool.Price) return SimContext.Err("error.shop.funds", ("price", tool.Price));

        // dirty money changes hands without paper
        var dirtyUsed = Math.Min(s.Player.DirtyCredits, tool.Price);
        // Dirty credits are spent first. With price 500, dirty 300 and clean 400, dirty drops to 0
        // and clean to 200; clean can't go negative because the funds check covered the sum.
        s.Player.DirtyCredits -= dirtyUsed;
        s.Player.CleanCredits -= tool.Price - dirtyUsed;
        s.Rig.Software.Add(tool.Id);
        if (tool.Kind is ToolKind.BruteCracker or ToolKind.MonitorBypass)
            s.Player.AbandonedCracks.Clear(); // resuming a half-finished crack is hardware + ice, not memory
        ctx.Emit(new SoftwareBought(tool.Id));
        EmitCredits(ctx);
        return null;
    }

    public static LocText? StartLaundering(SimContext ctx, StartLaunderingCommand cmd)
    {
        var s = ctx.State;
        // Zero, negative, or more than the dirty balance is rejected; the credits leave the dirty
        // balance at once and are held in the job.
        if (cmd.Amount <= 0 || cmd.Amount > s.Player.DirtyCredits) return SimContext.Err("error.launder.amount");

        s.Player.DirtyCredits -= cmd.Amount;
        // Invoices wait InvoiceDays; the mixer is always ready the next day, so starting on day 10
        // gives ReadyDay 11.
        var ready = s.Clock.Day + (cmd.Method == LaunderingMethod.Invoices ? ctx.Balance.InvoiceDays : 1);
        s.LaunderingJobs.Add(new LaunderingJob { Amount = cmd.Amount, Method = cmd.Method, ReadyDay = ready });
        ctx.Emit(new LaunderingStarted(cmd.Amount, cmd.Method, ready));
        EmitCredits(ctx);

        // Only the mixer raises heat, in proportion to the amount: 2500 credits adds 2.5 ×
        // MixerHeatPerThousand, which HeatSystem then scales by HeatGainFactor.
        if (cmd.Method == LaunderingMethod.Mixer)
            HeatSystem.Add(ctx, cmd.Amount / 1000.0 * ctx.Balance.MixerHeatPerThousand, "heat.reason.mixer");
        return null;
    }

    public static LocText? DeleteRigFile(SimContext ctx, DeleteRigFileCommand cmd)
    {
        // Names match case-insensitively, and only the first match is removed.
        var file = ctx.State.Rig.Files.FirstOrDefault(f => string.Equals(f.Name, cmd.Name, StringComparison.OrdinalIgnoreCase));
        if (file == null) return SimContext.Err("error.rig.no_such_file");
        ctx.State.Rig.Files.Remove(file);
        ctx.Emit(new FileDeleted("rig.player", file.Name));
        ContractSystem.CheckFeasibility(ctx); // the rootkit you meant to deploy may be gone now
        return null;
    }

    // -- scripts -------------------------------------------------------

    public static LocText? SaveScript(SimContext ctx, SaveScriptCommand cmd)
    {
        var rig = ctx.State.Rig;
        // A null name counts as empty; surrounding whitespace is trimmed, so an all-blank name
        // fails the check below.
        var name = (cmd.Name ?? "").Trim();
        // A valid name has 1 to 40 characters, each an ASCII letter, a digit, '.', '_' or '-'.
        var nameOk = name.Length is > 0 and <= 40 && name.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '_' or '-');
        if (!nameOk) return SimContext.Err("error.script.name");
        // A null source is stored as an empty string; the 20,000 limit counts characters.
        if ((cmd.Source ?? "").Length > 20_000) return SimContext.Err("error.script.too_long");

        // A case-insensitive match overwrites the source in place: saving "Run.sh" over "run.sh"
        // keeps the stored name "run.sh", but the event carries "Run.sh".
        var existing = rig.Scripts.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        if (existing == null)
        {
            // The limit of 30 applies only to new names; overwriting an existing script still
            // works at the cap.
            if (rig.Scripts.Count >= 30) return SimContext.Err("error.script.limit");
            rig.Scripts.Add(new ScriptFile { Name = name, Source = cmd.Source ?? "" });
        }
        else
        {
            existing.Source = cmd.Source ?? "";
        }
        ctx.Emit(new ScriptSaved(name));
        return null;
    }

    public static LocText? DeleteScript(SimContext ctx, DeleteScriptCommand cmd)
    {
        var rig = ctx.State.Rig;
        var script = rig.Scripts.FirstOrDefault(s => string.Equals(s.Name, cmd.Name, StringComparison.OrdinalIgnoreCase));
        if (script == null) return SimContext.Err("error.script.unknown");
        rig.Scripts.Remove(script);
        ctx.Emit(new ScriptDeleted(script.Name));
        return null;
    }

    // -- day rollover --------------------------------------------------

    /// <summary>End of an office day: arriving parts land in inventory (where a raid can seize them).</summary>
    public static void EndOfWorkDay(SimContext ctx)
    {
        var s = ctx.State;
        // The snapshot lets the loop remove from Deliveries; "<=" also picks up deliveries whose
        // day has already passed.
        foreach (var d in s.Deliveries.Where(d => d.ArrivesDay <= s.Clock.Day).ToList())
        {
            s.Deliveries.Remove(d);
            s.Rig.Inventory.Add(d.PartId);
            ctx.Emit(new PartDelivered(d.PartId));
        }
    }

    // -- overnight: laundering completes -------------------------------

    public static void Overnight(SimContext ctx, int newDay)
    {
        var s = ctx.State;
        // Jobs due on or before the new day complete, so a job still pays out if its day was
        // skipped.
        foreach (var job in s.LaunderingJobs.Where(j => j.ReadyDay <= newDay).ToList())
        {
            s.LaunderingJobs.Remove(job);
            var fee = job.Method == LaunderingMethod.Invoices ? ctx.Balance.InvoiceFee : ctx.Balance.MixerFee;
            // The fee is rounded up: 1001 credits at a fee of 0.1 loses 101 and pays out 900
            // clean.
            var clean = job.Amount - (long)Math.Ceiling(job.Amount * fee);
            s.Player.CleanCredits += clean;
            ctx.Emit(new LaunderingCompleted(job.Amount, clean));
            // A credits event is sent for each completed job, not once per night.
            EmitCredits(ctx);
        }
    }
}
