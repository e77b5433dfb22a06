using System.Globalization;

namespace Ralnoza.Core.Persistence;

/// <summary>
/// The play surface over the storage layer: what the terminal's SYSTEM app lists,
/// where the autosaves go, how a manual save is named and loaded back.
///
/// <para>There are three autosave generations and that is all. A new one is written
/// at every day turn and the older ones rotate down; in Ironman only the newest
/// exists and it is rewritten in place.</para>
///
/// <para>A manual save is a name the player gave it, with the name the run was
/// working under as the suggestion ("KEEPER 5"): letters, digits, space, dash and
/// underscore, 1–32 characters. Twenty of them; once the pool is full only an
/// existing name can be saved over. Ironman has no manual save at all.</para>
///
/// <para>Everything goes through the <see cref="ISaveStorage"/> this was built
/// over, so the same code lists, cleans and loads on a desktop and in a browser.</para>
/// </summary>
public sealed class SaveSlots
{
    /// <summary>Continue's three generations — and the whole autosave pool.</summary>
    public const int AutoGenerations = 3;

    /// <summary>Named manual saves per player. Naming an existing one overwrites it.</summary>
    public const int MaxManualSaves = 20;

    /// <summary>A name is at most this long.</summary>
    public const int MaxNameLength = 32;

    private const string AutoPrefix = "auto-";
    private const string ManualPrefix = "manual-";
    private const string Extension = ".json";

    private readonly ISaveStorage _storage;
    private readonly Dictionary<string, SaveSummary> _summaries;

    /// <summary>Over the shell's storage.</summary>
    public SaveSlots(ISaveStorage storage)
    {
        _storage = storage;
        _summaries = new Dictionary<string, SaveSummary>(StringComparer.OrdinalIgnoreCase);
    }

    // ------------------------------------------------------------ listing --

    /// <summary>Every save, newest first; saves of the same instant ordered by file name.</summary>
    public IReadOnlyList<SaveSummary> List()
    {
        var result = new List<SaveSummary>();

        foreach (SaveFile file in _storage.List())
        {
            // Summaries are cached by modification time: a save opens once, however
            // often the menu is drawn; a file rewritten since is looked at again.
            if (_summaries.TryGetValue(file.Name, out SaveSummary? cached) && cached.Modified == file.Modified)
            {
                result.Add(cached);
                continue;
            }

            SaveSummary? summary = Describe(file);
            if (summary is null)
            {
                // Files that are neither manual nor autosave JSON are left out of the list and
                // never cached, so they are looked at again on every listing.
                continue;
            }

            _summaries[file.Name] = summary;
            result.Add(summary);
        }

        // Sorting happens after the cache is consulted, so cached and fresh summaries come back in
        // one order. The ordinal tie-break keeps the order stable when two files share a
        // modification time.
        return result.OrderByDescending(s => s.Modified).ThenBy(s => s.File, StringComparer.Ordinal).ToArray();
    }

    /// <summary>The save Continue loads: the first readable one in <see cref="List"/>'s order.</summary>
    public SaveSummary? Latest() => List().FirstOrDefault(s => s.Readable);

    // ------------------------------------------------------------- writing -

    /// <summary>
    /// The engine's day-turn callback: one save a day, the previous ones behind it.
    ///
    /// <para>An ironman run writes <i>only</i> the newest generation — there is nothing
    /// to roll back to — and rewrites it in place. A run that is no longer being
    /// played writes nothing.</para>
    /// </summary>
    public void Autosave(GameState state)
    {
        if (state.Outcome != GameOutcome.None)
        {
            return;
        }

        if (state.Difficulty != Difficulty.Ironman)
        {
            // Rotation runs from the oldest slot upward, so generation 2 moves into 3 before 1
            // moves into 2; the other order would copy one save into every slot. The third
            // generation's old contents are overwritten and lost. A missing generation is skipped,
            // so on a run's first days the later slots stay empty.
            for (int generation = AutoGenerations - 1; generation >= 1; generation--)
            {
                string? older = _storage.Read(AutoFile(state, generation));
                if (older is not null)
                {
                    _storage.Write(AutoFile(state, generation + 1), older);
                }
            }
        }

        // Written after the rotation, so the previous newest has already moved to generation 2. In
        // Ironman no rotation runs and this rewrites the single generation in place.
        _storage.Write(AutoFile(state, 1), SaveGame.Serialize(state));

        // The rotation may have overwritten an older file's contents in place, so
        // none of the cached summaries can be trusted by timestamp alone here.
        for (int generation = 1; generation <= AutoGenerations; generation++)
        {
            _summaries.Remove(AutoFile(state, generation));
        }
    }

    /// <summary>
    /// Manual SAVE: writes the run under the given name. <c>null</c> on
    /// success, a <see cref="Loc.LocText"/> error otherwise — never a throw, the
    /// command layer turns it into a terminal line. Ironman refuses.
    /// </summary>
    public Loc.LocText? SaveAs(GameState state, string name)
    {
        if (state.Outcome != GameOutcome.None)
        {
            return Ralnoza.Core.Loc.LocText.Of("error.game.over");
        }

        if (state.Difficulty == Difficulty.Ironman)
        {
            return Ralnoza.Core.Loc.LocText.Of("error.save.ironman");
        }

        return WriteManual(name, SaveGame.Serialize(state));
    }

