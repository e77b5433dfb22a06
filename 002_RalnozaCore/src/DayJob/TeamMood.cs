namespace Ralnoza.Core.DayJob;

/// <summary>
/// The moment the team lead is speaking to the player - profile data, nothing else.
/// </summary>
public enum TeamMood
{
    /// <summary>
    /// Implicit values follow declaration order; append rather than insert if a mood is ever
    /// stored.
    /// </summary>
    Covering,
    Neutral,
    Talking,
}
