using System.Globalization;

namespace Ralnoza.Core.Loc;

/// <summary>
/// A title or description, held as a key with its arguments. Nothing translates here -
/// the text is resolved in whichever language is active when it is rendered.
/// </summary>
public sealed record LocText(string Key, IReadOnlyDictionary<string, string> Args)
{
    /// <summary>
    /// One shared empty dictionary serves every argument-less text instead of allocating a new one
    /// each time.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> NoArgs = new Dictionary<string, string>();

    public static LocText Of(string key) => new(key, NoArgs);

    /// <summary>Arguments are stored invariant-formatted, by name.</summary>
    public static LocText Of(string key, params (string Key, object Value)[] args)
    {
        // A duplicate argument name overwrites the earlier one, so the last value wins.
        var dict = new Dictionary<string, string>(args.Length);
        foreach ((string argKey, object value) in args)
            dict[argKey] = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        return new LocText(key, dict);
    }

    /// <summary>
    /// Not the localised text - the key and its arguments.
    /// </summary>
    public override string ToString() =>
        Args.Count == 0 ? Key : Key + "(" + string.Join(", ", Args.Select(a => a.Key + "=" + a.Value)) + ")";
}
