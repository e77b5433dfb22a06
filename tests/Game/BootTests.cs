using System.Diagnostics;
using System.Text.Json;
using Ralnoza.Content;

namespace Ralnoza.Tests.Game;

public class BootTests
{
    [Fact]
    public void The_runner_boots_the_game_to_the_title_screen()
    {
        var root = RepoPaths.FindRepoRoot();
        var config = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var start = new ProcessStartInfo("dotnet", [Path.Combine(root, "stubs", "Godot", "bin", config, "net10.0", "Godot.dll")])
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            Environment = { ["RALNOZA_USER_DIR"] = Directory.CreateTempSubdirectory().FullName },
        };
        using var game = Process.Start(start)!;
        game.StandardInput.WriteLine("quit");
        game.StandardInput.Close();
        var error = game.StandardError.ReadToEndAsync();
        var output = game.StandardOutput.ReadToEnd();
        Assert.True(game.WaitForExit(60_000));

        var title = JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "game", "locale", "en.json")))
            .RootElement.GetProperty("app.title").GetString()!.ToUpperInvariant();
        Assert.Contains("RALNOZA_BOOT_OK", output);
        Assert.Contains(title, output.Split('\n').Select(l => l.Trim()).SkipWhile(l => l != "----"));
        Assert.Equal("", error.Result);
        Assert.Equal(0, game.ExitCode);
    }
}
