using Ralnoza.Core.Contracts;
using Ralnoza.Core.DayJob;
using Ralnoza.Core.Net;
using Ralnoza.Core.Systems;
using Ralnoza.Core.World;

namespace Ralnoza.Core;

/// <summary>Read-only questions the frontend asks while it selects, hovers or renders — the engine state itself stays private
/// to core, so anything the frontend needs to neither change nor re-derive itself comes from here.</summary>
public static class GameQueries
{
    /// <summary>Does <paramref name="host"/> answer to an admin account right now?</summary>
    public static bool HasAdmin(GameState state, Host host) => ConnectionSystem.HasAdmin(state, host);

    /// <summary>Where <paramref name="contract"/> stands, as the contract system computes it.</summary>
    public static ContractProgress Progress(GameState state, Contract contract) => ContractSystem.Progress(state, contract);

    /// <summary>How the crew's mood reads.</summary>
    public static TeamMood TeamMood(GameState state, Catalog catalog) => DayJobSystem.Mood(state, catalog);

    /// <summary>Own plus rented qubits — the whole machine.</summary>
    public static int Qubits(GameState state, Catalog catalog) => QuantumSystem.Qubits(state, catalog);

    /// <summary>The own-QPU tier's qubits alone.</summary>
    public static int OwnQubits(GameState state, Catalog catalog) => QuantumSystem.Own(state, catalog);

    /// <summary>Qubits on rented seats only.</summary>
    public static int RentedQubits(GameState state) => QuantumSystem.Rented(state);

    /// <summary>Qubits on the machine not committed to a running solve.</summary>
    public static int FreeQubits(GameState state, Catalog catalog) => QuantumSystem.FreeQubits(state, catalog);

    /// <summary>Whether <paramref name="host"/>'s link is shut.</summary>
    public static bool LinkShut(GameState state, Catalog catalog, Host host) => QuantumSystem.LinkShut(state, catalog, host);

    /// <summary>Whether the live hop is up.</summary>
    public static bool LinkJoined(GameState state, Catalog catalog) => QuantumSystem.Joined(state, catalog);

    /// <summary>Whether the live hop is spinning up this instant.</summary>
    public static bool LinkJoining(GameState state, Catalog catalog) => QuantumSystem.Joining(state, catalog);

    /// <summary>Seconds left on the link <paramref name="linkId"/>.</summary>
    public static double LinkSecondsLeft(GameState state, Catalog catalog, string linkId) => QuantumSystem.LinkSecondsLeft(state, catalog, linkId);

    /// <summary>Whether the <see cref="Connection"/> currently in flight holds the node <paramref name="target"/> on its route chain.</summary>
    public static bool HoldsNodeOnRoute(GameState state, Host target)
    {
        // With no connection in flight, nothing can be held on a route, so this answers false
        // without asking the quantum system.
        if (state.Connection is not { } connection) return false;
        // Only whether a held node is found matters here; the value HeldNode returns is dropped,
        // and null means the target is not on the chain.
        return QuantumSystem.HeldNode(state, connection, target) is not null;
    }

    /// <summary>Whether <paramref name="hostId"/> is severed.</summary>
    public static bool Severed(GameState state, string hostId) => QuantumSystem.Severed(state, hostId);

    /// <summary>The price the QPU tab shows for <paramref name="qubits"/> more qubits.</summary>
    public static long QpuPrice(Catalog catalog, int qubits) => QuantumSystem.Price(catalog.Balance, qubits);

    /// <summary>Whether the key of <paramref name="host"/> still stands.</summary>
    public static bool KeyStands(GameState state, Host host) => QuantumSystem.KeyStands(state, host);

    /// <summary>The contracts the board lists, in the order it shows them — non-accepted after accepted, then by standing
    /// required, then by payout.</summary>
    public static IReadOnlyList<Contract> ListedContracts(GameState state) => state.Contracts
        .Where(c => c.State is ContractState.Offered or ContractState.Accepted)
        .OrderBy(c => c.State != ContractState.Accepted)
        .ThenBy(c => c.MinStanding)
        .ThenBy(c => c.Payout)
        .ToList();
}
