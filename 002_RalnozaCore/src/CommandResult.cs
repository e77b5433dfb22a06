/*
 * Reports a command's outcome: success carries its events, while failure carries a localized error
 * and an empty event list.
 */
using Ralnoza.Core.Loc;

namespace Ralnoza.Core;

public sealed record CommandResult(bool Ok, LocText? Error, IReadOnlyList<IGameEvent> Events)
{
    public static CommandResult Success(IReadOnlyList<IGameEvent> events) => new(true, null, events);
    public static CommandResult Fail(LocText error) => new(false, error, Array.Empty<IGameEvent>());

    /// <summary>
    /// Builds the error text from the key and named arguments through LocText.Of.
    /// </summary>
    public static CommandResult Fail(string key, params (string Name, object? Value)[] args)
        => new(false, LocText.Of(key, args), Array.Empty<IGameEvent>());
}
