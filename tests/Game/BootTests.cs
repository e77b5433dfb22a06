/*
 * Starts the game through GameRun with only a quit command, then checks the boot marker in the
 * output, the title screen, an empty error stream and exit code zero.
 */
using System.Text.Json;

namespace Ralnoza.Tests.Game;

public class BootTests
{
    [Fact]
    public void The_runner_boots_the_game_to_the_title_screen()
    {
        var run = GameRun.Play(["quit"]);

        // The English title is read from the locale file and upper-cased, and each screen line is
        // trimmed before it is compared with that title.
        var title = JsonDocument.Parse(File.ReadAllText(Path.Combine(GameRun.Root, "game", "locale", "en.json")))
            .RootElement.GetProperty("app.title").GetString()!.ToUpperInvariant();
        Assert.Contains("RALNOZA_BOOT_OK", run.Output);
        Assert.Contains(title, run.Screen.Split('\n').Select(l => l.Trim()));
        Assert.Equal("", run.Error);
        Assert.Equal(0, run.ExitCode);
    }
}
