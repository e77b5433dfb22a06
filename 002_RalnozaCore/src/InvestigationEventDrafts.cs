namespace Ralnoza.Core;

/// <summary>
/// A police action opened a trail toward the player. Names only what
/// the architecture may know of it (§2) — the host being searched and
/// the opaque id — never the player's standing on the trail.
/// </summary>
public sealed record InvestigationOpened(long InvestigationId, string TargetHostId) : IGameEvent;

/// <summary>
/// The trail closed on the host where the crew's logged presence is
/// HIGH — the walk's current location as the police know it (§11a),
/// safehouse-class hosts included. The sim stages the arrest ahead of
/// this; the interface turns it into the detention beat and the notice
/// that comes with it.
/// </summary>
public sealed record InvestigationAdvanced(long InvestigationId, string NowAtHostId) : IGameEvent;

/// <summary>
/// The investigation was denied a warrant on the current host and will
/// try again next cycle — requests refused (forged, or the fallback to
/// a genuine court order), forged-warrant services unavailable, or an
/// exculpated cycle.
/// </summary>
public sealed record InvestigationDelayed(long InvestigationId, string AtHostId) : IGameEvent;

/// <summary>
/// The trail went stale: the key the sim was attributing to the player
/// has kept transacting in ways only a minor key ever does (settled
/// balances, tiny forwards) at three advances in a row. Off the suspect
/// list — activity quietly resumes. The sim stands down; the interface
/// names the fact. Exculpation must be audible (design doc §12).
/// </summary>
public sealed record InvestigationWentCold(long InvestigationId, string AtHostId) : IGameEvent;

/// <summary>
/// A surveillance platform with confirmed visual read on the player's
/// platform acquired PLAYER_SEEN (§12a). The destructive in-themesis
/// path: real arrest beat, the facts retarget, the customs trail is
/// spent, exile/seizure play out inside the verb surface, and a
/// better-hid successor can reattribute the bounce. The GameOver this
/// often ends in is its product, never its cause.
/// </summary>
public sealed record PlayerIdentified(long InvestigationId, string TargetHostId) : IGameEvent;
