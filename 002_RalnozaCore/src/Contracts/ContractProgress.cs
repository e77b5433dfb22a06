namespace Ralnoza.Core.Contracts;

/// <summary>
/// The objective flags of a <see cref="Contract"/>. A flag, not a counter - a contract's
/// targets are specific files, and one copied twice does not count twice.
/// </summary>
public enum ContractProgress
{
    NotDone = 0,
    /// <summary>
    /// Bit values, so StillEncrypted and Done can be combined on one target and tested separately.
    /// </summary>
    StillEncrypted = 1 << 0,
    Done = 1 << 1,
}
