/*
 * Declares the sealed, immutable event records that implement IGameEvent, grouped by game area,
 * each holding just the identifiers or amounts that describe one occurrence. Being records, they
 * compare by value, so two instances of the same type with equal fields are equal.
 */
namespace Ralnoza.Core;

// ── QPU ───────────────────────────────────────────────────────
public sealed record QpuRented(int Qubits, long Price) : IGameEvent;

// ── Proxy links ───────────────────────────────────────────────
public sealed record KeyBroken(string HostId)                    : IGameEvent;
/// <summary>
/// Of the link events, only this one carries a time value besides the host identifier.
/// </summary>
public sealed record LinkJoined(string HostId, double SecondsLeft) : IGameEvent;
public sealed record LinkLeft(string HostId)                     : IGameEvent;
public sealed record LinkExposed(string HostId)                  : IGameEvent;
public sealed record LinkSevered(string HostId)                  : IGameEvent;

// ── ForbiddenLib ──────────────────────────────────────────────
public sealed record ScriptSaved(string Name)   : IGameEvent;
public sealed record ScriptDeleted(string Name)  : IGameEvent;

// ── Mail / contracts ──────────────────────────────────────────
public sealed record MailReceived(long MailId)         : IGameEvent;
public sealed record ContractAccepted(string ContractId) : IGameEvent;
/// <summary>
/// Payout is a long, like QpuRented.Price, so both amounts share one integer type.
/// </summary>
public sealed record ContractCompleted(
    string ContractId,
    long   Payout)    : IGameEvent;

// ── Financial Destroyer contracts ─────────────────────────────
public sealed record ContractsOffered(int Count)    : IGameEvent;
/// <summary>
/// An expired contract is identified only by its ContractId, the same key the accepted and
/// completed events use.
/// </summary>
public sealed record ContractExpired(string ContractId) : IGameEvent;
