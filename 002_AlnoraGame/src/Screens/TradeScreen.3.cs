using System;
using Godot;
using QualeNix.Models;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

public partial class TradeScreen : VBoxContainer, IStagedBuild
{
    private static readonly Color Navy = Color.FromHtml("#141A31");
    private static readonly Color LiveDot = Color.FromHtml("#4FC06E");
    private static readonly Color RedOnNavy = Color.FromHtml("#F08A8A");
    private static readonly StyleBoxFlat BandOn = ThemeFactory.BoxCached(
        Palette.Card, Palette.Ink, 2, 4, 2, 1, 2);
    private static readonly StyleBoxFlat BandOff = ThemeFactory.BoxCached(
        new Color(0f, 0f, 0f, 0f), null, 0, 4, 2, 1, 0);
    // Parses "--qa-trade-reload <step>" off the command line.
    private static readonly int? QaReloadStep;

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

    private bool IsOtherTeam(Team t)
    {
        return t.Id != Me;
    }
}
