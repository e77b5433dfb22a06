/*
 * Tests SaveSlots against Memory, an in-memory ISaveStorage whose stamps stand for modification
 * times: autosave generations per run, manual save names and pool size, Ironman and finished-run
 * limits, and how unreadable or too-new files are listed but skipped by Latest and Load.
 */
using Ralnoza.Core;
using Ralnoza.Core.Persistence;

namespace Ralnoza.Tests.Core;

public class SaveSlotsTests
{
    /// <summary>Saves in memory; each write gets a later stamp, as a file's modification time.</summary>
    internal sealed class Memory : ISaveStorage
    {
        /// <summary>
        /// Keyed by file name; each entry holds the text and the stamp of its last write.
        /// </summary>
        public readonly Dictionary<string, (string Text, long Stamp)> Files = [];
        private long _clock;
        public IReadOnlyList<SaveFile> List() => [.. Files.Select(f => new SaveFile(f.Key, f.Value.Stamp))];
        public string? Read(string name) => Files.TryGetValue(name, out var f) ? f.Text : null;
        /// <summary>
        /// Pre-increment gives every write a stamp strictly greater than the last, so ordering by
        /// stamp follows write order.
        /// </summary>
        public void Write(string name, string text) => Files[name] = (text, ++_clock);
        public void Delete(string name) => Files.Remove(name);
    }

    private static GameState Run(ulong seed, Difficulty difficulty = Difficulty.Operator) =>
        Simulation.NewGame(new NewGameOptions(seed, "Alex Kim", "nullroute", difficulty)).State;

    [Fact]
    public void Autosave_keeps_three_generations_Ironman_one_and_a_finished_run_none()
    {
        var storage = new Memory();
        var slots = new SaveSlots(storage);
        var run = Run(1);
        // Four autosaves on days 1 to 4 leave three: generation 1 is the newest (day 4) and
        // generation 3 the oldest (day 2); day 1 is dropped.
        for (run.Clock.Day = 1; run.Clock.Day <= 4; run.Clock.Day++) slots.Autosave(run);
        Assert.Equal([(1, 4), (2, 3), (3, 2)], slots.List().Select(s => (s.Generation, s.Day)).OrderBy(g => g));

        var ironman = Run(2, Difficulty.Ironman);
        for (ironman.Clock.Day = 1; ironman.Clock.Day <= 2; ironman.Clock.Day++) slots.Autosave(ironman);
        // The Ironman run keeps a single generation, its day 2.
        Assert.Equal((1, 2), slots.List().Where(s => s.Difficulty == Difficulty.Ironman).Select(s => (s.Generation, s.Day)).Single());

        slots.EraseRun(run);
        run.Outcome = GameOutcome.Busted;
        slots.Autosave(run);
        Assert.Equal("error.game.over", slots.SaveAs(run, "late")!.Key);
        // EraseRun removed the first run's saves, and once it is busted Autosave writes nothing
        // and SaveAs is refused, so only the Ironman autosave is left.
        Assert.Equal(["auto-0000000000000002-1.json"], storage.Files.Keys);
    }

    [Fact]
    public void Manual_saves_take_legal_names_up_to_a_pool_of_twenty()
    {
        var storage = new Memory();
        var slots = new SaveSlots(storage);
        var run = Run(1);
        // Empty, blank, slash, trailing-dot and 33-character names are refused.
        foreach (var bad in new[] { "", "   ", "a/b", "dots.", new string('x', 33) })
            Assert.Equal("error.save.name", slots.SaveAs(run, bad)!.Key);
        // The name is trimmed, so " Keeper 5 " is stored as manual-Keeper 5.json; 32 characters is
        // the longest accepted.
        Assert.Null(slots.SaveAs(run, " Keeper 5 "));
        Assert.Null(slots.SaveAs(run, new string('x', 32)));
        Assert.Contains("manual-Keeper 5.json", storage.Files.Keys);
        // Two saves plus 18 fill the pool of 20; a new name is then refused with max 20, but
        // overwriting an existing name still works.
        for (var i = 0; i < 18; i++) Assert.Null(slots.SaveAs(run, "slot " + i));
        var full = slots.SaveAs(run, "one more")!;
        Assert.Equal(("error.save.full", "20"), (full.Key, full.Args["max"]));
        Assert.Null(slots.SaveAs(run, "Keeper 5"));
        // Ironman runs cannot take manual saves.
        Assert.Equal("error.save.ironman", slots.SaveAs(Run(2, Difficulty.Ironman), "mine")!.Key);

        run.Player.Handle = "Zero/Cool" + new string('z', 30);
        run.Clock.Day = 12;
        // The slash becomes a dash and the 39-character handle is cut to 29 before the space and
        // day, giving Zero-Cool plus 20 z's and " 12".
        Assert.Equal("Zero-Cool" + new string('z', 20) + " 12", SaveSlots.SuggestName(run));
    }

    [Fact]
    public void Unreadable_saves_are_listed_but_Continue_and_Load_pass_them_by()
    {
        var storage = new Memory();
        var slots = new SaveSlots(storage);
        var tooNew = Run(3);
        // SaveVersion 2 is newer than the game reads.
        tooNew.SaveVersion = 2;
        storage.Write("auto-0000000000000001-1.json", SaveGame.Serialize(Run(1)));
        storage.Write("manual-broken.json", "{ broken");
        storage.Write("manual-future.json", SaveGame.Serialize(tooNew));
        storage.Write("notes.txt", "not a save");
        storage.Write("auto-x.json", SaveGame.Serialize(Run(4)));

        // notes.txt and auto-x.json are not listed; the broken and future files are listed as
        // unreadable, newest stamp first.
        Assert.Equal([("manual-future.json", false), ("manual-broken.json", false), ("auto-0000000000000001-1.json", true)],
            slots.List().Select(s => (s.File, s.Readable)));
        // Latest skips unreadable saves and returns the oldest file here.
        Assert.Equal("auto-0000000000000001-1.json", slots.Latest()!.File);
        Assert.Throws<SaveFormatException>(() => slots.Load("manual-broken.json"));
        // A file that does not exist throws SaveFormatException like a broken one.
        Assert.Throws<SaveFormatException>(() => slots.Load("manual-gone.json"));
        // Import refuses text that does not parse; a valid import is written last, so it becomes
        // Latest under the name given.
        Assert.Equal("error.save.unreadable", slots.Import("earlier save", "{ broken")!.Key);
        Assert.Null(slots.Import("earlier save", SaveGame.Serialize(Run(5))));
        Assert.Equal("earlier save", slots.Latest()!.Name);
    }
}
