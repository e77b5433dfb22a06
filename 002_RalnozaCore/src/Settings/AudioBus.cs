namespace Ralnoza.Core.Settings;

/// <summary>The mix buses, in mixer order - data, since presentation plays all five words (DEVPLAN.md > 3.15).</summary>
public enum AudioBus
{
    /// <summary>
    /// Members are declared in mixer order, so reordering them changes the order the mixer sees.
    /// </summary>
    Master,
    Music,
    Sfx,
    Ambience,
    Voice,
}
