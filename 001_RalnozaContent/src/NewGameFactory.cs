using Ralnoza.Core;
using Ralnoza.Core.Rig;

namespace Ralnoza.Content;

/// <summary>
/// Builds a playable new game from a content pack. Core's
/// <see cref="Simulation.NewGame"/> stays content-free — it seeds defaults
/// and catalog geography; this class layers in the authored world
/// (<see cref="WorldTemplate"/>), the player's authored rig and credentials,
/// and the deterministic zero-day setup chain.
/// </summary>
public static class NewGameFactory
{
    /// <param name="options">Normally <see cref="NewGameOptions.ForPack"/>, so
    /// the seed/difficulty default from the pack but stay overridable (CI).</param>
    public static Simulation Create(ContentPack pack, NewGameOptions options)
    {
        // The template is read fresh on each call, and its objects are placed into the state
        // directly rather than copied, so a second Create needs its own ReadWorld.
        var template = pack.ReadWorld();

        var simulation = Simulation.NewGame(options, pack.Catalog);
        var state = simulation.State;

        // The authored rig replaces whatever Simulation.NewGame seeded, so starter scripts must be
        // added after this assignment or they would be lost.
        state.Rig = template.Rig;
        state.Player.CleanCredits = template.StartingCleanCredits;
        state.Player.Credentials = template.Credentials;

        // Authored entries overwrite catalog defaults that share an id, because the indexer
        // assigns rather than adds.
        foreach (var organisation in template.Organisations)
        {
            state.World.Organisations[organisation.Id] = organisation;
        }

        foreach (var host in template.Hosts)
        {
            state.World.Hosts[host.Id] = host;
        }

        state.World.QpuLedgerHostId = template.QpuLedgerHostId;

        foreach (var host in template.KnownHosts)
        {
            state.Player.KnownHosts.Add(host);
        }

        state.Contracts = template.Contracts;

        foreach (var (name, source) in pack.StarterScripts)
        {
            state.Rig.Scripts.Add(new ScriptFile { Name = name, Source = source });
        }

        // Generation runs after the authored hosts and organisations are in place, so its
        // uniqueness checks see their names and addresses. It draws from a fork so the main RNG
        // sequence is not advanced by world growth.
        WorldGenerator.Populate(state, pack.WorldGen, pack.Catalog.Vocabulary, state.Rng.Fork());

        foreach (var template_mail in template.Mail)
        {
            // Ids are drawn after generation, so mail ids follow whatever NextId calls the
            // generator made.
            template_mail.Id = state.NextId();
            template_mail.Day = state.Clock.Day;
            template_mail.Args["handle"] = state.Player.Handle;
            template_mail.Args["name"] = state.Player.CivilianName;
            state.Mail.Add(template_mail);
        }

        // Story mail fires at the start of the day (GT-22) — the chain
        // begins at New Game rather than an hour in.
        simulation.Execute(new ReviewStoryCommand());

        return simulation;
    }
}
