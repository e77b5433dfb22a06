using System.Text.Json;
using Ralnoza.Core.Persistence;

namespace Ralnoza.Core.Recording;

/// <summary>
/// A shareable bug: what went wrong in the player's words, the build it happened on, the recording, and the
/// state at the moment the report was written.
/// </summary>
/// <remarks>
/// <see cref="Verified"/> records whether the recording replayed correctly when the report was written; it is
/// evidence, not a guarantee a later client will agree.
/// </remarks>
public sealed record ProblemReport
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public string Note { get; init; } = "";
    public string Build { get; init; } = "";
    public string Language { get; init; } = "";
    public string WrittenAt { get; init; } = "";
    public bool Verified { get; init; }
    public SessionRecording Recording { get; init; } = new();
    public string EndState { get; init; } = "";

    /// <summary>Bundles a recorder's history with the current state, verified at this instant.</summary>
    public static ProblemReport Create(
        SessionRecorder recorder, GameState state, Catalog catalog, string note, string language, string writtenAt)
    {
        // The snapshot is taken once so the verified recording and the stored one are the same
        // object.
        var recording = recorder.Snapshot();
        return new ProblemReport
        {
            Note = note.Trim(),
            Build = recording.Build,
            Language = language,
            WrittenAt = writtenAt,
            Verified = Replay.Verify(recording, catalog),
            Recording = recording,
            EndState = SaveGame.Serialize(state),
        };
    }

    public static string Serialize(ProblemReport report) => JsonSerializer.Serialize(report, Options);

    /// <summary>
    /// Throws <see cref="SaveFormatException"/> on malformed text or a recording version newer than this build
    /// supports.
    /// </summary>
    public static ProblemReport Deserialize(string json)
    {
        try
        {
            var report = JsonSerializer.Deserialize<ProblemReport>(json, Options)
                ?? throw new SaveFormatException("Report is empty.");
            // Version 1 is the newest this build reads; lower values pass without being checked
            // here.
            if (report.Recording.Version > 1)
                throw new SaveFormatException(
                    $"Recording version {report.Recording.Version} is newer than this build supports.");
            return report;
        }
        catch (JsonException ex)
        {
            // JSON errors are rewrapped so callers catch a single exception type for every
            // unreadable report.
            throw new SaveFormatException("Report is not valid: " + ex.Message);
        }
    }
}
