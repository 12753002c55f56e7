using Godot;
using QualeNix.Generation;
using QualeNix.Models;
using System.Globalization;
using System.Linq;

using Alnora.Game.Duel;

namespace Alnora.Game.Screens;

/// <summary>Vista previa del parque: el estadio del equipo local frente a un rival, con su pizarra.</summary>
public partial class ParkViewScreen : Control
{
    readonly Ballpark _park = new() { Wash = false };
    double _t, _max, _sum; int _n;
    bool _bench;
    readonly Team _team, _awayT;
    public void FigurinSheet() => _park.DevFigurinSheet(_team, _awayT);

    /// <summary>[dev] banco de velocidad: _Process cambia la hora del parque durante 6 s y reporta el
    /// cuadro más lento y la media.</summary>
    public void Bench() { _bench = true; _t = 0; _max = 0; _sum = 0; _n = 0; SetProcess(true); }
    public override void _Process(double delta)
    {
        if (!_bench) return;
        _t += delta;
        // The first 0.3 s are left out of the max and the mean, so startup frames don't skew them.
        if (_t > 0.3) { _max = System.Math.Max(_max, delta); _sum += delta; _n++; }
        int k = (int)(_t / 0.9);
        // Fires on the first frame of each 0.9 s window, so the hour advances once per window and
        // cycles through three values. For example, at t = 1.81 with delta 0.016, k = 2 and the
        // remainder 0.01 < delta, so it sets (Hour)2.
        if (_t % 0.9 < delta) _park.SetHour((Hour)(k % 3), animate: true);
        // Max(1, _n) avoids dividing by zero when no frame was counted.
        if (_t > 6) { GD.Print($"Bench hora animada: {_n} cuadros, media {_sum / System.Math.Max(1, _n) * 1000:F2} ms, máx {_max * 1000:F2} ms"); _bench = false; }
    }

    public ParkViewScreen(string abbr, Hour hour, float zoom, float scale = 8.0f,
                          string focus = "", string awayAbbr = "")
    {
        // [dev] `--focus pizarra`(2): encuadra la pizarra (Ballpark.DevFocus).
        if (focus == "pizarra" || focus == "pizarra2")
        {
            var geo = new ParkGeometry(StadiumData.For(abbr));
            // With "pizarra2", a park that has no second board falls back to the main one.
            var board = focus == "pizarra2" ? geo.Style.Board2 ?? geo.Style.Board : geo.Style.Board;
            _park.DevFocus = Ballpark.BoardPos(geo, board);
        }
        else if (focus == "home")
            _park.DevFocus = Vector2.Zero;
        else
        {
            // [dev] `--focus x,y`: encuadra ese punto
            var xy = focus.Split(',');
            // Invariant culture makes "1.5" parse in every locale. Any other text, including an
            // empty focus, leaves DevFocus unset.
            if (xy.Length == 2 && float.TryParse(xy[0], CultureInfo.InvariantCulture, out var fx)
                               && float.TryParse(xy[1], CultureInfo.InvariantCulture, out var fy))
                _park.DevFocus = new Vector2(fx, fy);
        }

        // First throws when abbr is not in the league data.
        var pA = LeagueData.Provinces.First(x => x.Abbr == abbr);
        var tA = new Team { Abbr = pA.Abbr, Province = pA.Province, Nickname = pA.Nickname, Ballpark = pA.Ballpark,
                            Zone = pA.Zone, PrimaryColor = pA.Primary, SecondaryColor = pA.Secondary };
        // The rival is the first province other than the home one, or awayAbbr if it is given.
        // First throws if nothing matches, for example when awayAbbr equals abbr.
        var pB = LeagueData.Provinces.First(x => x.Abbr != abbr && (awayAbbr == "" || x.Abbr == awayAbbr));
        var tB = new Team { Abbr = pB.Abbr, Province = pB.Province, Nickname = pB.Nickname, Ballpark = pB.Ballpark,
                            Zone = pB.Zone, PrimaryColor = pB.Primary, SecondaryColor = pB.Secondary };
        // equipo local del parque y el rival
        _team = tA; _awayT = tB;
        _park.ZoomBoost = zoom;
        _park.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_park);
        _park.Prepare(tA, tB, tA, hour, scale);

        // Any non-empty focus, even one that doesn't parse, gets the empty board.
        if (focus != "")
            // [dev] todo a cero: la pizarra queda vacía
            _park.SetBoard(tB.Abbr, tA.Abbr, new int[] {}, new int[] {}, 0, 0, 0, 0, 1, false, 0, 1);
        else
            // pizarra de ejemplo con marcador
            _park.SetBoard(tB.Abbr, tA.Abbr,
                new[] { 0, 1, 0, 0, 2 }, new[] { 1, 0, 0, 3 },
                runsA: 3, runsH: 4, hitsA: 7, hitsH: 8, inning: 5, bottom: true, outs: 1, batterNumber: 23);
    }
}
