using System.Text;
using System.Text.Json;
using Ralnoza.Core.Loc;

namespace Ralnoza.Content;

/// <summary>
/// A language's text table, loaded from game/locale/&lt;language&gt;.json.
/// Lookup never throws: a missing key renders as ⟦key⟧ so an omission is
/// visible on screen (Phase 4.2 posture) instead of crashing the frame loop.
/// </summary>
public sealed class LocCatalog
{
    private readonly Dictionary<string, string> _texts;

    public string Language { get; }

    public IReadOnlyCollection<string> Keys => _texts.Keys;

    public LocCatalog(string language, IDictionary<string, string> texts)
    {
        Language = language;
        // The table is copied with ordinal comparison, so keys are case-sensitive whatever
        // comparer the caller's dictionary used.
        _texts = new Dictionary<string, string>(texts, StringComparer.Ordinal);
    }

    public static LocCatalog FromJson(string language, string json)
    {
        var options = new JsonSerializerOptions
        {
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        };
        // A JSON literal null deserializes to null, which yields an empty table rather than
        // throwing. Malformed JSON still throws.
        var texts = JsonSerializer.Deserialize<Dictionary<string, string>>(json, options)
            ?? new Dictionary<string, string>();
        return new LocCatalog(language, texts);
    }

    public static LocCatalog FromFile(string language, string path) =>
        FromJson(language, File.ReadAllText(path));

    public bool Has(string key) => _texts.ContainsKey(key);

    public string Format(LocText text)
    {
        if (!_texts.TryGetValue(text.Key, out string? template))
        {
            return $"⟦{text.Key}⟧";
        }

        // Templates without a brace, or lookups without args, skip the builder entirely.
        if (text.Args.Count == 0 || !template.Contains('{'))
        {
            return template;
        }

        var builder = new StringBuilder(template);
        // Replacements apply in arg order to the growing text, so a value containing "{other}" can
        // be substituted again by a later arg.
        foreach (var (name, value) in text.Args)
        {
            // "@key" substitutes another entry translated — the text stays in
            // its own source language and always states its own terms.
            var rendered = value.StartsWith('@') && _texts.TryGetValue(value[1..], out var nested)
                ? nested
                : value;
            builder.Replace("{" + name + "}", rendered);
        }

        return builder.ToString();
    }

    public string Format(string key, params (string Name, object Value)[] args) =>
        Format(LocText.Of(key, args));

    /// <summary>Keys present in this table but absent from <paramref name="other"/> — drift.</summary>
    public IReadOnlyList<string> KeysMissingIn(LocCatalog other) =>
        [.. _texts.Keys.Where(key => !other.Has(key)).OrderBy(k => k, StringComparer.Ordinal)];

    /// <summary>
    /// Returns the text between each '{' and the next '}'. For example, "a {x} b {y" yields {x},
    /// because an unclosed brace ends the scan. Nested braces are not balanced.
    /// </summary>
    public static IReadOnlySet<string> PlaceholdersOf(string template)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        int open = 0;
        while ((open = template.IndexOf('{', open)) >= 0)
        {
            int close = template.IndexOf('}', open + 1);
            if (close < 0)
            {
                break;
            }

            set.Add(template[(open + 1)..close]);
            open = close + 1;
        }

        return set;
    }

    public string? RawOrNull(string key) => _texts.GetValueOrDefault(key);
}
