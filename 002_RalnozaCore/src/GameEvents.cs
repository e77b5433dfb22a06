using Ralnoza.Core.Heat;
using Ralnoza.Core.Loc;
using Ralnoza.Core.Story;
using Ralnoza.Core.World;

namespace Ralnoza.Core;

/// <summary>A contract has failed.</summary>
public sealed record ContractFailed(string ContractId) : IGameEvent;

/// <summary>A one-shot story beat fired — carries the def id of the beat.</summary>
public sealed record StoryBeatFired(string BeatId) : IGameEvent;

/// <summary>A story flag got set.</summary>
public sealed record StoryFlagSet(string Flag) : IGameEvent;

/// <summary>A mission run started.</summary>
public sealed record MissionStarted(string MissionId) : IGameEvent;

/// <summary>A mission was completed.</summary>
public sealed record MissionCompleted(string MissionId) : IGameEvent;

/// <summary>A faction's trust moved.</summary>
public sealed record TrustChanged(Faction Faction, int Old, int New) : IGameEvent;

/// <summary>Sidekick banter.</summary>
public sealed record SidekickSpoke(string Key) : IGameEvent;
