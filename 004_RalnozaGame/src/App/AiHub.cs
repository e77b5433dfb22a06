using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using HttpClient = System.Net.Http.HttpClient;
using Ralnoza.Ai;
using Ralnoza.Ai.Process;
using Ralnoza.Ai.Providers;

namespace Ralnoza.Game.App;

/// <summary>
/// Owns the player's AI backends and makes the gap between "no AI" and "any AI"
/// disappear: the scripted floor runs with whatever happens to be installed, and a live
/// model only *adds* to it. A Claude Code or Codex login covers the agentic backends,
/// and an Ollama daemon on its default local port covers the rest.
/// </summary>
public sealed class AiHub
{
    private const string SettingsPath = "user://settings.cfg";

    public const string Auto = "auto";
    public const string Off = "off";

    /// <summary>Auto order: the first available backend in this list is the one used.</summary>
    public static readonly IReadOnlyList<string> ProviderIds =
        ["claude-cli", "codex-cli", "ollama"];

    private readonly Dictionary<string, IAiProvider> _providers;
    private readonly Dictionary<string, bool> _available = [];

    /// <summary>The player's last choice, or auto: a working backend if one is found,
    /// otherwise the scripted floor.</summary>
    public string Choice { get; private set; } = Auto;
    public bool Detected { get; private set; }

    /// <summary>Test hook: drive the floor regardless of what's installed.</summary>
    public bool ForceScripted { get; set; }

    /// <summary>How many calls reached a real backend.</summary>
    public int Calls { get; private set; }

    /// <summary>Raised when detection finishes or the player picks a different backend.</summary>
    public event System.Action? Changed;

    public AiHub()
    {
        var runner = new SystemProcessRunner();
        var workdir = new SandboxDirectory();
        _providers = new Dictionary<string, IAiProvider>
        {
            ["claude-cli"] = new ClaudeCliProvider(runner, workdir, null, "claude"),
            ["codex-cli"] = new CodexCliProvider(runner, workdir, null, "codex"),
            ["ollama"] = new OllamaProvider(new HttpClient { Timeout = System.TimeSpan.FromSeconds(90) }, null, "http://localhost:11434"),
        };
        var config = new ConfigFile();
        if (config.Load(SettingsPath) == Error.Ok)
            Choice = config.GetValue("ai", "provider", Auto).AsString();
        // A saved id that names no known backend, for example one no longer registered, falls back
        // to auto rather than failing lookups later.
        if (Choice != Auto && Choice != Off && !_providers.ContainsKey(Choice))
            Choice = Auto;
    }

    public bool IsAvailable(string providerId) => _available.GetValueOrDefault(providerId);

    /// <summary>None when running scripted — either by choice or because nothing is there.</summary>
    public IAiProvider? Current
    {
        get
        {
            if (Choice == Off || ForceScripted) return null;
            var id = Choice == Auto
                ? ProviderIds.FirstOrDefault(IsAvailable)
                : IsAvailable(Choice) ? Choice : null;
            // A fresh wrapper is built on every read, so callers should read Current once per use;
            // Calls is still shared across wrappers.
            return id == null ? null : new CountingProvider(_providers[id], () => { Calls++; });
        }
    }

    /// <summary>Which backend is in control — the provider id, or null while running
    /// scripted.</summary>
    public string? CurrentId
    {
        get
        {
            if (Choice == Off || ForceScripted) return null;
            // An explicit choice never falls back to another backend: if the chosen one is
            // unavailable, play stays scripted.
            if (Choice != Auto) return IsAvailable(Choice) ? Choice : null;
            return ProviderIds.FirstOrDefault(IsAvailable);
        }
    }

    public void Choose(string choice)
    {
        Choice = choice;
        var config = new ConfigFile();
        // Loading first keeps other sections of the settings file; a failed load just starts from
        // an empty config.
        config.Load(SettingsPath);
        config.SetValue("ai", "provider", choice);
        config.Save(SettingsPath);
        Changed?.Invoke();
    }

    /// <summary>Checks every backend at once and records which ones are available;
    /// until it finishes the floor is already playable.</summary>
    public async Task DetectAsync()
    {
        // All checks start before any is awaited, so they run concurrently and total time is that
        // of the slowest, not the sum.
        var checks = _providers.ToDictionary(p => p.Key, p => SafeAvailable(p.Value));
        // Availability stays false for every backend until detection fills it in, so Current and
        // CurrentId report scripted play until then.
        foreach (var (id, task) in checks) _available[id] = await task;
        Detected = true;
        Changed?.Invoke();
    }

    private static async Task<bool> SafeAvailable(IAiProvider provider)
    {
        try { return await provider.IsAvailableAsync(); }
        catch (System.Exception e)
        {
            // A crashing detector counts as "not available", but it must not be silent —
            // an install that loses its AI backend with no trace of why is undebuggable.
            GD.PushWarning($"AI backend check failed for {provider.Id}: {e.Message}");
            return false;
        }
    }

    private sealed class CountingProvider(IAiProvider inner, System.Action onCall) : IAiProvider
    {
        public string Id => inner.Id;
        public Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default)
            => inner.IsAvailableAsync(cancellationToken);
        public Task<AiResponse> CompleteAsync(AiRequest request, CancellationToken cancellationToken = default)
        {
            // Counts the attempt before the call, so a call that later throws is still counted.
            onCall();
            return inner.CompleteAsync(request, cancellationToken);
        }
    }
}
