using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Godot;
using Alnora.Game.Ui;

namespace Alnora.Game.Online;

/// <summary>
/// La cara del socio. 600x466: una banda arriba con el título y la hoja en la que estás,
/// un talón a la izquierda y a la derecha las hojas de entrar, crear cuenta, verificar el
/// correo y recuperar la contraseña.
///
/// Entrar: usuario o correo y contraseña. Crear cuenta pide correo, usuario y contraseña y
/// después el código de 6 cifras que llega al correo.
/// </summary>
public partial class AuthPanel : Control
{
    public const float W = 600f;
    public const float H = 466f;
    public const float Head = 44f;
    public const float Stub = 120f;

    /// <summary>Usuario: 3 a 20 letras minúsculas, números o guion bajo.</summary>
    private static readonly Regex UserRx = new("^[a-z0-9_]{3,20}$");

    public enum Step
    {
        SignIn, SignUp, Verify, Forgot, Reset
    }

    /// <summary>Entró con el correo verificado: el menú decide a dónde va.</summary>
    public Action Done;

    public Step Current { get; private set; } = Step.SignIn;

    private readonly Dictionary<Step, VBoxContainer> _forms = new();
    private readonly Dictionary<Step, Label> _say = new();
    private readonly Label _stepTitle = UiKit.Label("", 12, MenuParts.BandGold, Fonts.Spaced(Fonts.MonoSemi, 2), align: HorizontalAlignment.Right);

    private bool _busy;
    private string _email = ""; // el del último Run, para Verify y Reset

    static readonly StyleBoxFlat Face = ThemeFactory.Box(Palette.Card, Palette.Ink, 3, 6);
    static readonly StyleBoxFlat ShadowBox = ThemeFactory.Box(Palette.Ink, Palette.Ink, 0, 6);

    // ── 1·SignIn ───────────────────────────────────────────

    readonly LineEdit _inUser = AccountUi.Input("", false, 0, 44);
    readonly LineEdit _inPass = AccountUi.Input("", true, 0, 44);

    // ── 2·SignUp ─────────────────────────────────────────── primero el correo

    readonly LineEdit _upEmail = AccountUi.Input("tu@correo.example", false, 120, 44);
    readonly LineEdit _upUser  = AccountUi.Input("3 a 20: a–z, 0–9 y _", false, 20, 44);
    readonly LineEdit _upPass  = AccountUi.Input("8 caracteres o más", true, 0, 44);
    readonly Label _upUserHint = Hint(), _upPassHint = Hint();
    Button _upGo;

    // ── 3·Verify ───────────────────────────────────────────

    readonly Label _vText = UiKit.Label("", 15, Palette.Ink, font: Fonts.Mono);
    readonly CodeBoxes _vCode = new();

    // ── 4·Forgot / 5·Reset ── el correo, después el código y la contraseña nueva

    readonly LineEdit _fgEmail = AccountUi.Input("tu@correo.example", false, 120, 44);
    readonly Label _rsSent = UiKit.Label("", 13, AccountUi.OkGreen, font: Fonts.MonoSemi);
    readonly CodeBoxes _rsCode = new();
    readonly LineEdit _rsPass = AccountUi.Input("8 caracteres o más", true, 0, 44);
    readonly Label _rsPassHint = Hint();

    private static Label Hint() =>
        UiKit.Label("", 12, Palette.InkSoft, font: Fonts.Mono);

    VBoxContainer Form(Step s)
    {
        VBoxContainer v = UiKit.VBox(11);
        Label say = UiKit.Label("", 13, Palette.Red, font: Fonts.MonoSemi);
        say.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _forms[s] = v;
        _say[s] = say;
        return v;
    }

    /// <summary>Campo y su hint en la misma columna: el hint baja sin mover la fila.</summary>
    static Control Field(string label, LineEdit e, Label hint = null)
    {
        VBoxContainer col = UiKit.VBox(5, AccountUi.Lbl(label), e);
        if (hint != null) col.AddChild(hint);
        return col;
    }

    // ── construye ────────────────────────────────────────

