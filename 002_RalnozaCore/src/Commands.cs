using System.Text.Json.Serialization;

namespace Ralnoza.Core;

/// <summary>
/// Resolve a host and connect, spending link time per hop.
/// </summary>
public sealed record ConnectCommand : ICommand
{
    /// <summary>
    /// System.Text.Json deserializes through this constructor. The params overload is kept out of
    /// that path, so JSON maps the Route array directly.
    /// </summary>
    [JsonConstructor]
    public ConnectCommand(IReadOnlyList<string> Route) => this.Route = Route;

    public IReadOnlyList<string> Route { get; init; }

    /// <summary>
    /// Lets callers write new ConnectCommand("a", "b"). The array is held as the route, not copied.
    /// </summary>
    public ConnectCommand(params string[] route) : this((IReadOnlyList<string>)route) { }

    public void Deconstruct(out IReadOnlyList<string> Route) => Route = this.Route;
}

public sealed record DisconnectCommand : ICommand;

/// <summary>Create the player's handle and host, or resume an existing operator.</summary>
public sealed record LoginCommand(string Account, string Password) : ICommand;

public sealed record StartToolCommand(string ToolId, string? Arg = null) : ICommand;

/// <summary>
/// Identifies the tool run to stop by its run id, not by its tool id.
/// </summary>
public sealed record StopToolCommand(long RunId) : ICommand;

public sealed record DeleteRigFileCommand(string Name) : ICommand;

public sealed record SaveScriptCommand(string Name, string Source) : ICommand;

public sealed record DeleteScriptCommand(string Name) : ICommand;
