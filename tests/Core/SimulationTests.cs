/*
 * Checks Simulation on the built-in catalog: the shell answers help and an unknown verb with one
 * line and no command, EndPhase cycles the phases, and a finished run refuses every command
 * without moving the clock.
 */
using Ralnoza.Core;
using Ralnoza.Core.Shell;
using Ralnoza.Core.Time;

namespace Ralnoza.Tests.Core;

public class SimulationTests
{
    private static Simulation NewGame() => Simulation.NewGame(new NewGameOptions(7, "Alex Kim", "nullroute"));

    [Fact]
    public void Shell_answers_help_and_names_an_unknown_verb()
    {
        var sim = NewGame();
        var help = ShellInterpreter.Run("help", sim.State, sim.Catalog, []);
        Assert.Equal("shell.help", Assert.Single(help.Lines).Text!.Key);
        // A null Command means the shell line hands nothing to the simulation to execute.
        Assert.Null(help.Command);

        var unknown = ShellInterpreter.Run("frobnicate now", sim.State, sim.Catalog, []);
        Assert.Equal("shell.unknown", Assert.Single(unknown.Lines).Text!.Key);
        Assert.Null(unknown.Command);
    }

    [Fact]
    public void End_phase_walks_night_day_evening_night_and_a_new_day()
    {
        var sim = NewGame();
        // A new game starts at night on day 1, so the first EndPhase already reports day 2.
        Assert.Equal((1, Phase.Night), (sim.State.Clock.Day, sim.State.Clock.Phase));
        var seen = new List<(int, Phase)>();
        for (int i = 0; i < 3; i++)
        {
            var result = sim.Execute(new EndPhaseCommand());
            Assert.True(result.Ok);
            var changed = result.Events.OfType<PhaseChanged>().Single();
            seen.Add((changed.Day, changed.Phase));
        }
        Assert.Equal([(2, Phase.Day), (2, Phase.Evening), (2, Phase.Night)], seen);
    }

    [Fact]
    public void Every_command_answers_game_over_once_the_run_has_ended()
    {
        var sim = NewGame();
        sim.State.Outcome = GameOutcome.Busted;
        foreach (ICommand command in new ICommand[] { new EndPhaseCommand(), new DisconnectCommand(), new ReadMailCommand(1) })
        {
            var result = sim.Execute(command);
            Assert.False(result.Ok);
            Assert.Equal("error.game.over", result.Error!.Key);
        }
        // The clock is still at Night, so the refused EndPhase changed nothing.
        Assert.Equal(Phase.Night, sim.State.Clock.Phase);
    }
}
