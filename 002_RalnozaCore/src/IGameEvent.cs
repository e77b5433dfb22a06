namespace Ralnoza.Core;

/// <summary>Marks a record as something that happened in the simulation.</summary>
public interface IGameEvent;
