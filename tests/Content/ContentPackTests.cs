/*
 * Reads the game's content pack once into a static field that NewGame and every test share, and
 * NewGame starts each game from it through NewGameFactory with a fixed seed. The tests check that
 * data through what a fresh game holds, a careful BalanceBot run over several nights, a save and
 * load through SaveSlots, and SaveUpgrade on a game with parts stripped out.
 */
using Ralnoza.Content;
using Ralnoza.Core;
using Ralnoza.Core.Autoplay;
using Ralnoza.Core.Contracts;
using Ralnoza.Core.Persistence;
using Ralnoza.Core.Story;
using Ralnoza.Tests.Core;

namespace Ralnoza.Tests.Content;

/// <summary>The game's own data in game/, read the way GameRoot reads it.</summary>
public class ContentPackTests
{
    /// <summary>
    /// The loader is handed paths relative to the content directory and reads each file as text, in
    /// the same way the game does.
    /// </summary>
    internal static readonly ContentPack Pack = ContentPack.Load(
        relative => File.ReadAllText(Path.Combine(RepoPaths.ContentDirectory(), relative)));

    /// <summary>
    /// The seed and player details are fixed and only the difficulty varies, with Operator as the
    /// default.
    /// </summary>
    internal static Simulation NewGame(Difficulty difficulty = Difficulty.Operator) =>
        NewGameFactory.Create(Pack, new NewGameOptions(20351110, "Alex Kim", "nullroute", difficulty));

    [Fact]
    public void A_new_game_opens_the_first_mission_offers_its_contract_and_knows_the_relays()
    {
        var state = NewGame().State;
        Assert.Equal(MissionStatus.Active, state.Story.Missions["mission.first_light"]);
        Assert.Contains(state.Contracts, c => c.Id == "contract.first_light" && c.State == ContractState.Offered);
        // xUnit's Superset passes when the known hosts include all three relays, so further known
        // hosts do not fail it.
        Assert.Superset(new HashSet<string> { "relay.lattice.entry", "relay.reykjavik", "relay.toronto" }, state.Player.KnownHosts);
    }

    [Fact]
    public void English_and_German_hold_the_same_keys()
    {
        // The check runs both ways, because one direction alone misses keys that only the other
        // locale has.
        Assert.Empty(Pack.Loc("en").KeysMissingIn(Pack.Loc("de")));
        Assert.Empty(Pack.Loc("de").KeysMissingIn(Pack.Loc("en")));
    }

    [Fact]
    public void The_careful_bot_finishes_act_one_in_five_nights_without_a_raid()
    {
        var sim = NewGame();
        using var bot = new BalanceBot(sim, BotPolicy.Careful);
        var nights = bot.Play(5);
        // One entry per night, so a count of five means the bot played every night asked for.
        Assert.Equal(5, nights.Count);
        Assert.True(sim.State.Story.Has("act1.complete"));
        Assert.Equal(GameOutcome.None, sim.State.Outcome);
        Assert.True(sim.State.DayJob.Employed);
    }

    [Fact]
    public void A_saved_run_loads_back_as_the_same_run()
    {
        var sim = NewGame();
        // The bot plays two nights first, so the save holds a run in progress rather than a fresh
        // start.
        using (var bot = new BalanceBot(sim, BotPolicy.Careful)) bot.Play(2);
        var slots = new SaveSlots(new SaveSlotsTests.Memory());
        // A null result from SaveAs is taken as success.
        Assert.Null(slots.SaveAs(sim.State, "checkpoint"));
        // Single() also requires that exactly one slot exists after one save.
        var loaded = slots.Load(slots.List().Single().File);
        // Comparing the serialized text covers every field the save writes, not just object
        // identity.
        Assert.Equal(SaveGame.Serialize(sim.State), SaveGame.Serialize(loaded));
    }

    [Fact]
    public void SaveUpgrade_fills_in_what_an_older_save_lacks_and_keeps_what_it_has()
    {
        var state = NewGame().State;
        // These five lines imitate an older save: four remove or null out data, and the rename
        // stands for a value the save already has.
        state.World.Hosts.Remove("host.meridian.vault");
        state.World.Hosts["host.meridian.gateway"].QkdLink = null;
        state.World.Hosts["host.lattice.proving"].FindFile("welcome.txt")!.ContentKey = null;
        state.World.QpuLedgerHostId = null!;
        state.World.Organisations["org.lattice"].Name = "Renamed";

        // Apply returns only the host it put back; the restored link, content key and ledger id
        // are not listed.
        Assert.Equal(["host.meridian.vault"], SaveUpgrade.Apply(state, Pack));
        Assert.Equal("qkd.meridian", state.World.Hosts["host.meridian.gateway"].QkdLink);
        Assert.Equal("file.lattice.welcome", state.World.Hosts["host.lattice.proving"].FindFile("welcome.txt")!.ContentKey);
        Assert.Equal("host.qcloud.ledger", state.World.QpuLedgerHostId);
        // The custom name survives, so Apply only fills gaps and does not reset values that are
        // present.
        Assert.Equal("Renamed", state.World.Organisations["org.lattice"].Name);
    }
}
