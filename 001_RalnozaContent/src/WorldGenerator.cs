/*
 * Populate grows the world tier by tier: TierCounts gives the number of organisation/host pairs
 * per ladder tier, and each pair draws a sector whose tier range covers that tier, plus a city and
 * a name. Each host then gets accounts, files and, for record sectors, person records before it is
 * stored in state. Names and addresses are checked against sets seeded from the organisations and
 * hosts already in state, so generated entries never collide with them case-insensitively. Every
 * random choice comes from the passed Rng in a fixed order, so the same seed and data rebuild the
 * same world.
 */
using System.Globalization;
using Ralnoza.Core;
using Ralnoza.Core.World;

namespace Ralnoza.Content;

/// <summary>One generated-host metro centre; hosts jitter around it.</summary>
public sealed class WorldGenCity
{
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public string Name { get; set; } = "";
}

/// <summary>One flavour of generated host, offered only at certain ladder tiers.</summary>
public sealed class WorldGenSector
{
    public HostKind Kind { get; set; }
    /// <summary>
    /// MinTier and MaxTier are both inclusive; a sector with MinTier 1 and MaxTier 3 is offered at
    /// tiers 1, 2 and 3.
    /// </summary>
    public int MinTier { get; set; }
    public int MaxTier { get; set; }
    public string Tld { get; set; } = "net";
    public List<string> OrgSuffixes { get; set; } = new();
    public List<string> HostLabels { get; set; } = new();

    /// <summary>Leaf hosts seed searchable PersonRecords (phonebook, polling, tax).</summary>
    public RecordCategory? RecordCategory { get; set; }
}

/// <summary>worldgen.json: the template for gen.* organisations and hosts.</summary>
public sealed class WorldGenData
{
    public int HostCount { get; set; }
    /// <summary>
    /// Indexed by tier: the list length sets how many tiers exist, and each entry is how many hosts
    /// that tier gets.
    /// </summary>
    public List<int> TierCounts { get; set; } = new();
    public List<string> OrgPrefixes { get; set; } = new();
    public List<string> AdminNames { get; set; } = new();
    public List<string> WeakPasswords { get; set; } = new();
    public List<WorldGenSector> Sectors { get; set; } = new();
    public List<WorldGenCity> Cities { get; set; } = new();
}

/// <summary>
/// Seeded procedural growth of the darknet (bible §0aq/§0ak): one generated
/// organisation per host, placed in a ladder tier from worldgen.json. Draws
/// only from the world fork, so adding or tuning generated hosts never shifts
/// the spam/missions/encounters sequences (INV-3) — the manor demo's 1:1
/// contracts run on that fork and stay frozen.
/// </summary>
public static class WorldGenerator
{
    private const string PasswordAlphabet = "abcdefghijkmnpqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789!#$%";

