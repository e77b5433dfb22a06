/*
 * Sealed IGameEvent record holding only a file name, with no host identifier, compared by value.
 */
namespace Ralnoza.Core;

public sealed record FileDecrypted(string FileName) : IGameEvent;
