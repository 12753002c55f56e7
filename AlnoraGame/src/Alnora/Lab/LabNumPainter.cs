/*
 * Paints Num on a black rectangle of Size: the red outline is drawn first, then the green glyphs
 * over it so the fill stays on top.
 */
namespace Alnora.Lab 
{
	public sealed partial class LabNumPainter : Godot.Node2D
	{
		public string Num = "";
		public Godot.Vector2I Size;
		public float BaseY;
		public float W;
		public int Outline, Fs = 256;
		public override void _Draw () 
		{
			DrawRect(new Godot.Rect2(Godot.Vector2.Zero,Size),Godot.Colors.Black);
			// W serves as the text width for centring: Size.X 512 and W 200 give x 156.
			Godot.Vector2 p = new((Size.X - W) / 2f,BaseY);
			DrawStringOutline(LabNumTex.Font,p,Num,Godot.HorizontalAlignment.Left,-1, Fs,Outline,new Godot.Color(1, 0, 0, 1));
			DrawString (LabNumTex.Font, p, Num,Godot.HorizontalAlignment.Left,-1, Fs,new Godot.Color(0,1,0,1));
		}
	}
}
