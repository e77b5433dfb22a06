namespace Ralnoza.Core.Story;

/// <summary>
/// One authored consequence that reads as a flag test-and-set
/// (DEVPLAN.md > Part 1 > D > A.2). Only the fields its type names mean anything;
/// the rest are the type's default.
/// </summary>
public enum StoryEffectType
{
    /// <summary>Tests <see cref="StoryEffect.Flag"/> and sets it.</summary>
    SetFlag,

    /// <summary>Tests <see cref="StoryEffect.Flag"/> and clears it.</summary>
    ClearFlag,

    /// <summary>Sends mail: a save migration's <c>render</c> file, or scripted exchanges.</summary>
    Mail,

    /// <summary>
    /// The code-side moral gradient (DEVPLAN.md > Part 2): the faction that authors a
    /// contract takes the player's loyalty-by-deed, and the faction it works against
    /// is unloved, which draws enforcement attention - a higher threat tier on future
    /// jobs against the same host; the rival's own patrols draw close while they
    /// gather, and fall away once the contract lands (DEVPLAN.md > Part 3 > Heat).
    /// </summary>
    Alignment,

    /// <summary>
    /// No summary is given; like the other kinds, only the StoryEffect fields this type names are
    /// meaningful and the rest stay at their default.
    /// </summary>
    Trust,

    /// <summary>
    /// The player is pointed at <see cref="StoryEffect.Ref"/> - one offered contract off
    /// its template (a <see cref="ProcContractTemplate"/> id) - as a proper contract on
    /// their board (DEVPLAN.md > Part 2 > Contract giving: the quiet pointer). Not a
    /// stored effect: saves keep their authored form; this resolves to a placement
    /// decision at the effect's moment.
    /// </summary>
    OfferContract,

    /// <summary>
    /// Work rings on the player's shift ticket desk (DEVPLAN.md > Part 3 > The day job)
    /// - a catalogued ticket off its template (a <see cref="ProcTicketTemplate"/> id). Not a
    /// stored effect: saves keep their authored form; this resolves to a queue decision
    /// at the effect's moment.
    /// </summary>
    QueueTicket,

    /// <summary>
    /// A passive effect: marks a host you have inspected as one of your own
    /// (DEVPLAN.md > Part 3 > Scanning, the reveal rule), so Gain Access posts
    /// through it. Passive hosts begin discovered; this reveals an offered
    /// contract's causeway instead (DEVPLAN.md > Part 2 > Contract giving).
    /// Internal hosts go with the activation - the appointment's visit reveals
    /// the HQ route, and a tutorial's reveal is the tutorial's business
    /// (DEVPLAN.md > 3.6.3).
    /// </summary>
    RevealHost,

    /// <summary>
    /// A passive effect: starts a narrative mission (one line's arc)
    /// (DEVPLAN.md > Part 2 > Missions).
    /// </summary>
    StartMission,

    /// <summary>
    /// A passive effect: completes a narrative mission, firing its completion
    /// consequences. Site and finale missions never complete this way - finalise
    /// only (DEVPLAN.md > 3.6.4).
    /// </summary>
    CompleteMission,

    /// <summary>
    /// A kind of its own (DEVPLAN.md > Part 1 > H): sidekick lines saved with their
    /// arc - the migration's user-written content, where <see cref="Mail"/> touches
    /// mail. Text rides a freshness: it is delivered once, at the first clock tick
    /// after placement (DEVPLAN.md > Part 4 > Clock). Placed - never executed.
    /// </summary>
    SidekickSay,

    /// <summary>
    /// A kind of its own (DEVPLAN.md > Part 1 > H): a prepared exchange, delivered by
    /// the chat store at the first clock tick after placement. Contexts override
    /// (DEVPLAN.md > 3.1.3) arrive via the player's clock moves instead. Placed -
    /// never executed.
    /// </summary>
    QueueChat,

    /// <summary>
    /// The relationship one faction has in the league tables
    /// (DEVPLAN.md > Part 2 > Factions and rapport): a unique effect, the only place a
    /// flag means a change to the tables - reads never mean writes, and the flags that
    /// stand for those moments are never the cause.
    /// </summary>
    Rapport,

    /// <summary>
    /// Your heat with one party changes - personal attention, distinct from
    /// <see cref="Rapport"/> and from faction enforcement attention
    /// (DEVPLAN.md > Part 3 > Jobs and economy).
    /// </summary>
    Heat,

    /// <summary>
    /// Your host on <see cref="StoryEffect.Ref"/> withdraws an offered contract off
    /// that template (DEVPLAN.md > Part 2 > Rapport, danger and withdrawal): a
    /// generation gate heard next on the line, the market gap covers the work, and
    /// your program flags ("withdrew work you had already done") and any held flag
    /// carry the exit - an accepted copy runs on, so you choose how to remember.
    /// Not a stored effect: saves keep their authored form; this resolves at the
    /// effect's moment.
    /// </summary>
    WithdrawContract,

    /// <summary>
    /// The chat answer puts you down as the lead author: the work desk says so under the reply.
    /// Changes no state.
    /// </summary>
    SetLeadAuthor,
}
