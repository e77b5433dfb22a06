/*
 * Builds a window that lists the player's open cases and tonight's entries, each drawn as a card
 * with its hop-by-hop trace chain. Rebuild asks CaseFiles.Build for a file; with none, it shows a
 * not-owned notice and a button that opens the market. Otherwise the case cards and then the
 * tonight cards go into one scroll list, and the legend sits below it. Chain turns a trail into a
 * wrapping row of hop pills, and HostName resolves display names through GameRoot.Instance.
 */
using System.Collections.Generic;
using System.Globalization;
using Godot;
using Ralnoza.Core.Heat;
using Ralnoza.Core.World;
using Ralnoza.Game.App;

namespace Ralnoza.Game.Os.Nox
{
    /// <summary>
    /// Per-hop trace chains for cases and for tonight's entries.
    /// </summary>
    public partial class CaseApp : NoxWindow
    {
        protected override string TitleKey => "ui.case.title";
        protected override Vector2 DefaultSize => new(700, 560);

        protected override void Rebuild()
        {
            // Rebuild starts from an empty Body, so calling it again replaces the old cards
            // instead of adding to them.
            Ui.Clear(Body);
            CaseFile? file = CaseFiles.Build(S, G.Sim.Catalog);
            if (file == null)
            {
                Body.AddChild(Ui.Wrapped(G.T("ui.case.not_owned"), 14, Palette.Dim));
                // The button reaches the desktop two parents up, and the cast uses as with a null
                // check, so if the window is not nested under a NoxDesktop the click does nothing.
                Body.AddChild(Ui.Btn(G.T("ui.mote.open_market"), () =>
                    (GetParent().GetParent() as NoxDesktop)?.OpenWindow("market"), ButtonKind.Primary));
                return;
            }

            (ScrollContainer scroll, VBoxContainer col) = Ui.ScrollList(10);
            Body.AddChild(scroll);

            // The heading turns red as soon as there is at least one case and stays cyan when
            // there are none.
            col.AddChild(Ui.Heading(G.T("ui.case.cases"),
                15, file.Cases.Count > 0 ? Palette.Danger : Palette.Cyan));
            if (file.Cases.Count == 0)
                col.AddChild(Ui.Text(G.T("ui.case.cases_none"), 13, Palette.Ok));

            foreach (OpenCase c in file.Cases)
            {
                Label host = Ui.Text(HostName(c.TargetHostId), 16, Colors.White);
                host.AddThemeFontOverride("font", Ui.DisplayBold);

                // The text key comes from the lower-cased enum name, so GoesCold looks up
                // "ui.case.next.goescold". The gap delay is passed to every key, whether or not it
                // uses it.
                string verdict = G.T("ui.case.next." + c.NextStep.ToString().ToLowerInvariant(),
                    ("days", G.Sim.Catalog.Balance.GapDelayDays));
                // IdentifiedOnDay is a nullable int: a value gives the red day on which the case
                // reaches the player, and null gives the green never-reaches text.
                Label reach = c.IdentifiedOnDay is int d
                    ? Ui.Wrapped(G.T("ui.case.reaches", ("day", d)), 13, Palette.Danger)
                    : Ui.Wrapped(G.T("ui.case.never"), 13, Palette.Ok);

                // The verdict colour is red for Identified, green for GoesCold and amber for any
                // other step. Heat is shown with at most one decimal in invariant culture, so 2.0
                // prints "2" and 2.46 prints "2.5".
                col.AddChild(Ui.Card(Ui.Col(6,
                        host,
                        Ui.Wrapped(G.T("ui.case.at", ("host", HostName(c.CurrentHostId)),
                            ("day", c.NextStepDay)), 13, Palette.Text),
                        Chain(c.Trail),
                        Ui.Wrapped(verdict, 13, c.NextStep switch
                        {
                            CaseForecast.Identified => Palette.Danger,
                            CaseForecast.GoesCold   => Palette.Ok,
                            _                       => Palette.Warn,
                        }),
                        reach,
                        Ui.Wrapped(G.T("ui.case.heat",
                            ("heat", c.Heat.ToString("0.#", CultureInfo.InvariantCulture))),
                            12, Palette.Dim)),
                    Palette.Alpha(Palette.Danger, 0.45f)));
            }

            col.AddChild(Ui.Heading(G.T("ui.case.tonight")));
            col.AddChild(Ui.Wrapped(G.T("ui.case.tonight_hint"), 12, Palette.Faint));
            if (file.Tonight.Count == 0)
                col.AddChild(Ui.Text(G.T("ui.case.tonight_none"), 13, Palette.Dim));

            foreach (NightExposure n in file.Tonight)
            {
                // Only WillOpenCase counts as danger and gets red text and a red border; every
                // other verdict is drawn green with the plain line border.
                bool danger = n.Verdict == ExposureVerdict.WillOpenCase;
                Label host = Ui.Text(HostName(n.TargetHostId), 16, Colors.White);
                host.AddThemeFontOverride("font", Ui.DisplayBold);
                // As with cases, the verdict key is the lower-cased enum name, and n receives the
                // count of hostile entries.
                col.AddChild(Ui.Card(Ui.Col(6,
                        host,
                        Ui.Wrapped(G.T("ui.case.verdict." + n.Verdict.ToString().ToLowerInvariant(),
                            ("n", n.HostileEntries)), 13, danger ? Palette.Danger : Palette.Ok),
                        Chain(n.Trail)),
                    danger ? Palette.Alpha(Palette.Danger, 0.45f) : Palette.Line));
            }

            // Legend — the colour code is explained once, in plain words, so
            // nobody has to guess what the red dots mean.
            Body.AddChild(Ui.Text(G.T("ui.case.legend"), 11, Palette.Faint));
        }

