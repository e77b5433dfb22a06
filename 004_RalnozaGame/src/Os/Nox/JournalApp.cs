/*
 * Shows the journal of story missions the player has reached: catalog missions that have an entry
 * in the story state, active ones as cards with act and goal text, completed ones as checked rows.
 * Only mission start and completion events call MarkDirty, and each Rebuild clears the body and
 * builds the whole list again.
 */
using Godot;
using System.Linq;
using Ralnoza.Core;
using Ralnoza.Core.Story;

namespace Ralnoza.Game.Os.Nox;

/// <summary>Quests — what you're doing and what's next.</summary>
public partial class JournalApp : NoxWindow
{
    protected override string TitleKey => "ui.journal.title";
    protected override Vector2 DefaultSize => new(380, 288);
    protected override void OnGameEvent(IGameEvent e)
    {
        if (e is MissionStarted or MissionCompleted) MarkDirty();
    }
    protected override void Rebuild()
    {
        Ui.Clear(Body);
        // Keeps only catalog missions present in S.Story.Missions, sorted by Number, so the status
        // lookups below cannot miss a key.
        var all = G.Sim.Catalog.Story.Missions.Where(m => S.Story.Missions.ContainsKey(m.Id)).OrderBy(m => m.Number).ToList();
        if (all.Count == 0) { Body.AddChild(Ui.Text(G.T("ui.journal.empty"), 14, Palette.Dim)); return; }
        var (scroll, col) = Ui.ScrollList(10);
        Body.AddChild(scroll);
        var active = all.Where(m => S.Story.Missions[m.Id] == MissionStatus.Active).ToList();
        if (active.Count > 0) col.AddChild(Ui.Heading(G.T("ui.journal.now"), 15, Palette.Cyan));
        foreach (var m in active)
        {
            var title = Ui.Text(G.T(m.Id + ".title"), 18, Colors.White); title.AddThemeFontOverride("font", Ui.DisplayBold);
            col.AddChild(Ui.Card(Ui.Col(6,
                Ui.Row(8, title, Ui.Spacer(), Ui.Text(G.T("story.act." + m.Act), 12, Palette.Violet)),
                Ui.Wrapped(G.T(m.Id + ".goal"), 13)), Palette.Alpha(Palette.Cyan, 0.5f)));
        }
        var done = all.Where(m => S.Story.Missions[m.Id] == MissionStatus.Completed).ToList();
        if (done.Count > 0) col.AddChild(Ui.Heading(G.T("ui.journal.done"), 15, Palette.Dim));
        // Completed missions run in reverse number order: completed missions 1, 2 and 4 are listed
        // as 4, 2, 1.
        foreach (var m in done.AsEnumerable().Reverse())
            col.AddChild(Ui.Row(8, Ui.Text("✓", 14, Palette.Ok), Ui.Text(G.T(m.Id + ".title"), 15, Palette.Dim), Ui.Spacer(), Ui.Text(G.T("story.act." + m.Act), 12, Palette.Faint)));
    }
}
