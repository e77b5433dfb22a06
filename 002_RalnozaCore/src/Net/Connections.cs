using System.Text.Json.Serialization;
namespace Ralnoza.Core.Net;

/// <summary>
/// A live game connection. Its <see cref="Route"/> is <c>[relay, …, target]</c> — a
/// direct connection is simply a route of one, and every relay is a node the target's
/// trace can follow. It lives in core state so an open link is saved and resumable.
/// </summary>
public sealed class Connection
{
    /// <summary>Identifier shown in the prompt.</summary>
    public long Id { get; set; }

    /// <summary>The hop route the link rides: <c>[relay, …, target]</c> — a direct connection is a route of one.</summary>
    public List<string> Route { get; set; } = new();

    /// <summary>The target — the last hop, and the host the user is logged into and acting on.</summary>
    [JsonIgnore]
    public string TargetHostId => Route[^1];

    /// <summary>The number of relays in <see cref="Route"/> before the target.</summary>
    [JsonIgnore]
    public int RelayCount => Route.Count - 1;

    /// <summary>The account logged in through this link, if any.</summary>
    public string LoggedInAs { get; set; }

    /// <summary>True iff <see cref="LoggedInAs"/> is an admin account.</summary>
    public bool IsAdmin { get; set; }

    /// <summary>Running security alert on the target.</summary>
    public double Alert { get; set; }

    /// <summary>Set once the link was severed for cause.</summary>
    public bool Hostile { get; set; }

    /// <summary>True while a live trace is walking this link.</summary>
    public bool TraceActive { get; set; }

    /// <summary>Hops the live trace has traced so far.</summary>
    public int HopsTraced { get; set; }

    /// <summary>Seconds spent on the trace so far.</summary>
    public double HopSeconds { get; set; }
}

/// <summary>One entry of the connection record.</summary>
public sealed class ConnectionRecord
{
    /// <summary>The link's id (<see cref="Connection.Id"/>).</summary>
    public long ConnectionId { get; set; }

    /// <summary>The host the link was opened against.</summary>
    public string TargetHostId { get; set; } = "";

    /// <summary>True iff the link was severed for cause.</summary>
    public bool Hostile { get; set; }
}
