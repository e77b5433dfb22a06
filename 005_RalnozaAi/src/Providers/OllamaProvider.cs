using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace Ralnoza.Ai.Providers;

/// <summary>An Ollama server: GET /api/tags to find it and its models, POST /api/chat to ask.</summary>
public sealed class OllamaProvider(HttpClient http, string? model, string baseUrl) : IAiProvider
{
    private readonly string _base = baseUrl.TrimEnd('/');

    public string Id => "ollama";

    /// <summary>Available when the server answers and has a model to use.</summary>
    public async Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default)
    {
        using var probe = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        probe.CancelAfter(TimeSpan.FromSeconds(5));
        try
        {
            return First(await TagsAsync(probe.Token)) != null || model != null;
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or System.Text.Json.JsonException)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return false;
        }
    }

    public async Task<AiResponse> CompleteAsync(AiRequest request, CancellationToken cancellationToken = default)
    {
        string name = model ?? First(await TagsAsync(cancellationToken)) ?? throw new InvalidOperationException("ollama lists no model");
        var body = new
        {
            model = name,
            stream = false,
            messages = new[]
            {
                new { role = "system", content = request.System },
                new { role = "user", content = request.Prompt },
            },
        };
        using var response = await http.PostAsJsonAsync(_base + "/api/chat", body, cancellationToken);
        response.EnsureSuccessStatusCode();
        var answer = await response.Content.ReadFromJsonAsync<JsonObject>(cancellationToken);
        return new AiResponse(answer?["message"]?["content"]?.GetValue<string>().Trim() ?? "");
    }

    private Task<JsonObject?> TagsAsync(CancellationToken cancellationToken)
        => http.GetFromJsonAsync<JsonObject>(_base + "/api/tags", cancellationToken);

    private static string? First(JsonObject? tags)
        => tags?["models"]?.AsArray().FirstOrDefault()?["name"]?.GetValue<string>();
}
