// A plain stand-in for the Godot engine API (not Godot): objects, names, variants, callables, awaitable
// signals, Godot collections and JSON.
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Godot;

public enum Error { Ok = 0, Failed = 1, FileNotFound = 7, FileCantOpen = 12, CantCreate = 20 }

public class GodotObject : IDisposable
{
    internal bool Freed;
    private System.Collections.Generic.Dictionary<string, Variant>? _meta;
    private List<(string Signal, SignalAwaiter Awaiter)>? _awaiters;

    public static bool IsInstanceValid(GodotObject? instance) => instance is { Freed: false };

    public void Free()
    {
        if (Freed) return;
        OnFree();
        Freed = true;
    }

    internal virtual void OnFree() { }

    /// <summary>The Godot class this object is, or derives from (a game class is its engine class).</summary>
    internal string GodotClass
    {
        get
        {
            var type = GetType();
            while (type.Namespace != "Godot") type = type.BaseType!;
            return type.Name;
        }
    }

    internal bool IsClass(string name)
    {
        for (var type = GetType(); type is not null; type = type.BaseType)
            if (type.Namespace == "Godot" && type.Name == name) return true;
        return false;
    }

    public bool HasMeta(StringName name) => _meta?.ContainsKey(name) == true;
    public void SetMeta(StringName name, Variant value) => (_meta ??= [])[name] = value;

    /// <summary>Completes when <paramref name="source"/> next emits <paramref name="signal"/>.</summary>
    public SignalAwaiter ToSignal(GodotObject source, StringName signal)
    {
        var awaiter = new SignalAwaiter();
        (source._awaiters ??= []).Add((signal, awaiter));
        return awaiter;
    }

    /// <summary>Emits a signal to the awaiters registered before this emission.</summary>
    internal void Emit(string signal)
    {
        if (_awaiters is null) return;
        var due = _awaiters.Where(a => a.Signal == signal).ToList();
        _awaiters.RemoveAll(a => a.Signal == signal);
        foreach (var (_, awaiter) in due) StandIn.Safe(awaiter.Complete);
    }

    /// <summary>Calls the method of that Godot name (snake_case) at the end of the frame.</summary>
    public Variant CallDeferred(StringName method, params Variant[] args)
    {
        // Unlike Godot, which looks the method up only when the deferred call runs, this stub
        // resolves it now. It takes the public instance method whose name equals the snake_case
        // name with underscores removed, ignoring case, and whose argument count matches. A
        // missing method therefore throws at this call. With no current SceneTree the call is
        // dropped.
        string name = ((string)method).Replace("_", "");
        var target = GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
            .First(m => m.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && m.GetParameters().Length == args.Length);
        SceneTree.Current?.Deferred.Enqueue(() =>
        {
            if (!Freed) target.Invoke(this, args.Select(a => a.Obj).ToArray());
        });
        return default;
    }

    /// <summary>
    /// Dispose does nothing in this stub and does not set Freed, unlike Godot, where disposing a
    /// GodotObject releases its native object reference.
    /// </summary>
    public virtual void Dispose() { }
}

public class RefCounted : GodotObject { }
public class Resource : RefCounted { }

public sealed class StringName : IEquatable<StringName>
{
    private readonly string _name;
    private StringName(string name) => _name = name;
    public static implicit operator StringName(string from) => from is null ? null! : new(from);
    public static implicit operator string(StringName from) => from?._name!;
    public override string ToString() => _name;
    public bool Equals(StringName? other) => other?._name == _name;
    public override bool Equals(object? obj) => obj is StringName s && Equals(s);
    public override int GetHashCode() => _name.GetHashCode();
}

public sealed class NodePath
{
    private readonly string _path;
    private NodePath(string path) => _path = path;
    public static implicit operator NodePath(string from) => new(from);
    public static implicit operator string(NodePath from) => from._path;
    public override string ToString() => _path;
}

