namespace Ralnoza.Core.Narration;

/// <summary>
/// The voice of a narration message. A tone is <i>data on the spoken line</i>: it
/// names no colour, because presentation owns colour and must change in one place
/// (DEVPLAN.md > Part 4 > Design language, "No colour literal in game code...").
/// </summary>
public enum Tone
{
    /// <summary>
    /// Implicit values follow declaration order; no member maps to a colour here, so presentation
    /// alone decides how each tone looks.
    /// </summary>
    Neutral,
    Info,
    Good,
    Warning,
    Bad,
}
