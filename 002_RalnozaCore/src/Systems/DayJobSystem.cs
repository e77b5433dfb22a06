/*
 * Runs the player's day job inside the simulation. StartDay resets the daily state and raises
 * suspicion for fatigue or for last night's logs on the employer's hosts. It then builds today's
 * tickets from an incident, the queued tickets and a random rotation, and opens a chat. During the
 * day phase, Answer and Work resolve the chat and the tickets, spending focus and moving rapport,
 * performance and suspicion. EndDay charges open tickets and an ignored chat, handles promotion or
 * warning, pays salary and rent, and lets suspicion decay. Every stat change goes through the
 * clamping helpers that emit events, and AddSuspicion also advances the four-stage escalation
 * stored in the job state.
 */
using Ralnoza.Core.DayJob;
using Ralnoza.Core.Loc;
using Ralnoza.Core.Mail;
using Ralnoza.Core.Story;
using Ralnoza.Core.World;
using System.Linq;

namespace Ralnoza.Core.Systems;

/// The day job: mood of the day, the tickets, the answers, the pay.
internal static class DayJobSystem
{
    /// Suspicion this draws, scaled by today's team mood.
    private static double Observed(SimContext ctx, double amount) => Mood(ctx.State, ctx.Catalog) switch
    {
        TeamMood.Covering => amount * ctx.Balance.TeamCoverFactor,
        TeamMood.Talking => amount * ctx.Balance.TeamTalkFactor,
        _ => amount,
    };

    /// Start of the company day: today's focus settled, last evening's few
    /// tickets replaced by this morning's selection. Does nothing when
    /// unemployed.
    public static void StartDay(SimContext ctx)
    {
        var state = ctx.State;
        var job = state.DayJob;
        // The reset happens before the employment check, so an unemployed player also ends up with
        // no tickets, no chat and a cleared suspicion flag.
        job.Today.Clear();
        job.Chat = null;
        job.SuspicionRaisedToday = false;
        if (!job.Employed) return;

        // Focus is 100 minus fatigue, kept between MinFocus and 100: fatigue 30 gives 70, while
        // fatigue 120 gives -20, which is raised to MinFocus.
        job.Focus = (int)Math.Clamp(100 - state.Player.Fatigue, ctx.Balance.MinFocus, 100);
        if (state.Player.Fatigue >= ctx.Balance.VisiblyTiredFatigue)
            AddSuspicion(ctx, Observed(ctx, ctx.Balance.SuspicionTired), "suspicion.reason.tired");

        // Logging into Aurelia systems from the work box the night before.
        int lastNight = state.Clock.Day - 1;
        // Any host of the employer's org with at least one log entry dated the previous day
        // counts. This amount is not scaled by team mood, unlike the tiredness case above.
        if (state.World.Hosts.Values.Any(h => h.OrgId == "org.aurelia" && h.Logs.Any(l => l.Day == lastNight)))
            AddSuspicion(ctx, ctx.Balance.SuspicionWorkAccess, "suspicion.reason.work_access");

        // The rotation excludes the incident ticket and story tickets. Queued ids without a
        // catalog definition are dropped here, because Work looks definitions up with First, which
        // throws when nothing matches.
        var tickets = ctx.Catalog.Tickets.Where(t => t.Id != IncidentTicketId && !t.Story).ToList();
        var queue = job.QueuedTickets.Where(id => ctx.Catalog.Tickets.Any(t => t.Id == id)).ToList();
        // Returning here also skips the incident check, the WorkDayStarted event and the chat.
        if (tickets.Count == 0 && queue.Count == 0) return;

        // A backlog nobody worked off blows up on the desk the next
        // morning — a real ticket that jumps the line (ch. 8.1).
        if (job.TechDebt >= ctx.Balance.TechDebtIncident && ctx.Catalog.Tickets.Any(t => t.Id == IncidentTicketId))
        {
            // Tech debt is reset only when the incident actually fires, which needs the incident
            // ticket to be in the catalog; otherwise debt keeps accumulating. The incident goes to
            // the front of today's list.
            job.TechDebt = 0;
            job.Today.Add(new Ticket { DefId = IncidentTicketId });
            ChangePerformance(ctx, -ctx.Balance.IncidentPerformancePenalty);
        }
        // Queued tickets come back every day until Work removes them. They are not capped by
        // TicketsPerDay, so a long queue can leave no room for the rotation.
        foreach (var id in queue) job.Today.Add(new Ticket { DefId = id });   // backlog jumps the line too

        var routine = tickets.Where(t => !job.RecentTicketIds.Contains(t.Id)).ToList();
        int fromQueue = job.Today.Count;   // what the queue filled; the rest comes from the rotation
        // The loop stops at TicketsPerDay, or once the rotation has added as many tickets as it
        // has, so no routine ticket appears twice. Example: 4 per day with one queued ticket sets
        // fromQueue to 1, so at most 3 rotation tickets are added.
        while (job.Today.Count < ctx.Balance.TicketsPerDay && job.Today.Count - fromQueue < tickets.Count)
        {
            if (routine.Count == 0)
            {
                // When every rotation ticket has been seen recently, the memory is cleared and the
                // pool is rebuilt from the tickets not already on today's list.
                job.RecentTicketIds.Clear();
                routine = tickets.Where(t => job.Today.All(today => today.DefId != t.Id)).ToList();
                if (routine.Count == 0) break;
            }
            // Picks are drawn without replacement and recorded in RecentTicketIds, so the
            // following days prefer tickets not shown lately.
            int i = state.Rng.Next(routine.Count);
            var pick = routine[i];
            routine.RemoveAt(i);
            job.Today.Add(new Ticket { DefId = pick.Id });
            job.RecentTicketIds.Add(pick.Id);
        }

        ctx.Emit(new WorkDayStarted(job.Today.Count, job.Focus));
        StartChat(ctx);
    }

