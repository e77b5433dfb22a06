/*
 * Turns the catalog's balance figures and its tool and part lists into manual sections made of
 * localisation keys and arguments, so the rendered manual quotes whatever values are current.
 * Build puts the sections in a fixed order. Section and Entry derive title and body keys from a
 * short id, and Entry formats every argument through Number. Tools and Hardware group catalog
 * definitions and compose one summary line per group, with each figure also passed through Number,
 * so all interpolated text is invariant-formatted.
 */
using System.Globalization;
using Ralnoza.Core.Loc;
using Ralnoza.Core.Systems;
using Ralnoza.Core.World;

namespace Ralnoza.Core.Manual;

/// <summary>
/// A manual chapter: its id, a localised title and its entries in the order they are shown.
/// </summary>
public sealed record ManualSection(string Id, LocText Title, IReadOnlyList<ManualEntry> Entries);

/// <summary>
/// The manual is not prose. It's the balance sheet readable - every figure interpolated from
/// <see cref="Balance"/>, the part list spelled out from the catalog. When the balance changes,
/// the manual reflects it on the next build; nothing here can go stale.
/// </summary>
public static class ManualBuilder
{
    /// <summary>
    /// Called again after rebalancing to rebuild the manual. The result holds keys and formatted
    /// arguments, not translated text.
    /// </summary>
    public static IReadOnlyList<ManualSection> Build(Catalog catalog)
    {
        // Every figure below is read from this one balance object at build time. Later balance
        // changes only appear after another Build.
        Balance b = catalog.Balance;

        // The fixed indexes need HeatThresholds and SuspicionThresholds to hold at least four
        // values and QpuSizes at least three; otherwise indexing throws. ToArray on the tools and
        // hardware sections runs their iterators now, so the catalog is read only once, here.
        return
        [
            Section("basics",
                Entry("basics.night", ("hours", b.NightMinutes / 60.0), ("connected", b.ConnectedMinutesPerSecond), ("idle", b.IdleMinutesPerSecond)),
                Entry("basics.job"),
                Entry("basics.fatigue", ("full", b.FatiguePerFullNight), ("sleep", b.FatigueRecoveryPerSleep), ("penalty", Percent(b.FatigueSpeedPenalty)), ("tired", b.VisiblyTiredFatigue))
            ),
            Section("trace",
                Entry("trace.alert",
                    ("threshold", b.AlertThreshold),
                    ("s1", b.MonitorSensitivity(1)), ("s2", b.MonitorSensitivity(2)), ("s3", b.MonitorSensitivity(3)),
                    ("bypass", Percent(b.MonitorBypassNoiseFactor))),
                Entry("trace.noise",
                    ("login", b.NoiseLoginFailed), ("dictionary", b.NoiseDictionaryPerSecond), ("brute", b.NoiseBrutePerSecond),
                    ("bypass", b.NoiseBypassEngaged), ("copy", b.NoiseCopyPerSecond), ("delete", b.NoiseDelete),
                    ("record", b.NoiseRecord), ("scrub", b.NoiseScrub)),
                Entry("trace.time",
                    ("relay", b.HopResistSeconds(HostKind.Relay)), ("admin", b.AdminHopFactor), ("speed", Percent(b.TraceSpeedPerMonitorLevel))),
                Entry("trace.escape", ("shaken", b.HeatTraceShaken), ("completed", b.HeatTraceCompleted))
            ),
            Section("heat",
                Entry("heat.sources",
                    ("opened", b.HeatInvestigationOpened), ("advanced", b.HeatInvestigationAdvanced),
                    ("identified", b.HeatIdentified), ("completed", b.HeatTraceCompleted), ("mixer", b.MixerHeatPerThousand)),
                Entry("heat.thresholds",
                    ("t1", Balance.HeatThresholds[0]), ("t2", Balance.HeatThresholds[1]),
                    ("t3", Balance.HeatThresholds[2]), ("t4", Balance.HeatThresholds[3]),
                    ("fine", b.HeatFine)),
                Entry("heat.cooling", ("decay", b.HeatDecayPerQuietDay))
            ),
            Section("investigation",
                Entry("investigation.how", ("identified", b.HeatIdentified)),
                Entry("investigation.logs", ("days", b.GapDelayDays))
            ),
            Section("quantum",
                Entry("quantum.qkd"),
                Entry("quantum.keys", ("seconds", b.ShorSeconds)),
                Entry("quantum.grover",
                    ("weak", b.GroverSeconds(1)), ("strong", b.GroverSeconds(10)),
                    ("brute_weak", b.BruteSeconds(1)), ("brute_strong", b.BruteSeconds(10)),
                    ("qubits", Balance.QpuSizes[0])),
                Entry("quantum.qpu",
                    ("small", Balance.QpuSizes[0]), ("small_price", QuantumSystem.Price(b, Balance.QpuSizes[0])),
                    ("medium", Balance.QpuSizes[1]), ("medium_price", QuantumSystem.Price(b, Balance.QpuSizes[1])),
                    ("large", Balance.QpuSizes[2]), ("large_price", QuantumSystem.Price(b, Balance.QpuSizes[2]))),
                Entry("quantum.ledger", ("heat", b.HeatQpuJob)),
                Entry("quantum.own"),
                Entry("quantum.entangler",
                    ("qubits", b.EntangleQubits), ("seconds", b.EntangleSeconds), ("window", b.LinkWindowSeconds)),
                Entry("quantum.collapse", ("seconds", b.CollapseSeconds), ("heat", b.HeatCollapse))
            ),
            Section("money",
                Entry("money.two", ("days", b.DeliveryDays), ("rent", b.Rent), ("every", b.RentEveryDays)),
                Entry("money.laundering", ("invoice_fee", Percent(b.InvoiceFee)), ("invoice_days", b.InvoiceDays),
                    ("mixer_fee", Percent(b.MixerFee)), ("mixer_heat", b.MixerHeatPerThousand))
            ),
            Section("dayjob",
                Entry("dayjob.tickets",
                    ("tickets", b.TicketsPerDay), ("careful", b.FocusCarefulPerDifficulty),
                    ("rush", b.FocusRush), ("delegate", b.FocusDelegate), ("debt", b.TechDebtIncident)),
                Entry("dayjob.suspicion",
                    ("tired", b.SuspicionTired), ("delegate", b.SuspicionDelegate), ("performance", b.SuspicionPoorPerformance),
                    ("rent", b.SuspicionRentShort), ("access", b.SuspicionWorkAccess),
                    ("t1", DayJobSystem.SuspicionThresholds[0]), ("t2", DayJobSystem.SuspicionThresholds[1]),
                    ("t3", DayJobSystem.SuspicionThresholds[2]), ("t4", DayJobSystem.SuspicionThresholds[3]),
                    ("heat", b.HeatReportedByEmployer)),
                Entry("dayjob.team",
                    ("threshold", b.TeamRapportThreshold), ("cover", Percent(b.TeamCoverFactor)),
                    ("talk", Percent(b.TeamTalkFactor)), ("ignored", b.IgnoredChatRapport))
            ),
            new ManualSection(
                "tools",
                LocText.Of("manual.tools.title"),
                ((IEnumerable<ManualEntry>)[Entry("tools.about")]).Concat(Tools(catalog)).ToArray()
            ),
            new ManualSection(
                "hardware",
                LocText.Of("manual.hardware.title"),
                ((IEnumerable<ManualEntry>)[Entry("hardware.about")]).Concat(Hardware(catalog)).ToArray()
            ),
            new ManualSection(
                "terminal",
                LocText.Of("manual.terminal.title"),
                [new ManualEntry(LocText.Of("manual.terminal.commands"), LocText.Of("shell.help"))]
            ),
        ];
    }