    public AuthPanel()
    {
        CustomMinimumSize = new Vector2(W, H);
        Size = new Vector2(W, H);
        // Without Stop, clicks on the panel's blank areas would reach the controls behind it.
        MouseFilter = MouseFilterEnum.Stop; // el click a una letra no cae por debajo

        // la banda: el título a la izquierda y la hoja en la que estás a la derecha
        var band = UiKit.HBox(8, UiKit.Label("CARNÉ DE SOCIO", 20, Palette.OnInk,
                                           font: Fonts.Spaced(Fonts.Display, 2)),
                              UiKit.Spacer(), _stepTitle);
        band.Position = new Vector2(19, 3);
        band.Size = new Vector2(W - 38, 41);
        // ShrinkCenter centres the title and the step label vertically inside the 41-pixel band.
        foreach (Node n in band.GetChildren()) if (n is Control c) c.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        AddChild(band);

        Label grip = UiKit.Label("tu equipo\nva aquí", 11, Palette.InkSoft, font: Fonts.Mono,
                                 align: HorizontalAlignment.Center);
        grip.Position = new Vector2(3, AuthPanel.Head + 263);
        grip.Size = new Vector2(AuthPanel.Stub, 34);
        AddChild(grip);

        BuildSignIn(); BuildSignUp(); BuildVerify(); BuildForgot(); BuildReset();

        // Every sheet shares one rectangle to the right of the stub: x = 3 + 120 + 22 = 145. Only
        // the current sheet is visible.
        foreach ((Step s, VBoxContainer v) in _forms)
        {
            v.Position = new Vector2(3 + AuthPanel.Stub + 22, 60);
            v.Size = new Vector2(435, 392);
            v.Visible = false;
            AddChild(v);
        }

        // There is no focus while building, because the panel is not in the tree yet.
        ShowStep(Step.SignIn, focus: false);
    }

    void BuildSignIn()
    {
        VBoxContainer v = Form(Step.SignIn);
        v.AddChild(Field("Usuario o correo", _inUser));
        v.AddChild(Field("Contraseña", _inPass));
        _inUser.TextSubmitted += _ => _inPass.GrabFocus();
        _inPass.TextSubmitted += _ => SignIn(); // Enter entra, que es lo que se espera
        v.AddChild(UiKit.HBox(16,
            AccountUi.Red("Entrar › · Enter", SignIn, 20),
            AccountUi.Link("¿Olvidaste tu contraseña?", () => ShowStep(Step.Forgot), 15)));
        v.AddChild(UiKit.HBox(6,
            UiKit.Mono("¿No tienes cuenta?", 13),
            AccountUi.Link("Crear cuenta", () => ShowStep(Step.SignUp), 14),
            UiKit.Mono("· Esc volver", 13)));
        v.AddChild(_say[Step.SignIn]);
    }

    void BuildSignUp()
    {
        VBoxContainer v = Form(Step.SignUp);
        v.AddChild(Field("Correo", _upEmail));
        v.AddChild(Field("Usuario", _upUser, _upUserHint));
        v.AddChild(Field("Contraseña", _upPass, _upPassHint));

        _upUser.TextChanged += t =>
        {
            // User names are forced to lower case as they are typed, because UserRx accepts only
            // a–z. The caret is saved and restored because setting Text moves it.
            string low = t.ToLowerInvariant();
            if (low != t)
            {
                int c = _upUser.CaretColumn;
                _upUser.Text = low;
                _upUser.CaretColumn = c;
            }
            // This runs on every keystroke, including the change made by the Text assignment
            // above.
            CheckSignUp();
        };
        _upEmail.TextChanged += _ => CheckSignUp();
        _upPass.TextChanged += _ => CheckSignUp();
        _upEmail.TextSubmitted += _ => _upUser.GrabFocus();
        _upUser.TextSubmitted += _ => _upPass.GrabFocus();
        _upPass.TextSubmitted += _ => SignUp();

        _upGo = AccountUi.Red("Crear cuenta ›", SignUp, 20);
        v.AddChild(UiKit.HBox(16, _upGo, UiKit.Mono("Enter cuando esté completo", 13)));
        v.AddChild(UiKit.HBox(6,
            UiKit.Mono("¿Ya tienes cuenta?", 13),
            AccountUi.Link("Entrar", () => ShowStep(Step.SignIn), 14)));
        v.AddChild(_say[Step.SignUp]);

        // This sets the hints and disables "Crear cuenta ›" before anything is typed.
        CheckSignUp();
    }