    private static void StartChat(SimContext ctx)
    {
        var state = ctx.State;
        var job = state.DayJob;
        var catalog = ctx.Catalog.Chats;
        if (catalog.Count == 0) return;

        // A story moment the plot queued outranks the random pool — at most
        // one a day is asked (ch. 9.1).
        ChatDef? chat = job.QueuedChats.Select(id => catalog.FirstOrDefault(c => c.Id == id)).FirstOrDefault(c => c is not null);
        if (chat is null)
        {
            // The random pool holds non-story chats not yet marked done whose condition holds for
            // the current state.
            var pool = catalog.Where(c => !c.Story && !job.DoneChatIds.Contains(c.Id)
                && StorySystem.Holds(c.When, state, ctx.Catalog)).ToList();
            if (pool.Count == 0) return;
            var fresh = pool.Where(c => !job.RecentChatIds.Contains(c.Id)).ToList();
            // If every eligible chat was recent, the recent list is cleared and the whole pool is
            // used again.
            if (fresh.Count == 0) { job.RecentChatIds.Clear(); fresh = pool; }
            chat = fresh[state.Rng.Next(fresh.Count)];
            job.RecentChatIds.Add(chat.Id);
        }
        // A null Answer marks the chat as pending, which Answer and EndDay both test.
        job.Chat = new ChatState { DefId = chat.Id };
        ctx.Emit(new ChatStarted(chat.Id));
    }

    /// Resolves the pending chat with the chosen option (ch. 7.1).
    public static LocText? Answer(SimContext ctx, AnswerChatCommand cmd)
    {
        var state = ctx.State;
        var job = state.DayJob;
        if (state.Clock.Phase != Time.Phase.Day) return SimContext.Err("error.work.not_at_work");
        var chat = job.Chat;
        // A definition is found only for a pending, unanswered chat, so answering a second time
        // yields the no-chat error.
        var def = chat is not null && chat.Answer is null
            ? ctx.Catalog.Chats.FirstOrDefault(c => c.Id == chat.DefId)
            : null;
        if (def is null) return SimContext.Err("error.work.no_chat");
        if (cmd.Option < 0 || cmd.Option >= def.Options.Count) return SimContext.Err("error.work.chat_option");
        var option = def.Options[cmd.Option];
        // An option that costs money is refused when the player cannot pay (ch. 9.2).
        if (option.CleanCredits < 0 && state.Player.CleanCredits < -option.CleanCredits)
            return SimContext.Err("error.work.chat_funds", ("amount", -option.CleanCredits));
        // All checks come before this point, so a refused answer leaves the chat pending and the
        // state untouched. Example: an option costing 50 with 40 credits on hand is refused.
        chat!.Answer = cmd.Option;
        job.QueuedChats.Remove(def.Id);
        // Only Once chats are recorded as done, which keeps them out of the random pool from then
        // on.
        if (def.Once && !job.DoneChatIds.Contains(def.Id)) job.DoneChatIds.Add(def.Id);   // said, not just in the office
        ctx.Emit(new ChatAnswered(def.Id, cmd.Option));

        ChangeRapport(ctx, def.Coworker, option.Rapport);
        if (option.Suspicion != 0) AddSuspicion(ctx, option.Suspicion, "suspicion.reason.chat");
        if (option.Performance != 0) ChangePerformance(ctx, option.Performance);
        // Unlike StartDay's MinFocus floor, an answer can bring focus down to 0.
        job.Focus = Math.Clamp(job.Focus + option.Focus, 0, 100);
        if (option.CleanCredits != 0)
        {
            state.Player.CleanCredits += option.CleanCredits;
            ctx.Emit(new CreditsChanged(state.Player.CleanCredits, state.Player.DirtyCredits));
        }
        // Story effects run last, after the option's own stat changes.
        foreach (var effect in option.Then) StorySystem.Apply(ctx, effect);
        return null;
    }

