using System;
using System.Collections.Generic;
using System.Linq;
using Ralnoza.Core.Loc;
using Ralnoza.Core.Time;

namespace Ralnoza.Core.Systems;

/// <summary>
/// The clock: day and night alternate, and night passes on its own against a budget
/// of in-game minutes — bare when idle, faster while the rig is on the net.
/// Running out of night forces the morning, connection or none.
/// </summary>
internal static class TimeSystem
{
    /// <summary>Spends the night's budget; nothing advances outside Night.</summary>
    public static void Tick(SimContext ctx, double dt)
    {
        GameState s = ctx.State;
        // The clock only runs at night. Day and evening advance only through EndPhase.
        if (s.Clock.Phase != Phase.Night) return;

        double rate = s.Connection is null
            ? ctx.Balance.IdleMinutesPerSecond
            : ctx.Balance.ConnectedMinutesPerSecond;

        s.Clock.NightMinutesUsed += dt * rate;
        // Overshoot is clamped to the budget so fatigue counts at most one full night.
        if (s.Clock.NightMinutesUsed >= ctx.Balance.NightMinutes)
        {
            s.Clock.NightMinutesUsed = ctx.Balance.NightMinutes;
            EndNight(ctx, forced: true);
        }
    }

    /// <summary>Moves the clock on: Day→Evening→Night, and Night→morning.</summary>
    public static LocText? EndPhase(SimContext ctx)
    {
        GameState s = ctx.State;
        switch (s.Clock.Phase)
        {
            case Phase.Night:
                // An ended night is not forced. The forced flag travels with the PhaseChanged
                // event.
                EndNight(ctx, forced: false);
                break;
            case Phase.Day:
                s.Clock.Phase = Phase.Evening;
                DayJobSystem.EndDay(ctx);
                EconomySystem.EndOfWorkDay(ctx);
                ctx.Emit(new PhaseChanged(s.Clock.Day, Phase.Evening, false));
                break;
            case Phase.Evening:
                s.Clock.Phase = Phase.Night;
                // Each night starts with a fresh budget.
                s.Clock.NightMinutesUsed = 0;
                ContractSystem.NightlyBoard(ctx);
                ctx.Emit(new PhaseChanged(s.Clock.Day, Phase.Night, false));
                break;
        }
        return null;
    }

    private static void EndNight(SimContext ctx, bool forced)
    {
        GameState s = ctx.State;
        // The connection is closed before anything else, so the overnight systems see the rig
        // offline.
        if (s.Connection is not null) ConnectionSystem.Disconnect(ctx, CloseReason.NightEnded);

        // Processes do not survive the night.
        foreach (var tool in s.RunningTools.ToList())
        {
            s.RunningTools.Remove(tool);
            ctx.Emit(new ToolStopped(tool.Id, tool.ToolId));
        }

        int newDay = s.Clock.Day + 1;

        QuantumSystem.EndNight(ctx);
        InvestigationSystem.Overnight(ctx, newDay);
        EconomySystem.Overnight(ctx, newDay);

        // The share of the night used, from 0 to 1. Example: with FatiguePerFullNight 20 and
        // recovery 10, a half night changes fatigue by 10×... 0.5×20−10 = 0, and a full night adds
        // 10.
        double nightUsed = s.Clock.NightMinutesUsed / ctx.Balance.NightMinutes;
        double beforeFatigue = s.Player.Fatigue;
        s.Player.Fatigue = Math.Clamp(
            beforeFatigue + nightUsed * ctx.Balance.FatiguePerFullNight - ctx.Balance.FatigueRecoveryPerSleep,
            0, 100);
        if (s.Player.Fatigue != beforeFatigue) ctx.Emit(new FatigueChanged(beforeFatigue, s.Player.Fatigue));

        // The day advances only after the overnight systems have run, and they get newDay passed
        // explicitly.
        s.Clock.Day = newDay;
        s.Clock.Phase = Phase.Day;
        s.Clock.NightMinutesUsed = 0;
        ctx.Emit(new PhaseChanged(newDay, Phase.Day, forced));
        DayJobSystem.StartDay(ctx);
    }
}
