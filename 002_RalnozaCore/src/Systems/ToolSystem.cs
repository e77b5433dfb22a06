using Ralnoza.Core;
using Ralnoza.Core.Loc;
using Ralnoza.Core.Rig;
using Ralnoza.Core.Tools;
using Ralnoza.Core.World;

namespace Ralnoza.Core.Systems;

/// <summary>
/// Tool sessions. Intrusion tools work against a connection; LAN tools work against the rig,
/// consuming the same CPU/GPU budget.
/// </summary>
internal static class ToolSystem
{
    /// <summary>
    /// Decrypter works on rig files and TraceTracker watches the player, so both run without a
    /// connection and survive a disconnect.
    /// </summary>
    private static bool NeedsConnection(ToolKind kind) => kind is not (ToolKind.Decrypter or ToolKind.TraceTracker);

    private static bool IsNetworkBound(ToolKind kind) => kind is ToolKind.FileCopier or ToolKind.FileUploader;

    private static bool IsBypass(ToolKind kind) => kind is ToolKind.ProxyBypass or ToolKind.FirewallBypass or ToolKind.MonitorBypass;

    // A cloud QPU job runs on its own hardware: it doesn't wait on the rig's CPU/GPU.
    private static bool IsQpuBound(ToolKind kind) => kind is ToolKind.KeyBreaker or ToolKind.Entangler
        or ToolKind.Collapse or ToolKind.QuantumCracker;

    private static bool IsOffRig(ToolKind kind) => IsNetworkBound(kind) || IsQpuBound(kind);

    // What a tool advances at when it isn't running on the rig: lag slows the network side,
    // the qubit count (already applied via ShorSeconds) slows the cloud side.
    private static double OffRigRate(GameState s, ToolDef def) => IsQpuBound(def.Kind)
        ? def.Speed
        : ConnectionSystem.LatencyFactor(s) * def.Speed;

