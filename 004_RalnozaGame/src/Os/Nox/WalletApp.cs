/*
 * Rebuilds the whole wallet window from simulation state on each call: a balances card, an amount
 * field with an "All" shortcut, two laundering buttons whose hints show fees and waits from the
 * balance catalog, and a list of running jobs. Typed text lives in a field, so it survives
 * rebuilds. Laundering parses that text and sends a StartLaunderingCommand through G.Do.
 */
using Godot;
using Ralnoza.Core;
using Ralnoza.Core.Economy;

namespace Ralnoza.Game.Os.Nox;

/// <summary>
/// The wallet. Two ledgers: clean credits and dirty credits. Dirty credits are
/// laundered either through invoices (a fee and a wait of some days) or through
/// the mixer (a higher fee, marked as dangerous). "All" fills in every dirty credit.
/// </summary>
public partial class WalletApp : NoxWindow
{
    /// <summary>
    /// Rebuild creates a new LineEdit from this value each time, so without the field every redraw
    /// would wipe what the player typed.
    /// </summary>
    private string _amount = "";

    protected override string TitleKey => "ui.wallet.title";
    protected override Vector2 DefaultSize => new(420, 430);

    protected override void Rebuild()
    {
        Ui.Clear(Body);
        var bals = G.Sim.Catalog.Balance;

        // ---- balances -----------------------------------------------------
        Body.AddChild(Ui.Card(Ui.Col(6, [
            Ui.Row(8, [Ui.Text(G.T("ui.wallet.clean"), 14, Palette.Dim), Ui.Spacer(),
                Ui.Text(Ui.Credits(S.Player.CleanCredits), 18, Palette.Ok)]),
            Ui.Wrapped(G.T("ui.wallet.clean_hint"), 12, Palette.Faint),
            Ui.Row(8, [Ui.Text(G.T("ui.wallet.dirty"), 14, Palette.Dim), Ui.Spacer(),
                Ui.Text(Ui.Credits(S.Player.DirtyCredits), 18, Palette.Violet)]),
            Ui.Wrapped(G.T("ui.wallet.dirty_hint"), 12, Palette.Faint)])));

        // ---- laundering ---------------------------------------------------
        Body.AddChild(Ui.Heading(G.T("ui.wallet.launder")));
        var input = Ui.Expand<LineEdit>(new LineEdit
        {
            PlaceholderText = G.T("ui.wallet.amount"), Text = _amount
        });
        input.TextChanged += text => _amount = text;
        Body.AddChild(Ui.Row(8, [input, Ui.Btn(G.T("ui.wallet.all"), () =>
        {
            // Invariant culture matches the parse in Launder, so the written digits read back as
            // the same number.
            _amount = S.Player.DirtyCredits.ToString(System.Globalization.CultureInfo.InvariantCulture);
            MarkDirty();
        })]));
        Body.AddChild(Ui.Row(8, [
            Ui.Expand(Ui.Btn(G.T("ui.wallet.invoices"), () => Launder(LaunderingMethod.Invoices),
                ButtonKind.Normal,
                G.T("ui.wallet.invoices.hint", ("fee", (bals.InvoiceFee * 100).ToString("0")),
                    ("days", bals.InvoiceDays)))),
            Ui.Expand(Ui.Btn(G.T("ui.wallet.mixer"), () => Launder(LaunderingMethod.Mixer),
                ButtonKind.Danger,
                G.T("ui.wallet.mixer.hint", ("fee", (bals.MixerFee * 100).ToString("0"))))),
        ]));

        // Jobs still in flight, with the day each one completes.
        if (S.LaunderingJobs.Count > 0)
        {
            Body.AddChild(Ui.Heading(G.T("ui.wallet.in_progress")));
            foreach (var job in S.LaunderingJobs)
            {
                var kind = job.Method == LaunderingMethod.Invoices ? "ui.wallet.invoices" : "ui.wallet.mixer";
                Body.AddChild(Ui.Row(8, [
                    Ui.Text(Ui.Credits(job.Amount), 13), Ui.Text(G.T(kind), 12, Palette.Dim), Ui.Spacer(),
                    Ui.Text(G.T("ui.rig.arrives", ("day", job.ReadyDay)), 12, Palette.Warn),
                ]));
            }
        }
    }

    private void Launder(LaunderingMethod method)
    {
        // The parse result is not checked: for empty or non-numeric text, amount stays 0, and that
        // 0 is still sent with the command.
        long.TryParse(_amount.Trim(), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var amount);
        if (G.Do(new StartLaunderingCommand(amount, method)).Ok)
        {
            // The field is cleared only on success, so a rejected amount stays in the box.
            _amount = "";
        }
    }
}