    void BuildVerify()
    {
        VBoxContainer v = Form(Step.Verify);
        _vText.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        v.AddChild(_vText);
        _vCode.Submitted = Verify; // el último cuadro entra solo
        v.AddChild(_vCode);
        v.AddChild(_say[Step.Verify]);
        v.AddChild(UiKit.HBox(16,
            AccountUi.Red("Verificar › · Enter", Verify, 20),
            AccountUi.Link("Reenviar código", Resend, 15)));
        v.AddChild(UiKit.Mono("Sin verificar, la cuenta solo sirve para verificarla.", 13));
        v.AddChild(UiKit.HBox(6,
            UiKit.Mono("¿Otra cuenta?", 13),
            AccountUi.Link("Salir de esta", UseAnother, 14)));
    }

    void BuildForgot()
    {
        VBoxContainer v = Form(Step.Forgot);
        Label say = UiKit.Label(
            "Escribe el correo de tu cuenta: te mandamos un código de 6 cifras para poner una contraseña nueva.",
            15, Palette.Ink, font: Fonts.Mono);
        say.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        v.AddChild(say);
        v.AddChild(Field("Correo", _fgEmail));
        _fgEmail.TextSubmitted += _ => Forgot();
        v.AddChild(UiKit.HBox(16, AccountUi.Red("Enviar código › · Enter", () => Forgot(), 20)));
        v.AddChild(UiKit.HBox(6,
            AccountUi.Link("‹ Volver a Entrar", () => ShowStep(Step.SignIn), 14),
            UiKit.Mono("· Esc", 13)));
        v.AddChild(_say[Step.Forgot]);
    }

    void BuildReset()
    {
        VBoxContainer v = Form(Step.Reset);
        v.AddChild(UiKit.HBox(10, _rsSent, AccountUi.Link("Reenviar código", () => Forgot(resend: true), 13)));
        v.AddChild(AccountUi.Lbl("2 · Código"));
        _rsCode.Submitted = () => _rsPass.GrabFocus();
        v.AddChild(_rsCode);
        v.AddChild(Field("Contraseña nueva", _rsPass, _rsPassHint));
        _rsPass.TextChanged += _ => PassHint(_rsPass.Text, _rsPassHint);
        _rsPass.TextSubmitted += _ => Reset();
        v.AddChild(UiKit.HBox(16, AccountUi.Red("Guardar y entrar › · Enter", Reset, 20)));
        v.AddChild(_say[Step.Reset]);
        PassHint("", _rsPassHint); // "8 caracteres o más" cuando se abre, no en blanco
    }

    static string TitleOf(Step s) => s switch
    {
        Step.SignIn => "ENTRAR",
        Step.SignUp => "CREAR CUENTA",
        Step.Verify => "VERIFICA TU CORREO",
        _ => "RECUPERAR CONTRASEÑA"
    };

    // ── navegación ───────────────────────────────────────

    /// <summary>Muestra una hoja y, si <paramref name="focus"/>, pone el foco en su primer
    /// cuadro vacío.</summary>
    public void ShowStep(Step s, bool focus = true)
    {
        Current = s;
        foreach ((Step k, VBoxContainer v) in _forms) v.Visible = k == s;
        _stepTitle.Text = TitleOf(s);
        // Each step change clears that sheet's message. Messages from other sheets stay but are
        // hidden.
        _say[s].Text = "";

        if (s == Step.Verify)
        {
            // The address of the last Run wins. After a restored session there is none, so the
            // profile's address is used, or a generic text if that is empty too.
            string to = _email.Length > 0 ? _email : OnlineClient.Profile?.Email ?? "";
            _vText.Text = to.Length > 0
                ? $"Te mandamos un código de 6 cifras a {AccountUi.Mask(to)}. Vale 15 minutos."
                : "Te mandamos un código de 6 cifras a tu correo. Vale 15 minutos.";
            // Every entry to Verify starts with empty boxes, including reopening the panel.
            _vCode.Clear();
        }
        // The address is copied only if the Forgot field is empty and the sign-in text contains
        // '@', so a user name is never copied and nothing typed is overwritten.
        if (s == Step.Forgot && _fgEmail.Text.Length == 0 && _inUser.Text.Contains('@'))
            _fgEmail.Text = _inUser.Text; // quien entró con el correo no lo escribe dos veces

        // The focus is deferred to after this frame's visibility changes. FocusFirst checks
        // visibility again because the panel may be hidden by then.
        if (focus) Callable.From(FocusFirst).CallDeferred();
    }

