using Godot;

namespace Ralnoza.Game.App;

public static partial class Assets
{
    /// <summary>The resource the manifest maps an id to, loaded once; null when the manifest
    /// lacks the id or the file is absent.</summary>
    private static T Load<T>(string id) where T : Resource
    {
        if (Cache.TryGetValue(id, out var cached)) return cached as T;
        if (!Paths.TryGetValue(id, out var path)) return null;
        var resource = GD.Load<T>(path);
        if (resource != null) Cache[id] = resource;
        return resource;
    }
}
