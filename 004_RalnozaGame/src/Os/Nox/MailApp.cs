/*
 * Shows a two-pane inbox of the mail in the Lattice box: a scrolling list of message cards on the
 * left and a reader for the chosen message on the right. Clicking a card records its id in
 * _selected, sends ReadMailCommand and calls MarkDirty; the next Rebuild draws the whole window
 * from state again, highlighting the chosen card and filling the reader.
 */
using Godot;
using System.Linq;
using Ralnoza.Core;
using Ralnoza.Core.Loc;
using Ralnoza.Core.Mail;

namespace Ralnoza.Game.Os.Nox;

/// <summary>Inbox with a reader for the selected message.</summary>
public partial class MailApp : NoxWindow
{
    /// <summary>
    /// Id of the chosen message, null until a card is clicked; it is kept across rebuilds and is
    /// not cleared when new mail arrives.
    /// </summary>
    private long? _selected;
    protected override string TitleKey => "ui.mail.title";
    protected override Vector2 DefaultSize => new(820, 520);
    protected override void OnGameEvent(IGameEvent e) { if (e is MailReceived) MarkDirty(); }
    protected override void Rebuild()
    {
        Ui.Clear(Body);
        var inbox = S.Mail.Where(m => m.Box == MailBox.Lattice).ToList();
        if (inbox.Count == 0) { Body.AddChild(Ui.Text(G.T("ui.mail.empty"), 14, Palette.Dim)); return; }
        var (list, col) = Ui.ScrollList(4);
        list.CustomMinimumSize = new Vector2(300, 0);
        list.SizeFlagsHorizontal = Control.SizeFlags.Fill;
        // Cards are added in reverse of S.Mail order, so the last message in that list is drawn at
        // the top.
        foreach (var mail in inbox.AsEnumerable().Reverse())
        {
            var id = mail.Id; var sel = _selected == id;
            var subject = Ui.Text(G.T(mail.SubjectKey), 14, mail.Read ? Palette.Text : Colors.White);
            subject.ClipText = true;
            var row = Ui.Row(6, Ui.Text(mail.Read ? " " : "●", 11, Palette.Cyan), Ui.Text(mail.Sender, 12, Palette.Violet), Ui.Spacer(), Ui.Text(G.T("ui.mail.day", ("day", mail.Day)), 11, Palette.Faint));
            var card = Ui.Card(Ui.Col(2, row, subject), sel ? Palette.Cyan : Palette.Line, sel ? Palette.Bg3 : Palette.Bg2);
            card.MouseDefaultCursorShape = Control.CursorShape.PointingHand;
            card.GuiInput += @event => { if (@event is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left }) { _selected = id; G.Do(new ReadMailCommand(id)); MarkDirty(); } };
            col.AddChild(card);
        }
        var (reader, rcol) = Ui.ScrollList(10);
        // If nothing is chosen, or the chosen id is no longer in the Lattice inbox, the reader
        // shows the select prompt instead.
        var selected = inbox.FirstOrDefault(m => m.Id == _selected);
        if (selected == null) rcol.AddChild(Ui.Text(G.T("ui.mail.select"), 14, Palette.Dim));
        else
        {
            var heading = Ui.Wrapped(G.T(selected.SubjectKey), 20, Colors.White); heading.AddThemeFontOverride("font", Ui.DisplayBold);
            rcol.AddChild(heading);
            rcol.AddChild(Ui.Text(selected.Sender + "  ·  " + G.T("ui.mail.day", ("day", selected.Day)), 12, Palette.Violet));
            rcol.AddChild(new HSeparator());
            rcol.AddChild(Ui.Wrapped(G.T(BodyOf(selected)), 14));
        }
        var row2 = Ui.Row(12, list, reader);
        row2.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        Body.AddChild(row2);
    }
    private static LocText BodyOf(MailMessage mail) => new(mail.BodyKey, mail.Args);
}
