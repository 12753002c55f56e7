/*
 * Builds a one-row strip for today's online league game and picks one of four layouts from
 * league.Today and league.Sent: a game in progress with a way back to it, a pending invitation
 * with a countdown and a draining bar, a human rival with an online dot, or an AI rival. Only the
 * invitation layout creates the clock and bar, which _Ready and _Process then update every frame
 * against NetDuel.Clock. The first two layouts return early, so only the rival layouts get the
 * "Jugar en vivo" button.
 */
using System;
using Godot;
using QualeNix.Online;
using Alnora.Game.Screens;
using Alnora.Game.Ui;

namespace Alnora.Game.Online;
public partial class PlayStrip : PanelContainer
{
    private readonly OnlineLeague _league;
    private readonly Label        _clock;
    private readonly ColorRect    _drain;
    /// <summary>
    /// Last whole-second value written to the clock; it starts at -1, which Ceiling of a
    /// non-negative value never yields, so the first frame always writes the text.
    /// </summary>
    private int                   _shown = -1;

    static readonly Color Navy = Color.FromHtml("#141A31");
    static readonly Color Live = Color.FromHtml("#4FC06E");

    public PlayStrip(Shell shell, OnlineLeague league)
    {
        _league = league;
        var c = league.Today;

        AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Navy, Palette.Ink, 3, 0, 0, 0, 4));
        var outer = UiKit.VBox();
        AddChild(outer);
        var row = UiKit.HBox(12);
        row.CustomMinimumSize = new Vector2(0, 47);
        var margin = new MarginContainer();
        margin.AddThemeConstantOverride("margin_left",  16);
        margin.AddThemeConstantOverride("margin_right", 10);
        margin.AddChild(row);
        outer.AddChild(margin);

        var main = shell.MainNode;

        // A live game takes priority over any pending invitation or rival state.
        if (c.LiveId is Guid live)
        {
            row.AddChild(Tag("En vivo", Palette.Red, Palette.Card));
            row.AddChild(UiKit.Label("Tu juego se está jugando", 15, Palette.OnInk, Fonts.BodyBold));
            row.AddChild(UiKit.Spacer());
            row.AddChild(UiKit.GoldButton("Volver al juego", () => main.ShowOnlineDuel(live)));
            return;
        }
        else if (league.Sent is { } s && s.GameId == c.GameId)
        {
            // Reached only when the pending invitation is for today's game; an invitation for
            // another game falls through to the rival layouts.
            row.AddChild(Gold("Invitación enviada"));
            row.AddChild(UiKit.Label($"esperando a {c.RivalDirector}…", 13, Palette.OnInk, Fonts.Mono));
            row.AddChild(UiKit.Spacer());
            _clock = UiKit.Label("", 36, Palette.Gold, Fonts.Display);
            row.AddChild(_clock);
            row.AddChild(UiKit.Button("Cancelar", () => league.CancelSent()));
            // ShrinkBegin keeps the bar from filling the row, so its width follows the
            // CustomMinimumSize that _Process sets each frame.
            _drain = new ColorRect { Color = Palette.Gold, SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
                                     CustomMinimumSize = new Vector2(0, 5) };
            outer.AddChild(_drain);
            SetProcess(true);
            return;
        }
        else if (c.RivalHuman)
        {
            row.AddChild(Gold("Rival humano"));
            var dot = new Panel { CustomMinimumSize = new Vector2(12, 12), SizeFlagsVertical = SizeFlags.ShrinkCenter };
            dot.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(c.RivalOnline ? Live : Palette.Red, Palette.OnInk, 2, 6));
            row.AddChild(dot);
            var inviteColor = Color.FromHtml("#F08A8A");
            // A null director name shows as an empty label.
            row.AddChild(UiKit.Label(c.RivalDirector ?? "", 18, c.RivalOnline ? Palette.OnInk : inviteColor, Fonts.BodyBold));
            row.AddChild(UiKit.Label(c.RivalOnline ? "dentro de la liga" : "fuera de la liga: no puede recibir la invitación", 12, c.RivalOnline ? new Color(Palette.OnInk, .75f) : inviteColor, Fonts.Mono));
        }
        else
        {
            row.AddChild(Gold("Rival: IA"));
            row.AddChild(UiKit.Label("juégalo en vivo, o la IA lo simula cuando el comisionado avance", 12,
                new Color(Palette.OnInk, .75f), Fonts.Mono));
        }

        row.AddChild(UiKit.Spacer());
        var jugar = UiKit.GoldButton("Jugar en vivo", () => league.Play(main));
        // Contra un rival humano ausente no hay con quién jugar esto ahora.
        jugar.Disabled = c.RivalHuman && !c.RivalOnline;
        row.AddChild(jugar);
    }

    static Label Gold(string text) => UiKit.Label(text.ToUpperInvariant(), 12, Palette.Gold,
        Fonts.Spaced(Fonts.DisplayBold, 2));

    static PanelContainer Tag(string text, Color bg, Color fg)
    {
        var tag = new PanelContainer { SizeFlagsVertical = SizeFlags.ShrinkCenter };
        tag.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(bg, bg, 0, 2, 8, 2));
        tag.AddChild(UiKit.Label("● " + text.ToUpperInvariant(), 14, fg, Fonts.Spaced(Fonts.DisplayBold, 1)));
        return tag;
    }

    public override void _Ready()
    {
        // Solo la rama de invitación enviada tiene reloj que animar.
        SetProcess(_clock is not null);
    }

    public override void _Process(double delta)
    {
        // Also stops once Sent becomes null, so the strip stops polling after the invitation is
        // gone.
        if (_clock is null || _league.Sent is null) { SetProcess(false); return; }
        // La invitación caduca con el reloj del servidor, no con el local.
        var left  = Math.Max(0.0, _league.SentEndsAt - NetDuel.Clock);
        // Ceiling rounds partial seconds up: 59.2 s left shows 60 and 0.3 s shows 1, so 0 appears
        // only when no time is left.
        var shown = (int)Math.Ceiling(left);
        if (shown != _shown)
        {
            _shown = shown;
            // Minutes and zero-padded seconds, e.g. 75 becomes "1:15".
            _clock.Text = $"{shown / 60}:{shown % 60:00}";
        }
        // The width is the strip width times the fraction of Sent.Seconds remaining, e.g. 600 px
        // with 30 of 60 s left gives 300. Max(1.0, …) keeps a zero duration from dividing by zero.
        if (_drain is not null)
            _drain.CustomMinimumSize = new Vector2((float)(Size.X * left / Math.Max(1.0, _league.Sent.Seconds)), 5);
        // Con la cuenta a cero ya no hay nada que animar.
        if (left <= 0) SetProcess(false);
    }
}
