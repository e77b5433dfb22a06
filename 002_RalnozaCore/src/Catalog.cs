using System.Linq;

namespace Ralnoza.Core;

/// <summary>
/// The content catalog: every tool and part definition plus balance tuning,
/// generative vocabulary, and narrative content. Read-only at runtime —
/// systems do not mutate it.
/// </summary>
public sealed class Catalog
{
    /// <summary>
    /// Keys compare ordinally, so tool ids are case-sensitive. A duplicate id in the input makes
    /// the constructor throw.
    /// </summary>
    public IReadOnlyDictionary<string, ToolDef> Tools { get; }
    public IReadOnlyDictionary<string, PartDef> Parts { get; }
    public Balance Balance { get; }

    /// <summary>Generative naming material.</summary>
    public Vocabulary Vocabulary { get; }

    /// <summary>Authored day-one shift tickets.</summary>
    public IReadOnlyList<Ralnoza.Core.DayJob.TicketDef> Tickets { get; }

    /// <summary>The authored narrative arc.</summary>
    public Ralnoza.Core.Story.StoryDef Story { get; }

    /// <summary>Authored day-one coworkers (the office's named people).</summary>
    public IReadOnlyList<Ralnoza.Core.DayJob.CoworkerDef> Coworkers { get; }

    /// <summary>Authored day-one idle chat lines.</summary>
    public IReadOnlyList<Ralnoza.Core.DayJob.ChatDef> Chats { get; }

    /// <summary>
    /// Only tools and parts are required. Every other argument may be null and falls back to an
    /// empty default, so a partial catalog still has no null members.
    /// </summary>
    public Catalog(
        IEnumerable<ToolDef> tools,
        IEnumerable<PartDef> parts,
        Balance? balance = null,
        Vocabulary? vocabulary = null,
        IEnumerable<Ralnoza.Core.DayJob.TicketDef>? tickets = null,
        Ralnoza.Core.Story.StoryDef? story = null,
        IEnumerable<Ralnoza.Core.DayJob.CoworkerDef>? coworkers = null,
        IEnumerable<Ralnoza.Core.DayJob.ChatDef>? chats = null)
    {
        Vocabulary = vocabulary ?? new Vocabulary();
        Story = story ?? Ralnoza.Core.Story.StoryDef.Empty;
        // Each sequence is copied into a new list, so later changes to the caller's collection do
        // not reach the catalog.
        Coworkers = (coworkers ?? []).ToList();
        Chats = (chats ?? []).ToList();
        Tickets = (tickets ?? []).ToList();
        // ToDictionary throws on a duplicate id, so two tools or two parts sharing an id fail
        // construction.
        Tools = tools.ToDictionary(t => t.Id, StringComparer.Ordinal);
        Parts = parts.ToDictionary(p => p.Id, StringComparer.Ordinal);
        Balance = balance ?? new Balance();
    }

    /// <summary>A catalog with replaced balance and everything else unchanged.</summary>
    public Catalog WithBalance(Balance balance) =>
        new(Tools.Values, Parts.Values, balance, Vocabulary, Tickets, Story, Coworkers, Chats);

    /// <summary>An empty catalog, for tests that don't exercise content.</summary>
    public static Catalog Empty { get; } = new([], []);
}