    public static void Populate(GameState state, WorldGenData data, Vocabulary vocabulary, Rng rng)
    {
        // With no sectors, cities or prefixes nothing is generated and state is left as it was.
        if (data.Sectors.Count == 0 || data.Cities.Count == 0 || data.OrgPrefixes.Count == 0)
        {
            return;
        }

        var usedNames = state.World.Organisations.Values.Select(o => o.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var usedAddresses = state.World.Hosts.Values.Select(h => h.Address).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Shared by organisation and host ids, so org.gen.3 owns host.gen.3, and the numbering
        // runs on across tiers.
        int counter = 0;

        for (int tier = 0; tier < data.TierCounts.Count; tier++)
        {
            var sectors = data.Sectors
                .Where(s => s.MinTier <= tier && tier <= s.MaxTier)
                .ToList();
            // A tier with no matching sector produces no hosts, and the counter does not advance
            // for it.
            if (sectors.Count == 0)
            {
                continue;
            }

            for (int i = 0; i < data.TierCounts[tier]; i++)
            {
                // Reordering these draws would change every later value, so the same seed would
                // yield a different world.
                var sector = rng.Pick(sectors);
                var city = rng.Pick(data.Cities);
                var orgName = UniqueOrgName(data, sector, usedNames, rng);
                var orgId = $"org.gen.{++counter}";
                state.World.Organisations[orgId] = new Organisation { Id = orgId, Name = orgName };

                var label = rng.Pick(sector.HostLabels);
                // Latitude jitters up to 1.5 degrees either side of the city and is clamped to
                // [-60, 75]; longitude jitters up to 2 degrees and is not clamped. MonitorLevel is
                // the tier capped at 4, so tier 6 gives 4.
                var host = new Host
                {
                    Id = $"host.gen.{counter}",
                    Name = $"{orgName} · {label}",
                    OrgId = orgId,
                    Kind = sector.Kind,
                    Address = UniqueAddress(orgName, label, sector.Tld, usedAddresses),
                    Latitude = Math.Clamp(city.Latitude + (rng.NextDouble() - 0.5) * 3.0, -60.0, 75.0),
                    Longitude = city.Longitude + (rng.NextDouble() - 0.5) * 4.0,
                    // Harder tier: a better monitor suite (the ICEBERG rules behind bigger escrow).
                    MonitorLevel = Math.Min(4, tier),
                    ProxyLevel = Math.Min(4, rng.Next(0, tier + 1)),
                    FirewallLevel = Math.Min(4, rng.Next(0, tier + 1)),
                };
                AddAccounts(host, tier, data, vocabulary, rng);
                AddFiles(host, vocabulary, rng);
                // Leaves of a records sector carry its data (bible §0ar): the
                // phone book, the electoral roll — what records-archive
                // contract objectives point at.
                if (sector.RecordCategory is { } category)
                {
                    AddRecords(host, category, vocabulary, rng);
                }

                // Stored only after accounts, files and records are attached.
                state.World.Hosts[host.Id] = host;
            }
        }
    }

    /// <summary>
    /// used.Add both tests and reserves the name. After 200 random collisions it falls back to the
    /// first prefix and suffix plus a rising number, starting at "&lt;prefix&gt; &lt;suffix&gt; 2",
    /// which always ends.
    /// </summary>
    private static string UniqueOrgName(WorldGenData data, WorldGenSector sector, HashSet<string> used, Rng rng)
    {
        for (int attempt = 0; attempt < 200; attempt++)
        {
            var name = $"{rng.Pick(data.OrgPrefixes)} {rng.Pick(sector.OrgSuffixes)}";
            if (used.Add(name))
            {
                return name;
            }
        }

        for (int n = 2; ; n++)
        {
            var name = $"{data.OrgPrefixes[0]} {sector.OrgSuffixes[0]} {n}";
            if (used.Add(name))
            {
                return name;
            }
        }
    }

    /// <summary>
    /// "Mail Server" at "Acme Corp" gives mailserver.acmecorp.net; a second one becomes
    /// mailserver2.acmecorp.net, with the number put after the label.
    /// </summary>
    private static string UniqueAddress(string orgName, string label, string tld, HashSet<string> used)
    {
        var address = $"{Slug(label)}.{Slug(orgName)}.{tld}";
        for (int n = 2; !used.Add(address); n++)
        {
            address = $"{Slug(label)}{n}.{Slug(orgName)}.{tld}";
        }

        return address;
    }

    private static string Slug(string text) => new(text.ToLowerInvariant().Where(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9')).ToArray());

    private static void AddAccounts(Host host, int tier, WorldGenData data, Vocabulary vocabulary, Rng rng)
    {
        // Every host gets an administrator. Tier 0 hosts sometimes leave it
        // guessable, so an early guess run is a real option; higher tiers
        // make dictionary attacks a waste of cycles.
        bool guessable = tier == 0 && rng.Chance(0.5);
        // Strength is 2 plus the tier plus a small random bonus, capped at 10; a guessable admin
        // takes a dictionary password, otherwise a random one of length 8 plus the tier.
        host.Accounts.Add(new Account
        {
            Name = rng.Pick(data.AdminNames),
            IsAdmin = true,
            Strength = Math.Min(10, 2 + tier + rng.Next(0, 3)),
            InDictionary = guessable,
            Password = guessable ? rng.Pick(data.WeakPasswords) : RandomPassword(8 + tier, rng),
        });

        // A generated name that already exists on the host is skipped rather than redrawn, so a
        // host can end up with fewer users than drawn here.
        int users = rng.Next(1, 4);
        for (int u = 0; u < users; u++)
        {
            var first = rng.Pick(vocabulary.FirstNames);
            var last = rng.Pick(vocabulary.LastNames);
            // "Mara Quill" becomes "m.quill".
            var name = $"{char.ToLowerInvariant(first[0])}.{last.ToLowerInvariant()}";
            if (host.FindAccount(name) is not null)
            {
                continue;
            }

            // Weak chance falls 0.12 per tier from 0.7 with a floor of 0.15: tier 0 gives 0.7,
            // tier 2 gives 0.46, tier 5 would give 0.10 and is raised to 0.15.
            bool weak = rng.Chance(Math.Max(0.15, 0.7 - tier * 0.12));
            host.Accounts.Add(new Account
            {
                Name = name,
                Strength = weak ? rng.Next(1, 3) : rng.Next(2, 5),
                InDictionary = weak,
                Password = weak ? rng.Pick(data.WeakPasswords) : RandomPassword(7, rng),
            });
        }
    }

    private static void AddFiles(Host host, Vocabulary vocabulary, Rng rng)
    {
        // A host kind with no file names in the vocabulary gets no files.
        var pool = vocabulary.FilesFor(host.Kind);
        if (pool.Count == 0)
        {
            return;
        }

        int count = rng.Next(2, 5);
        for (int i = 0; i < count; i++)
        {
            // "{n}" in a pool entry becomes a number formatted with the invariant culture; a name
            // already on the host is skipped.
            var name = rng.Pick(pool).Replace("{n}", rng.Next(100, 10000).ToString(CultureInfo.InvariantCulture));
            if (host.FindFile(name) is not null)
            {
                continue;
            }

            host.Files.Add(new FileEntry { Name = name, SizeMb = rng.Next(1, 41) });
        }
    }

    private static void AddRecords(Host host, RecordCategory category, Vocabulary vocabulary, Rng rng)
    {
        var values = RecordValues.For(category);
        int count = rng.Next(3, 7);
        for (int i = 0; i < count; i++)
        {
            // Ids follow the host id, such as host.gen.4.rec1, numbered from 1 in insertion order.
            host.Records.Add(new PersonRecord
            {
                Id = $"{host.Id}.rec{i + 1}",
                Category = category,
                Subject = $"{rng.Pick(vocabulary.FirstNames)} {rng.Pick(vocabulary.LastNames)}",
                Value = rng.Pick(values),
            });
        }
    }

    /// <summary>
    /// Each character is drawn on its own from PasswordAlphabet; admins get length 8 plus the tier,
    /// ordinary users 7.
    /// </summary>
    private static string RandomPassword(int length, Rng rng)
    {
        var chars = new char[length];
        for (int i = 0; i < length; i++)
        {
            chars[i] = PasswordAlphabet[rng.Next(PasswordAlphabet.Length)];
        }

        return new string(chars);
    }
}
