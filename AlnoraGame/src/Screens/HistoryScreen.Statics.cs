/*
 * Holds the history screen's fixed tables and a few small row helpers. Static arrays supply the
 * nine tab titles, the batting and pitching stat definitions for all-time leaders, the franchise
 * leader and single-game categories, the four major award names, and game categories in four named
 * groups. FillRecordRow takes the next preallocated row from _frRows, advancing a counter the
 * caller shares by reference. PCell builds a face-plus-two-labels cell whose face and name link to
 * the same player card, and OnTradeSeasonPicked only forwards to ShowTrades.
 */
using System;
using Godot;
using QualeNix.History;
using QualeNix.Models;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens
{
    /// <summary>
    /// Historia. Nueve pestañas.
    /// </summary>
    public partial class HistoryScreen : VBoxContainer
    {
        /// <summary>
        /// Nine titles, matching the nine tabs the class summary names.
        /// </summary>
        public static readonly string[] TabNames =
        {
            "Campeones", "Premios", "Récords", "Líderes", "Equipos",
            "Salón de la Fama", "Rivalidades", "Drafts", "Cambios",
        };

        static string _qaStep = "";

        /// <summary>
        /// The picked index is discarded, so the handler does the same thing whichever season is
        /// chosen.
        /// </summary>
        void OnTradeSeasonPicked(int _)
        {
            ShowTrades();
        }

        /// <summary>
        /// Each call uses _frRows[next] and then increments next, so callers passing the same
        /// counter fill consecutive rows. One call too many throws IndexOutOfRangeException.
        /// </summary>
        void FillRecordRow(int playerId, Team uniform, string name, string who, string value, ref int next)
        {
            var row = _frRows[next++];
            row.Row.Visible = true;
            row.Face.Set(uniform, playerId);
            // A negative playerId means the row has no player, so the face is hidden.
            row.Face.Visible = playerId >= 0;
            row.Num.Text = name.ToUpperInvariant();
            var card = CardRef.PlayerIf(playerId);
            // When Who sits inside a CardLink, the text goes to the link so it also carries the
            // card. Otherwise the plain label just gets the text.
            if (row.Who.GetParent() is CardLink w) { w.Text = who; w.Target = card; }
            else row.Who.Text = who;
            // The face's link wrapper gets the same card and the same visibility rule as the face
            // itself.
            if (row.Face.GetParent() is CardLink fl) { fl.Target = card; fl.Visible = playerId >= 0; }
            row.Value.Text = value;
        }

        /// <summary>Un jugador: cara + nombre + descripción; la cara y el nombre llevan a su carta.</summary>
        sealed class PCell
        {
            public readonly Godot.HBoxContainer Root;
            public readonly LedgerFace Face;
            public readonly Label Name, Sub;
            readonly CardLink _nameLink, _faceLink;

            /// <summary>
            /// The layout is the face link on the left and a column on the right, with the name
            /// link above the sub label; spacing -3 pulls the two lines together.
            /// </summary>
            public PCell(int faceH, int nameSize = 15)
            {
                Face = new LedgerFace(faceH, true) { SizeFlagsVertical = SizeFlags.ShrinkCenter };
                Name = Ledger.Ell(UiKit.Label("", nameSize, Palette.Ink, Fonts.BodyBold), 20);
                Sub = Ledger.Ell(UiKit.Label("", 12, Palette.InkSoft, Fonts.Mono), 20);
                _nameLink = new CardLink(Name);
                _faceLink = new CardLink(Face);
                var txt = UiKit.VBox(-3, _nameLink, Sub);
                txt.SizeFlagsVertical = SizeFlags.ShrinkCenter;
                txt.SizeFlagsHorizontal = SizeFlags.ExpandFill;
                // Ignore lets mouse events pass through this container to the CardLinks inside it.
                txt.MouseFilter = MouseFilterEnum.Ignore;
                Root = UiKit.HBox(10, _faceLink, txt);
                // The outer row also passes mouse events through, so only the face and name links
                // react.
                Root.MouseFilter = MouseFilterEnum.Ignore;
            }

            public void Set(Team team, int playerId, string name, string sub)
            {
                Face.Set(team, playerId);
                _nameLink.Text = name;
                // One card value is shared by both links, so clicking either the name or the face
                // opens the same player.
                CardRef? card = CardRef.PlayerIf(playerId);
                _nameLink.Target = card;
                _faceLink.Target = card;
                Sub.Text = sub;
                // An empty description hides the sub label, leaving only the name in the column.
                Sub.Visible = sub.Length > 0;
            }
        }

        /// <summary>Las estadísticas de los líderes de toda la historia.</summary>
        internal static readonly StatDef[] BatStats =
        {
            new("HR", false, "Jonrones", "HR"), new("H", false, "Hits", "H"),
            new("RBI", false, "Impulsadas", "CI"), new("R", false, "Anotadas", "C"),
            new("AVG", false, "Average", "AVE"), new("OBP", false, "Embase", "OBP"),
            new("SLG", false, "Slugging", "SLG"), new("OPS", false, "OPS", "OPS"),
            new("2B", false, "Dobles", "2B"), new("3B", false, "Triples", "3B"),
            new("SB", false, "Bases robadas", "BR"), new("BB", false, "Bases por bolas", "BB"),
            new("G", false, "Juegos", "J"),
        };

        /// <summary>
        /// Each entry is a key, a pitching flag, a Spanish name and a short label. Here the flag is
        /// true, while BatStats sets it false.
        /// </summary>
        internal static readonly StatDef[] PitStats =
        {
            new("W", true, "Victorias", "JG"), new("SO", true, "Ponches", "K"),
            new("SV", true, "Salvados", "JS"), new("ERA", true, "PCL", "PCL"),
            new("WHIP", true, "WHIP", "WHIP"), new("IP", true, "Entradas", "EL"),
            new("CG", true, "Juegos completos", "JC"), new("GS", true, "Aperturas", "JI"),
            new("G", true, "Juegos lanzados", "JJ"), new("L", true, "Derrotas", "JP"),
        };

        /// <summary>
        /// Eight categories, four batting then four pitching, with keys and flags matching the
        /// StatDef entries.
        /// </summary>
        static readonly (string Key, bool Pit, string Name)[] FranchiseLeaders =
        {
            ("HR", false, "Jonrones"), ("H", false, "Hits"), ("RBI", false, "Impulsadas"),
            ("AVG", false, "Average"), ("W", true, "Victorias"), ("SO", true, "Ponches"),
            ("SV", true, "Salvados"), ("ERA", true, "PCL"),
        };

        /// <summary>Los mejores juegos que tiene la huella estadística; el índice directo a GameStat.</summary>
        static readonly GameStat[] FranchiseGame =
        {
            GameStat.HR, GameStat.H, GameStat.RBI, GameStat.K, GameStat.Margin, GameStat.TeamRuns,
        };

        static readonly string[] Majors =
        {
            "Jugador Más Valioso", "Mejor Lanzador", "Novato del Año", "Relevista del Año",
        };

        /// <summary>
        /// Las categorías de juego, en cuatro grupos: Bateo, Pitcheo, Equipo y Combinado.
        /// </summary>
        static readonly GameStat[][] GameGroups =
        {
            new[] { GameStat.H, GameStat.HR, GameStat.RBI, GameStat.R,
                    GameStat.SB, GameStat.D2, GameStat.D3, GameStat.TB },
            new[] { GameStat.K, GameStat.Outs, GameStat.FewestHitsCG },
            new[] { GameStat.TeamRuns, GameStat.TeamHits, GameStat.Margin },
            new[] { GameStat.Innings, GameStat.CombinedRuns },
        };

        /// <summary>
        /// This array runs parallel to GameGroups, so index i names GameGroups[i]. Both arrays must
        /// keep the same length and order.
        /// </summary>
        static readonly string[] GameGroupNames = { "Bateo", "Pitcheo", "Equipo", "Combinado" };
    }
}