    /// <summary>
    /// The title key comes from the id. For example, "trace" gives "manual.trace.title". The
    /// caller's order of entries is kept.
    /// </summary>
    private static ManualSection Section(string id, params ManualEntry[] entries) =>
        new(id, LocText.Of("manual." + id + ".title"), entries);

    /// <summary>A title and its body, the body with every balance figure filled in.</summary>
    private static ManualEntry Entry(string id, params (string Key, object Value)[] args) =>
        new(
            LocText.Of("manual." + id + ".title"),
            LocText.Of("manual." + id + ".body", args.Select(a => (a.Key, (object)Number(Convert.ToDouble(a.Value, CultureInfo.InvariantCulture)))).ToArray())
        );

    /// <summary>
    /// The catalog, and nothing else. Prices come straight from the catalog so
    /// rebalancing needs no manual edit.
    /// </summary>
    private static IEnumerable<ManualEntry> Tools(Catalog catalog)
    {
        // Families are sorted by the smallest Kind value among their versions. Families with the
        // same smallest Kind are sorted by family name, ordinally, so the order does not depend on
        // culture.
        foreach (IGrouping<string, ToolDef> family in catalog.Tools.Values.GroupBy(t => t.Family).OrderBy(f => f.Min(t => (int)t.Kind)).ThenBy(f => f.Key, StringComparer.Ordinal))
        {
            // Versions are listed in ascending order and separated by three spaces. A version with
            // MinStanding 3 shows as "v2: 500 cr ★3". A version with no standing requirement has
            // no star.
            string versions = string.Join("   ", family.OrderBy(t => t.Version).Select(t =>
                $"v{Number(t.Version)}: {Number(t.Price)} cr" + (t.MinStanding > 0 ? " ★" + Number(t.MinStanding) : "")));

            // The kind and description are passed as "@"-prefixed keys rather than numbers, so
            // they do not go through Entry's numeric conversion. Kind is taken from the first tool
            // in the group, not the lowest version.
            yield return new ManualEntry(
                LocText.Of("tool." + family.Key + ".name"),
                LocText.Of("manual.tools.entry",
                    ("kind", "@toolkind." + family.First().Kind.ToString().ToLowerInvariant()),
                    ("desc", "@tool." + family.Key + ".desc"),
                    ("versions", versions))
            );
        }
    }

