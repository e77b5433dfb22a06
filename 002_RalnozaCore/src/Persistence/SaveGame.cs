using System.Text.Json;

namespace Ralnoza.Core.Persistence;

/// <summary>The save game's wire format. <see cref="GameState"/> is the entire saved game.</summary>
public static class SaveGame
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        // Enums are saved by name, so reordering or inserting members never breaks an old save.
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };

    public static string Serialize(GameState state) => JsonSerializer.Serialize(state, Options);

    public static GameState Deserialize(string json)
    {
        GameState? state;
        try { state = JsonSerializer.Deserialize<GameState>(json, Options); }
        catch (JsonException exception) { throw new SaveFormatException($"Save file is not valid: {exception.Message}"); }

        // A file holding only JSON null deserialises without error, so it is caught here instead.
        if (state is null) throw new SaveFormatException("Save file is empty.");
        // Any save version at or below 1 is accepted unchanged; only a newer one is refused.
        if (state.SaveVersion > 1)
            throw new SaveFormatException($"Save version {state.SaveVersion} is newer than this build supports ({1}).");
        return state;
    }
}

/// <summary>
/// Every load failure, from bad JSON to an unsupported version, is reported as this one type.
/// </summary>
public sealed class SaveFormatException(string message) : Exception(message);