        /// <summary>
        /// The route left behind — each hop shows its link: RED is an attempt
        /// the host recorded, AMBER or GREY is a gap that was only inferred,
        /// GREEN is a hop that left nothing.
        /// </summary>
        private static Control Chain(IReadOnlyList<TrailHop> trail)
        {
            // Because it is a flow container, a long trail wraps onto more lines instead of
            // widening the card.
            HFlowContainer row = new();
            row.AddThemeConstantOverride("h_separation", 6);
            row.AddThemeConstantOverride("v_separation", 6);
            for (int i = 0; i < trail.Count; i++)
            {
                // Any link value other than the three named ones falls to the green ✕ for a hop
                // that left nothing.
                TrailHop h = trail[i];
                (string mark, Color ink) = h.Link switch
                {
                    TrailLink.Intact  => ("●", Palette.Danger),   // logged attempt
                    TrailLink.Gap   => ("◌", Palette.Warn),     // inferred gap
                    TrailLink.GapExamined => ("◌", Palette.Dim),    // far side unknown
                    _                => ("✕", Palette.Ok),       // left nothing
                };
                // The marker slot gets an empty label when no investigators are at the hop, so
                // chips without them are not shifted.
                HBoxContainer chip = Ui.Row(6,
                    Ui.Text(h.InvestigatorsHere ? "▶" : "", 12, Palette.Warn),
                    Ui.Text(HostName(h.HostId),
                        12, h.InvestigatorsHere ? Colors.White : Palette.Text),
                    Ui.Text(mark, 12, ink));
                PanelContainer pill = new();
                pill.AddThemeStyleboxOverride("panel",
                    Ui.Box(Palette.Bg2, h.InvestigatorsHere ? Palette.Warn : Palette.Line, 1, 2, 5f));
                pill.AddChild(chip);
                row.AddChild(pill);
                // An arrow follows every pill, the last one included, so the final arrow points at
                // the end label.
                row.AddChild(Ui.Text("→", 12, Palette.Faint));
            }
            // Only the last hop decides the ending; an empty trail always shows the green ends
            // text.
            bool leadsToMe = trail.Count > 0 && trail[^1].LeadsToRig;
            row.AddChild(Ui.Text(leadsToMe ? "⌂ " + GameRootText("ui.case.rig") : GameRootText("ui.case.ends"),
                12, leadsToMe ? Palette.Danger : Palette.Ok));
            return row;
        }

        private static string GameRootText(string key) => GameRoot.Instance.T(key);

        /// <summary>
        /// An id that is not in the world's hosts is shown as the raw id instead of failing.
        /// </summary>
        private static string HostName(string hostId) =>
            GameRoot.Instance.State.World.Hosts.TryGetValue(hostId, out Host? h) ? h.Name : hostId;
    }
}
