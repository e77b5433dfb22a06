/*
 * Each test prepares or produces save files in its own user folder and drives the title and pause
 * menu. It then checks both the printed screens and the files left on disk. Saves made ahead of
 * time come from SaveGame.Serialize, and saves written by the game are read back with
 * SaveGame.Deserialize.
 */
using Ralnoza.Core;
using Ralnoza.Core.Persistence;
using Ralnoza.Core.Time;
using static Ralnoza.Tests.Game.GameRun;

namespace Ralnoza.Tests.Game;

/// <summary>Jobs 3–5: continue, load and delete; autosave; a named save.</summary>
public class SaveTests
{
    [Fact]
    public void Saves_load_from_the_title_and_the_menu_an_unreadable_one_cannot_and_delete_asks_first()
    {
        var dir = Directory.CreateTempSubdirectory("ralnoza-test").FullName;
        var saves = Directory.CreateDirectory(Path.Combine(dir, "saves")).FullName;
        // This is a readable manual save with handle ghost, from a new game with seed 7.
        File.WriteAllText(Path.Combine(saves, "manual-old run.json"), SaveGame.Serialize(Simulation.NewGame(new NewGameOptions(7, "Old Name", "ghost")).State));
        // The file is named as an autosave but holds invalid JSON.
        var broken = Path.Combine(saves, "auto-00000000000000ff-1.json");
        File.WriteAllText(broken, "{ broken");
        // It is backdated an hour so it lists after the fresh manual save, which puts it in the
        // row that Delete #2 reaches.
        File.SetLastWriteTimeUtc(broken, DateTime.UtcNow.AddHours(-1));
        var run = Play(["click Load game", "click Delete #2", "click Really delete?", "click Back", "click Continue", "key f10", "click Load", "key e"], userDir: dir);

        // Screens[1] follows Load game, [2] the first Delete click, which still shows the row with
        // its confirm button, and [3] the confirm, after which the row is gone.
        var unreadable = run.Screens[1].Split('\n').Single(l => l.Contains(T("ui.saves.unreadable")));
        Assert.Contains($"[{T("ui.saves.load")} (off)]", unreadable);
        Assert.Contains(T("ui.saves.unreadable"), run.Screens[2]);
        Assert.Contains($"[{T("ui.saves.delete_confirm")}]", run.Screens[2]);
        Assert.DoesNotContain(T("ui.saves.unreadable"), run.Screens[3]);
        // Screens[5] follows Continue, which loads the only save left, and [8] shows that save's
        // handle at the desk.
        Assert.Contains(T("ui.room.interact", ("action", T("ui.room.sit"))), run.Screens[5]);
        Assert.Contains("old run", run.Screens[6]);
        Assert.DoesNotContain(T("ui.menu.paused"), run.Screens[7]);
        Assert.Contains("NOX  // ghost", run.Screens[8]);
        Assert.Equal(["manual-old run.json"], Directory.GetFiles(saves).Select(Path.GetFileName));
    }

    [Fact]
    public void Autosaves_at_the_day_turn_the_night_start_and_on_leaving_in_three_generations()
    {
        // A work day with tickets on it is ended at the desk; a day without is skipped by itself.
        var run = Play([.. NewGame, "click Sleep", $"click {T("desk.go_home")}", "key f10", "click Title screen", "click Load game"]);

        // Sorted by name, -1 to -3 go from the save on leaving through the night-start save to the
        // day-turn save, which is the only one in the day phase.
        var files = Directory.GetFiles(Path.Combine(run.UserDir, "saves")).Order().ToArray();
        var states = files.Select(f => SaveGame.Deserialize(File.ReadAllText(f))).ToArray();
        Assert.Equal(["-1.json", "-2.json", "-3.json"], files.Select(f => f[^7..]));
        Assert.Equal([(2, Phase.Night), (2, Phase.Night), (2, Phase.Day)], states.Select(s => (s.Clock.Day, s.Clock.Phase)));
        var detail = T("ui.saves.detail", ("handle", T("title.handle.default")), ("day", 2), ("rank", T("rank.0")), ("difficulty", T("difficulty.operator")));
        foreach (var name in new[] { T("ui.saves.auto"), T("ui.saves.auto_older", ("n", 1)), T("ui.saves.auto_older", ("n", 2)) })
            Assert.Contains($"{name}  {detail}", run.Screen);
    }

    [Fact]
    public void Save_as_takes_a_legal_name_keeps_an_illegal_one_typed_and_Ironman_refuses()
    {
        // Typing ! makes the name illegal, so enter is refused; one backspace brings back the
        // legal name before Save. Ironman then starts a game whose menu refuses to save.
        var run = Play(["click New game", "key f10", "click nullroute 1", "type !", "key enter", "click nullroute 1!", "key backspace", "click Save",
            "click Title screen", "click Ironman", "click New game", "key f10"]);

        // Screens[5] follows the refused enter and still shows the typed name with the !; [8]
        // follows Save.
        Assert.Contains(T("error.save.name"), run.Screens[5]);
        Assert.Contains($"<{T("ui.menu.save_name")}: nullroute 1!>", run.Screens[5]);
        Assert.Contains(T("ui.menu.saved", ("name", "nullroute 1")), run.Screens[8]);
        Assert.Contains("nullroute 1  ", run.Screens[8]);
        Assert.True(File.Exists(Path.Combine(run.UserDir, "saves", "manual-nullroute 1.json")));
        Assert.Contains(T("error.save.ironman"), run.Screen);
        Assert.DoesNotContain(T("ui.menu.save_name"), run.Screen);
    }
}