    /// <summary>
    /// Builds one entry per rig slot. Slots are sorted by their enum value, and each slot's parts
    /// are summarised on one line.
    /// </summary>
    private static IEnumerable<ManualEntry> Hardware(Catalog catalog)
    {
        // Only slots that have at least one part in the catalog get an entry. An empty slot is
        // skipped rather than shown blank.
        foreach (IGrouping<Rig.RigSlot, PartDef> slot in catalog.Parts.Values.GroupBy(p => p.Slot).OrderBy(s => s.Key))
        {
            // Parts are ordered by tier. When Figure is empty, the comma is dropped, so a part
            // renders as "T1: 300 cr" instead of "T1: , 300 cr". A CPU part would show as "T2: ×2,
            // 300 cr".
            string tiers = string.Join("   ", slot.OrderBy(p => p.Tier).Select(p =>
                $"T{Number(p.Tier)}: {Figure(p)}{(string.IsNullOrEmpty(Figure(p)) ? "" : ", ")}{Number(p.Price)} cr" + (p.MinStanding > 0 ? " ★" + Number(p.MinStanding) : "")));

            // The lowercased enum name, such as "cpu", selects both the slot title key "slot.cpu"
            // and the body key "manual.hardware.cpu". A renamed enum member therefore needs
            // matching keys.
            string name = slot.Key.ToString().ToLowerInvariant();
            yield return new ManualEntry(LocText.Of("slot." + name), LocText.Of("manual.hardware." + name, ("tiers", tiers)));
        }
    }

    /// <summary>One part's technical key figure - what its tier actually buys.</summary>
    private static string Figure(PartDef part) => part.Slot switch
    {
        Rig.RigSlot.Cpu => "×" + Number(part.Cpu),
        Rig.RigSlot.Gpu => "×" + Number(part.Gpu),
        Rig.RigSlot.Memory => Number(part.MemoryGb) + " GB",
        Rig.RigSlot.Storage => Number(part.StorageGb) + " GB",
        Rig.RigSlot.Network => Number(part.BandwidthMbps) + " Mbit/s, max. " + Number(part.MaxRelays),
        Rig.RigSlot.Cooling => Number(part.Cooling),
        Rig.RigSlot.Qpu => Number(part.Qubits) + " qubits",
        _ => "",
    };

    /// <summary>Every figure arrives invariant-formatted and shortened.</summary>
    private static string Number(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Percentages in balance are stored as fractions (0.05) but always read as "5 %" - the
    /// conversion happens once, here.
    /// </summary>
    private static double Percent(double fraction) => Math.Round(fraction * 100, 2);
}
