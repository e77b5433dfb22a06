/*
 * Enumerations with fixed numeric values for close reasons, difficulty levels and game outcome.
 */
namespace Ralnoza.Core;

public enum CloseReason
{
    Player = 0,
    Traced = 1,
    NightEnded = 2,
    Severed = 3,
}

public enum Difficulty
{
    Story = 0,
    Operator = 1,
    Ironman = 2,
}

public enum GameOutcome
{
    /// <summary>
    /// The bot keeps playing only while the outcome stays None.
    /// </summary>
    None = 0,
    Busted = 1,
}
