using System.Diagnostics;
using Ralnoza.Content;
using Ralnoza.Core;
using Ralnoza.Core.Persistence;

namespace Ralnoza.Tests.Game;

/// <summary>One run of the game on the engine stand-in, played as a person plays it: the runner's
/// text commands in, the printed screens out. Saves and settings go to a folder of the test's own.</summary>
internal sealed record GameRun(string Output, string Error, int ExitCode, string UserDir)
{
    public static readonly string Root = RepoPaths.FindRepoRoot();

    public static GameRun Play(IEnumerable<string> commands, string[]? args = null, string? userDir = null, (string, string)[]? env = null)
    {
        var config = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        userDir ??= Directory.CreateTempSubdirectory("ralnoza-test").FullName;
        var start = new ProcessStartInfo("dotnet", [Path.Combine(Root, "stubs", "Godot", "bin", config, "net10.0", "Godot.dll"), .. args ?? []])
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = Root,
            Environment = { ["RALNOZA_USER_DIR"] = userDir },
        };
        foreach (var (name, value) in env ?? []) start.Environment[name] = value;
        using var game = Process.Start(start)!;
        foreach (var line in commands) game.StandardInput.WriteLine(line);
        game.StandardInput.Close();
        var error = game.StandardError.ReadToEndAsync();
        var output = game.StandardOutput.ReadToEnd();
        Assert.True(game.WaitForExit(300_000));
        return new GameRun(output, error.Result, game.ExitCode, userDir);
    }

    /// <summary>Plays on from a game set up in code: saved where the title's Continue finds it, then continued.</summary>
    public static GameRun Continue(GameState state, IEnumerable<string> commands, string? settings = null, (string, string)[]? env = null)
    {
        var dir = Directory.CreateTempSubdirectory("ralnoza-test").FullName;
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(dir, "saves")).FullName, $"auto-{state.Seed:x16}-1.json"), SaveGame.Serialize(state));
        if (settings != null) File.WriteAllText(Path.Combine(dir, "settings.cfg"), settings);
        return Play(["click Continue", .. commands], userDir: dir, env: env);
    }

    /// <summary>The commands that start a new game from the title form and sit down at the Nox desktop.</summary>
    public static readonly string[] NewGame = ["click New game", "key e"];

    /// <summary>The screen printed after the last command.</summary>
    public string Screen => Output[(Output.LastIndexOf("----\n", StringComparison.Ordinal) + 5)..];

    /// <summary>The screen printed before the first command ([0]) and after each one.</summary>
    public string[] Screens => [.. Output.Split("----\n")[1..].Select(s => s.Split("\n> ")[0])];

    /// <summary>A text as the game shows it in English (<see cref="De"/>: in German).</summary>
    public static string T(string key, params (string, object)[] args) => En.Format(key, args);

    public static readonly LocCatalog En = LocCatalog.FromFile("en", Path.Combine(Root, "game", "locale", "en.json"));
    public static readonly LocCatalog De = LocCatalog.FromFile("de", Path.Combine(Root, "game", "locale", "de.json"));
}
