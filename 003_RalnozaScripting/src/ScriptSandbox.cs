using Jint;
using Jint.Native;
using Jint.Runtime;

namespace Ralnoza.Scripting;

/// <summary>
/// Limits for one run. A hand-typed script is small; these stop a runaway loop or a
/// deep recursion long before they stop the player.
/// </summary>
public sealed record ScriptLimits(
    int MaxStatements = 100_000,
    long MaxMemoryBytes = 8_000_000,
    int MaxRecursionDepth = 64,
    TimeSpan? Timeout = null)
{
    /// <summary>
    /// Two seconds when no timeout is given.
    /// </summary>
    public TimeSpan EffectiveTimeout => Timeout ?? TimeSpan.FromSeconds(2);
}

/// <summary>
/// None only pairs with success; every other kind marks a failed run.
/// </summary>
public enum ScriptErrorKind
{
    None,
    Syntax,
    Runtime,
    StatementLimit,
    MemoryLimit,
    RecursionLimit,
    Timeout,
}

public sealed record ScriptResult(bool Ok, string? Value, ScriptErrorKind ErrorKind, string? ErrorMessage, int? Line, int? Column)
{
    public static ScriptResult Success(string value) => new(true, value, ScriptErrorKind.None, null, null, null);

    public static ScriptResult Failure(ScriptErrorKind kind, string message, int? line = null, int? column = null)
        => new(false, null, kind, message, line, column);
}

/// <summary>
/// Owns the Jint engine so nothing above it sees an interpreter type.
/// </summary>
public sealed class ScriptSandbox
{
    private readonly ScriptLimits _limits;
    private readonly Dictionary<string, object> _globals = new(System.StringComparer.Ordinal);

    public ScriptSandbox(ScriptLimits? limits = null)
    {
        // With no limits given, the record's defaults apply: 100,000 statements, 8,000,000 bytes,
        // depth 64, two seconds.
        _limits = limits ?? new ScriptLimits();
    }

    /// <summary>Exposes an object graph of primitives, lists, and plain dictionaries.</summary>
    public ScriptSandbox WithGlobal(string name, object value)
    {
        // A later call with the same name replaces the earlier value.
        _globals[name] = value;
        return this;
    }

    private void Configure(Options options)
    {
        // Every script runs in strict mode under all four limits at once; whichever is hit first
        // ends the run.
        options.Strict();
        options.MaxStatements(_limits.MaxStatements);
        options.LimitMemory(_limits.MaxMemoryBytes);
        options.LimitRecursion(_limits.MaxRecursionDepth);
        options.TimeoutInterval(_limits.EffectiveTimeout);
    }
}
