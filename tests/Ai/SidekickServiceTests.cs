/*
 * Checks what SidekickService.AskAsync returns for the same small game with no provider, with a
 * provider that answers and with providers that fail. A failing provider must leave the same
 * scripted advice key and actions as no provider, but with no text and with ModelError set.
 */
using Ralnoza.Ai.Process;
using Ralnoza.Ai.Providers;
using Ralnoza.Ai.Sidekick;
using Ralnoza.Content;
using Ralnoza.Core;
using Ralnoza.Core.Contracts;
using Ralnoza.Core.World;

namespace Ralnoza.Tests.Ai;

public class SidekickServiceTests
{
    /// <summary>A new game with one known host and an accepted job on it.</summary>
    private static SidekickQuestion Question(string message)
    {
        var sim = Simulation.NewGame(new NewGameOptions(7, "Alex Kim", "nullroute"));
        sim.State.World.Hosts["host.proving"] = new Host { Id = "host.proving", Name = "Proving Ground", Address = "10.4.4.4", Kind = HostKind.Internal };
        sim.State.Player.KnownHosts.Add("host.proving");
        sim.State.Contracts.Add(new Contract { Id = "c1", Type = ContractType.StealFile, TargetHostId = "host.proving", FileName = "welcome.txt", State = ContractState.Accepted });
        return new SidekickQuestion(message, sim.State, sim.Catalog, [], 1, "English", "MOTE", "help: the shell", []);
    }

    /// <summary>
    /// Only the executable varies between tests, and the system process runner starts that program
    /// for real.
    /// </summary>
    private static ClaudeCliProvider Claude(string executable) => new(new SystemProcessRunner(), new SandboxDirectory(), null, executable);

    [Fact]
    public async Task Without_a_model_the_advisor_answers()
    {
        var reply = await new SidekickService(null).AskAsync(Question("What now?"));
        Assert.Null(reply.Text);
        Assert.Null(reply.ModelError);
        Assert.Equal("advice.connect", reply.Scripted.Key);
        Assert.Equal(["connect 10.4.4.4"], reply.Actions);
    }

    [Fact]
    public async Task A_model_answers_and_its_lines_pass_the_filter()
    {
        // The program run is the one kept in the repository under stubs/ai/claude.
        var claude = Claude(Path.Combine(RepoPaths.FindRepoRoot(), "stubs", "ai", "claude"));
        Assert.True(await claude.IsAvailableAsync());
        var reply = await new SidekickService(claude).AskAsync(Question("Should I run `rm rig`?"));
        Assert.Null(reply.ModelError);
        Assert.Contains("$ rm rig", reply.Text);
        // When the model answers, the actions hold "scan" as well as the scripted connect.
        Assert.Equal(["connect 10.4.4.4", "scan"], reply.Actions);
    }

    [Fact]
    public async Task A_failing_backend_falls_back_to_the_advisor()
    {
        // A program name that does not exist must make the provider report itself unavailable.
        Assert.False(await Claude("no-such-program-here").IsAvailableAsync());
        IEnumerable<Ralnoza.Ai.IAiProvider> failing =
            [Claude("false"), new OllamaProvider(new HttpClient(), null, "http://127.0.0.1:9")];
        foreach (var provider in failing)
        {
            var reply = await new SidekickService(provider).AskAsync(Question("What now?"));
            Assert.Null(reply.Text);
            Assert.NotNull(reply.ModelError);
            Assert.Equal("advice.connect", reply.Scripted.Key);
            Assert.Equal(["connect 10.4.4.4"], reply.Actions);
        }
    }
}
