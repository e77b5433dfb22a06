using Ralnoza.Core.Contracts;
using Ralnoza.Core.Loc;
using Ralnoza.Core.Rig;
using Ralnoza.Core.World;

namespace Ralnoza.Core.Systems;

/// <summary>
/// Contract lifecycle (`design/spec/05_contracts.md`): acceptance, delivery, payment,
/// expiry, and the feasibility check that turns a contract with no possible solution into
/// a failure (spec §"Feasibility").
/// </summary>
internal static class ContractSystem
{
    /// <summary>How long a completed contract stays on the terminal list (spec §"Offering").</summary>
    private const int KeepCompletedDays = 5;

    /// <summary>Take a board offer — no money changes hands yet.</summary>
    public static LocText Accept(SimContext ctx, AcceptContractCommand cmd)
    {
        var state = ctx.State;
        var contract = state.Contracts.FirstOrDefault(c => c.Id == cmd.ContractId);
        if (contract is null || contract.State != ContractState.Offered)
            return SimContext.Err("error.contract.unavailable");
        if (state.Player.Standing < contract.MinStanding)
            return SimContext.Err("error.contract.standing", ("standing", contract.MinStanding));
        if (contract.Payload is { } payload)
        {
            var stats = RigStats.Compute(state.Rig, ctx.Catalog);
            // The payload must fit in the rig's free storage before it is copied in, or the whole
            // acceptance is refused with nothing changed.
            if (ToolSystem.UsedStorageMb(state.Rig) + payload.SizeMb > stats.StorageMb)
                return SimContext.Err("error.rig.storage_full");
            state.Rig.Files.Add(payload.Clone());
        }
        contract.State = ContractState.Accepted;
        // Clearing the expiry keeps the nightly lapse from removing an accepted job.
        contract.ExpiresDay = null;
        // Taking the job reveals its target host to the player.
        state.Player.KnownHosts.Add(contract.TargetHostId);
        ctx.Emit(new ContractAccepted(contract.Id));
        return null;
    }

    /// <summary>Deliver a finished job and collect the credits.</summary>
    public static LocText Complete(SimContext ctx, CompleteContractCommand cmd)
    {
        var state = ctx.State;
        var contract = state.Contracts.FirstOrDefault(c => c.Id == cmd.ContractId);
        if (contract is null || contract.State != ContractState.Accepted)
            return SimContext.Err("error.contract.unavailable");
        var host = state.World.Hosts[contract.TargetHostId];
        // Every outcome other than not-done or still-encrypted counts as delivered.
        switch (Progress(state, contract))
        {
            case ContractProgress.NotDone:
                return SimContext.Err("error.contract.incomplete");
            case ContractProgress.StillEncrypted:
                return SimContext.Err("error.contract.still_encrypted");
        }
        if (contract.Type == ContractType.StealFile)
            state.Rig.Files.Remove(Loot(state, contract)!); // completion verified the copy exists
        else if (contract.Type == ContractType.PlantFile)
            state.Rig.Files.RemoveAll(f => f.OriginHostId is null
                && string.Equals(f.Name, contract.FileName, StringComparison.OrdinalIgnoreCase)); // the delivered package stays put
        contract.State = ContractState.Completed;
        contract.CompletedDay = state.Clock.Day;
        if (contract.PaysClean) state.Player.CleanCredits += contract.Payout;
        else state.Player.DirtyCredits += contract.Payout;
        state.Player.Standing += contract.StandingReward;
        // Alignment stays in the range -100 to 100.
        state.Player.Alignment = Math.Clamp(state.Player.Alignment + contract.AlignmentDelta, -100, 100);
        ctx.Emit(new ContractCompleted(contract.Id, contract.Payout));
        ctx.Emit(new CreditsChanged(state.Player.CleanCredits, state.Player.DirtyCredits));
        if (contract.HeatRelief > 0) HeatSystem.Add(ctx, -contract.HeatRelief, "heat.reason.legal_work");
        if (contract.FollowUpMailKey is { } mail)
        {
            var sender = contract.FollowUpSender
                ?? (state.World.Organisations.TryGetValue(contract.EmployerOrgId, out var org) ? org.Name : contract.EmployerOrgId);
            MailSystem.Send(ctx, sender, mail + ".subject", mail + ".body");
        }
        return null;
    }

    /// <summary>The copy of the contract's target file in the rig, if it has been taken.</summary>
    private static FileEntry? Loot(GameState s, Contract contract) => s.Rig.Files.FirstOrDefault(
        f => f.OriginHostId == contract.TargetHostId
        && string.Equals(f.Name, contract.FileName, StringComparison.OrdinalIgnoreCase));

