/*
 * Holds the game's tuning numbers as one immutable record whose init-only properties carry
 * defaults, and derives timing and multiplier values from them through small formulas. Difficulty
 * presets come from For, which returns a copy with scaled factors rather than changing the
 * instance. Monitor sensitivity grows 0.2 per level from a 0.6 base, so level 2 gives 1.0 and
 * level 0 gives 0.6.
 */
using System;
using System.Collections.Generic;

namespace Ralnoza.Core;

/// <summary>Numeric knobs in one place.</summary>
public sealed record Balance
{
    public double NightMinutes { get; init; } = 480d;
    public double ConnectedMinutesPerSecond { get; init; } = 0.5d;
    public double IdleMinutesPerSecond { get; init; } = 0.1d;
    public double FatiguePerFullNight { get; init; } = 45d;
    public double FatigueRecoveryPerSleep { get; init; } = 25d;
    public double FatigueSpeedPenalty { get; init; } = 0.3d;
    public double ScanSeconds { get; init; } = 4d;
    public double DictionarySeconds { get; init; } = 6d;
    /// <summary>
    /// BruteSeconds multiplies this base by BruteGrowthPerStrength raised to strength minus one,
    /// with strength clamped to 1 through 10: strength 1 gives 8, strength 3 gives 8 × 2.56 =
    /// 20.48.
    /// </summary>
    public double BruteBaseSeconds { get; init; } = 8d;
    /// <summary>
    /// Because strength is clamped at 10, the largest brute cost is 8 × 1.6⁹, about 549.8 seconds,
    /// and strengths below 1 cost the same as strength 1.
    /// </summary>
    public double BruteGrowthPerStrength { get; init; } = 1.6d;
    public double BypassSecondsPerLevel { get; init; } = 3d;
    public double DeleteBaseSeconds { get; init; } = 2d;
    public double DeleteSecondsPerMb { get; init; } = 0.005d;
    public double ScrubSeconds { get; init; } = 5d;
    /// <summary>
    /// DecryptSeconds treats levels below 1 as level 1, so level 0 costs 10 seconds and level 3
    /// costs 10 × 2² = 40.
    /// </summary>
    public double DecryptBaseSeconds { get; init; } = 10d;
    public double AlertThreshold { get; init; } = 10d;
    public double NoiseLoginFailed { get; init; } = 3;
    public double NoiseDictionaryPerSecond { get; init; } = 1d;
    public double NoiseBrutePerSecond { get; init; } = 1.5d;
    public double NoiseBypassEngaged { get; init; } = 2d;
    public double NoiseCopyPerSecond { get; init; } = 0.2d;
    public double NoiseDelete { get; init; } = 3d;
    public double NoiseRecord { get; init; } = 3;
    public double NoiseScrub { get; init; } = 1d;
    public double MonitorBypassNoiseFactor { get; init; } = 0.25d;
    public double DirectTraceSeconds { get; init; } = 4d;
    public double AdminHopFactor { get; init; } = 1.5d;
    /// <summary>
    /// TraceSpeed adds this fraction for each monitor level above 1, so level 3 gives 1 + 0.15 × 2
    /// = 1.3 before TraceSpeedFactor, and levels 0 and 1 both give 1.
    /// </summary>
    public double TraceSpeedPerMonitorLevel { get; init; } = 0.15d;
    public double HeatTraceCompleted { get; init; } = 40d;
    public double HeatTraceShaken { get; init; } = 10d;
    public double HeatInvestigationOpened { get; init; } = 5d;
    public double HeatInvestigationAdvanced { get; init; } = 3d;
    public double HeatIdentified { get; init; } = 35d;
    public double HeatDecayPerQuietDay { get; init; } = 2d;
    public int GapDelayDays { get; init; } = 2;
    public long HeatFine { get; init; } = 600L;
    public double HeatStageRearm { get; init; } = 10d;
    /// <summary>
    /// The Story preset multiplies this by 0.7 and TraceSpeedFactor by 0.75. With the Story factor,
    /// a level 3 monitor traces at 0.75 × 1.3 = 0.975.
    /// </summary>
    public double HeatGainFactor { get; init; } = 1d;
    public double TraceSpeedFactor { get; init; } = 1d;
    public int TicketsPerDay { get; init; } = 3;
    public int MinFocus { get; init; } = 20;
    public int FocusCarefulPerDifficulty { get; init; } = 25;
    public int FocusRush { get; init; } = 10;
    public int FocusDelegate { get; init; } = 3;
    public int PerformanceCarefulPerDifficulty { get; init; } = 4;
    public int PerformanceWrongAnswer { get; init; } = 2;
    public int PerformanceRush { get; init; } = 1;
    public int PerformanceDelegate { get; init; } = 1;
    public int PerformanceOpenTicket { get; init; } = 4;
    public int TechDebtIncident { get; init; } = 3;
    public int IncidentPerformancePenalty { get; init; } = 6;
    public int PromotionPerformance { get; init; } = 85;
    public long PromotionRaise { get; init; } = 40L;
    public int PerformanceAfterPromotion { get; init; } = 60;
    public int WarningPerformance { get; init; } = 15;
    public int PerformanceAfterWarning { get; init; } = 30;
    public double VisiblyTiredFatigue { get; init; } = 60d;
    public double SuspicionTired { get; init; } = 3d;
    public double SuspicionDelegate { get; init; } = 2d;
    public double SuspicionPoorPerformance { get; init; } = 8d;
    public double SuspicionRentShort { get; init; } = 8d;
    public double SuspicionDecayPerCleanDay { get; init; } = 1d;
    public double SuspicionWorkAccess { get; init; } = 10d;
    public int IgnoredChatRapport { get; init; } = 2;
    public double TeamRapportThreshold { get; init; } = 30d;
    public double TeamCoverFactor { get; init; } = 0.5d;
    public double TeamTalkFactor { get; init; } = 1.5d;
    public double HeatReportedByEmployer { get; init; } = 40d;
    public long Rent { get; init; } = 600L;
    public int RentEveryDays { get; init; } = 7;
    public int DeliveryDays { get; init; } = 1;
    public double InvoiceFee { get; init; } = 0.1d;
    public int InvoiceDays { get; init; } = 3;
    public double MixerFee { get; init; } = 0.25d;
    public double MixerHeatPerThousand { get; init; } = 2d;
    public long QpuCreditsPerQubit { get; init; } = 75L;
    public double ShorSeconds { get; init; } = 40d;
    /// <summary>
    /// GroverSeconds divides BruteSeconds by BruteBaseSeconds before the square root, so only the
    /// growth term counts and changing BruteBaseSeconds has no effect on it: strength 3 gives 6 ×
    /// √2.56 = 9.6 seconds, and strength 10 gives about 6 × 8.29 = 49.7.
    /// </summary>
    public double GroverBaseSeconds { get; init; } = 6d;
    public int EntangleQubits { get; init; } = 16;
    public double EntangleSeconds { get; init; } = 10d;
    public double LinkWindowSeconds { get; init; } = 120d;
    public double CollapseSeconds { get; init; } = 6d;
    public double HeatCollapse { get; init; } = 10d;
    public double HeatQpuJob { get; init; } = 8d;
    /// <summary>
    /// These two lists are static, so every Balance instance shares them and neither an init nor a
    /// with expression can change them per preset.
    /// </summary>
    public static IReadOnlyList<int> QpuSizes { get; } = [16, 32, 64];
    public static IReadOnlyList<double> HeatThresholds { get; } = [25d, 50d, 75d, 100d];

