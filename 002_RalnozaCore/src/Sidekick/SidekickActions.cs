using Ralnoza.Core.Shell;

namespace Ralnoza.Core.Sidekick;

/// Whether a chosen line may be applied. The model was already shown the full
/// situation report; this check is what keeps its suggestion playable
/// (ADR 0014). A line that does not parse, that removes the rig, or that the
/// game would refuse right now is dropped silently.
public static class SidekickActions
{
    /// What the sidekick may do at all: inspecting, connecting, logging in,
    /// putting programs on and taking them off, deliveries and contract
    /// taking, among them.
    private static readonly HashSet<string> Allowed = new(StringComparer.OrdinalIgnoreCase)
    {
        "connect", "route", "dc", "disconnect", "scan", "track", "login", "crack",
        "bypass", "cp", "put", "rm", "scrub", "setrec", "decrypt", "kill", "accept",
        "deliver", "shor", "entangle"
    };

    public const int MaxActions = 3;

    /// The longest line accepted; a line holding a newline is refused as well,
    /// so nothing the model writes may become two commands.
    public const int MaxLength = 160;

    /// Runs the line through the shell and reports whether the game would accept it.
    public static bool IsAllowed(string line, GameState state, Catalog catalog,
        IReadOnlyList<string> plannedRoute)
    {
        if (string.IsNullOrWhiteSpace(line) || line.Length > MaxLength || line.Contains('\n'))
            return false;
        // Splitting on spaces with empty entries removed, so "  scan  host" gives two words; a
        // line of only spaces was already refused above.
        string[] word = line.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // The first word decides the verb, matched without regard to case, so "SCAN" passes as
        // "scan".
        if (word.Length == 0 || !Allowed.Contains(word[0]))
            return false;
        // The rig itself is never a valid target for removal, whatever the shell would say; only
        // the first argument is checked.
        if (word[0].Equals("rm", StringComparison.OrdinalIgnoreCase)
            && word.Length > 1 && word[1].Equals("rig", StringComparison.OrdinalIgnoreCase))
            return false;
        // The shell may edit the route it is given, so it gets a copy and the caller's planned
        // route stays untouched.
        List<string> route = plannedRoute.ToList();
        ShellResult result = ShellInterpreter.Run(line, state, catalog, route);
        // A route edit yields no command, only a changed route; it counts as playable only when
        // the copy differs from the plan afterwards.
        return result.Command is not null || word[0].Equals("route", StringComparison.OrdinalIgnoreCase) &&
            !route.SequenceEqual(plannedRoute);
    }

    /// The lines to show: candidates in the order the model listed them,
    /// duplicates and things that cannot be applied dropped, at most
    /// <see cref="MaxActions"/>.
    public static IReadOnlyList<string> Filter(IEnumerable<string> lines, GameState state,
        Catalog catalog, IReadOnlyList<string> plannedRoute) =>
        lines.Select(l => l.Trim())
             .Where(l => IsAllowed(l, state, catalog, plannedRoute))
             .Distinct()
             .Take(MaxActions)
             .ToList();
}
