namespace Ralnoza.Core;

/// <summary>
/// Marks a record as a command for the simulation. Recording finds every command type through
/// this interface's assembly, so commands live beside it in Core.
/// </summary>
public interface ICommand;
