/*
 * Shows the manual as a column of section buttons beside a scrolling list of the current section's
 * entries. Sections are built anew from the catalog by ManualBuilder on every Rebuild; the chosen
 * section id lives in _section, starting at basics, and Show, called by the buttons or from
 * outside, changes it and calls MarkDirty.
 */
using Godot;
using System.Linq;
using Ralnoza.Core;
using Ralnoza.Core.Manual;

namespace Ralnoza.Game.Os.Nox;

/// <summary>The manual, built from the catalog.</summary>
public partial class ManualApp : NoxWindow
{
    protected override string TitleKey => "ui.manual.title";
    protected override Vector2 DefaultSize => new(900, 620);
    private string _section = "basics";
    protected override void OnGameEvent(IGameEvent e) { }
    public void Show(string section) { _section = section; MarkDirty(); }
    protected override void Rebuild()
    {
        Ui.Clear(Body);
        var sections = ManualBuilder.Build(G.Sim.Catalog);
        // An id matching no section falls back to the first one, which is then highlighted as
        // Primary.
        var current = sections.FirstOrDefault(s => s.Id == _section) ?? sections[0];
        var list = Ui.Col(4);
        list.CustomMinimumSize = new Vector2(170, 0);
        foreach (var s in sections)
        {
            var id = s.Id;
            var button = Ui.Btn(G.T(s.Title), () => Show(id), s == current ? ButtonKind.Primary : ButtonKind.Ghost);
            button.Alignment = HorizontalAlignment.Left;
            list.AddChild(button);
        }
        var (scroll, col) = Ui.ScrollList(12);
        foreach (var entry in current.Entries)
        {
            var title = Ui.Text(G.T(entry.Title), 17, Colors.White); title.AddThemeFontOverride("font", Ui.DisplayBold);
            col.AddChild(Ui.Col(4, title, Ui.Wrapped(G.T(entry.Body), 14)));
        }
        var row = Ui.Row(14, list, scroll);
        row.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        Body.AddChild(row);
    }
}
