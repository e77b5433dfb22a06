using Ralnoza.Core.Contracts;
using Ralnoza.Core.World;

namespace Ralnoza.Core.Systems;

/// <summary>
/// Fills the contract board (`design/spec/05_contracts.md` §"Offering"): five live offers
/// from a pool weighted to the player's standing, refilled when the count drops below
/// five, re-chosen nightly.
/// </summary>
/// <remarks>
/// Generated offers' content keys are assigned here, never by procedural naming: the
/// catalog has three title/brief variants per kind, and the variant travels with the
/// contract. The same title may surface more than once on the board; the authored, unique
/// contracts drive the story.
/// </remarks>
internal static class ContractGenerator
{
    /// <summary>The board size refilled to.</summary>
    public const int OfferTarget = 5;

    /// <summary>An offer lapses after this many in-game days.</summary>
    public const int OfferLifetimeDays = 3;

    /// <summary>The alignment shift of a deed of this kind and variant.</summary>
    private static int AlignmentOf(ContractType type, int variant) => (type, variant) switch
    {
        (ContractType.StealFile, 0) => 3,
        (ContractType.DeleteFile, 0) => -4,
        (ContractType.PlantFile, 0) => -5,
        (ContractType.AlterRecord, 0) => -4,
        (ContractType.StealFile, 1) => -3,
        (ContractType.DeleteFile, 1) => 4,
        (ContractType.PlantFile, 1) => 2,
        (ContractType.AlterRecord, 1) => 4,
        (ContractType.StealFile, 2) => 0,
        (ContractType.DeleteFile, 2) => 0,
        (ContractType.PlantFile, 2) => -1,
        (ContractType.AlterRecord, 2) => -1,
        _ => 1, // an audit has no shady variant
    };

    /// <summary>The deed's base pay (`spec/05_contracts.md` §"Payment"), before scaling.</summary>
    private static double BasePay(ContractType type) => type switch
    {
        ContractType.StealFile => 500,
        ContractType.DeleteFile => 600,
        ContractType.PlantFile => 700,
        ContractType.AlterRecord => 800,
        _ => 350,
    };

    /// <summary>The toughest host a player of this standing is routed something at.</summary>
    public static int MaxDifficulty(int standing) => 1 + standing / 2;

    /// <summary>
    /// Top the board up to <see cref="OfferTarget"/> offers. Returns the new offers so the
    /// caller can count them into the same notice it already emits — this method emits
    /// nothing, keeping the event stream a function of the day count.
    /// </summary>
    public static List<Contract> TopUp(SimContext ctx)
    {
        var state = ctx.State;
        var created = new List<Contract>();
        // Only generated offers count toward the five; authored contracts carry no null title key
        // check here, so any offer without a title key does not take a board slot.
        var live = state.Contracts.Count(c => c.State == ContractState.Offered && c.TitleKey is not null);
        // A host already targeted by an open offer or an accepted job is left out, so no host
        // carries two live contracts at once.
        var busy = state.Contracts.Where(c => c.State is ContractState.Offered or ContractState.Accepted)
            .Select(c => c.TargetHostId).ToHashSet();
        // A standing of 0 or 1 allows difficulty 1, standing 4 allows difficulty 3.
        var maxDifficulty = MaxDifficulty(state.Player.Standing);
        var pool = state.World.Hosts.Values
            .Where(h => h.Kind != HostKind.Personal && !h.NoInvestigation && !h.Reserved
                && h.Difficulty <= maxDifficulty && !busy.Contains(h.Id))
            .OrderBy(h => h.Id, StringComparer.Ordinal).ToList();

        // Stops early when the pool runs dry, so the board can sit below five if few hosts
        // qualify.
        while (live + created.Count < OfferTarget && pool.Count > 0)
        {
            var host = pool[state.Rng.Next(pool.Count)];
            // Removing the drawn host keeps one offer per host within a single top-up.
            pool.Remove(host);
            var contract = Create(ctx, host);
            state.Contracts.Add(contract);
            created.Add(contract);
        }
        return created;
    }

