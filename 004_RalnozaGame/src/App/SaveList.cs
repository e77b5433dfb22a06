/*
 * Builds one card per entry from G.Saves.List(), showing its name, a detail line, its modification
 * time, a load button and a two-step delete button, or a single hint when the list is empty. Every
 * button press clears and rebuilds the whole list from the current save files. The first delete
 * press only arms _confirmDelete, and the rebuild then draws that row's button in its danger form.
 * A second press deletes the file and clears the marker. Loaded fires only when G.LoadGame reports
 * success.
 */
using System;
using System.Collections.Generic;
using Godot;
using Ralnoza.Core.Contracts;
using Ralnoza.Core.Persistence;
using Ralnoza.Game.Os;

namespace Ralnoza.Game.App;

/// <summary>Die gespeicherten Wege — laden, verwerfen.
/// Erst der zweite Druck auf „Verwerfen“ löscht wirklich.</summary>
public partial class SaveList : VBoxContainer
{
    /// <summary>
    /// File of the save whose delete button is armed, or null. Pressing delete on another row moves
    /// the marker there without deleting anything.
    /// </summary>
    private string? _confirmDelete;

    private static GameRoot G => GameRoot.Instance;

    /// <summary>Ein Spielstand wurde geladen.</summary>
    public event Action? Loaded;

    public override void _Ready()
    {
        AddThemeConstantOverride("separation", 6);
        Rebuild();
    }

    public void Rebuild()
    {
        Ui.Clear(this);
        var saves = G.Saves.List();
        if (saves.Count == 0)
        {
            AddChild(Ui.Text(G.T("ui.saves.none"), 14, Palette.Dim));
            return;
        }
        foreach (var save in saves)
        {
            var file = save.File;
            // Manual saves show their own name. An automatic save with Generation 1 or below gets
            // the plain auto label; Generation 3, for example, passes n = 2 to the older-auto
            // text.
            var name = save.Kind == SaveKind.Manual ? save.Name
                : save.Generation <= 1 ? G.T("ui.saves.auto") : G.T("ui.saves.auto_older", ("n", save.Generation - 1));
            var detail = save.Readable
                ? G.T("ui.saves.detail", ("handle", save.Handle), ("day", save.Day),
                      ("rank", G.T("rank." + Standing.RankOf(save.Standing))), ("difficulty", G.T("difficulty." + save.Difficulty.ToString().ToLowerInvariant())))
                : G.T("ui.saves.unreadable");

            var nameLabel = Ui.Text(name, 16, save.Kind == SaveKind.Manual ? Colors.White : Palette.Cyan);
            nameLabel.AddThemeFontOverride("font", Ui.DisplayBold);
            var load = Ui.Btn(G.T("ui.saves.load"), () =>
            {
                if (G.LoadGame(file)) { Loaded?.Invoke(); }
                else { Rebuild(); } // war kein Spielstand mehr
            }, ButtonKind.Primary);
            // Unreadable saves stay listed so they can still be deleted, but they cannot be
            // loaded.
            load.Disabled = !save.Readable;
            var confirming = _confirmDelete == file;
            var delete = Ui.Btn(G.T(confirming ? "ui.saves.delete_confirm" : "ui.saves.delete"), () =>
            {
                if (_confirmDelete == file) { G.Saves.Delete(file); _confirmDelete = null; }
                else { _confirmDelete = file; }
                Rebuild();
            }, confirming ? ButtonKind.Danger : ButtonKind.Ghost);

            var row = Ui.Row(10,
                Ui.Expand(Ui.Col(2, nameLabel, Ui.Text(detail, 12, save.Readable ? Palette.Dim : Palette.Danger))),
                Ui.Text(When(save.Modified), 12, Palette.Faint), load, delete);
            AddChild(Ui.Card(row));
        }
    }

    /// <summary>Zeitstempel in Ortszeit des Anzeigegeräts.</summary>
    private static string When(long unixSeconds)
    {
        // A bias of 120 minutes, for example, adds 7200 seconds before formatting. The string is
        // cut after the minutes, so seconds are dropped.
        var offset = (long)Time.GetTimeZoneFromSystem()["bias"].AsInt64() * 60;  // bias in Minuten ab UTC
        return Time.GetDatetimeStringFromUnixTime(unixSeconds + offset, true).Substring(0, 16); // YYYY-MM-DD HH:MM
    }
}