    /// <summary>Whether the contract's state has been reached (spec §"Completion and payment").</summary>
    public static ContractProgress Progress(GameState s, Contract contract)
    {
        // A missing target host can never be completed.
        if (!s.World.Hosts.TryGetValue(contract.TargetHostId, out var host)) return ContractProgress.NotDone;
        switch (contract.Type)
        {
            case ContractType.StealFile:
            {
                var loot = Loot(s, contract);
                // A stolen copy that is still encrypted blocks payment until it is decrypted.
                return loot is null ? ContractProgress.NotDone : loot.EncryptionLevel > 0 ? ContractProgress.StillEncrypted : ContractProgress.Done;
            }
            case ContractType.DeleteFile:
                return host.FindFile(contract.FileName) is null ? ContractProgress.Done : ContractProgress.NotDone;
            case ContractType.PlantFile:
                return host.FindFile(contract.FileName) is not null ? ContractProgress.Done : ContractProgress.NotDone;
            case ContractType.AlterRecord:
                return contract.RecordId is not null
                    && host.FindRecord(contract.RecordId)?.Value == contract.RequiredValue
                    ? ContractProgress.Done : ContractProgress.NotDone;
            case ContractType.Audit:
                return ConnectionSystem.HasAdmin(s, host) ? ContractProgress.Done : ContractProgress.NotDone;
        }
        return ContractProgress.NotDone;
    }

    /// <summary>
    /// Fail accepted jobs whose work is no longer possible; withdraw offers that were never
    /// possible. A steal job dies once its file is gone from the host and no copy of it is
    /// in the rig.
    /// </summary>
    public static void CheckFeasibility(SimContext ctx)
    {
        var state = ctx.State;
        foreach (var contract in state.Contracts.Where(
                     c => c.State is ContractState.Offered or ContractState.Accepted).ToList())
        {
            // Contracts whose host has gone are skipped rather than failed or withdrawn.
            if (!state.World.Hosts.TryGetValue(contract.TargetHostId, out var host)) continue;
            var fileStillThere = host.FindFile(contract.FileName) is not null;
            var accepted = contract.State == ContractState.Accepted;
            var stillPossible = contract.Type switch
            {
                ContractType.StealFile =>
                    fileStillThere || state.Rig.Files.Any(f => f.OriginHostId == contract.TargetHostId
                        && string.Equals(f.Name, contract.FileName, StringComparison.OrdinalIgnoreCase)),
                ContractType.PlantFile => !accepted || fileStillThere || state.Rig.Files.Any(
                    f => string.Equals(f.Name, contract.FileName, StringComparison.OrdinalIgnoreCase)),
                ContractType.AlterRecord => contract.RecordId is not null
                    && host.FindRecord(contract.RecordId) is not null,
                ContractType.DeleteFile => accepted || fileStillThere,
                _ => true, // audit
            };
            if (stillPossible) continue;
            if (accepted)
            {
                contract.State = ContractState.Failed;
                contract.CompletedDay = state.Clock.Day;
                // Standing cannot go below zero.
                state.Player.Standing = Math.Max(0, state.Player.Standing - 1);
                ctx.Emit(new ContractFailed(contract.Id));
            }
            else
            {
                state.Contracts.Remove(contract);
                ctx.Emit(new ContractExpired(contract.Id));
            }
        }
    }

    /// <summary>
    /// The nightly board refresh (`spec/05_contracts.md` §"Offering"): lapse stale offers,
    /// forget finished contracts past their linger, fail or withdraw the newly infeasible,
    /// and top the board back up — one <see cref="ContractsOffered"/> notice for however
    /// many came.
    /// </summary>
    public static void NightlyBoard(SimContext ctx)
    {
        var state = ctx.State;
        foreach (var contract in state.Contracts.ToList())
        {
            // An offer made on day 10 lapses at the refresh on day 14.
            if (contract.State == ContractState.Offered && contract.ExpiresDay is { } expires && expires < state.Clock.Day)
            {
                state.Contracts.Remove(contract);
                ctx.Emit(new ContractExpired(contract.Id));
            }
            else if (contract.State is ContractState.Completed or ContractState.Failed
                && contract.TitleKey is not null && contract.CompletedDay is { } done
                && done + KeepCompletedDays < state.Clock.Day)
            {
                state.Contracts.Remove(contract);
            }
        }
        // Expiry and cleanup run before the feasibility check and top-up, so freed slots and hosts
        // can be refilled the same night.
        CheckFeasibility(ctx);
        var made = ContractGenerator.TopUp(ctx).Count;
        if (made > 0) ctx.Emit(new ContractsOffered(made));
    }

    /// <summary>Whether the day's lawful audit cleared this host for warrantless reconnaissance
    /// (<c>spec/05_contracts.md</c> §"The lawful audit"): an accepted audit of it, or one
    /// already met today.</summary>
    public static bool IsAuthorised(GameState state, string hostId)
        => state.Contracts.Any(c => c.Type == ContractType.Audit && c.TargetHostId == hostId
            && (c.State == ContractState.Accepted
                || (c.State == ContractState.Completed && c.CompletedDay == state.Clock.Day)));
}
