/*
 * Covers launch, the new-game form, settings, language, the pause menu and problem reports. Each
 * test plays commands through GameRun and checks screens, output, exit code and the files left in
 * the user folder. Clock pulls the time from a screen's NOX top-bar line, so the pause test can
 * compare times across screens. Saves and reports are read back with SaveGame and ProblemReport to
 * check what was written.
 */
using System.Text.RegularExpressions;
using Ralnoza.Core;
using Ralnoza.Core.Persistence;
using Ralnoza.Core.Recording;
using Ralnoza.Core.Time;
using static Ralnoza.Tests.Game.GameRun;

namespace Ralnoza.Tests.Game;

/// <summary>Jobs 1, 2, 6–9: launch and quit, a new game, settings, language, pause menu, problem report.</summary>
public class FrameTests
{
    /// <summary>
    /// Multiline lets ^ match at each line, and the lazy .*? takes the first HH:MM after NOX; a
    /// screen without such a line gives an empty string.
    /// </summary>
    private static string Clock(string screen) => Regex.Match(screen, @"^NOX .*?(\d\d:\d\d)", RegexOptions.Multiline).Groups[1].Value;

    [Fact]
    public void Launch_prints_the_version_and_Quit_ends_the_program()
    {
        // Settings is never reached: Quit ends the program first, so the output ends with the Quit
        // echo.
        var run = Play(["click Quit", "click Settings"]);

        // The version is whatever follows RALNOZA_VERSION on the line just before the boot marker,
        // and the first screen must show it.
        var version = Regex.Match(run.Output, @"^RALNOZA_VERSION (\S+)\nRALNOZA_BOOT_OK$", RegexOptions.Multiline).Groups[1].Value;
        Assert.Contains(T("app.version", ("version", version)), run.Screens[0]);
        Assert.EndsWith("> click Quit\n", run.Output);
        Assert.Equal(0, run.ExitCode);
        Assert.Equal("", run.Error);
    }

    [Fact]
    public void New_game_starts_from_the_title_form_and_an_empty_handle_takes_the_default()
    {
        // The name field gets Ann Lee and the handle is left blank, so the save keeps the default
        // handle. The save-name field in the pause menu shows that default followed by 1.
        var run = Play(["click e.g. Alex", "type Ann Lee", "click Story", "click New game", "key f10", "click Title screen"]);

        Assert.Contains(T("ui.room.interact", ("action", T("ui.room.sit"))), run.Screens[4]);
        Assert.Contains($"<{T("ui.menu.save_name")}: {T("title.handle.default")} 1>", run.Screens[5]);
        var state = SaveGame.Deserialize(File.ReadAllText(Directory.GetFiles(Path.Combine(run.UserDir, "saves")).Single()));
        Assert.Equal(("Ann Lee", T("title.handle.default"), Difficulty.Story), (state.Player.CivilianName, state.Player.Handle, state.Difficulty));
        Assert.Equal((1, Phase.Night), (state.Clock.Day, state.Clock.Phase));
    }

    [Fact]
    public void Settings_read_a_hand_edited_file_normalised_and_write_each_change_back()
    {
        var dir = Directory.CreateTempSubdirectory("ralnoza-test").FullName;
        File.WriteAllText(Path.Combine(dir, "settings.cfg"),
            "[settings]\nvolume_music=250\nvolume_voice=\"-3\"\nwindow_width=100\n\n[ai]\nprovider=\"off\"\n");
        // The file holds values out of range: music 250 shows as 100, voice -3 as 0 and muted, and
        // width 100 is written back as 1280. The slider click at 50% sets master to 50, and every
        // value is written back quoted.
        var run = Play(["click Settings", "click slider at 50%", "click Fullscreen"], userDir: dir);

        Assert.Contains($"{T("ui.settings.volume.music")}  <slider: 100>  100 %", run.Screens[1]);
        Assert.Contains($"{T("ui.settings.volume.voice")}  <slider: 0>  {T("ui.settings.muted")}", run.Screens[1]);
        Assert.Contains($"{T("ui.settings.volume.master")}  <slider: 50>  50 %", run.Screens[2]);
        var written = File.ReadAllText(Path.Combine(dir, "settings.cfg"));
        foreach (var line in new[] { "volume_master=\"50\"", "volume_music=\"100\"", "volume_voice=\"0\"", "window=\"Fullscreen\"", "window_width=\"1280\"", "provider=\"off\"" })
            Assert.Contains(line, written);
    }

