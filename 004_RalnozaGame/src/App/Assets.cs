using System.Collections.Generic;
using Godot;
using FileAccess = Godot.FileAccess;

namespace Ralnoza.Game.App;

/// <summary>
/// The host's view of the content layer's binary manifests
/// (res://assets/audio/index.json and res://assets/art/index.json).
///
/// The manifest MAPS logical ids to files — callers ask for the id, the manifest
/// decides the file, so the game is not coupled to file names.
/// </summary>
public static partial class Assets
{
    // Filled lazily from the manifests on first use.
    private static Dictionary<string, string>? _paths;

    private static Dictionary<string, string> Paths
    {
        get
        {
            // Built once; manifests changed after first use are not reread until the process
            // restarts.
            if (_paths != null) return _paths;
            _paths = [];
            // The audio index first, the art index second: where an id exists in both,
            // the art index's entry wins.
            foreach (var path in new[] { "res://assets/audio/index.json", "res://assets/art/index.json" })
            {
                // A missing, non-object or asset-less manifest is skipped, leaving its ids
                // unmapped instead of throwing.
                if (!FileAccess.FileExists(path)) continue; // art not built yet — callers report via Has
                var parsed = Json.ParseString(FileAccess.GetFileAsString(path));
                if (parsed.VariantType != Variant.Type.Dictionary) continue;
                var assets = parsed.AsGodotDictionary().GetValueOrDefault("assets");
                if (assets.VariantType != Variant.Type.Dictionary) continue;
                foreach (var kv in assets.AsGodotDictionary()) _paths[kv.Key.AsString()] = kv.Value.AsString();
            }
            return _paths;
        }
    }

    /// <summary>Whether the manifest maps an id — guard optional art so a game
    /// still starts on an install that predates the art build.</summary>
    public static bool Has(string id) => Paths.ContainsKey(id);

    /// <summary>Frees the cached textures and sounds.</summary>
    public static void Release() => Cache.Clear();

    /// <summary>
    /// Keyed by id, so each asset is loaded once until Release clears it.
    /// </summary>
    private static readonly Dictionary<string, Resource> Cache = [];

    /// <summary>A cached 2D texture by id.</summary>
    public static Texture2D Texture(string id) => Load<Texture2D>(id);

    /// <summary>A cached sound by id.</summary>
    public static AudioStream Audio(string id) => Load<AudioStream>(id);
}
