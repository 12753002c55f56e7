using System;
using Godot;
using QualeNix.Development;
using QualeNix.Models;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

public partial class TradeScreen : VBoxContainer, IStagedBuild
{
    /// <summary>
    /// Runs once per process, so the test step is fixed for the whole session.
    /// </summary>
    static TradeScreen()
    {
        // Only user arguments (those after "--") are searched, so the flag must follow "--" on the
        // command line.
        string[] args = OS.GetCmdlineUserArgs();
        int i = Array.IndexOf(args, "--qa-trade-reload");
        // Null when the flag is absent, is the last argument, or its next argument is not an
        // integer; only the first occurrence of the flag is read.
        QaReloadStep = i >= 0 && i + 1 < args.Length && int.TryParse(args[i + 1], out var n) ? n : null;
    }

    private void OpenOfferBoard() { _offers.Open(); }

    /// <summary>El botón de las ofertas abre la caja y, si ya está abierta, la cierra.</summary>
    private void ToggleOverlay(OffersBox box)
    {
        if (box.Visible) box.Close();
        else box.Open();
    }

    /// <summary>«Proponer cambio» con su cara de siempre, la del comité de un club de la IA.</summary>
    private void StyleProposeAi() => StylePropose("Proponer cambio", Palette.Red, Palette.Card);

    private void StylePropose(string text, Color bg, Color fg)
    {
        _propose.Text = text.ToUpperInvariant();
        _propose.AddThemeStyleboxOverride("normal", ThemeFactory.BoxCached(bg, Palette.Ink, 2, 4, 12, 6));
        _propose.AddThemeStyleboxOverride("hover", ThemeFactory.BoxCached(bg, Palette.Ink, 2, 4, 12, 6, 2));
        foreach (var c in new[] { "font_color", "font_hover_color", "font_focus_color" })
            _propose.AddThemeColorOverride(c, fg);
    }

    /// <summary>
    /// El ticket contra otro gerente: no hay comité que opine —decide él—, así que en lugar del
    /// medidor va el aviso de a quién llega la oferta y si está conectado; la oferta queda en su
    /// bandeja y el botón la envía.
    /// </summary>
    private void UpdateHumanTicket()
    {
        _ask.Visible = _meter.Visible = _word.Visible = _who.Visible = _quote.Visible = false;
        _rivalTag.Visible = false;
        _human.Visible = true;
        var theirs = C.League.Team(_rival);
        var member = RivalMember;
        bool online = member?.Online ?? false;
        UiKit.ClearChildren(_humanBox);
        _humanBox.AddChild(UiKit.Label(_counterOf != null ? "CONTRAOFERTA A UN GERENTE" : "OFERTA A UN GERENTE", 12,
            SimInk.Gold2, Fonts.Spaced(Fonts.DisplayBold, 2), HorizontalAlignment.Center));
        var who = UiKit.HBox(8,
            UiKit.Label("●", 14, online ? LiveDot : RedOnNavy, Fonts.Display),
            UiKit.Label((member?.Username ?? theirs.Abbr).ToUpperInvariant(), 22, Palette.OnInk, Fonts.Display),
            UiKit.Label(online ? "EN LÍNEA" : "DESCONECTADO", 12, online ? LiveDot : RedOnNavy, Fonts.MonoSemi));
        who.Alignment = BoxContainer.AlignmentMode.Center;
        _humanBox.AddChild(who);
        var note = UiKit.Label($"Dirige {theirs.Province}. La oferta queda en su bandeja; si la acepta, se hace al instante " +
            "y el comisionado puede vetarla hasta el próximo avance.", 13, Palette.OnInk, Fonts.Body, HorizontalAlignment.Center);
        note.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        note.CustomMinimumSize = new Vector2(280, 0);
        _humanBox.AddChild(note);
        StylePropose(_counterOf != null ? "Enviar contraoferta" : "Enviar oferta", Palette.Gold, Palette.Ink);

        // Without a committee the rules alone decide, and an offer needs a piece on each side.
        var check = Trades.Check(C, Me, _rival, _give, _get);
        UpdateSides(check, check.Ok && _give.Count > 0 && _get.Count > 0);
    }

    private bool IsOtherTeam(Team t)
    {
        return t.Id != Me;
    }
}