public readonly struct Variant
{
    public enum Type { Nil = 0, Bool = 1, Int = 2, Float = 3, String = 4, Transform3D = 18, Object = 24, Dictionary = 27, Array = 28 }

    internal readonly object? Obj;
    internal Variant(object? obj) => Obj = obj;

    public Type VariantType => Obj switch
    {
        null => Type.Nil, bool => Type.Bool, long => Type.Int, double => Type.Float, string => Type.String,
        Transform3D => Type.Transform3D, Collections.Dictionary => Type.Dictionary, Collections.Array<Variant> => Type.Array,
        _ => Type.Object,
    };

    public string AsString() => Obj switch
    {
        null => "", bool b => b ? "true" : "false",
        double d => d.ToString(System.Globalization.CultureInfo.InvariantCulture),
        _ => Convert.ToString(Obj, System.Globalization.CultureInfo.InvariantCulture) ?? "",
    };

    public long AsInt64() => Obj switch
    {
        long l => l, double d => (long)d, bool b => b ? 1 : 0, string s when long.TryParse(s, out var l) => l, _ => 0,
    };

    public Collections.Dictionary AsGodotDictionary() => Obj as Collections.Dictionary ?? new();

    public static implicit operator Variant(bool from) => new(from);
    public static implicit operator Variant(double from) => new(from);
    public static implicit operator Variant(string from) => new(from);
    public static implicit operator Variant(Transform3D from) => new(from);

    public override string ToString() => AsString();
}

public readonly struct Callable
{
    internal readonly Action Call;
    private Callable(Action call) => Call = call;
    public static Callable From(Action action) => new(action);
    public static Callable From<TResult>(Func<TResult> func) => new(() => func());
}

public interface IAwaiter<out TResult> : INotifyCompletion
{
    bool IsCompleted { get; }
    TResult GetResult();
}

/// <summary>What <c>await ToSignal(...)</c> waits on; the continuation runs when the signal is emitted.</summary>
public class SignalAwaiter : IAwaiter<Variant[]>
{
    private Action? _continuation;
    public bool IsCompleted { get; private set; }
    /// <summary>
    /// Godot's awaiter gives the signal's arguments here; this stub always gives an empty array,
    /// whatever was emitted.
    /// </summary>
    public Variant[] GetResult() => [];
    public void OnCompleted(Action continuation) { if (IsCompleted) continuation(); else _continuation = continuation; }
    public IAwaiter<Variant[]> GetAwaiter() => this;

    internal void Complete()
    {
        IsCompleted = true;
        var continuation = _continuation;
        _continuation = null;
        continuation?.Invoke();
    }
}

public class Json : Resource
{
    /// <summary>Parses JSON into a Variant (numbers as floats, as Godot does); invalid JSON gives nil.</summary>
    public static Variant ParseString(string jsonString)
    {
        try
        {
            using var doc = JsonDocument.Parse(jsonString, new JsonDocumentOptions { AllowTrailingCommas = true });
            return From(doc.RootElement);
        }
        catch (JsonException) { return default; }
    }

    private static Variant From(JsonElement e)
    {
        switch (e.ValueKind)
        {
            case JsonValueKind.Object:
                var dict = new Collections.Dictionary();
                foreach (var p in e.EnumerateObject()) dict[p.Name] = From(p.Value);
                return new(dict);
            case JsonValueKind.Array: return new(new Collections.Array<Variant>(e.EnumerateArray().Select(From)));
            case JsonValueKind.String: return e.GetString()!;
            case JsonValueKind.Number: return e.GetDouble();
            case JsonValueKind.True: return true;
            case JsonValueKind.False: return false;
            default: return default;
        }
    }
}

/// <summary>What the stand-in does where Godot itself would: report an exception from game code and go on.</summary>
internal static class StandIn
{
    private static readonly HashSet<string> Reported = [];

    internal static void Safe(Action action)
    {
        try { action(); }
        catch (Exception ex) { Report(ex); }
    }

    internal static void Report(Exception ex)
    {
        if (ex is TargetInvocationException { InnerException: { } inner }) ex = inner;
        var text = ex.ToString();
        // A fault raised every frame is reported once, not sixty times a second.
        if (Reported.Add(text)) Console.Error.WriteLine("ERROR: " + text);
    }
}