    /// <summary>El primer cuadro vacío de la hoja. Solo si el panel está de verdad en pantalla:
    /// el diferido vive en el SceneTree, no en el árbol del panel.</summary>
    public void FocusFirst()
    {
        if (!IsVisibleInTree()) return;
        LineEdit e = Current switch
        {
            Step.SignIn => _inUser.Text.Length == 0 ? _inUser : _inPass,
            Step.SignUp => _upEmail.Text.Length == 0 ? _upEmail : _upUser.Text.Length == 0 ? _upUser : _upPass,
            Step.Verify => _vCode.Edit,
            Step.Forgot => _fgEmail,
            _ => _rsCode.Complete ? _rsPass : _rsCode.Edit,
        };
        e.GrabFocus();
    }

    /// <summary>Esc: de Crear cuenta o de recuperar la contraseña vuelve a Entrar. Si no hay
    /// hacia dónde, el Esc es de quien lo abrió. Devuelve si lo gastó.</summary>
    public bool Back()
    {
        // Verify and SignIn return false, so Esc falls through to whoever opened the panel.
        if (Current == Step.SignUp
            || Current is Step.Forgot or Step.Reset) { ShowStep(Step.SignIn); return true; }
        return false;
    }

    /// <summary>El menú lo abre: si la sesión restaurada está a medio verificar, se abre en
    /// Código; si no, en la hoja en la que estaba (de Código pasa a Entrar).</summary>
    public void Open()
    {
        // A restored session that is half verified always opens on Verify. Verify is never
        // reopened without one; it falls back to SignIn.
        if (OnlineClient.SignedIn && !OnlineClient.EmailVerified) ShowStep(Step.Verify);
        else if (Current == Step.Verify) ShowStep(Step.SignIn);
        else ShowStep(Current);
    }

    // ── validación ───────────────────────────────────────

    private void Say(string text, bool error = true)
    {
        Label l = _say[Current];
        l.Text = text;
        l.AddThemeColorOverride("font_color", error ? Palette.Red : AccountUi.OkGreen);
    }

    /// <summary>Bajo cada campo, mientras se escribe, qué es y qué le falta; «Crear cuenta ›»
    /// solo se activa con todo completo.</summary>
    void CheckSignUp()
    {
        string u = _upUser.Text;
        // Three states: empty is neutral, a match is ready, and otherwise the hint says how many
        // characters are missing when the name is under 3, or which characters are allowed. For
        // "ab" it shows "Faltan 1".
        if (u.Length == 0) SetHint(_upUserHint, "3 a 20: a–z, 0–9 y _ · no cambia nunca", null);
        else if (UserRx.IsMatch(u)) SetHint(_upUserHint, "✓ 3 a 20: a–z, 0–9 y _ · no cambia nunca", true);
        else SetHint(_upUserHint, u.Length < 3 ? $"Faltan {3 - u.Length} · 3 a 20: a–z, 0–9 y _"
                                               : "Solo a–z, 0–9 y _ (sin espacios ni tildes)", false);
        PassHint(_upPass.Text, _upPassHint);
        // The button only mirrors SignUpComplete. SignUp checks it again, because Enter in the
        // password field bypasses the disabled button.
        _upGo.Disabled = !SignUpComplete();
    }

    bool SignUpComplete() => EmailOk(_upEmail.Text) && UserRx.IsMatch(_upUser.Text) && _upPass.Text.Length >= 8;

