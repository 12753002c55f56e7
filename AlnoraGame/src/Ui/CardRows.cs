/*
 * Keeps an ordered list of row panels, each paired with a card target and an alternate-stripe
 * flag, plus the index of the highlighted row. Add registers a row with its plain style. Key turns
 * Up and Down into Pick calls and Enter into opening the highlighted row's target. Pick is the one
 * place the index changes: it repaints the old row, paints the new one and scrolls the nearest
 * ScrollContainer ancestor to it.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace Alnora.Game.Ui;

// Filas de tarjetas navegables con el teclado: arriba y abajo eligen la fila,
// Enter abre la tarjeta elegida.
public sealed class CardRows
{
    readonly List<(PanelContainer Row, CardRef Target, bool Alt)> _rows = [];
    /// <summary>
    /// -1 means nothing is highlighted, so Enter is ignored until a row is picked.
    /// </summary>
    int _at = -1;

    public int Count => _rows.Count;
    public int At => _at;

    public void Add(PanelContainer row, CardRef target, bool alt = false)
    {
        _rows.Add((row, target, alt));
        row.AddThemeStyleboxOverride("panel", Box(alt, false));
    }

    public static StyleBoxFlat Box(bool alt, bool chosen)
    {
        var box = Ledger.RowBox(false, 10, chosen);
        // Chosen wins over alt, so a highlighted alt row looks the same as any highlighted row.
        if (!alt || chosen)
        {
            return box;
        }
        return ThemeFactory.BoxCached(Palette.RowAlt, Ledger.RuleInk, 0, 0, 10, 0, 0);
    }

    public bool Key(InputEventKey k)
    {
        if (_rows.Count == 0)
        {
            return false;
        }
        switch (k.Keycode)
        {
            case Godot.Key.Enter:
            case Godot.Key.KpEnter:
                // The Echo check makes a held Enter open the card once rather than on every key
                // repeat.
                if (!k.Echo && _at >= 0)
                {
                    CardOpen.Open(_rows[_at].Target);
                    return true;
                }
                return false;
            case Godot.Key.Up:
                // With nothing picked, Up gives Max(0, -2) = 0 and Down gives Min(n - 1, 0) = 0,
                // so the first press of either key selects row 0.
                Pick(Math.Max(0, _at - 1));
                return true;
            case Godot.Key.Down:
                Pick(Math.Min(_rows.Count - 1, _at + 1));
                return true;
        }
        return false;
    }

    public void Pick(int i)
    {
        if (i == _at || i < 0 || i >= _rows.Count)
        {
            return;
        }
        // The previous row gets its plain style back first, so just one row shows as highlighted.
        if (_at >= 0)
        {
            _rows[_at].Row.AddThemeStyleboxOverride("panel", Box(_rows[_at].Alt, false));
        }
        _at = i;
        _rows[i].Row.AddThemeStyleboxOverride("panel", Box(_rows[i].Alt, true));
        // la fila elegida se desplaza a la vista en el primer scroll que la contiene
        for (var n = _rows[i].Row.GetParent(); n != null; n = n.GetParent())
        {
            if (n is ScrollContainer scroll)
            {
                scroll.EnsureControlVisible(_rows[i].Row);
                return;
            }
        }
    }
}
