using System.Text;
using Ralnoza.Core.Sidekick;

namespace Ralnoza.Ai.Sidekick;

/// <summary>
/// The sidekick's brain: the scripted advisor when there is no model, or when the model fails;
/// otherwise the model, shown the situation report, with its proposed lines filtered by the game.
/// </summary>
public sealed class SidekickService(IAiProvider? provider)
{
    /// <summary>Lines of the model's answer starting with this are proposed shell lines.</summary>
    private const string CommandPrefix = "$ ";

    public async Task<SidekickReply> AskAsync(SidekickQuestion q)
    {
        Advice advice = ScriptedAdvisor.Advise(q.State, q.Catalog, q.PlannedRoute);
        if (provider == null) return Scripted(advice, null);
        try
        {
            AiResponse response = await provider.CompleteAsync(new AiRequest(SystemPrompt(q), Prompt(q)));
            if (string.IsNullOrWhiteSpace(response.Text)) return Scripted(advice, "empty answer");
            IEnumerable<string> proposed = response.Text.Split('\n')
                .Select(l => l.Trim())
                .Where(l => l.StartsWith(CommandPrefix, StringComparison.Ordinal))
                .Select(l => l[CommandPrefix.Length..]);
            // Filtered after the answer arrives, against the game as it is now.
            return new SidekickReply(response.Text.Trim(), advice.Say, null,
                SidekickActions.Filter(proposed, q.State, q.Catalog, q.PlannedRoute));
        }
        catch (Exception e)
        {
            // Any failure of the backend (exit code, HTTP status, timeout) leaves the scripted
            // answer standing, with the first line of the reason.
            string reason = e.Message.Split('\n')[0].Trim();
            return Scripted(advice, reason.Length > 120 ? reason[..120] + "…" : reason);
        }
    }

    private static SidekickReply Scripted(Advice advice, string? error) => new(null, advice.Say, error, advice.Actions);

    private static string SystemPrompt(SidekickQuestion q) =>
        $"""
        You are {q.Name}, a sidekick program (version {q.Tier}) on the player's rig in a hacking game.
        Answer in {q.Language}, in at most four sentences, from the situation report alone: never invent hosts, numbers or passwords.
        To propose shell commands (at most {SidekickActions.MaxActions}), put each on a line of its own that starts with "{CommandPrefix}", for example:
        {CommandPrefix}scan
        The game's shell:
        {q.ShellHelp}
        """;

    private static string Prompt(SidekickQuestion q)
    {
        var text = new StringBuilder();
        text.AppendLine("SITUATION:").Append(SituationReport.Describe(q.State, q.Catalog, q.PlannedRoute));
        if (q.History.Count > 0)
        {
            text.AppendLine("CONVERSATION SO FAR:");
            foreach (SidekickTurn turn in q.History)
                text.AppendLine((turn.FromPlayer ? "Player: " : q.Name + ": ") + turn.Text);
        }
        return text.Append("QUESTION: ").AppendLine(q.Message).ToString();
    }
}
