namespace Ralnoza.Core;

/// <summary>What a new game is started with: its seed, the player's names and the difficulty.</summary>
public sealed record NewGameOptions(ulong Seed, string CivilianName, string Handle, Difficulty Difficulty = Difficulty.Operator);