    [Fact]
    public void Language_switch_refills_the_open_screens_and_is_kept_for_the_next_start()
    {
        var dir = Directory.CreateTempSubdirectory("ralnoza-test").FullName;
        File.WriteAllText(Path.Combine(dir, "settings.cfg"), "[settings]\nlanguage=\"de\"\n");
        // The file starts in German, so screen 0 is German until English is clicked. Picking
        // Deutsch again in the pause settings redraws the open desktop and writes de back to the
        // file.
        var run = Play(["click English", "click New game", "key e", "key f10", "click Settings", "click Deutsch"], userDir: dir);

        Assert.Contains(De.Format("app.tagline"), run.Screens[0]);
        Assert.Contains(En.Format("app.tagline"), run.Screens[1]);
        Assert.Contains(En.Format("ui.remote.none"), run.Screens[5]);
        Assert.Contains(De.Format("ui.remote.none"), run.Screens[6]);
        Assert.Contains(De.Format("ui.settings.display_hint"), run.Screens[6]);
        Assert.Contains("language=\"de\"", File.ReadAllText(Path.Combine(dir, "settings.cfg")));
    }

    [Fact]
    public void Pause_menu_stops_the_clock_and_leaves_for_the_title_or_quits_saving_each_time()
    {
        // Escape in a game opens the pause menu and closes it again. Screens 5 to 7 span F10 and a
        // wait with the clock unchanged, while screens 8 to 9 span a wait after Escape with the
        // clock moving.
        var run = Play(["key f10", "click New game", "key escape", "click Resume", "key e", "key f10", "wait 60", "key escape", "wait 60",
            "click Menu", "click Title screen", "click Continue", "key f10", "click Quit", "key f10"]);

        var paused = T("ui.menu.paused");
        Assert.DoesNotContain(paused, run.Screens[1]);
        Assert.Contains(paused, run.Screens[3]);
        Assert.DoesNotContain(paused, run.Screens[4]);
        Assert.Matches(@"^\d\d:\d\d$", Clock(run.Screens[5]));
        Assert.Equal(Clock(run.Screens[5]), Clock(run.Screens[7]));
        Assert.NotEqual(Clock(run.Screens[8]), Clock(run.Screens[9]));
        Assert.Contains(paused, run.Screens[10]);
        Assert.Contains($"[{T("title.continue")}]", run.Screens[11]);
        Assert.EndsWith("> click Quit\n", run.Output);
        Assert.Equal(0, run.ExitCode);
        // Leaving for the title and quitting each leave an autosave, two in all.
        Assert.Equal(2, Directory.GetFiles(Path.Combine(run.UserDir, "saves"), "auto-*").Length);
    }

    [Fact]
    public void Problem_report_is_written_with_its_picture_and_its_recording_replays()
    {
        // The Sleep before the menu puts a successful EndPhaseCommand into the recording, which
        // the last check looks for.
        var run = Play([.. NewGame, "click Sleep", "key f10", "click Report a problem", "click What happened", "type the map froze", "click Write report"]);

        var file = Directory.GetFiles(Path.Combine(run.UserDir, "reports"), "report-*.json").Single();
        // The picture sits beside the report with the same name and a .png extension.
        Assert.True(File.Exists(Path.ChangeExtension(file, ".png")));
        Assert.Contains(T("ui.report.written", ("path", file)), run.Screen);
        Assert.Contains(T("ui.report.verified"), run.Screen);
        // The note field is empty again once the report is written.
        Assert.Contains($"<{T("ui.report.note")}: >", run.Screen);
        var report = ProblemReport.Deserialize(File.ReadAllText(file));
        Assert.Equal("the map froze", report.Note);
        Assert.Contains(report.Recording.Commands, c => c is { Type: nameof(EndPhaseCommand), Ok: true });
    }
}
