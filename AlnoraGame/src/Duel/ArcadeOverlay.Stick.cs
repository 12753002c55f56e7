using System;
using Godot;
using QualeNix.Sim;

namespace Alnora.Game.Duel;

public partial class ArcadeOverlay : Control
{
	// The strike-zone stick on the plate's front edge: an ink-edged cream bar, ticked at the thirds of the zone,
	// with its "ZONA" tab; a called strike flashes it red (flash, 0..1).
	private void DrawStick(float a, float flash)
	{
		StickSpan(out float x0, out float x1, out float y);
		if (x1 - x0 < 2f || a <= 0.01f) return;
		Capsule(x0 - InkW, x1 + InkW, y, StickW + 2f * InkW, new Godot.Color(DuelArt.Ink, a));
		Capsule(x0, x1, y, StickW, new Godot.Color(DuelArt.Cream, a));
		if (flash > 0.01f) Capsule(x0, x1, y, StickW, new Godot.Color(DuelArt.Red, flash * a));
		// Ticks at the thirds: the inside, middle and outside of the zone.
		foreach (double e in new[] { -ArcadeDuel.ThirdEdge, ArcadeDuel.ThirdEdge })
		{
			float tx = G(e, 0.432).X;
			DrawLine(new Vector2(tx, y - StickW / 2f), new Vector2(tx, y + StickW / 2f), new Godot.Color(DuelArt.Ink, 0.7f * a), 1.4f, true);
		}
		if (flash <= 0.01f) DrawTab(a, 0, float.NaN, 0f);
	}

	// The pitcher's streak on the stick: the zone he used on the last pitch is barred for this one, hatched in
	// red over its band; FlashBlocked flares it when a pick lands there.
	private void DrawStreak(float a)
	{
		if (_bz < 0 || _bz > 4 || a <= 0.01f) return;
		var (lo, hi) = ArcadeDuel.ZoneRange(_bz);
		StickSpan(out _, out _, out float y);
		float xa = G(lo, 0.432).X, xb = G(hi, 0.432).X;
		if (xb < xa) (xa, xb) = (xb, xa);
		float fl = DuelArt.Now - _bzFlashAt < BlockFlashDur ? 1f - (DuelArt.Now - _bzFlashAt) / BlockFlashDur : 0f;
		var band = new Rect2(xa, y - BandH / 2f, xb - xa, BandH);
		DrawRect(band, new Godot.Color(DuelArt.Red, (0.16f + 0.4f * fl) * a * BallBandMax));
		// Diagonal hatching, clipped to the band.
		var red = new Godot.Color(DuelArt.Red, (0.55f + 0.45f * fl) * a);
		for (float x = band.Position.X - band.Size.Y; x < band.End.X; x += HatchGap)
		{
			float ax = Math.Max(x, band.Position.X), bx = Math.Min(x + band.Size.Y, band.End.X);
			if (bx <= ax) continue;
			DrawLine(new Vector2(ax, band.End.Y - (ax - x)), new Vector2(bx, band.End.Y - (bx - x)), red, 1.2f, true);
		}
		DrawRect(band, red, false, 1.4f);
	}
}
