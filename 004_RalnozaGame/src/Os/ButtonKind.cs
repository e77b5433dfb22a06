/*
 * Visual styles that callers pass when creating buttons.
 */
namespace Ralnoza.Game.Os;

public enum ButtonKind { Normal, Primary, Danger, Ghost }