    /// <summary>True if any running, holding bypass of the given kind covers the level (v2+ covers v1).</summary>
    public static bool IsBypassed(SimContext ctx, ToolKind bypassKind, int level)
    {
        // A level of zero or less means the host has no such layer, so it counts as bypassed with
        // no tool running.
        if (level <= 0)
        {
            return true; // nothing to bypass
        }

        foreach (var run in ctx.State.RunningTools)
        {
            // Only a completed, held bypass counts; one still working does not cover the layer
            // yet.
            if (run.State != ToolRunState.Holding)
            {
                continue;
            }

            var def = ctx.Catalog.Tools[run.ToolId];
            // A higher version covers all lower levels, so one v3 bypass satisfies levels 1 to 3.
            if (def.Kind == bypassKind && def.Version >= level)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Storage used by the files stored on the rig.</summary>
    public static int UsedStorageMb(RigState rig) => rig.Files.Sum(f => f.SizeMb);

    /// <summary>Starts a tool session. Returns an error, or null on success.</summary>
    public static LocText? Start(SimContext ctx, StartToolCommand cmd)
    {
        var s = ctx.State;
        if (!ctx.Catalog.Tools.TryGetValue(cmd.ToolId, out var def) || !s.Rig.Software.Contains(cmd.ToolId))
        {
            return SimContext.Err("error.tool.not_owned");
        }

        var rigStats = RigStats.Compute(s.Rig, ctx.Catalog);
        var memoryUsed = s.RunningTools.Sum(t => ctx.Catalog.Tools[t.ToolId].MemoryGb);
        // The epsilon absorbs floating-point error so a load that exactly fills memory is still
        // accepted.
        if (memoryUsed + def.MemoryGb > rigStats.MemoryGb + 1e-9)
        {
            return SimContext.Err("error.tool.memory");
        }

        var connection = s.Connection;
        if (NeedsConnection(def.Kind) && connection is null)
        {
            return SimContext.Err("error.connection.none");
        }

        var host = ctx.TargetHost;
        // Scanner, QuantumCracker and Entangler may still start while the QKD link is shut; every
        // other connection tool is refused.
        if (NeedsConnection(def.Kind) && host is not null
            && def.Kind is not (ToolKind.Scanner or ToolKind.QuantumCracker or ToolKind.Entangler)
            && QuantumSystem.LinkShut(s, ctx.Catalog, host))
        {
            return SimContext.Err("error.host.qkd");
        }

        // Only one run per tool kind and argument; a different argument of the same kind may run
        // in parallel.
        if (s.RunningTools.Any(t => ctx.Catalog.Tools[t.ToolId].Kind == def.Kind && t.Arg == cmd.Arg))
        {
            return SimContext.Err("error.tool.already_running");
        }

        double total;
        switch (def.Kind)
        {
            case ToolKind.Scanner:
                total = ctx.Balance.ScanSeconds;
                break;
            case ToolKind.KeyBreaker:
                // The null-forgiving host here relies on NeedsConnection having guaranteed a
                // connection; the same holds for the other host! and connection! uses below.
                if (host!.KeyQubits <= 0)
                {
                    return SimContext.Err("error.tool.no_key");
                }

                if (!QuantumSystem.KeyStands(s, host))
                {
                    return SimContext.Err("error.tool.key_known");
                }

                // Shor's wall-clock time is inverse to qubits: all-in, qubits == K, full speed.
                // A busy QPU refuses.
                var qpuTotal = QuantumSystem.Qubits(s, ctx.Catalog);
                if (qpuTotal <= 0)
                {
                    return SimContext.Err("error.qpu.none");
                }

                var qpuFree = QuantumSystem.FreeQubits(s, ctx.Catalog);
                if (qpuFree <= 0)
                {
                    return SimContext.Err("error.qpu.held");
                }

                if (qpuFree < host.KeyQubits)
                {
                    return SimContext.Err("error.qpu.qubits", ("qubits", host.KeyQubits));
                }

                // Time scales with the key size over the free qubits: with ShorSeconds 60, a
                // 20-qubit key and 40 free qubits, total = 60 * 20 / 40 = 30 s. The check above
                // guarantees free >= key qubits, so this never exceeds ShorSeconds.
                total = ctx.Balance.ShorSeconds * host.KeyQubits / qpuFree;
                break;
            case ToolKind.Entangler:
                if (host is null || !host.QkdLocked)
                {
                    return SimContext.Err("error.link.none");
                }

                if (QuantumSystem.HeldNode(s, connection, host) is null)
                {
                    return SimContext.Err("error.link.no_node");
                }

                var entQpu = QuantumSystem.Qubits(s, ctx.Catalog);
                if (entQpu <= 0)
                {
                    return SimContext.Err("error.qpu.none");
                }

                if (QuantumSystem.FreeQubits(s, ctx.Catalog) < ctx.Balance.EntangleQubits)
                {
                    return SimContext.Err("error.qpu.held");
                }

                total = ctx.Balance.EntangleSeconds;
                break;
            case ToolKind.Collapse:
                if (host is null || !host.QkdLocked || !QuantumSystem.Joined(s, ctx.Catalog))
                {
                    return SimContext.Err("error.link.not_joined");
                }

                total = ctx.Balance.CollapseSeconds;
                break;
            case ToolKind.DictionaryCracker:
            case ToolKind.BruteCracker:
                // A standing quantum key blocks password cracking until it is factored.
                if (QuantumSystem.KeyStands(s, host))
                {
                    return SimContext.Err("error.host.key_auth");
                }

                if (cmd.Arg is null || host!.FindAccount(cmd.Arg) is not { } account)
                {
                    return SimContext.Err("error.tool.no_such_account");
                }

                total = def.Kind == ToolKind.DictionaryCracker
                    ? ctx.Balance.DictionarySeconds
                    : ctx.Balance.BruteSeconds(account.Strength);
                // The intrusion is logged and the connection turns hostile at start, so cancelling
                // the crack later does not undo it.
                MarkIntrusion(ctx, host!, account.Name);
                break;
            case ToolKind.QuantumCracker:
                if (QuantumSystem.KeyStands(s, host))
                {
                    return SimContext.Err("error.host.key_auth");
                }

                if (cmd.Arg is null || host!.FindAccount(cmd.Arg) is not { } grAccount)
                {
                    return SimContext.Err("error.tool.no_such_account");
                }

                var qTotal = QuantumSystem.Qubits(s, ctx.Catalog);
                if (qTotal <= 0)
                {
                    return SimContext.Err("error.qpu.none");
                }
                // Grover's time is inverse to the free qubits, scaled against the smallest QPU size.
                var grFree = QuantumSystem.FreeQubits(s, ctx.Catalog);
                if (grFree <= 0)
                {
                    return SimContext.Err("error.qpu.held");
                }

                // Scaled against the smallest QPU size: with QpuSizes[0] = 8 and 16 free qubits,
                // the job takes half of GroverSeconds. Free qubits are known to be positive here.
                total = ctx.Balance.GroverSeconds(grAccount.Strength) * Balance.QpuSizes[0] / grFree;
                MarkIntrusion(ctx, host!, grAccount.Name);
                break;
            case ToolKind.ProxyBypass:
            case ToolKind.FirewallBypass:
            case ToolKind.MonitorBypass:
                var layerLevel = LayerLevel(host!, def.Kind);
                if (layerLevel <= 0)
                {
                    return SimContext.Err("error.tool.nothing_to_bypass");
                }

                if (def.Version < layerLevel)
                {
                    return SimContext.Err("error.tool.version_too_low", ("level", layerLevel));
                }

                total = ctx.Balance.BypassSecondsPerLevel * layerLevel;
                break;
            case ToolKind.FileCopier:
                if (connection!.LoggedInAs is null)
                {
                    return SimContext.Err("error.host.login_required");
                }

                if (cmd.Arg is null || host!.FindFile(cmd.Arg) is not { } copySrc)
                {
                    return SimContext.Err("error.host.no_such_file");
                }

                if (!IsBypassed(ctx, ToolKind.FirewallBypass, host.FirewallLevel))
                {
                    return SimContext.Err("error.host.firewall");
                }

                if (UsedStorageMb(s.Rig) + copySrc.SizeMb > rigStats.StorageMb)
                {
                    return SimContext.Err("error.rig.storage_full");
                }

                // Size in megabytes times 8 gives megabits, divided by Mbps: a 100 MB file at 50
                // Mbps takes 16 s. The 0.1 floor keeps a zero-bandwidth rig from dividing by zero.
                total = copySrc.SizeMb * 8.0 / Math.Max(0.1, rigStats.BandwidthMbps);
                break;
            case ToolKind.FileUploader:
                if (connection!.LoggedInAs is null)
                {
                    return SimContext.Err("error.host.login_required");
                }

                var upSrc = FindRigFile(s.Rig, cmd.Arg);
                if (upSrc is null)
                {
                    return SimContext.Err("error.rig.no_such_file");
                }

                if (!IsBypassed(ctx, ToolKind.ProxyBypass, host!.ProxyLevel))
                {
                    return SimContext.Err("error.host.proxy");
                }

                total = upSrc.SizeMb * 8.0 / Math.Max(0.1, rigStats.BandwidthMbps);
                break;
            case ToolKind.FileDeleter:
                if (connection!.LoggedInAs is null)
                {
                    return SimContext.Err("error.host.login_required");
                }

                if (cmd.Arg is null || host!.FindFile(cmd.Arg) is not { } delTarget)
                {
                    return SimContext.Err("error.host.no_such_file");
                }

                if (!IsBypassed(ctx, ToolKind.ProxyBypass, host.ProxyLevel))
                {
                    return SimContext.Err("error.host.proxy");
                }

                total = ctx.Balance.DeleteBaseSeconds + delTarget.SizeMb * ctx.Balance.DeleteSecondsPerMb;
                break;
            case ToolKind.LogDeleter:
                if (!connection!.IsAdmin)
                {
                    return SimContext.Err("error.host.admin_required");
                }

                if (FindLog(host!, cmd.Arg) is null)
                {
                    return SimContext.Err("error.host.no_such_log");
                }

                if (!IsBypassed(ctx, ToolKind.ProxyBypass, host!.ProxyLevel))
                {
                    return SimContext.Err("error.host.proxy");
                }

                total = ctx.Balance.ScrubSeconds;
                break;
            case ToolKind.Decrypter:
                var encSrc = cmd.Arg is null ? null : s.Rig.Files.FirstOrDefault(
                    f => string.Equals(f.Name, cmd.Arg, StringComparison.OrdinalIgnoreCase));
                if (encSrc is null)
                {
                    return SimContext.Err("error.rig.no_such_file");
                }

                if (encSrc.EncryptionLevel <= 0)
                {
                    return SimContext.Err("error.tool.not_encrypted");
                }

                if (def.Version < encSrc.EncryptionLevel)
                {
                    return SimContext.Err("error.tool.version_too_low", ("level", encSrc.EncryptionLevel));
                }

                total = ctx.Balance.DecryptSeconds(encSrc.EncryptionLevel);
                break;
            case ToolKind.TraceTracker:
                // A zero-length job: it starts Holding, not Working, so Tick never advances or
                // completes it.
                total = 0;
                break;
            default:
                return SimContext.Err("error.command.unknown");
        }

        var run = new RunningTool
        {
            Id = s.NextId(),
            ToolId = def.Id,
            Arg = cmd.Arg,
            Total = total,
            // Utilities stay alert until freed; timed work always runs.
            State = def.Kind == ToolKind.TraceTracker ? ToolRunState.Holding : ToolRunState.Working,
        };
        s.RunningTools.Add(run);
        ctx.Emit(new ToolStarted(run.Id, def.Id, run.Arg));
        return null;
    }

    /// <summary>Frees a tool (stops a utility, cancels timed work). Returns an error, or null.</summary>
    public static LocText? Stop(SimContext ctx, StopToolCommand cmd)
    {
        var run = ctx.State.RunningTools.FirstOrDefault(t => t.Id == cmd.RunId);
        if (run is null)
        {
            return SimContext.Err("error.tool.not_running");
        }

        // The run is removed before LeaveLink, so the link teardown no longer sees this Entangler
        // as running.
        ctx.State.RunningTools.Remove(run);
        ctx.Emit(new ToolStopped(run.Id, run.ToolId));
        // Only a held Entangler has joined the link; cancelling one still working joined nothing,
        // so there is nothing to leave.
        if (run.State == ToolRunState.Holding && ctx.Catalog.Tools[run.ToolId].Kind == ToolKind.Entangler)
        {
            QuantumSystem.LeaveLink(ctx);
        }

        return null;
    }

    /// <summary>Ends every tool that doesn't survive a disconnect.</summary>
    public static void StopConnectionTools(SimContext ctx)
    {
        var s = ctx.State;
        // Iterates a snapshot because runs are removed inside the loop.
        foreach (var run in s.RunningTools.ToList())
        {
            var kind = ctx.Catalog.Tools[run.ToolId].Kind;
            if (!NeedsConnection(kind))
            {
                continue;
            }

            // A manual crack cancelled under an active trace is remembered (host + account)
            // so it can't be recreated from the menu as a fresh crack.
            if (kind == ToolKind.BruteCracker && run.Arg is not null
                && s.Connection is { TraceActive: true } conn)
            {
                s.Player.AbandonedCracks.Add(Player.AccountKey(conn.TargetHostId, run.Arg));
            }

            s.RunningTools.Remove(run);
            ctx.Emit(new ToolStopped(run.Id, run.ToolId));
        }
    }

    /// <summary>Seconds until a running tool finishes at current speed; infinite if it isn't advancing.</summary>
    public static double SecondsLeft(GameState s, Catalog catalog, RunningTool run)
    {
        var def = catalog.Tools[run.ToolId];
        double speed;
        if (IsOffRig(def.Kind))
        {
            speed = OffRigRate(s, def);
        }
        else
        {
            var rig = RigStats.Compute(s.Rig, catalog);
            // Mirrors the pool split in Tick: only working, on-rig runs on the same CPU or GPU
            // pool share it. Counting at least one keeps a run that is not yet working from
            // dividing by zero.
            var sharing = Math.Max(1, s.RunningTools.Count(t =>
                t.State == ToolRunState.Working && !IsOffRig(catalog.Tools[t.ToolId].Kind)
                && catalog.Tools[t.ToolId].UsesGpu == def.UsesGpu));
            // Fatigue scales speed linearly: with a penalty of 0.5 and fatigue 40, the factor is 1
            // - 0.5 * 40 / 100 = 0.8.
            var fatigueFactor = 1.0 - catalog.Balance.FatigueSpeedPenalty * s.Player.Fatigue / 100.0;
            var compute = def.UsesGpu ? rig.Gpu : rig.Cpu;
            speed = compute / sharing * rig.Throttle * fatigueFactor * def.Speed;
        }

        // Work left is clamped at zero, so an overshoot never yields a negative time; a zero or
        // negative speed (for example, full fatigue) reports infinity rather than dividing by
        // zero.
        return speed <= 0 ? double.PositiveInfinity : Math.Max(0, run.Total - run.Done) / speed;
    }

    /// <summary>Advances work, generating the noise that earns the trace.</summary>
    public static void Tick(SimContext ctx, double dt)
    {
        var s = ctx.State;
        if (s.RunningTools.Count == 0)
        {
            return;
        }

        var rig = RigStats.Compute(s.Rig, ctx.Catalog);
        var fatigueFactor = 1.0 - ctx.Balance.FatigueSpeedPenalty * s.Player.Fatigue / 100.0;
        var working = s.RunningTools.Where(t => t.State == ToolRunState.Working).ToList();
        // Split each local pool between its CPU-bound and GPU-bound runners.
        var sharingCpu = 0;
        var sharingGpu = 0;
        foreach (var t in working)
        {
            var sharedKind = ctx.Catalog.Tools[t.ToolId].Kind;
            if (IsOffRig(sharedKind))
            {
                continue;
            }

            if (ctx.Catalog.Tools[t.ToolId].UsesGpu)
            {
                sharingGpu++;
            }
            else
            {
                sharingCpu++;
            }
        }

        // Iterates a copy because Complete removes finished runs from RunningTools; the membership
        // check below skips any run already gone from the live list.
        foreach (var run in working.ToList())
        {
            // A finished sibling may already have removed this run.
            if (!s.RunningTools.Contains(run))
            {
                continue;
            }

            var def = ctx.Catalog.Tools[run.ToolId];
            double speed;
            if (IsOffRig(def.Kind))
            {
                speed = OffRigRate(s, def);
            }
            else
            {
                // Off-rig runs are skipped when counting, so they never reach this division; a
                // local run's own pool count is at least one, so the divisor is never zero here.
                var compute = def.UsesGpu ? rig.Gpu / sharingGpu : rig.Cpu / sharingCpu;
                speed = compute * rig.Throttle * fatigueFactor * def.Speed;
            }

            run.Done += dt * speed;

            var noisePerSecond = def.Kind switch
            {
                ToolKind.DictionaryCracker => ctx.Balance.NoiseDictionaryPerSecond,
                ToolKind.BruteCracker => ctx.Balance.NoiseBrutePerSecond,
                ToolKind.FileCopier or ToolKind.FileUploader => ctx.Balance.NoiseCopyPerSecond,
                _ => 0.0,
            };
            TraceSystem.AddNoise(ctx, noisePerSecond * def.Noise * dt);

            // The small epsilon lets a run complete despite floating-point shortfall after many
            // small dt steps; a zero-length run (Total 0) completes on its first working tick.
            if (run.Done + 1e-9 >= run.Total)
            {
                Complete(ctx, run, def);
            }
        }
    }

    private static void Complete(SimContext ctx, RunningTool run, ToolDef def)
    {
        var s = ctx.State;
        var host = ctx.TargetHost!;
        var conn = s.Connection!;

        // Bypasses and the Entangler stay in RunningTools as Holding, so they keep their memory
        // and keep counting in IsBypassed; every other kind is removed below.
        if (IsBypass(def.Kind))
        {
            // Layer bypasses hold until freed.
            run.State = ToolRunState.Holding;
            // Pinning Done to Total keeps the held run reading as complete even if Tick overshot.
            run.Done = run.Total;
            conn.Hostile = true;
            ctx.Emit(new LayerBypassed(host.Id, def.Kind));
            TraceSystem.AddNoise(ctx, ctx.Balance.NoiseBypassEngaged * def.Noise);
            return;
        }

        if (def.Kind == ToolKind.Entangler)
        {
            // The link stays up after the attempt, exactly like a bypass.
            run.State = ToolRunState.Holding;
            run.Done = run.Total;
            QuantumSystem.JoinLink(ctx, host);
            return;
        }

        // Removed before the outcome is applied, so the checks that follow see the state without
        // this run; ToolFinished is emitted even when the result is an error.
        s.RunningTools.Remove(run);
        LocText? error = null;
        switch (def.Kind)
        {
            case ToolKind.Scanner:
                s.Player.ScannedHosts.Add(host.Id);
                ctx.Emit(new HostScanned(host.Id));
                break;
            case ToolKind.KeyBreaker:
                // The key can have become known since the tool started.
                if (QuantumSystem.KeyStands(s, host))
                {
                    QuantumSystem.KeyFactored(ctx, host);
                }
                else
                {
                    error = SimContext.Err("error.tool.key_known");
                }

                break;
            case ToolKind.Collapse:
                if (QuantumSystem.Joined(s, ctx.Catalog))
                {
                    QuantumSystem.Sever(ctx, host);
                }
                else
                {
                    error = SimContext.Err("error.link.not_joined");
                }

                break;
            case ToolKind.DictionaryCracker:
            case ToolKind.BruteCracker:
            case ToolKind.QuantumCracker:
                var account = host.FindAccount(run.Arg);
                if (def.Kind == ToolKind.QuantumCracker)
                {
                    // The job is booked whether or not the account still exists.
                    QuantumSystem.BookJob(ctx, host);
                }

                if (account is null)
                {
                    // The account went away while it ran: nothing was learned.
                    error = SimContext.Err("error.tool.no_such_account");
                }
                else if (def.Kind == ToolKind.DictionaryCracker && !account.InDictionary)
                {
                    // The wordlist had no hit: the miss is remembered, nothing is given away.
                    s.Player.DictionaryMisses.Add(Player.AccountKey(host.Id, account.Name));
                    error = SimContext.Err("tool.result.dictionary_exhausted");
                }
                else
                {
                    ConnectionSystem.RememberCredential(s.Player, host.Id, account);
                    ctx.Emit(new PasswordCracked(host.Id, account.Name, account.Password));
                }

                break;
            case ToolKind.FileCopier:
                var source = host.FindFile(run.Arg);
                if (source is null)
                {
                    error = SimContext.Err("error.host.no_such_file");
                }
                else if (!IsBypassed(ctx, ToolKind.FirewallBypass, host.FirewallLevel))
                {
                    // The firewall came up while the copy was running.
                    error = SimContext.Err("error.host.firewall");
                }
                else
                {
                    // The rig keeps a clone tagged with its source host, so later changes to the
                    // host's file do not reach the copy.
                    var copy = source.Clone();
                    copy.OriginHostId = host.Id;
                    s.Rig.Files.Add(copy);
                    conn.Hostile = true;
                    ctx.AddLog(host, LogKind.FileCopied, conn.Id, ConnectionSystem.SourceOf(conn), source.Name);
                    ctx.Emit(new FileCopied(host.Id, source.Name));
                }

                break;
            case ToolKind.FileUploader:
                var rigFile = FindRigFile(s.Rig, run.Arg);
                if (rigFile is null)
                {
                    error = SimContext.Err("error.rig.no_such_file");
                }
                else if (!IsBypassed(ctx, ToolKind.ProxyBypass, host.ProxyLevel))
                {
                    error = SimContext.Err("error.host.proxy");
                }
                else
                {
                    // A file with the same name on the host is replaced rather than duplicated.
                    var existing = host.FindFile(rigFile.Name);
                    if (existing is not null)
                    {
                        host.Files.Remove(existing);
                    }

                    var upload = rigFile.Clone();
                    // An uploaded file has no origin host, unlike a copied one.
                    upload.OriginHostId = null;
                    host.Files.Add(upload);
                    conn.Hostile = true;
                    ctx.AddLog(host, LogKind.FileUploaded, conn.Id, ConnectionSystem.SourceOf(conn), rigFile.Name);
                    ctx.Emit(new FileUploaded(host.Id, rigFile.Name));
                }

                break;
            case ToolKind.FileDeleter:
                var doomed = host.FindFile(run.Arg);
                if (doomed is null)
                {
                    error = SimContext.Err("error.host.no_such_file");
                }
                else if (!IsBypassed(ctx, ToolKind.ProxyBypass, host.ProxyLevel))
                {
                    error = SimContext.Err("error.host.proxy");
                }
                else
                {
                    // Logged and hostile: deleting files is a noisy act.
                    host.Files.Remove(doomed);
                    conn.Hostile = true;
                    ctx.AddLog(host, LogKind.FileDeleted, conn.Id, ConnectionSystem.SourceOf(conn), doomed.Name);
                    TraceSystem.AddNoise(ctx, ctx.Balance.NoiseDelete * def.Noise);
                    ctx.Emit(new FileDeleted(host.Id, doomed.Name));
                    // A mission may have just become unwinnable.
                    ContractSystem.CheckFeasibility(ctx);
                }

                break;
            case ToolKind.LogDeleter:
                var doomedLog = FindLog(host, run.Arg);
                if (doomedLog is null)
                {
                    error = SimContext.Err("error.host.no_such_log");
                }
                else if (!conn.IsAdmin)
                {
                    error = SimContext.Err("error.host.admin_required");
                }
                else if (!IsBypassed(ctx, ToolKind.ProxyBypass, host.ProxyLevel))
                {
                    error = SimContext.Err("error.host.proxy");
                }
                else
                {
                    // v1 leaves a visible gap marker; v2 removes the entry outright (no marker).
                    var clean = def.Version >= 2;
                    if (clean)
                    {
                        host.Logs.Remove(doomedLog);
                    }
                    else
                    {
                        doomedLog.Gap = true;
                    }

                    TraceSystem.AddNoise(ctx, ctx.Balance.NoiseScrub * def.Noise);
                    ctx.Emit(new LogScrubbed(host.Id, doomedLog.Id, clean));
                }

                break;
            case ToolKind.Decrypter:
                var encrypted = s.Rig.Files.FirstOrDefault(
                    f => string.Equals(f.Name, run.Arg, StringComparison.OrdinalIgnoreCase));
                if (encrypted is null)
                {
                    error = SimContext.Err("error.rig.no_such_file");
                }
                else
                {
                    // Decryption clears the level in place; the file keeps its name and place on
                    // the rig.
                    encrypted.EncryptionLevel = 0;
                    ctx.Emit(new FileDecrypted(encrypted.Name));
                }

                break;
        }

        ctx.Emit(new ToolFinished(run.Id, def.Id, error is null, error));
    }

    private static FileEntry? FindRigFile(RigState rig, string? name) => name is null ? null
        : rig.Files.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));

    private static void MarkIntrusion(SimContext ctx, Host host, string subject)
    {
        var conn = ctx.State.Connection!;
        conn.Hostile = true;
        ctx.AddLog(host, LogKind.Intrusion, conn.Id, ConnectionSystem.SourceOf(conn), subject);
    }

    private static int LayerLevel(Host host, ToolKind bypass) => bypass switch
    {
        ToolKind.ProxyBypass => host.ProxyLevel,
        ToolKind.FirewallBypass => host.FirewallLevel,
        ToolKind.MonitorBypass => host.MonitorLevel,
        _ => 0,
    };

    /// <summary>
    /// Log arguments are numeric ids parsed with invariant culture; a null or non-numeric argument
    /// finds no log.
    /// </summary>
    private static LogEntry? FindLog(Host host, string? arg) => long.TryParse(arg,
        System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture,
        out var id) ? host.Logs.FirstOrDefault(l => l.Id == id) : null;
}