    static bool EmailOk(string e)
    {
        e = e.Trim(); int at = e.IndexOf('@');
        return at > 0 && e.IndexOf('.', at) > at + 1 && !e.EndsWith('.');
    }

    static void PassHint(string p, Label hint)
    {
        // The password length is counted in UTF-16 chars, with no trim. For "pelot" it shows
        // "faltan 3".
        if (p.Length == 0) SetHint(hint, "8 caracteres o más", null);
        else if (p.Length < 8) SetHint(hint, $"8 caracteres o más · faltan {8 - p.Length}", false);
        else SetHint(hint, $"✓ {p.Length} caracteres", true);
    }

    /// <summary>null = neutro (aún no se ha escrito), true = listo, false = falta.</summary>
    static void SetHint(Label l, string text, bool? ok)
    {
        l.Text = text;
        // null means neutral grey, true means green, false means red. The semi-bold font marks any
        // decided state.
        l.AddThemeColorOverride("font_color", ok == null ? Palette.InkSoft : ok.Value ? AccountUi.OkGreen : Palette.Red);
        l.AddThemeFontOverride("font", ok == null ? Fonts.Mono : Fonts.MonoSemi);
    }

    // ── operaciones ──────────────────────────────────────

    private async void Run(Func<Task> call, string working)
    {
        // Only one server call runs at a time. A second submit (Enter plus a click, or the code
        // boxes auto-submitting while the button is pressed) is dropped silently, not queued.
        // _busy is cleared in finally, so a failed call never leaves the panel stuck.
        if (_busy) return;
        _busy = true;
        Say(working, error: false);
        // Say(error: false) paints the text green. This override turns the "working…" message
        // grey, so green stays reserved for a finished success.
        _say[Current].AddThemeColorOverride("font_color", Palette.InkSoft);
        // Only OnlineError becomes a message on the current sheet. Any other exception escapes
        // this async void method. The IsInsideTree check skips writing to labels of a panel that
        // has already left the scene.
        try { await call(); }
        catch (OnlineError e) { if (IsInsideTree()) Say(e.Message); }
        finally { _busy = false; }
    }

    /// <summary>Entró un socio: a verificar si su correo no lo está (una cuenta de antes de
    /// esto, o un Register que no llegara a mandarlo), y al menú si sí.</summary>
    private void AfterSignIn()
    {
        // The server reply can arrive after the scene has closed. Showing a step or invoking Done
        // on a detached panel would act on a menu that is gone.
        if (!IsInsideTree()) return; // la escena se cerró mientras respondía el servidor
        // An unverified account never reaches Done. It always goes to Verify, taking the profile's
        // address when there is one and keeping the last typed one otherwise.
        if (!OnlineClient.EmailVerified) { _email = OnlineClient.Profile?.Email ?? _email; ShowStep(Step.Verify); return; }
        // Passwords are cleared only on the way out to Done. On the Verify path they are kept.
        _inPass.Text = ""; _upPass.Text = ""; _rsPass.Text = ""; // cerrado, no escrito: que se vaya lo que había dentro
        Done?.Invoke();
    }

    private void SignIn()
    {
        // The user name is trimmed but the password is not, so spaces in a password count.
        string u = _inUser.Text.Trim(), p = _inPass.Text;
        // An empty field only moves the focus there, with no message.
        if (u.Length == 0) { _inUser.GrabFocus(); return; }
        if (p.Length == 0) { _inPass.GrabFocus(); return; }
        Run(async () =>
        {
            await OnlineClient.Login(u, p);
            AfterSignIn();
        }, "Entrando…");
    }

    private void SignUp()
    {
        if (!SignUpComplete())
        {
            Say(!EmailOk(_upEmail.Text) ? "Escribe un correo válido."
                : !UserRx.IsMatch(_upUser.Text) ? "El usuario: de 3 a 20 letras a–z, números o _."
                : "La contraseña: 8 caracteres o más.");
            FocusFirstBad();
            return;
        }

        string email = _upEmail.Text.Trim(), user = _upUser.Text, pass = _upPass.Text;
        Run(async () =>
        {
            // When Register returns, the account exists even if it is not verified yet. The user
            // name is copied to the sign-in sheet so that "Salir de esta" followed by signing in
            // again does not ask for it twice.
            await OnlineClient.Register(email, user, pass); // ya respondió: la cuenta existe
            // _email is set only after the call succeeds. A failed register leaves the previous
            // address for Verify and Reset.
            _email = email;
            _inUser.Text = user;
            AfterSignIn();
        }, "Creando la cuenta…");
    }

