using Ralnoza.Core.Loc;

namespace Ralnoza.Core.Manual;

/// <summary>
/// One manual page: a title and a body, both from the language file.
/// </summary>
/// <param name="Title">The page's title line.</param>
/// <param name="Body">The page's prose.</param>
public sealed record ManualEntry(LocText Title, LocText Body);