    public static void ChangeRapport(SimContext ctx, string coworkerId, int amount)
    {
        var rapport = ctx.State.DayJob.Rapport;
        // A coworker with no entry counts as 0. The result is clamped to -100..100, and no event
        // is emitted when it does not move, for example adding 5 at 100.
        int from = rapport.GetValueOrDefault(coworkerId);
        int to = Math.Clamp(from + amount, -100, 100);
        if (to == from) return;
        rapport[coworkerId] = to;
        ctx.Emit(new RapportChanged(coworkerId, from, to));
    }

    /// Today's team mood (ch. 7.1): the average of the rapport with the people
    /// around — outsiders do not count. Covering or Talking scales the
    /// suspicion drawn today. Computed fresh, never stored.
    public static TeamMood Mood(GameState state, Catalog catalog)
    {
        var team = catalog.Coworkers.Where(c => !c.OutsideTeam).ToList();
        if (team.Count == 0) return TeamMood.Neutral;
        // Coworkers with no rapport entry count as 0. Example with threshold 20: rapport 40, 10
        // and -5 average 15, which is Neutral.
        double average = team.Average(c => state.DayJob.Rapport.GetValueOrDefault(c.Id));
        return average >= catalog.Balance.TeamRapportThreshold ? TeamMood.Covering
            : average <= -catalog.Balance.TeamRapportThreshold ? TeamMood.Talking
            : TeamMood.Neutral;
    }

    /// Spends focus on a ticket (ch. 7.1): careful costs focus per difficulty
    /// and a puzzle needs an answer, rush is cheap and earns the techdebt mark.
    /// Delegating draws suspicion. Performance gains for careful work are per
    /// difficulty, losses flat (ch. 9.4).
    public static LocText? Work(SimContext ctx, WorkTicketCommand cmd)
    {
        var state = ctx.State;
        var job = state.DayJob;
        if (state.Clock.Phase != Time.Phase.Day) return SimContext.Err("error.work.not_at_work");
        if (!job.Employed) return SimContext.Err("error.work.unemployed");

        var ticket = job.Today.FirstOrDefault(t => t.DefId == cmd.TicketId);
        if (ticket is null || ticket.Done) return SimContext.Err("error.work.no_such_ticket");
        // Safe from a throw only because StartDay adds tickets whose ids were checked against the
        // catalog.
        var def = ctx.Catalog.Tickets.First(t => t.Id == ticket.DefId);

        // Example: 10 focus per difficulty on a difficulty-3 ticket costs 30. Any approach other
        // than Careful or Rush is charged as delegation.
        int cost = cmd.Approach switch
        {
            Approach.Careful => ctx.Balance.FocusCarefulPerDifficulty * def.Difficulty,
            Approach.Rush => ctx.Balance.FocusRush,
            _ => ctx.Balance.FocusDelegate,
        };
        // Nothing changes when focus is short; the ticket stays open.
        if (job.Focus < cost) return SimContext.Err("error.work.focus");

        bool? decided = null;
        // An answer is required only for careful work on a puzzle. Rushing or delegating a puzzle
        // leaves Correct null.
        if (cmd.Approach == Approach.Careful && def.Kind == TicketKind.Puzzle)
        {
            if (cmd.Answer is not { } answer || answer < 0 || answer >= def.Options)
                return SimContext.Err("error.work.answer_required");
            decided = answer == def.CorrectOption;
        }

        job.Focus -= cost;
        ticket.Done = true;
        job.QueuedTickets.Remove(ticket.DefId);   // serving the queue makes an order routine again
        ticket.Resolution = cmd.Approach;
        ticket.Correct = decided;

        switch (cmd.Approach)
        {
            case Approach.Careful:
                // A null decision, meaning a non-puzzle ticket, counts as success. A wrong answer
                // adds tech debt and takes a flat loss instead of the per-difficulty gain.
                if (decided == false) { job.TechDebt++; ChangePerformance(ctx, -ctx.Balance.PerformanceWrongAnswer); }
                else ChangePerformance(ctx, ctx.Balance.PerformanceCarefulPerDifficulty * def.Difficulty);
                break;
            case Approach.Rush:
                job.TechDebt++;
                ChangePerformance(ctx, ctx.Balance.PerformanceRush);
                break;
            case Approach.Delegate:
                ChangePerformance(ctx, ctx.Balance.PerformanceDelegate);
                AddSuspicion(ctx, Observed(ctx, ctx.Balance.SuspicionDelegate), "suspicion.reason.delegated");
                break;
        }
        ctx.Emit(new TicketResolved(ticket.DefId, cmd.Approach, decided));
        return null;
    }

