namespace Ralnoza.Core.Heat;

/// <summary>
/// What the Heat ladder will do this day, in order of severity: <see cref="Advance"/> is
/// an investigation advancing through its phases; <see cref="Delayed"/> is the
/// interference stalling it; <see cref="GoesCold"/> is it going quiet with nothing
/// having happened to stop it - the ghost threat - and <see cref="Identified"/> is the
/// player being said by name. Computed once at the day's start and left alone, even if
/// something raises Heat over the night - a changed forecast arrives as <i>new</i>
/// mail, never as a revision to what was told (DEVPLAN.md > 3.8.1).
/// </summary>
public enum CaseForecast
{
    /// <summary>
    /// Members are listed in order of severity, so reordering them changes any comparison on the
    /// underlying values.
    /// </summary>
    Advance,
    Delayed,
    GoesCold,
    Identified,
}
