// A plain stand-in for the Godot engine API (not Godot): the Godot collections the game reads.
using System.Collections;

namespace Godot.Collections;

public sealed class Dictionary : IReadOnlyDictionary<Variant, Variant>
{
    private readonly System.Collections.Generic.Dictionary<Variant, Variant> _items = [];
    public Variant this[Variant key] { get => _items[key]; set => _items[key] = value; }
    public int Count => _items.Count;
    public IEnumerator<KeyValuePair<Variant, Variant>> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    IEnumerable<Variant> IReadOnlyDictionary<Variant, Variant>.Keys => _items.Keys;
    IEnumerable<Variant> IReadOnlyDictionary<Variant, Variant>.Values => _items.Values;
    bool IReadOnlyDictionary<Variant, Variant>.ContainsKey(Variant key) => _items.ContainsKey(key);
    bool IReadOnlyDictionary<Variant, Variant>.TryGetValue(Variant key, out Variant value) => _items.TryGetValue(key, out value);
}

public sealed class Array<T> : IReadOnlyList<T>
{
    private readonly List<T> _items;
    internal Array(IEnumerable<T> items) => _items = [.. items];
    public T this[int index] => _items[index];
    public int Count => _items.Count;
    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