    void FocusFirstBad()
    {
        if (!EmailOk(_upEmail.Text)) _upEmail.GrabFocus();
        else if (!UserRx.IsMatch(_upUser.Text)) _upUser.GrabFocus();
        else _upPass.GrabFocus();
    }

    private void Verify()
    {
        // Enter or the button with an incomplete code gives a message. Auto-submit from the boxes
        // fires only when the last box is filled.
        if (!_vCode.Complete) { Say("Escribe las 6 cifras del código."); _vCode.Edit.GrabFocus(); return; }
        string code = _vCode.Code;
        Run(async () =>
        {
            try { await OnlineClient.Verify(code); }
            catch (OnlineError) { _vCode.Bad = true; _vCode.Edit.Text = ""; _vCode.Bad = true; throw; }
            AfterSignIn();
        }, "Comprobando…");
    }

    private void Resend() => Run(async () =>
    {
        await OnlineClient.ResendCode();
        string to = _email.Length > 0 ? _email : OnlineClient.Profile?.Email ?? "";
        Say(to.Length > 0 ? $"Código nuevo enviado a {AccountUi.Mask(to)}." : "Código nuevo enviado.", error: false);
        _vCode.Clear();
        _vCode.Edit.GrabFocus();
    }, "Enviando…");

    /// <summary>Cierra la sesión a medio verificar para entrar con otra cuenta.</summary>
    private void UseAnother() => Run(async () =>
    {
        await OnlineClient.Logout();
        _email = "";
        ShowStep(Step.SignIn);
    }, "Saliendo…");

    private void Forgot(bool resend = false)
    {
        // A resend reuses the address that already got a code, not whatever is now in the Forgot
        // field. If that address is not valid, nothing is said, because the Reset sheet has no
        // email field to point at.
        string email = (resend ? _email : _fgEmail.Text).Trim();
        if (!EmailOk(email)) { if (!resend) { Say("Escribe el correo de tu cuenta."); _fgEmail.GrabFocus(); } return; }
        Run(async () =>
        {
            await OnlineClient.Forgot(email);
            // The Reset call sends _email, so it must match the address the code was sent to.
            _email = email;
            _rsSent.Text = "✓ 1 · Código enviado a " + AccountUi.Mask(email);
            // The first send opens Reset with empty code and password. A resend while already on
            // Reset only clears the code and keeps the new password typed so far.
            if (Current != Step.Reset) { _rsCode.Clear(); _rsPass.Text = ""; ShowStep(Step.Reset); }
            else { Say("Código nuevo enviado.", error: false); _rsCode.Clear(); _rsCode.Edit.GrabFocus(); }
        }, "Enviando…");
    }

    private void Reset()
    {
        // The code is checked before the password, which matches the order of the sheet.
        if (!_rsCode.Complete) { Say("Escribe las 6 cifras del código."); _rsCode.Edit.GrabFocus(); return; }
        if (_rsPass.Text.Length < 8) { Say("La contraseña nueva: 8 caracteres o más."); _rsPass.GrabFocus(); return; }
        string code = _rsCode.Code, pass = _rsPass.Text;
        Run(async () =>
        {
            // A wrong code or a rejected password marks the code boxes bad and rethrows, so Run
            // still shows the server's message.
            try { await OnlineClient.Reset(_email, code, pass); }
            catch (OnlineError) { _rsCode.Bad = true; throw; }
            // A successful reset leaves a signed-in session, so AfterSignIn decides between Verify
            // and Done.
            AfterSignIn(); // ya hay sesión
        }, "Guardando…");
    }

