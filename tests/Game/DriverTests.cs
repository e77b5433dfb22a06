/*
 * Runs the game's two drivers as command-line switches with no commands. "--e2e=2" plays two
 * nights, which must end with no failures on day 3. "--shots" walks the demo and writes one
 * picture per step into a temp folder, ending with its done marker. Both runs must exit with zero.
 */
namespace Ralnoza.Tests.Game;

/// <summary>Jobs 43 and 44: the drivers, run from the start as a user runs them.</summary>
public class DriverTests
{
    [Fact]
    public void The_end_to_end_run_plays_two_nights_with_every_check_passing()
    {
        var run = GameRun.Play([], ["--e2e=2"]);

        Assert.Contains("E2E PASS: a new game starts at the rig with the first mission open", run.Output);
        Assert.DoesNotContain("E2E FAIL", run.Output);
        Assert.Contains("RALNOZA_E2E_DONE failures=0 nights=2 day=3 outcome=None", run.Output);
        Assert.Equal(0, run.ExitCode);
    }

    [Fact]
    public void The_demo_walks_its_playthrough_and_writes_a_picture_a_step()
    {
        var shots = Directory.CreateTempSubdirectory("ralnoza-shots").FullName;
        var run = GameRun.Play([], ["--shots=" + shots]);

        Assert.Contains("SELFCHECK PASS: the first mission is done and the second is open", run.Output);
        Assert.DoesNotContain("SELFCHECK FAIL", run.Output);
        Assert.EndsWith("RALNOZA_SHOTS_DONE\n", run.Output);
        // Only the picture named 18_docket.png is checked by name.
        Assert.Contains(Path.Combine(shots, "18_docket.png"), Directory.GetFiles(shots));
        Assert.Equal(0, run.ExitCode);
    }
}