    /// <summary>A LOAD FILE import lands in the same pool, named by the player.</summary>
    public Loc.LocText? Import(string name, string json)
    {
        try
        {
            // The parsed state is discarded; this only checks that the JSON parses before it takes
            // a slot in the manual pool.
            SaveGame.Deserialize(json);
        }
        catch (SaveFormatException)
        {
            return Ralnoza.Core.Loc.LocText.Of("error.save.unreadable");
        }

        return WriteManual(name, json);
    }

    private Loc.LocText? WriteManual(string name, string json)
    {
        // Surrounding spaces are dropped before the checks, so " A " saves as "manual-A.json"; a
        // name made only of spaces is rejected as empty.
        name = name.Trim();
        if (name.Length is 0 or > MaxNameLength || !name.All(IsNameCharacter))
        {
            return Ralnoza.Core.Loc.LocText.Of("error.save.name");
        }

        string file = ManualPrefix + name + Extension;
        // Only the storage's current file list is counted, not the cache, so files deleted outside
        // this class free their places in the pool.
        List<SaveFile> manual = _storage.List().Where(f => f.Name.StartsWith(ManualPrefix, StringComparison.OrdinalIgnoreCase)).ToList();

        // A full pool still takes a save over a name it already holds.
        if (manual.Count >= MaxManualSaves && !manual.Any(f => string.Equals(f.Name, file, StringComparison.OrdinalIgnoreCase)))
        {
            return Ralnoza.Core.Loc.LocText.Of("error.save.full", ("max", MaxManualSaves));
        }

        _storage.Write(file, json);
        // The cached summary goes, so the next listing reads the new contents even if the storage
        // keeps the old timestamp.
        _summaries.Remove(file);
        return null;
    }

    // ------------------------------------------------------------- loading -

    /// <summary>A specific save by file name, for the SYSTEM > LOAD picker.</summary>
    /// <exception cref="SaveFormatException">When the file is missing, unreadable or not a save.</exception>
    public GameState Load(string file) => SaveGame.Deserialize(_storage.Read(file) ?? throw new SaveFormatException($"There is no save called {file}."));

    /// <summary>Removes a save and forgets its cached summary.</summary>
    public void Delete(string file)
    {
        _storage.Delete(file);
        _summaries.Remove(file);
    }

    /// <summary>Erases every autosave generation of the run.</summary>
    public void EraseRun(GameState state)
    {
        for (int generation = 1; generation <= AutoGenerations; generation++)
        {
            // Delete is called for all three generations, even for an Ironman run that only has
            // the first one.
            Delete(AutoFile(state, generation));
        }
    }

    // --------------------------------------------------------------------------

    /// <summary>
    /// The name SAVE suggests: the run's working name and day, with disallowed
    /// characters turned into dashes and clipped to the allowed length.
    /// </summary>
    public static string SuggestName(GameState state)
    {
        string handle = new(state.Player.Handle.Select(c => IsNameCharacter(c) ? c : '-').ToArray());
        // The day suffix has its length reserved first so the handle is cut to fit. For example, a
        // 40-character handle on day 12 has a 3-character suffix " 12", so the handle is clipped
        // to 29 characters.
        string day = " " + state.Clock.Day.ToString(CultureInfo.InvariantCulture);
        // The handle is trimmed before clipping and the result trimmed again, since clipping can
        // leave a trailing space that the final Trim removes.
        handle = handle.Trim();
        if (handle.Length > MaxNameLength - day.Length)
        {
            handle = handle.Substring(0, MaxNameLength - day.Length);
        }

        return (handle + day).Trim();
    }

    private static bool IsNameCharacter(char c) => char.IsLetterOrDigit(c) || c is ' ' or '-' or '_';

    /// <summary>
    /// The seed is written as 16 hex digits, so each run has its own autosave set. For example,
    /// seed 255 and generation 2 give "auto-00000000000000ff-2.json".
    /// </summary>
    private static string AutoFile(GameState state, int generation) =>
        AutoPrefix + state.Seed.ToString("x16", CultureInfo.InvariantCulture) + "-" + generation.ToString(CultureInfo.InvariantCulture) + Extension;

    /// <summary>A save's name fields, best-effort: an unreadable file is still listed.</summary>
    private SaveSummary? Describe(SaveFile file)
    {
        if (!file.Name.EndsWith(Extension, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        string stem = file.Name[..^Extension.Length];
        SaveSummary summary;
        if (stem.StartsWith(ManualPrefix, StringComparison.OrdinalIgnoreCase))
        {
            summary = new SaveSummary { File = file.Name, Kind = SaveKind.Manual, Name = stem[ManualPrefix.Length..], Modified = file.Modified };
        }
        else if (stem.StartsWith(AutoPrefix, StringComparison.OrdinalIgnoreCase) && int.TryParse(stem[(stem.LastIndexOf('-') + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out int generation))
        {
            summary = new SaveSummary { File = file.Name, Kind = SaveKind.Auto, Generation = generation, Modified = file.Modified };
        }
        else
        {
            return null;
        }

        try
        {
            // A file that can no longer be read deserializes the empty string and falls into the
            // unreadable path below, rather than throwing something else.
            GameState state = SaveGame.Deserialize(_storage.Read(file.Name) ?? string.Empty);
            // Only a successful parse marks the summary Readable; Latest skips any summary without
            // it.
            return summary with
            {
                Readable = true,
                Handle = state.Player.Handle,
                CivilianName = state.Player.CivilianName,
                Day = state.Clock.Day,
                Phase = state.Clock.Phase,
                Standing = state.Player.Standing,
                Difficulty = state.Difficulty,
            };
        }
        catch (SaveFormatException)
        {
            // Still listed; the load itself is what refuses it.
            return summary;
        }
    }
}