    public override void _Draw()
    {
        // la sombra y la cara
        DrawStyleBox(ShadowBox, new Rect2(new Vector2(5, 5), Size));
        DrawStyleBox(Face, new Rect2(Vector2.Zero, Size));

        // la banda de arriba
        DrawRect(new Rect2(3, 3, 594, 41), Palette.Ink);

        // el talón de la izquierda y su línea de corte
        DrawRect(new Rect2(3, AuthPanel.Head, AuthPanel.Stub, H - AuthPanel.Head - 3), Palette.PaperDark);
        // The cut line sits at x = 124: the stub's left edge 3, plus Stub 120, plus 1.
        DrawDashedLine(new Vector2(124, AuthPanel.Head), new Vector2(124, H - 3),
            new Color(Palette.Ink, 0.4f), 2, 6);

        // la casilla del talón
        float cx = 26, cy = AuthPanel.Head + 155;
        Color caja = new(Palette.Ink, 0.45f);
        DrawDashedLine(new Vector2(cx, cy), new Vector2(cx + 74, cy), caja, 2, 6);
        DrawDashedLine(new Vector2(cx + 74, cy), new Vector2(cx + 74, cy + 88), caja, 2, 6);
        DrawDashedLine(new Vector2(cx + 74, cy + 88), new Vector2(cx, cy + 88), caja, 2, 6);
        DrawDashedLine(new Vector2(cx, cy + 88), new Vector2(cx, cy), caja, 2, 6);
    }

    // ── QA ───────────────────────────────────────────────

    /// <summary>Rellena su hoja y la manda, como si alguien la hubiera mandado. El servidor
    /// responde de verdad.</summary>
    internal void QaRun(Step s, string a = "", string b = "", string c = "")
    {
        // The sheet is switched without moving the focus, so automated runs do not depend on the
        // deferred FocusFirst.
        if (Current != s) ShowStep(s, focus: false);
        switch (s)
        {
            case Step.SignIn:
                _inUser.Text = a; _inPass.Text = b; SignIn(); break;
            case Step.SignUp:
                // CheckSignUp updates the hints and the button before SignUp validates, as typing
                // would have done.
                _upEmail.Text = a; _upUser.Text = b; _upPass.Text = c; CheckSignUp(); SignUp(); break;
            case Step.Verify:
                // Special values of a choose the Verify sheet's other actions instead of a code.
                if (a == "resend") { Resend(); break; }
                if (a == "otra") { UseAnother(); break; }
                _vCode.Set(a); Verify(); break;
            case Step.Forgot:
                _fgEmail.Text = a; Forgot(); break;
            case Step.Reset:
                _rsCode.Set(a); _rsPass.Text = b; Reset(); break;
        }
    }

    internal string QaSay => _say[Current].Text;
    internal bool QaBusy => _busy;

    internal void QaState(Step s)
    {
        // ShowStep clears the message first; a case may then set its own, after filling the
        // fields.
        ShowStep(s, focus: false);
        switch (s)
        {
            default: break;
            case Step.SignIn: _inUser.Text = "socio_demo"; _inPass.Text = "contraseña"; _inPass.GrabFocus(); _inPass.CaretColumn = 10; break;
            case Step.SignUp: _upEmail.Text = "socio@correo.example"; _upUser.Text = "socio_demo"; _upPass.Text = "pelot"; CheckSignUp(); _upPass.GrabFocus(); _upPass.CaretColumn = 5; break;
            case Step.Verify: _email = "socio@correo.example"; ShowStep(Step.Verify, focus: false); _vCode.Set("4810"); _vCode.Edit.GrabFocus(); Say("Código incorrecto. Te quedan 3 intentos."); break;
            case Step.Forgot: _fgEmail.Text = "socio@correo.example"; _fgEmail.GrabFocus(); _fgEmail.CaretColumn = 16; break;
            case Step.Reset: _email = "socio@correo.example"; _rsSent.Text = "✓ 1 · Código enviado a " + AccountUi.Mask(_email); _rsCode.Set("277509"); _rsPass.Text = "pelota2026"; PassHint(_rsPass.Text, _rsPassHint); _rsPass.GrabFocus(); _rsPass.CaretColumn = 10; break;
        }
    }
}
