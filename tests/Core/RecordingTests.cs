/*
 * Records a short session with SessionRecorder, packs it into a ProblemReport and round-trips it
 * through serialisation. Replay.Verify must accept the untouched recording and reject one with a
 * changed end-state hash or an unknown command type, and a recording whose version is 2 must fail
 * to deserialize.
 */
using Ralnoza.Core;
using Ralnoza.Core.Persistence;
using Ralnoza.Core.Recording;

namespace Ralnoza.Tests.Core;

public class RecordingTests
{
    [Fact]
    public void A_report_replays_to_its_end_state_and_a_changed_or_too_new_recording_does_not()
    {
        var sim = Simulation.NewGame(new NewGameOptions(7, "Alex Kim", "nullroute"));
        using var recorder = new SessionRecorder(sim, "test");
        sim.Advance(TimeSpan.FromSeconds(3));
        sim.Execute(new EndPhaseCommand());
        // No mail with id 999 exists here, so this is the failed middle entry of the three
        // recorded commands.
        sim.Execute(new ReadMailCommand(999));
        sim.Advance(TimeSpan.FromSeconds(2));
        sim.Execute(new EndPhaseCommand());
        sim.Advance(TimeSpan.FromSeconds(1));

        var written = ProblemReport.Create(recorder, sim.State, sim.Catalog, " it froze ", "en", "now");
        var report = ProblemReport.Deserialize(ProblemReport.Serialize(written));
        Assert.True(report.Verified);
        // The note is trimmed of its surrounding spaces.
        Assert.Equal("it froze", report.Note);
        Assert.Equal([true, false, true], report.Recording.Commands.Select(c => c.Ok));
        Assert.True(Replay.Verify(report.Recording, sim.Catalog));
        Assert.False(Replay.Verify(report.Recording with { EndStateHash = "00" }, sim.Catalog));
        Assert.False(Replay.Verify(report.Recording with { Commands = [new RecordedCommand { Type = "NoSuchCommand", Ok = true }] }, sim.Catalog));
        Assert.Throws<SaveFormatException>(() => ProblemReport.Deserialize(ProblemReport.Serialize(report with { Recording = report.Recording with { Version = 2 } })));
    }
}