    private static Contract Create(SimContext ctx, Host host)
    {
        var state = ctx.State;
        var rng = state.Rng;
        var vocabulary = ctx.Catalog.Vocabulary;
        // Weights out of eight: steal 3, delete 2, plant 2, audit 1; a host with records adds
        // three alter-record entries, making it 3 in 11.
        var pool = new List<ContractType> { ContractType.StealFile, ContractType.StealFile,
            ContractType.StealFile, ContractType.DeleteFile, ContractType.DeleteFile,
            ContractType.PlantFile, ContractType.PlantFile, ContractType.Audit };
        if (host.Records.Count > 0)
            pool.AddRange(new[] { ContractType.AlterRecord, ContractType.AlterRecord, ContractType.AlterRecord });
        var type = rng.Pick(pool);
        // Audits have only variant 0, so no other title key is ever built for them.
        var variant = type == ContractType.Audit ? 0 : rng.Next(3);
        var kind = type.ToString().ToLowerInvariant();
        var contract = new Contract
        {
            Id = "gen." + state.NextId().ToString(System.Globalization.CultureInfo.InvariantCulture),
            Type = type,
            TargetHostId = host.Id,
            EmployerOrgId = PickEmployer(state, host),
            State = ContractState.Offered,
            ExpiresDay = state.Clock.Day + OfferLifetimeDays,
            TitleKey = $"gen.{kind}.{variant}.title",
            BriefKey = $"gen.{kind}.{variant}.brief",
            AlignmentDelta = AlignmentOf(type, variant),
            MinStanding = Math.Max(0, (host.Difficulty - 1) * 2),
            StandingReward = 1 + host.Difficulty / 2,
        };
        contract.TextArgs["host"] = host.Name;
        switch (type)
        {
            case ContractType.StealFile:
            case ContractType.DeleteFile:
            {
                var name = FreshName(host, vocabulary.FilesFor(host.Kind), "data_{n}.bin", rng);
                var file = new FileEntry
                {
                    Name = name,
                    SizeMb = rng.Next(1, 31),
                    // Deleted stock is worthless; two in five steals are guarded.
                    EncryptionLevel = type == ContractType.StealFile && rng.Chance(0.4)
                        ? Math.Min(3, host.Difficulty / 3) : 0,
                };
                // The target file is placed on the host now, so a steal or delete job always has
                // something to act on when offered.
                host.Files.Add(file);
                contract.FileName = name;
                break;
            }
            case ContractType.PlantFile:
            {
                var name = FreshName(host, vocabulary.PayloadNames, "package_{n}.bin", rng);
                contract.Payload = new FileEntry { Name = name, SizeMb = rng.Next(1, 9) };
                contract.FileName = name;
                break;
            }
            case ContractType.AlterRecord:
            {
                var record = host.Records[rng.Next(host.Records.Count)];
                // The current value is excluded so the job cannot be done without a change.
                var candidates = RecordValues.For(record.Category).Where(v => v != record.Value).ToList();
                contract.RecordId = record.Id;
                contract.RequiredValue = rng.Pick(candidates);
                contract.TextArgs["person"] = record.Subject;
                contract.TextArgs["value"] = "@record.value." + contract.RequiredValue;
                break;
            }
            case ContractType.Audit:
                contract.PaysClean = true;
                contract.HeatRelief = 3;
                break;
        }
        if (contract.FileName.Length > 0) contract.TextArgs["file"] = contract.FileName;
        // Example: a steal on a difficulty 2 host pays 500 × 1.9 × a factor from 0.9 to 1.15, so
        // 855 to 1092.5, rounded to the nearest 50.
        var raw = BasePay(type) * (1 + 0.45 * host.Difficulty) * (0.9 + 0.25 * rng.NextDouble());
        // Never pays less than 50.
        contract.Payout = Math.Max(50L, (long)Math.Round(raw / 50) * 50);
        return contract;
    }

    // The employer is whoever is buying the deed: a random organisation on the net, never
    // the organisation whose host the deed touches.
    private static string PickEmployer(GameState state, Host host)
    {
        var choices = state.World.Organisations.Keys.Where(id => id != host.OrgId)
            .OrderBy(id => id, StringComparer.Ordinal).ToList();
        // With only the host's own organisation on the net, it falls back to that organisation as
        // employer.
        return choices.Count == 0 ? host.OrgId : choices[state.Rng.Next(choices.Count)];
    }

    private static string FreshName(Host host, System.Collections.Generic.IReadOnlyList<string> templates,
        string fallback, Rng rng)
    {
        var template = templates.Count == 0 ? fallback : rng.Pick(templates);
        // Up to 20 numbered draws look for a name unused on the host; a template without "{n}"
        // gives the same name each time, so it is swapped for the fallback after one clash.
        for (var i = 0; i < 20; i++)
        {
            var name = template.Replace("{n}", rng.Next(100, 10000).ToString(
                System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal);
            if (host.FindFile(name) is null) return name;
            if (!template.Contains("{n}", StringComparison.Ordinal)) template = fallback;
        }
        // After 20 clashes, a random 64-bit hex suffix is used without checking the host again.
        return fallback.Replace("{n}", rng.NextULong().ToString("x",
            System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal);
    }
}
