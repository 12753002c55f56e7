/*
 * Paints one stadium board onto a layer, using the board's position from the park geometry and a
 * rotation taken from its spec. The order is: the sun shadow, then a base or legs, the frame and
 * face, and the title band. After that come the line score for nine innings with its C and H
 * columns, the footer with batter and outs, the emblems, the league wordmark, and the figures on
 * top. Every size is a multiple of k. Colours fade toward fixed greys as _wear grows. The live
 * score comes from shared fields (_boardInning, _lineA/_lineH, _rA, _boardOuts and others). The
 * footer geometry is written into per-slot _spd arrays so that _spd can redraw over it.
 */
using System;
using System.Linq;
using Godot;
using Alnora.Game.Ui;
using static Alnora.Game.Duel.DuelArt;

namespace Alnora.Game.Duel;

public partial class Ballpark
{
	// ---------------------------------------------------- estadio trasero
	private void PaintBoard(Layer l, ParkGeometry g, BoardSpec spec, int slot, float k, Vector2 sun)
	{
		// b is the base height in spec units, or 0 when the spec has no base; that zero later
		// selects the legs branch instead of the base branch.
		float sc = spec.Angle, b = spec.Base?.H ?? 0;
		// tx is the translation used by every DrawSetTransform below; all drawing after it is done
		// in board-local coordinates centred on the board.
		Vector2 c = BoardPos(g, spec), tx = B(c.X, c.Y);
		bool sb = spec.Kind == BoardKind.Video, mec = spec.Kind == BoardKind.Mechanical;
		// sb=pantalla de vídeo, mec=marcador mecánico
		float W = spec.W * k, H = spec.H * k, rd = 1.6f * k;
		Rect2 board = new(-W / 2, -H / 2, W, H);
		float ang = Mathf.DegToRad(sc);

		Color frame = spec.Frame.Lerp(Color.FromHtml("#6e665a"), 0.3f * _wear);
		Color legs = spec.Legs.Lerp(Color.FromHtml("#6e665a"), 0.3f * _wear);
		Color face = spec.Face;
		// Digit colour: video screens and mechanical boards use fixed colours; other boards use
		// spec.Lamp, or a default when Lamp is null.
		Color led = sb ? Color.FromHtml("#f4f1e6") : mec ? Color.FromHtml("#1a1a1a") : spec.Lamp ?? Color.FromHtml("#ffb43c");
		// Halo colour for the lit digits, drawn slightly more opaque when _hour is Noche.
		Color ledC = new(led, _hour == Hour.Noche ? 0.45f : 0.35f);

		float baseH = b * k;

		// sombra del sol: tablero y base o patas
		if (sun != Vector2.Zero)
		{
			// The shadow pass reuses the same local shapes, shifted by 1.4 times the sun vector
			// and rotated like the board.
			l.DrawSetTransform(tx + sun * 1.4f, ang, Vector2.One);
			l.DrawRect(board, new Color(0, 0, 0, 0.28f));
			if (baseH > 0)
				l.DrawRect(new Rect2(-W * 0.48f, H / 2, W * 0.96f, baseH), new Color(0, 0, 0, 0.24f));
			else // sin base: sombra de las patas
			{
				// The shadow legs are short when spec.R is set and otherwise reach 0.9 of the
				// board height.
				float drop = spec.R is not null ? rd * 0.7f : H * 0.9f;
				l.DrawRect(new Rect2(-W * 0.32f, H / 2, W * 0.1f, drop), new Color(0, 0, 0, 0.35f));
				l.DrawRect(new Rect2(W * 0.26f, H / 2, W * 0.1f, drop), new Color(0, 0, 0, 0.35f));
			}
		}

		l.DrawSetTransform(tx, ang, Vector2.One);
		// la base del layout cuelga la cara hasta el suelo
		if (baseH > 0)
			{
				var bs = spec.Base!;
				Color bc = Color.FromHtml(bs.Col).Lerp(Color.FromHtml("#8c8a80"), 0.18f * _wear);
				// The base rectangle is 96% of the board width and starts 0.2*k above the board's
				// bottom edge, so the two overlap.
				Rect2 B2 = new(-W * 0.48f, H / 2 - 0.2f * k, W * 0.96f, baseH);
				bool colo = bs.Kind == "colonnade";
				if (bs.Wings)
				{ // pilones triangulares a los lados
					// Each wing spans the base height and is at most 90% of baseH or a quarter of
					// W wide; s = -1 mirrors it onto the left edge and s = 1 onto the right.
					float wo = Mathf.Min(baseH * 0.9f, W * 0.25f);
					for (int s = -1; s <= 1; s += 2)
					{
						float e = s < 0 ? B2.Position.X : B2.End.X;
						l.DrawColoredPolygon(Tri(new(e, B2.Position.Y + 0.3f * k), new(e + s * wo, B2.End.Y), new(e, B2.End.Y)), bc.Darkened(0.35f));
						l.DrawLine(new(e, B2.Position.Y + 0.3f * k), new Vector2(e + s * wo, B2.End.Y), bc.Lightened(0.12f), Mathf.Max(1, 0.25f * k));
					}
				}
				// A colonnade draws no solid body; its shaded band and columns replace it, and it
				// also skips the dark foot strip further down.
				if (!colo)
					l.DrawRect(B2, bc);
				if (colo) // columnata: cuerpo sombreado + columnas
				{
					// The column count is clamped to 1..16, with 5 as the default. The loop draws
					// cn + 1 columns spaced (width - colW) / cn apart, so the first sits flush left
					// and the last flush right.
					int cn = Mathf.Clamp(bs.N ?? 5, 1, 16);
					float colW = Mathf.Max(0.7f * k, B2.Size.X * 0.035f), cap = Mathf.Min(1.4f * k, B2.Size.Y * 0.25f);
					l.DrawRect(new Rect2(B2.Position.X, B2.Position.Y + cap, B2.Size.X, B2.Size.Y - cap), new Color(FigPainter.Ink, 0.16f));
					for (int i = 0; i <= cn; i++)
					{
						float px = B2.Position.X + i * (B2.Size.X - colW) / cn;
						l.DrawRect(new Rect2(px, B2.Position.Y, colW, B2.Size.Y), bc);
						l.DrawRect(new Rect2(px + colW * 0.34f, B2.Position.Y + cap, colW * 0.32f, B2.Size.Y - cap), bc.Darkened(0.2f));
					}
					l.DrawRect(new Rect2(B2.Position.X, B2.Position.Y, B2.Size.X, cap), bc);
					l.DrawRect(new Rect2(B2.Position.X, B2.Position.Y + cap - 0.2f * k, B2.Size.X, 0.2f * k), bc.Darkened(0.25f));
				}
				else if (bs.Kind == "fins")
				{ // cinturón de aletas verticales delante del cuerpo
					// Col2 is used only when it is non-empty and a valid HTML colour; otherwise a
					// fixed default is used.
					Color fc = Color.FromHtml(bs.Col2 is {Length: > 0} c2 && Color.HtmlIsValid(c2) ? c2 : "#c9ccCF")
						.Lerp(Color.FromHtml("#8c8a80"), 0.15f * _wear);
					float fw = 1.6f * k, f0 = 0.38f * k;
					// Fins repeat every 1.6*k, and each one has a darker strip on its right; the
					// loop stops one fin width short of the right edge.
					for (float x = B2.Position.X + fw * 0.5f; x < B2.End.X - f0; x += fw)
					{
						l.DrawRect(new Rect2(x, B2.Position.Y + 0.3f * k, f0, B2.Size.Y - 1.1f * k), fc);
						l.DrawRect(new Rect2(x + f0, B2.Position.Y + 0.3f * k, f0 * 0.35f, B2.Size.Y - 1.1f * k), fc.Darkened(0.35f));
					}
				}
				if (bs.Kind == "breeze")
				{ // celosía: huecos redondos
					float pit = 0.4f * k * 1.5f, rr = pit * 0.28f; Color hl = bc.Darkened(0.55f);
					// Holes sit on a 0.6*k grid with radius 0.168*k; rows stop 0.7*k above the
					// bottom, where the dark foot strip is drawn.
					for (float yy = B2.Position.Y + pit / 2; yy < B2.End.Y - 0.7f * k; yy += pit)
						for (float xx = B2.Position.X + pit / 2; xx < B2.End.X; xx += pit)
							l.DrawCircle(new Vector2(xx, yy), rr, hl);
				}
				else if (bs.Kind == "brick") // aparejo de soga y tizón (ladrillo caravista)
				{
					float rh = 0.3f * k * 1.5f, unit = 0.9f * k * 1.5f; Color m = bc.Lightened(0.25f);
					int i = 0;
					// Each course is 0.45*k high. Odd courses shift their head joints by half a
					// unit to stagger the bond, and the last joint is clipped to the base bottom.
					for (float y = B2.Position.Y; y < B2.End.Y; y += rh, i++)
					{
						l.DrawRect(new Rect2(B2.Position.X, y, B2.Size.X, Mathf.Max(1, 0.15f * k)), m);
						for (float x = B2.Position.X + (i % 2) * unit / 2; x < B2.End.X; x += unit)
							l.DrawRect(new Rect2(x, y, Mathf.Max(1, 0.15f * k), Mathf.Min(rh, B2.End.Y - y)), m);
					}
				}
				if (!colo) l.DrawRect(new Rect2(B2.Position.X, B2.End.Y - 0.7f * k, B2.Size.X, 0.7f * k), bc.Darkened(0.3f));
				// A null or "block" kind gets vertical joints every 4.8*k, starting 2.4*k in from
				// the left.
				if (bs.Kind is null or "block")
					for (float x = B2.Position.X + 2.4f * k; x < B2.End.X - k; x += 4.8f * k)
						l.DrawRect(new Rect2(x, B2.Position.Y, 0.16f * k, B2.Size.Y), bc.Darkened(0.12f));
				if (bs.Gate) // reja de entrada
				{
					// The gate is centred and sits on the base bottom; it is at most 8*k wide or
					// 35% of the base width, and 78% of the base height.
					float gw = Mathf.Min(8 * k, B2.Size.X * 0.35f), gh = B2.Size.Y * 0.78f;
					var gate = new Rect2(-gw / 2, B2.End.Y - gh, gw, gh);
					l.DrawRect(gate, new Color(0.13f, 0.15f, 0.14f));
					for (float x = gate.Position.X + 0.5f * k; x < gate.End.X; x += 0.7f * k)
						l.DrawLine(new(x, gate.Position.Y), new(x, gate.End.Y), bc.Lightened(0.2f), Mathf.Max(1, 0.12f * k));
					l.DrawRect(gate, bc.Darkened(0.4f), false, Mathf.Max(1, 0.2f * k));
				}
			}
		else
		{ // sin base: patas y travesaño
			// Legs and crossbar hang from the board bottom; legs are 0.7*rd long when spec.R is
			// set, else 2.2*rd.
			float lh = rd * (spec.R is not null ? 0.7f : 2.2f);
			l.DrawRect(new Rect2(-W * 0.32f, H / 2, W * 0.1f, lh), legs.Darkened(0.25f));
			l.DrawRect(new Rect2(W * 0.26f, H / 2, W * 0.1f, lh), legs.Darkened(0.25f));
			l.DrawRect(new(-W / 2 + W * 0.04f, H / 2 + rd * 0.2f, W * 0.92f, rd * 0.7f), new Color(0.32f, 0.33f, 0.35f));
			for (float x = -W / 2 + W * 0.15f; x < W / 2 - W * 0.15f; x += 0.9f * k)
				l.DrawRect(new Rect2(x, H / 2 + rd * 0.2f, 0.12f * k, rd * 0.7f), new Color(0.2f, 0.21f, 0.23f));
		}
		// marco con su sombra
		l.DrawRect(new Rect2(board.Position + new Vector2(0, rd * 0.2f), board.Size), frame.Darkened(0.45f));
		l.DrawRect(board, frame);
		// Either a footer or a subtitle reserves a band of 12% of the board height under the face.
		bool banner = !string.IsNullOrEmpty(spec.Footer) || !string.IsNullOrEmpty(spec.Sub);
		float pad = 0.9f * k, fH = banner ? H * 0.12f : 0f;
		// inner is the face area: the board inset by pad on all sides, and by fH more at the
		// bottom.
		Rect2 inner = new(board.Position + new Vector2(pad, pad), board.Size - new Vector2(pad * 2, pad * 2 + fH));
		if (spec.Panels is { } lrt)
		{ // paneles a los lados, dentro del marco
			// Panel width is clamped to 15%–30% of W. Side "right" draws only the right panel,
			// "left" only the left one, and any other value draws both.
			float lw = Mathf.Clamp(lrt.W, 0.15f, 0.3f) * W;
			bool pl = lrt.Side != "right", pr = lrt.Side != "left";
			Color pc = Color.FromHtml(lrt.Col).Lerp(Color.FromHtml("#6e665a"), 0.2f * _wear);
			Rect2 lp = new(-W / 2, -H / 2, lw, H);
			Rect2 rp = new(W / 2 - lw, -H / 2, lw, H);
			if (pl)
			{
				l.DrawRect(lp, pc);
				PanelKind(l, g, lrt, lrt.Left, lp.Grow(-pad * 0.35f));
			}
			if (pr)
			{
				l.DrawRect(rp, pc);
				PanelKind(l, g, lrt, lrt.Right, rp.Grow(-pad * 0.35f));
			}
			// After the panels are drawn, the face is narrowed to leave 0.4*pad of frame between
			// it and each panel.
			float x0 = pl ? -W / 2 + lw + pad * 0.4f : inner.Position.X;
			float x1 = pr ? W / 2 - lw - pad * 0.4f : inner.End.X;
			inner = new(x0, inner.Position.Y, x1 - x0, inner.Size.Y);
		}
		l.DrawRect(inner, face);
		if (sb) // líneas de barrido de la pantalla
			for (float sy = inner.Position.Y; sy < inner.End.Y; sy += 0.5f * k)
				l.DrawLine(new(inner.Position.X, sy), new(inner.End.X, sy), new Color(1, 1, 1, 0.025f), 1f);
		if (spec.Stripe is { } stp)
		{ // liga (ALNORA): listón del color de la liga en los extremos de la cara
			Color sc2 = stp;
			for (int side = 0; side < 2; side++)
			{
				// Each league stripe takes 8% of the face width at one end. It is built from
				// slanted quads stepping down every 1.6*k, and their y is clamped to the face
				// bottom.
				float x0 = side == 0 ? inner.Position.X : inner.End.X - inner.Size.X * 0.08f;
				float wd = inner.Size.X * 0.08f;
				for (float y = inner.Position.Y; y < inner.End.Y; y += 1.6f * k)
					l.DrawColoredPolygon(new[]
					{
						new Vector2(x0, y + 0.7f * k),
						new Vector2(x0 + wd, y),
						new Vector2(x0 + wd, y + 0.7f * k),
						new Vector2(x0, y + 1.6f * k)
					}.Select(v => new Vector2(v.X, Mathf.Min(v.Y, inner.End.Y))).ToArray(), sc2);
			}
		}
		// The seed depends only on the profile abbreviation and on whether slot is 0, so each
		// redraw places the same stains in the same spots while the two boards differ.
		var rng = new Random(StableHash(slot == 0 ? g.Profile.Abbr : g.Profile.Abbr + "#2") & 0xFFFF);
		// Stain count scales with wear, for example _wear 0.5 gives (int)4 stains; video screens
		// get none.
		if (!sb)
			for (int i = 0; i < (int)(8 * _wear); i++)
				l.DrawRect(new Rect2(board.Position.X + (float)rng.NextDouble() * (W - 2 * k),
					board.Position.Y + (float)rng.NextDouble() * (H - k), (0.4f + (float)rng.NextDouble()) * k,
					(0.3f + (float)rng.NextDouble() * 0.5f) * k), new Color(0.5f, 0.3f, 0.17f, 0.55f));

		float band = inner.Size.Y * 0.2f;
		var tit = new Rect2(inner.Position, new Vector2(inner.Size.X, band));
		// Title background: a fixed dark colour on video boards, otherwise TitleBg faded by wear,
		// falling back to a darker frame colour when TitleBg is null.
		l.DrawRect(tit, sb ? new Color(0.15f, 0.15f, 0.1f) : spec.TitleBg?.Lerp(Color.FromHtml("#8c8a80"), 0.15f * _wear) ?? frame.Darkened(0.2f));
		// An empty title becomes "ESTADIO " plus the profile name, and both are upper-cased.
		string title = (spec.Title.Length > 0 ? spec.Title : "ESTADIO " + g.Profile.Name).ToUpperInvariant();
		int fs = Mathf.Max(5, (int)(band * 0.62f));
		var logo = spec.TitleLogo is { } tlg ? PanelTex(g.Profile.Abbr, tlg) : null;
		var tr = tit;
		// With TitleLogoTop the logo is drawn as a crest above the board and cleared, so the
		// header text keeps the whole band.
		if (logo is not null && spec.TitleLogoTop) { Crest(l, logo, frame, W, H, k, tx, ang, sun); logo = null; }
		if (logo is not null) // logo a la izquierda de la cabecera y el nombre a su derecha
		{
			// The logo is 75% of the band high and keeps its texture's aspect ratio; the text
			// rectangle tr then starts 0.2 band to the right of it.
			float LH = band * 0.75f, LW = LH * logo.GetWidth() / logo.GetHeight();
			var fot = new Rect2(tit.Position.X + band * 0.3f, tit.Position.Y + (band - LH) / 2, LW, LH);
			l.DrawTextureRect(logo, fot, false, new Color(1, 1, 1, 1 - 0.15f * _wear));
			tr = new(fot.End.X + band * 0.2f, tit.Position.Y, tit.End.X - fot.End.X - band * 0.5f, band);
		}
		float tw = Fonts.DisplayBold.GetStringSize(title, HorizontalAlignment.Left, -1, fs).X;
		// Text is shrunk to fit 94% of tr. For example, fs 12, a measured width of 150 and tr 100
		// wide give (int)(12*94/150) = 7, and the result never falls below 5.
		if (tw > tr.Size.X * 0.94f) fs = Mathf.Max(5, (int)(fs * tr.Size.X * 0.94f / tw));
		Text(l, Fonts.DisplayBold, fs, title, tr.GetCenter(), sb ? Colors.White : spec.TitleCol);

		if (banner) // eslogan
		{
			// The footer text is centred in the band below inner; Footer wins over Sub when both
			// are set.
			Rect2 fb = new(board.Position.X + pad, inner.End.Y, board.Size.X - pad * 2, fH + pad);
			bool useFoot = !string.IsNullOrEmpty(spec.Footer);
			string foot = (useFoot ? spec.Footer! : spec.Sub ?? "").ToUpperInvariant();
			Text(l, Fonts.DisplayBold, Mathf.Max(5, (int)(fb.Size.Y * 0.55f)), foot, fb.GetCenter(), useFoot ? spec.FooterCol : new(0.9f, 0.9f, 0.92f));
		}

		// marcador: strips de la pizarra
		Rect2 sb2 = new(inner.Position.X, tit.End.Y, inner.Size.X, inner.Size.Y - band - inner.Size.Y * 0.18f);
		// The line score starts under the title band and leaves the last 18% of the face for the
		// footer. With a stripe it loses 9% of face width on each side so it clears the 8%
		// stripes.
		if (spec.Stripe is not null) sb2 = new(sb2.Position.X + inner.Size.X * 0.09f, sb2.Position.Y, sb2.Size.X - inner.Size.X * 0.18f, sb2.Size.Y);
		// With sb2 100 wide: team label column 14, C and H columns 8.5 each, and nine inning
		// columns of (100-14-17)/9 ≈ 7.67.
		float lw2 = sb2.Size.X * 0.14f, rw = sb2.Size.X * 0.085f, cw = (sb2.Size.X - lw2 - rw * 2) / 9;
		// Three rows: inning numbers, then the away line, then the home line.
		float rowH = sb2.Size.Y / 3; int tFs = Mathf.Max(5, (int)(rowH * 0.62f)), dFs = Mathf.Max(4, (int)(rowH * 0.42f));
		Font scF = Fonts.Display, dF = Fonts.MonoSemi;
		Color dim = new(led, 0.45f);
		if (mec) dim = new(0.92f, 0.9f, 0.82f, 0.7f); // dígitos claros sobre el cartón
		for (int i = 0; i < 9; i++)
		{
			var at = new Vector2(sb2.Position.X + lw2 + cw * (i + 0.5f), sb2.Position.Y + rowH * 0.5f);
			// The inning is capped at 9, so extra innings keep column 9 highlighted, and an inning
			// of 0 highlights none. The highlight is 2.8 rows tall so it covers both team rows.
			bool cur = i + 1 == Mathf.Min(9, _boardInning);
			if (cur) // entrada en curso resaltada
				l.DrawRect(new Rect2(at.X - cw * 0.45f, sb2.Position.Y + rowH * 0.12f, cw * 0.9f, rowH * 2.8f),
					new Color(mec ? Colors.White : led, 0.12f));
			Text(l, dF, dFs, Digits[i + 1], at, cur ? mec ? Colors.White : led : dim);
		}
		// The C column shows the _rA/_rH strings and the H column shows _hA/_hH, each placed on
		// that team's row.
		Text(l, dF, dFs, "C", new(sb2.End.X - rw * 1.5f, sb2.Position.Y + rowH * 0.5f), dim);
		Text(l, dF, dFs, "H", new(sb2.End.X - rw * 0.5f, sb2.Position.Y + rowH * 0.5f), dim);

		for (int side = 0; side < 2; side++)
		{
			float y = sb2.Position.Y + rowH * (side + 1.5f);
			// The away row (_abA) is lit while _boardBottom is false, and the home row while it is
			// true.
			bool on = side == 0 ? !_boardBottom : _boardBottom;
			Text(l, scF, tFs, side == 0 ? _abA : _abH, new(sb2.Position.X + lw2 * 0.5f, y), on ? mec ? Colors.White : led : dim);
			string[] line = side == 0 ? _lineA : _lineH;
			for (int i = 0; i < 9; i++)
			{
				var at = new Vector2(sb2.Position.X + lw2 + cw * (i + 0.5f), y);
				if (mec) // marcador mecánico: casilla de cartón por entrada
				{
					// Mechanical boards draw a card in every inning cell, even an empty one; the
					// digit goes on top only when the inning string is non-empty.
					l.DrawRect(new Rect2(at.X - cw * 0.36f, y - rowH * 0.4f, cw * 0.72f, rowH * 0.7f), Color.FromHtml("#e9e3cf").Lerp(Color.FromHtml("#b9b09a"), 0.4f * _wear));
					if (line[i].Length > 0) Text(l, scF, tFs, line[i], at, led);
				}
				else if (line[i].Length > 0)
				{
					// The halo is the same text 18% larger in the translucent ledC colour, drawn
					// before the sharp digit.
					Text(l, scF, (int)(tFs * 1.18f), line[i], at, ledC); // halo
					Text(l, scF, tFs, line[i], at, led);
				}
			}
			string r = side == 0 ? _rA : _rH, h = side == 0 ? _hA : _hH;
			var rp = new Vector2(sb2.End.X - rw * 1.5f, y);
			var hp = new Vector2(sb2.End.X - rw * 0.5f, y);
			// Mechanical boards get plain cards under the run and hit values; lit boards get a
			// halo behind the runs only.
			if (mec) foreach (var cel in new[] { rp, hp }) l.DrawRect(new Rect2(cel.X - rw * 0.38f, y - rowH * 0.4f, rw * 0.76f, rowH * 0.7f), Color.FromHtml("#e9e3cf"));
			else Text(l, scF, (int)(tFs * 1.18f), r, rp, ledC);
			// Video screens draw runs in a fixed colour; hits are a blend of dim and led on lit
			// boards.
			Text(l, scF, tFs, r, rp, mec ? led : sb ? Color.FromHtml("#FFC24A") : led);
			Text(l, scF, tFs, h, hp, mec ? led : dim.Lerp(led, 0.6f));
		}
		// A faint divider sits between the last inning and the run column.
		l.DrawLine(new Vector2(sb2.End.X - rw * 2, sb2.Position.Y + rowH * 0.2f),
			new Vector2(sb2.End.X - rw * 2, sb2.End.Y), new Color(mec ? Colors.White : led, 0.25f), Mathf.Max(1, 0.15f * k));

		// pie: bateador en vivo + outs
		var fo = new Rect2(inner.Position.X, sb2.End.Y, inner.Size.X, inner.End.Y - sb2.End.Y);
		// The footer takes whatever face height remains below the line score.
		float mid = fo.GetCenter().Y; int fs2 = Mathf.Max(4, (int)(fo.Size.Y * 0.5f));
		Text(l, dF, fs2, "AL BATE", new(fo.Position.X + fo.Size.X * 0.14f, mid), dim);
		if (_batNum.Length > 0)
			Text(l, scF, (int)(fs2 * 1.5f), _batNum, new(fo.Position.X + fo.Size.X * 0.27f, mid), mec ? Colors.White : led);
		Text(l, dF, fs2, "OUT", new(fo.Position.X + fo.Size.X * 0.62f, mid), dim);
		// These per-slot arrays hand the board's transform, footer rectangle, font size and
		// colours to _spd, and QueueRedraw then asks it to repaint; they must be set after fo and
		// dim exist.
		_spdC[slot] = tx; _spdRot[slot] = ang; _spdFoot[slot] = fo; _spdFs[slot] = fs2;
		_spdNum[slot] = mec ? Colors.White : led; _spdDim[slot] = dim; _spdOk[slot] = true;
		_spd.QueueRedraw();
		for (int i = 0; i < 2; i++)
		{
			// Two out lamps at 76% and 86% of the footer width; lamp i is lit when i is below
			// _boardOuts, so 1 out lights only the first.
			var at = new Vector2(fo.Position.X + fo.Size.X * (0.76f + i * 0.1f), mid);
			bool off = i >= _boardOuts; var ro = mec ? Palette.Red : led;
			if (!off) l.DrawCircle(at, fo.Size.Y * 0.38f, new Color(ro, 0.3f));
			l.DrawCircle(at, fo.Size.Y * 0.35f, off ? new Color(ro, 0.15f) : ro);
		}

		if (spec.Emblems is { } ems)
		{
			var em = PanelTex(g.Profile.Abbr, ems.Art);
			if (em is not null)
			{
				// Emblem size is 92% of the footer height times Scale, which is clamped to
				// 0.4–2.5. Each is centred at least sMin in from its footer end.
				float sH = fo.Size.Y * 0.92f * Mathf.Clamp(ems.Scale, 0.4f, 2.5f), sMin = Mathf.Max(sH * 0.55f, fo.Size.X * 0.045f);
				float lM = fo.Position.X + sMin, rM = fo.End.X - sMin;
				// At "right" draws only the right emblem, "ends" draws both, and any other value,
				// including null, draws only the left.
				if (ems.At != "right") PanelArt(l, em, new Rect2(new Vector2(lM, mid) - new Vector2(sH, sH) / 2, new Vector2(sH, sH)));
				if (ems.At is "ends" or "right") PanelArt(l, em, new Rect2(new Vector2(rM, mid) - new Vector2(sH, sH) / 2, new Vector2(sH, sH)));
			}
		}

		// marca de la liga sobre la cabecera: a la izquierda, salvo que un panel
		// de logo o el escudo superior la desplacen a la derecha
		var alnoraLogo = spec.Alnora ? Art.LeagueWordmarkCompact : null;
		// The wordmark goes to the left only when Alnora is set, the left panel is not a logo, and
		// no top crest is used; otherwise it goes right.
		bool alnoraTop = spec.TitleLogoTop && spec.TitleLogo is not null;
		bool alnoraAuto = spec.Alnora && spec.Panels?.Left != "logo" && !alnoraTop;
		if (alnoraLogo is not null)
		{
			// Wordmark card height is at least 4.4*k or 26% of H. Its width adds 0.3 of that
			// height as margin to the wordmark's scaled width.
			float cf = Mathf.Max(4.4f * k, H * 0.26f);
			float cAsp = (float)alnoraLogo.GetWidth() / alnoraLogo.GetHeight();
			float markW = cf * cAsp + cf * 0.3f;
			if (alnoraTop) // no choca con el escudo superior
			{
				float rHalf = W / 2 - CrestSize(W, H, k).X / 2 - 1.2f * k;
				// Next to a top crest the card is scaled down to fit the half-width beside it,
				// with a floor of 0.2.
				if (markW > rHalf) { cf *= Mathf.Max(0.2f, rHalf) / markW; markW = Mathf.Max(0.2f, rHalf); }
			}
			float cx = !alnoraAuto ? W / 2 - 0.6f * k - markW : -W / 2 + 0.6f * k;
			// The card sits above the board's top edge, overlapping it by 0.25*k.
			var clip = new Rect2(cx, -H / 2 - cf + 0.25f * k, markW, cf);
			if (sun != Vector2.Zero) // sombra del sol
			{
				l.DrawSetTransform(tx + sun * 1.6f, ang, Vector2.One);
				l.DrawRect(clip, new Color(0, 0, 0, 0.35f));
				l.DrawSetTransform(tx, ang, Vector2.One);
			}
			l.DrawRect(clip, frame.Darkened(0.2f));
			var card = clip.Grow(-0.35f * k);
			l.DrawRect(card, Color.FromHtml("#f2eee4").Lerp(Color.FromHtml("#c9c2b0"), 0.3f * _wear));
			// The wordmark is fitted inside the card by width or height, whichever is tighter,
			// keeping its aspect ratio.
			float ww = Mathf.Min(card.Size.X - 0.6f * k, (card.Size.Y - 0.5f * k) * cAsp), wh = ww / cAsp;
			l.DrawTextureRect(alnoraLogo, new Rect2(card.GetCenter() - new Vector2(ww, wh) / 2, new(ww, wh)), false, null);
		}

		// figuras sobre el tejado
		float capY = -H / 2;
		// Topper names not matched by the switch are skipped; the tiger and flagpoles move
		// depending on where the wordmark went.
		foreach (var top in spec.Toppers)
			switch (top)
			{
				case "crocodile": Crocodile(l, new Vector2(W * 0.08f, capY), W * 0.34f, k); break;
				case "bull": Bull(l, new Vector2(W * 0.1f, capY), H * 0.55f, k); break;
				case "rooster": Rooster(l, new Vector2(W * 0.1f, capY), H * 0.55f, k); break;
				case "tiger": Tiger(l, new(alnoraAuto ? W * 0.35f : -W * 0.12f, capY), Mathf.Min(W * 0.3f, H * 1.1f), k); break;
				case "flag": CubanFlag(l, new Vector2(W * 0.4f, capY), H * 0.6f, k); break;
				case "flagpoles": Flagpoles(l, spec.Poles, W, capY, H * 0.6f, k, alnoraTop ? -0.45f : alnoraAuto ? -0.1f : -0.38f, alnoraTop ? -0.24f : 0.4f); break; // las banderas caen a un lado y no se cruzan con los logos
				case "figures": // a ambos lados del tablero
					Figure(l, new Vector2(-W / 2 - 3.2f * k, H * 0.1f), H * 0.95f, k, false);
					Figure(l, new Vector2(W / 2 + 3.2f * k, H * 0.1f), H * 0.95f, k, true); break;
			}

		// The transform is reset so later drawing on the same layer is not offset or rotated by
		// this board.
		l.DrawSetTransform(Vector2.Zero, 0, Vector2.One); // restaura
	}
}