    /// End of the company day: rapport bookkeeping, the pay slip, the rent.
    public static void EndDay(SimContext ctx)
    {
        var state = ctx.State;
        var job = state.DayJob;
        if (job.Employed)
        {
            // Each unfinished ticket costs the same flat amount.
            int open = job.Today.Count(t => !t.Done);
            if (open > 0) ChangePerformance(ctx, -ctx.Balance.PerformanceOpenTicket * open);
            var ignored = job.Chat;
            var def = ignored is not null
                ? ctx.Catalog.Chats.FirstOrDefault(c => c.Id == ignored.DefId)
                : null;
            if (ignored is not null && ignored.Answer is null && def is not null)
                ChangeRapport(ctx, def.Coworker, -ctx.Balance.IgnoredChatRapport);
            // Promotion and warning are checked after the open-ticket and chat penalties. Both
            // reset performance, so the pay factor below uses the reset value.
            if (job.Performance >= ctx.Balance.PromotionPerformance)
            {
                job.AccessLevel++;
                job.Salary += ctx.Balance.PromotionRaise;
                job.Performance = ctx.Balance.PerformanceAfterPromotion;
                ctx.Emit(new Promoted(job.AccessLevel, job.Salary));
                MailSystem.Send(ctx, MailBox.Work, LeadName, "mail.aurelia.promotion.subject",
                    "mail.aurelia.promotion.body", ("name", state.Player.CivilianName));
            }
            else if (job.Performance <= ctx.Balance.WarningPerformance)
            {
                job.Performance = ctx.Balance.PerformanceAfterWarning;
                MailSystem.Send(ctx, MailBox.Work, LeadName, "mail.aurelia.warning.subject",
                    "mail.aurelia.warning.body", ("name", state.Player.CivilianName));
                AddSuspicion(ctx, ctx.Balance.SuspicionPoorPerformance, "suspicion.reason.performance");
            }

            // Example: salary 1000 pays 1150 at performance 75, 850 at performance 30, and 1000 in
            // between.
            double factor = job.Performance >= 70 ? 1.15 : job.Performance <= 30 ? 0.85 : 1;
            long pay = (long)Math.Round(job.Salary * factor);
            if (pay > 0)
            {
                state.Player.CleanCredits += pay;
                ctx.Emit(new SalaryPaid(pay));
                ctx.Emit(new CreditsChanged(state.Player.CleanCredits, state.Player.DirtyCredits));
            }
        }

        // Rent is charged whether or not the player is employed, once at least RentEveryDays have
        // passed since LastRentDay.
        if (ctx.Balance.Rent > 0 && state.Clock.Day - job.LastRentDay >= ctx.Balance.RentEveryDays)
        {
            job.LastRentDay = state.Clock.Day;
            // The player pays what they can: rent 500 with 300 credits pays 300 and leaves 200
            // short, which triggers the landlord mail and added suspicion.
            long paid = Math.Min(state.Player.CleanCredits, ctx.Balance.Rent);
            state.Player.CleanCredits -= paid;
            long short_ = ctx.Balance.Rent - paid;
            ctx.Emit(new RentPaid(paid, short_));
            ctx.Emit(new CreditsChanged(state.Player.CleanCredits, state.Player.DirtyCredits));
            if (short_ > 0)
            {
                MailSystem.Send(ctx, MailBox.Work, LandlordName, "mail.landlord.late.subject",
                    "mail.landlord.late.body", ("amount", short_));
                AddSuspicion(ctx, ctx.Balance.SuspicionRentShort, "suspicion.reason.rent");
            }
        }

        // Decay applies only when nothing raised suspicion today, including the raises made
        // earlier in this method.
        if (!job.SuspicionRaisedToday)
            AddSuspicion(ctx, -ctx.Balance.SuspicionDecayPerCleanDay, "suspicion.reason.quiet");
    }

