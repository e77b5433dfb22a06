using Ralnoza.Core.Loc;
using Ralnoza.Core.Narration;

namespace Ralnoza.Core.Shell;

/// One terminal output line. Either a text resolved when it is shown
/// (<see cref="Text"/>) or a finished line (<see cref="Raw"/>).
public sealed record ShellLine(LocText? Text, string? Raw, Tone Tone)
{
    /// <summary>
    /// The key is resolved only when the line is shown, so a change of language still applies to
    /// it.
    /// </summary>
    public static ShellLine Loc(Tone tone, string key, params (string, object)[] args) =>
        new(LocText.Of(key, args), null, tone);

    /// <summary>
    /// Plain text bypasses localisation and is printed as it is.
    /// </summary>
    public static ShellLine Plain(string text, Tone tone = Tone.Neutral) => new(null, text, tone);
}

/// The outcome of one command line: zero or one command to apply, plus the
/// lines to put on the screen. `Clear` replaces the screen content with
/// <see cref="Lines"/> instead of appending.
public sealed record ShellResult(ICommand? Command, IReadOnlyList<ShellLine> Lines,
    bool Clear = false);