    /// <summary>Multiplier applied to detection noise by a host's monitor level.</summary>
    public double MonitorSensitivity(int level) => 0.6d + 0.2d * level;

    /// <summary>Trace speed multiplier that rises with a host's monitor level above the first.</summary>
    public double TraceSpeed(int monitorLevel) => TraceSpeedFactor * (1d + TraceSpeedPerMonitorLevel * Math.Max(0d, monitorLevel - 1d));

    /// <summary>Applies a difficulty preset's multipliers: the easy preset slows heat gain and traces.</summary>
    public Balance For(Difficulty difficulty)
    {
        // Every preset other than Story leaves the numbers as they are.
        if (difficulty != Difficulty.Story)
        {
            // The empty with expression still returns a new record instance that is equal by
            // value, so callers always get a copy whatever the difficulty.
            return this with { };
        }
        // The factors are multiplied rather than set, so applying For(Story) to a result that is
        // already Story compounds the scaling: heat gain goes to 0.49 and trace speed to 0.5625 of
        // the original.
        var prepared = this with { HeatGainFactor = HeatGainFactor * 0.7d, TraceSpeedFactor = TraceSpeedFactor * 0.75d };
        return prepared;
    }

    /// <summary>Flat per-kind seconds a host resists a hop.</summary>
    public double HopResistSeconds(World.HostKind kind) => kind switch { World.HostKind.Relay => 14, World.HostKind.PublicServer => 9, World.HostKind.Personal => 6, World.HostKind.Academic => 11, World.HostKind.Internal => 13, World.HostKind.Cloud => 16, World.HostKind.Bank => 20, World.HostKind.Government => 22, World.HostKind.Mainframe => 24, World.HostKind.QuantumNode => 30, _ => 10 };

    /// <summary>Expected seconds for a sequential search at the given key strength.</summary>
    public double BruteSeconds(int strength) => BruteBaseSeconds * Math.Pow(BruteGrowthPerStrength, Math.Clamp(strength, 1, 10) - 1);

    /// <summary>Amplitude search cost: the square root of the sequential search's growth at the given key strength.</summary>
    public double GroverSeconds(int strength) => GroverBaseSeconds * Math.Sqrt(BruteSeconds(strength) / BruteBaseSeconds);

    /// <summary>Decryption cost that doubles with each level above the first.</summary>
    public double DecryptSeconds(int level) => DecryptBaseSeconds * Math.Pow(2d, Math.Max(1, level) - 1);
}