    public static void ChangePerformance(SimContext ctx, int amount)
    {
        var job = ctx.State.DayJob;
        int from = job.Performance;
        job.Performance = Math.Clamp(from + amount, 0, 100);
        if (job.Performance != from) ctx.Emit(new PerformanceChanged(from, job.Performance));
    }

    /// 0..100, four stages (ch. 7.2). Mail first; then access is taken away;
    /// then the employment ends; and at the top the employer reports the
    /// player to the authorities.
    public static void AddSuspicion(SimContext ctx, double amount, string reasonKey)
    {
        var state = ctx.State;
        var job = state.DayJob;
        double from = state.Player.Suspicion;
        double to = Math.Clamp(from + amount, 0, 100);
        // The flag is set before the no-change return, so a raise attempted at the 100 cap still
        // blocks tonight's decay.
        if (amount > 0) job.SuspicionRaisedToday = true;
        if (to == from) return;

        state.Player.Suspicion = to;
        ctx.Emit(new SuspicionChanged(from, to, reasonKey));
        // One jump can cross several thresholds, and each stage then triggers in order: going from
        // 25 to 90 fires stages 1, 2 and 3.
        while (job.SuspicionStage < SuspicionThresholds.Count && to >= SuspicionThresholds[job.SuspicionStage])
        {
            job.SuspicionStage++;
            Trigger(ctx, job.SuspicionStage);
        }
        // A stage is lowered only when suspicion falls HeatStageRearm below its threshold. With a
        // rearm of 10, stage 1 drops below 20, so a stage re-fires only after a real drop.
        while (job.SuspicionStage > 0 && to < SuspicionThresholds[job.SuspicionStage - 1] - ctx.Balance.HeatStageRearm)
            job.SuspicionStage--;
    }

    /// <summary>
    /// Because suspicion is clamped to 100, the last stage is reached only at exactly 100.
    /// </summary>
    public static IReadOnlyList<double> SuspicionThresholds { get; } = [30, 60, 85, 100];

    private static void Trigger(SimContext ctx, int stage)
    {
        var state = ctx.State;
        var job = state.DayJob;
        ctx.Emit(new SuspicionStageReached(stage));
        switch (stage)
        {
            case 1:
                MailSystem.Send(ctx, MailBox.Work, HrName, "mail.hr.stage1.subject",
                    "mail.hr.stage1.body", ("name", state.Player.CivilianName));
                break;
            case 2:
                // Access goes (ch. 7.2).
                job.AccessLevel = 0;
                MailSystem.Send(ctx, MailBox.Work, HrName, "mail.hr.stage2.subject",
                    "mail.hr.stage2.body", ("name", state.Player.CivilianName));
                break;
            case 3:
                // Firing happens only once; if the player is already unemployed, this stage only
                // emits its event.
                if (job.Employed)
                {
                    job.Employed = false;
                    job.Today.Clear();
                    ctx.Emit(new Fired());
                    MailSystem.Send(ctx, MailBox.Work, HrName, "mail.hr.stage3.subject",
                        "mail.hr.stage3.body", ("name", state.Player.CivilianName));
                }
                break;
            default:
                // Past the employer — the authorities are notified (ch. 8.2).
                HeatSystem.Add(ctx, ctx.Balance.HeatReportedByEmployer, "heat.reason.reported");
                break;
        }
    }

    /// <summary>
    /// This ticket is kept out of the rotation and enters only through the tech-debt incident.
    /// </summary>
    public const string IncidentTicketId = "ticket.incident";
    /// <summary>
    /// Sender name used for promotion and warning mails.
    /// </summary>
    public const string LeadName = "Dana Okafor";
    public const string HrName = "People & Culture · Aurelia Systems";
    public const string LandlordName = "Hafenblick Hausverwaltung";
}
