namespace Ralnoza.Core.Heat;

/// <summary>
/// What a victim's references found of the exposure the player cannot see
/// (DEVPLAN.md > 3.8.1). The classifier folds the signals - whether such an exposure
/// occurred at all, whether what was left behind still points back at the player,
/// whether anyone gave permission, and whether anyone would look - and this says which
/// it reads as.
/// </summary>
public enum ExposureVerdict
{
    /// <summary>Exposure occurred and the trail plausibly points back at the player.</summary>
    WillOpenCase,

    /// <summary>Nothing occurred (a clean copy left nothing wrongly), or what occurred
    /// left nothing readable behind.</summary>
    NoEvidence,

    /// <summary>A file changed ownership but nothing falsified provenance - the ledger now says somebody else did it.</summary>
    NoTrail,

    /// <summary>The exposing account's owner granted standing access - it was never surveillance.</summary>
    Authorised,

    /// <summary>Every file complainant's record is opaque or quantum - nobody with standing to open a case reads them.</summary>
    NobodyLooks,

    /// <summary>Hostile traces with no recorded source: the player is named at once, no trail to walk.</summary>
    Identified,
}
