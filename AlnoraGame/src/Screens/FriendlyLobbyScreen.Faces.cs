using System;
using System.Threading.Tasks;
using Godot;
using Alnora.Game.Online;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

/// <summary>
/// Las caras de arriba (las dos mitades con su lado, director, equipo y estado, y el ticket sobre
/// la línea central), el cambio de modo de la pantalla y las ayudas de su QA.
/// </summary>
public partial class FriendlyLobbyScreen : Control
{
    // Las caras y el ticket: se ocultan juntos cuando la pantalla solo enseña un error.
    private readonly Control _facesBox = new() { MouseFilter = MouseFilterEnum.Ignore };

    private void BuildFaces()
    {
        _stage.AddChild(_facesBox);
        _facesBox.Size = StageSize;
        _faces.Position = FacesR.Position;
        _faces.Size = FacesR.Size;
        _facesBox.AddChild(_faces);

        for (int i = 0; i < 2; i++)
        {
            // La mitad 0 es la del visitante (izquierda), la 1 la del local. El texto va al filo
            // de fuera: el logo se pinta junto a la línea central.
            var align = i == 0 ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            var shrink = i == 0 ? SizeFlags.ShrinkBegin : SizeFlags.ShrinkEnd;
            _side[i] = UiKit.Label("", 12, Palette.Paper, Fonts.Spaced(Fonts.DisplayBold, 2));
            _sideChip[i] = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsHorizontal = shrink };
            _sideChip[i].AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Ink, Palette.Ink, 0, 3, 8, 2));
            _sideChip[i].AddChild(_side[i]);
            _who[i] = UiKit.Label("", 30, Palette.Ink, Fonts.Display, align);
            _who[i].ClipText = true;
            _who[i].TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            _team[i] = UiKit.Label("", 15, Palette.InkSoft, Fonts.MonoSemi, align);
            _team[i].ClipText = true;
            _team[i].TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            _stateText[i] = UiKit.Label("", 12, Palette.Ink, Fonts.Spaced(Fonts.DisplayBold, 1));
            _stateChip[i] = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsHorizontal = shrink };
            _stateChip[i].AddChild(_stateText[i]);

            var col = UiKit.VBox(6, _sideChip[i], _who[i], _team[i], _stateChip[i]);
            col.MouseFilter = MouseFilterEnum.Ignore;
            col.Position = new Vector2(FacesR.Position.X + (i == 0 ? 24 : FacesR.Size.X - 24 - 260), FacesR.Position.Y + 24);
            col.Size = new Vector2(260, FacesR.Size.Y - 48);
            _facesBox.AddChild(col);
        }

        // El ticket amarillo: pestaña, nombre grande (parque o marcador), línea y chip.
        _ticket.MouseFilter = MouseFilterEnum.Ignore;
        _ticket.AddThemeStyleboxOverride("panel", ThemeFactory.Box(MenuParts.BandGold, Palette.Ink, 3, 6, 12, 10, 5));
        var tab = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
        tab.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Ink, Palette.Ink, 0, 3, 8, 3));
        tab.AddChild(_tkTab);
        _tkName.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _tkLine.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _tkChip.MouseFilter = MouseFilterEnum.Ignore;
        _tkChip.AddChild(_tkChipText);
        var body = UiKit.VBox(6, tab, _tkName, _tkLine, _tkChip);
        body.Alignment = BoxContainer.AlignmentMode.Center;
        body.MouseFilter = MouseFilterEnum.Ignore;
        _ticket.AddChild(body);
        _facesBox.AddChild(_ticket);
    }

    /// <summary>Sala, final o error: cada modo enseña lo suyo. En el final la revancha se pacta
    /// en la mesa, no en el aviso del menú.</summary>
    private void SetMode(Mode mode)
    {
        _mode = mode;
        _lobbyBox.Visible = mode == Mode.Lobby;
        _listo.Visible = _hint.Visible = mode == Mode.Lobby;
        _finalBox.Visible = mode == Mode.Final;
        _errBox.Visible = mode == Mode.Error;
        _facesBox.Visible = mode != Mode.Error;
        _confirm.Visible = false;
        Friendly.SetInlineRematch(mode == Mode.Final);
        Apply();
    }

    /// <summary>QA: el final ya enseña el marcador del duelo.</summary>
    internal bool QaDeltaShown => _mode == Mode.Final && Friendly.Score is not null;

    // ---- QA sin red (Qa): la pantalla raíz y la carpeta de las capturas ----

    private static Main? _qa;
    private static string _qaDir = "";

    /// <summary>Espera <paramref name="secs"/> segundos de juego.</summary>
    private static async Task WaitFrames(double secs)
    {
        var tree = _qa!.GetTree();
        await _qa.ToSignal(tree.CreateTimer(secs), SceneTreeTimer.SignalName.Timeout);
    }

    /// <summary>Espera (hasta 20 s) a que la pantalla abierta sea un <typeparamref name="T"/>; si
    /// no llega, null.</summary>
    private static async Task<T?> WaitAs<T>() where T : Control
    {
        for (double t = 0; t < 20; t += 0.05)
        {
            if (_qa!.CurrentScreen is T s) return s;
            await WaitFrames(0.05);
        }
        return _qa!.CurrentScreen as T;
    }

    /// <summary>Captura la ventana en la carpeta del QA, a 1440 de ancho.</summary>
    private static async Task Snap(string name)
    {
        await WaitFrames(0.1);
        Image img = _qa!.GetViewport().GetTexture().GetImage();
        if (img.GetWidth() != 1440)
            img.Resize(1440, (int)Math.Round(img.GetHeight() * 1440.0 / img.GetWidth()), Image.Interpolation.Lanczos);
        string path = System.IO.Path.Combine(_qaDir, name + ".png");
        img.SavePng(path);
        GD.Print("--qa-friendly: captura " + path);
    }

    // Lo que las ayudas de DuoQa leen del pase en vivo.
    private sealed partial class DuoQa
    {
        internal Main main = null!;
        internal SceneTree tree = null!;
        internal string shots = "", role = "", ua = "", ub = "", other = "";

        internal void Log(string text) => GD.Print(text);

        internal T? Current<T>() where T : Control => main.CurrentScreen as T;
    }
}
