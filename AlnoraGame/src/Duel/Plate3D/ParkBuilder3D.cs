/*
 * Builds static 3D park scenery from packed park data: a curved wall with end poles, stands around
 * a centre point, and scattered objects such as boxes with roofs, trunks with crowns and lattice
 * light towers. Build reads the palette, wall colour, object count and tower colour from the
 * uniforms, then calls Wall, Stands and Objects in turn. Each of those collects triangles in
 * SurfaceTools and adds one MeshInstance3D per material under root. Materials are shared through a
 * Mats cache created for each call. G converts every 2D park point to 3D.
 */
using Godot;
using System;
using System.Collections.Generic;
using Alnora.Game.Duel;

namespace Alnora.Game.Duel.Plate3D;

public static class ParkBuilder3D {
    /// <summary>
    /// Centre point that stand rays fan out from, 44 units up the park's Y axis.
    /// </summary>
    static readonly Vector2 StandsO = new(0, 44);
    /// <summary>
    /// Angular spacing in degrees between stand rays, so ray i points at i*1.5°; 240 rays would
    /// make a full turn.
    /// </summary>
    const float RayStep = 1.5f;
    /// <summary>
    /// Maps a 2D park point to 3D with h as height and Y negated into Z, e.g. (3,5) with h=2 gives
    /// (3,2,-5).
    /// </summary>
    static Vector3 G(Vector2 p, float h = 0f) => new(p.X, h, -p.Y);

    /// <summary>
    /// Caches materials by HTML colour plus roughness, so equal requests share one instance;
    /// back-face culling is off, so quads show from both sides.
    /// </summary>
    sealed class Mats {
        readonly Dictionary<string, StandardMaterial3D> _m = new();
        public StandardMaterial3D Of(Color c, float rough = 0.85f) {
            // Key is the colour string with the roughness appended, so the same colour at
            // roughness 0.85 and 0.9 gives two materials.
            var key = c.ToHtml() + rough;
            if (_m.TryGetValue(key, out var m)) return m;
            return _m[key] = new StandardMaterial3D { AlbedoColor = c, Roughness = rough, CullMode = BaseMaterial3D.CullModeEnum.Disabled };
        }
    }

    /// <summary>
    /// Bundles the tower steel tool and the unit beam so Strut can append to them through a ref.
    /// </summary>
    struct TowerParts {
        public SurfaceTool steel;
        public BoxMesh beam;
    }

    /// <summary>
    /// World transform of the current tower; Strut multiplies its local struts by it.
    /// </summary>
    struct TowerPivot {
        public Transform3D piv;
    }

    /// <summary>
    /// Emissive material for the tower lamp glazing, shared by every build.
    /// </summary>
    public static readonly StandardMaterial3D Lamp = new() {
        AlbedoColor = new Color(.95f, .95f, .9f), Roughness = .3f,
        EmissionEnabled = true, Emission = new Color(1f, .96f, .86f), EmissionEnergyMultiplier = .3f,
    };

    /// <summary>
    /// Reads two bytes big-endian as a 0..1 fraction, e.g. bytes 128,0 give 32768/65535 ≈ 0.5.
    /// </summary>
    static float U16(byte[] b,int i) => (b[i]*256+b[i+1])/65535f;
    /// <summary>
    /// Angle is measured from +Y toward +X, so th=90, r=10 gives (10,0); Stands uses cos/sin from
    /// +X instead.
    /// </summary>
    static Vector2 Ray(float th,float r) { var a=Mathf.DegToRad(th); return new(MathF.Sin(a)*r, MathF.Cos(a)*r); }
    /// <summary>
    /// Emits triangles a-c-b and a-d-c; the vertex order sets the facing that GenerateNormals uses.
    /// </summary>
    static void Quad(SurfaceTool st,Vector3 a,Vector3 b,Vector3 c,Vector3 d) {
        st.AddVertex(a); st.AddVertex(c); st.AddVertex(b); st.AddVertex(a); st.AddVertex(d); st.AddVertex(c);
    }

    /// <summary>
    /// Uniforms must hold "palette", "wall_col", "object_count" and "tower" with the cast types.
    /// Palette indices are clamped, so out-of-range material ids reuse the first or last colour.
    /// </summary>
    public static void Build(Node3D root, ParkShader.GpuPark g, ParkGeometry geo, Material seatMat) {
        var mats = new Mats();
        var pal = (Vector3[])g.Uniforms["palette"];
        Wall(root, geo, (Color)g.Uniforms["wall_col"], mats);
        Stands(root, g.Rays, i => { var p = pal[Math.Clamp(i,0,pal.Length-1)]; return new Color(p.X,p.Y,p.Z,1); }, seatMat, mats);
        Objects(root, g.Objects, (int)g.Uniforms["object_count"], (Color)g.Uniforms["tower"], mats);
    }

    /// <summary>
    /// Sweeps from -45° to 45° in half-degree steps. The inner face sits at 1.012 × fence radius
    /// and the outer face 0.45 further out, both 3.2 tall; the cap slopes up to 3.25 at the outer
    /// edge.
    /// </summary>
    static void Wall(Node3D root, ParkGeometry geo, Color wall, Mats mats) {
        var st = new SurfaceTool(); st.Begin(Mesh.PrimitiveType.Triangles);
        var cap = new SurfaceTool(); cap.Begin(Mesh.PrimitiveType.Triangles);
        // The 44.999 bound stops float drift from adding a step, giving 180 segments; b is clamped
        // so the last one ends exactly at 45°.
        for (var a = -45f; a < 44.999f; a += 0.5f) {
            var b = Math.Min(a + 0.5f, 45f);
            var pa = Ray(a, geo.FenceR(a) * 1.012f);
            var pb = Ray(b, geo.FenceR(b) * 1.012f);
            var pa1 = Ray(a, geo.FenceR(a) * 1.012f + .45f);
            var pb1 = Ray(b, geo.FenceR(b) * 1.012f + .45f);
            Quad(st, G(pa,0), G(pb,0), G(pb,3.2f), G(pa,3.2f));
            // Vertex order is mirrored from the inner face so this face points outward.
            Quad(st, G(pb1,0), G(pa1,0), G(pa1,3.2f), G(pb1,3.2f));
            Quad(cap, G(pa,3.2f), G(pb,3.2f), G(pb1,3.25f), G(pa1,3.25f));
        }
        // Closes the two open ends of the wall between its inner and outer faces.
        foreach (var ang in new[]{-45f,45f}) {
            var pa = Ray(ang, geo.FenceR(ang) * 1.012f);
            var pa1 = Ray(ang, geo.FenceR(ang) * 1.012f + .45f);
            Quad(st, G(pa,0), G(pa1,0), G(pa1,3.2f), G(pa,3.2f));
        }
        st.GenerateNormals();
        cap.GenerateNormals();
        root.AddChild(new MeshInstance3D { Mesh=st.Commit(), MaterialOverride=mats.Of(wall,.9f), Name="Wall" });
        root.AddChild(new MeshInstance3D { Mesh=cap.Commit(), MaterialOverride=mats.Of(wall.Lightened(.35f),.8f), Name="WallCap" });
        foreach (var a in new[]{-45f,45f}) {
            // An 18-tall pole centred at height 9 stands on the ground, 0.3 outside the inner
            // face, inside the wall's thickness.
            root.AddChild(new MeshInstance3D { Mesh=new CylinderMesh(){TopRadius=.07f,BottomRadius=.09f,Height=18}, MaterialOverride=mats.Of(new Color(.95f,.78f,.12f),.6f), Position=G(Ray(a, geo.FenceR(a)*1.012f+.3f),9) });
        }
    }

    /// <summary>
    /// The byte layout has n texels of 4 bytes each. The first row holds y0 and depth as 16-bit
    /// values scaled to 0..400. The second row, starting at byte n*4, holds the roof fraction, the
    /// facade material in the low nibble of byte 1 and the roof material in the high nibble of byte
    /// 2.
    /// </summary>
    static void Stands(Node3D root, ParkShader.DataTex t, Func<int,Color> pal, Material seatMat, Mats mats) {
        int n=t.W; var b=t.Bytes;
        var depth=new float[n]; var y0=new float[n]; var stepF=new float[n]; var stepMat=new int[n]; var roofMat=new int[n];
        for (var i=0;i<n;i++) {
            y0[i]=U16(b,i*4)*400f; depth[i]=U16(b,i*4+2)*400f;
            var mi=n*4+i*4; stepF[i]=b[mi]/255f; stepMat[i]=b[mi+1]&15; roofMat[i]=b[mi+2]>>4;
        }
        var seats=new SurfaceTool(); seats.Begin(Mesh.PrimitiveType.Triangles);
        var facades=new Dictionary<int,SurfaceTool>(); var roofs=new Dictionary<int,SurfaceTool>();
        var columns=new SurfaceTool(); columns.Begin(Mesh.PrimitiveType.Triangles);
        var colMesh=new CylinderMesh(){TopRadius=.18f,BottomRadius=.18f,Height=1,RadialSegments=8,Rings=1};
        var haveCols=false;
        for (var i=0;i<n;i++) {
            // j wraps to 0, so the last ray joins the first.
            var j=(i+1)%n;
            // A segment is built only if both of its rays have at least 0.5 depth; shallower rays
            // leave a gap.
            if (depth[i]<.5f || depth[j]<.5f) continue;
            var th0=Mathf.DegToRad(i*RayStep); var th1=Mathf.DegToRad((i+1)*RayStep);
            var d0=new Vector2(MathF.Cos(th0),MathF.Sin(th0)); var d1=new Vector2(MathF.Cos(th1),MathF.Sin(th1));
            // Seating starts 2.5 beyond y0 and ends depth further out.
            var a=y0[i]+2.5f; var b2=y0[j]+2.5f; var top0=a+depth[i]; var top1=b2+depth[j];
            var p0=StandsO+d0*a; var p1=StandsO+d1*b2; var top0p=StandsO+d0*top0; var top1p=StandsO+d1*top1;
            // Seats whose front edge lies in the +Y sector within 46° of the axis start at 3.4,
            // above the 3.2 wall; others start at 1.3.
            var inFace=MathF.Abs(Mathf.RadToDeg(MathF.Atan2(p0.X,p0.Y)))<=46f && p0.Y>0;
            var baseY=inFace ? 3.4f : 1.3f;
            // Seats rise half their depth, e.g. depth 20 in the wall sector runs from 3.4 to 13.4.
            var h0=baseY+depth[i]*.5f; var h1=baseY+depth[j]*.5f;
            Quad(seats, G(p0,baseY), G(p1,baseY), G(top1p,h1), G(top0p,h0));
            var fc=FacadeTool(facades, stepMat[i]);
            // Front face from the ground up to the seat base.
            Quad(fc, G(p0,0), G(p1,0), G(p1,baseY), G(p0,baseY));
            // Back wall from the ground to 1.2 above the top row.
            Quad(fc, G(top1p,0), G(top0p,0), G(top0p,h0+1.2f), G(top1p,h1+1.2f));
            // Railing strip 1.2 high along the top row.
            Quad(fc, G(top0p,h0), G(top1p,h1), G(top1p,h1+1.2f), G(top0p,h0+1.2f));
            // A roof appears only when the roof fraction exceeds 2%; it covers that share of the
            // depth from the back, overhangs 0.6, and sits 3.4 above the top row with a 0.5
            // fascia.
            if (stepF[i] > .02f) {
                var rf=FacadeTool(roofs, roofMat[i]);
                var r0=StandsO + d0 * (top0 - stepF[i]*depth[i]); var r1=StandsO + d1 * (top1 - stepF[j]*depth[j]);
                var r0e=StandsO + d0 * (top0 + .6f); var r1e=StandsO + d1 * (top1 + .6f);
                var y0r=h0+3.4f; var y1r=h1+3.4f;
                Quad(rf, G(r0,y0r), G(r1,y1r), G(r1e,y1r), G(r0e,y0r));
                Quad(rf, G(r0,y0r-.5f), G(r1,y1r-.5f), G(r1,y0r), G(r0,y0r));
                // On every sixth ray, a column runs 1 unit inside the roof's front edge, from 0.75
                // of the top height up to the roof. For h0=13.4 it spans 10.05 to 16.8, and the
                // unit cylinder is stretched by cy0=6.75.
                if (i%6==0) { var cy0=y0r - h0*.75f; var cp=StandsO+d0*(top0-stepF[i]*depth[i])+d0; columns.AppendFrom(colMesh,0,new Transform3D(Basis.Identity.Scaled(new Vector3(1,cy0,1)), G(cp,h0*.75f+cy0*.5f))); haveCols=true; }
            }
        }
        seats.GenerateNormals();
        root.AddChild(new MeshInstance3D { Mesh=seats.Commit(), MaterialOverride=seatMat, Name="StandsSeats" });
        // Facades take their palette colour darkened by 12%, roofs by 20%, each grouped by
        // material id.
        foreach (var (k,st) in facades) { st.GenerateNormals(); root.AddChild(new MeshInstance3D { Mesh=st.Commit(), MaterialOverride=mats.Of(pal(k).Darkened(.12f),.85f), Name="Fascia"+k }); }
        foreach (var (k,st) in roofs) { st.GenerateNormals(); root.AddChild(new MeshInstance3D { Mesh=st.Commit(), MaterialOverride=mats.Of(pal(k).Darkened(.2f),.7f), Name="Roof"+k }); }
        // The Columns node is added only if at least one column was appended.
        if (haveCols) root.AddChild(new MeshInstance3D { Mesh=columns.Commit(), MaterialOverride=mats.Of(new Color(.78f,.78f,.76f),.85f), Name="Columns" });
    }

    /// <summary>
    /// Returns the started SurfaceTool for key k, creating and storing one on first use; used for
    /// facades and roofs.
    /// </summary>
    internal static SurfaceTool FacadeTool(Dictionary<int,SurfaceTool> d,int k) { if(!d.TryGetValue(k,out var t)){ t=new SurfaceTool(); t.Begin(Mesh.PrimitiveType.Triangles); d[k]=t;} return t; }

    /// <summary>
    /// Each object is 16 bytes: position mapped to -200..200, size 0..100, rotation 0..τ, height
    /// 0..40, kind rounded to 0..8, variant 0..1 and an RGB colour. Only kinds 1 to 4 produce
    /// geometry.
    /// </summary>
    static void Objects(Node3D root, ParkShader.DataTex t, int count, Color towerCol, Mats mats) {
        var parts = default(TowerParts);
        var b = t.Bytes;
        var towerP = new[]{ new Color(.86f,.8f,.68f),new Color(.8f,.74f,.64f),new Color(.9f,.86f,.78f),new Color(.74f,.7f,.66f),new Color(.82f,.72f,.6f) };
        parts.steel=new SurfaceTool(); parts.steel.Begin(Mesh.PrimitiveType.Triangles);
        var glass=new SurfaceTool(); glass.Begin(Mesh.PrimitiveType.Triangles);
        var cityFaces=new Dictionary<int,SurfaceTool>();
        var cityRoofs=new Dictionary<string,(SurfaceTool st,Color col)>();
        var plants=new SurfaceTool(); plants.Begin(Mesh.PrimitiveType.Triangles);
        var trunks=new SurfaceTool(); trunks.Begin(Mesh.PrimitiveType.Triangles);
        parts.beam=new BoxMesh(){Size=Vector3.One};
        var beam=new BoxMesh(){Size=Vector3.One};
        var sphere=new SphereMesh(){Radius=.5f,Height=1,RadialSegments=12,Rings=6};
        var cyl=new CylinderMesh(){TopRadius=.5f,BottomRadius=.7f,Height=1,RadialSegments=8,Rings=1};
        var haveSteel=false; var haveTrees=false;
        int i=0;
        for(;i<count;i++) {
            var o=i*16;
            var pos=new Vector2(U16(b,o)*400f-200f,U16(b,o+2)*400f-200f);
            var size=new Vector2(U16(b,o+4)*100f,U16(b,o+6)*100f);
            var rot=b[o+8]/255f*Mathf.Tau; var h=b[o+9]/255f*40f;
            // Kind rounds byte/255*8, e.g. byte 32 gives round(1.004)=1.
            var kind=(int)MathF.Round(b[o+10]/255f*8f); var variant=b[o+11]/255f;
            var col=new Color(b[o+12]/255f,b[o+13]/255f,b[o+14]/255f);
            var basis=new Basis(Vector3.Up,rot);
            switch(kind-1) {
            case 0: {
                // Truncates variant to an index 0..4 into the five towerP colours.
                var ci=(int)(variant*4.99f);
                if(!cityFaces.TryGetValue(ci,out var cf2)){cf2=new SurfaceTool();cf2.Begin(Mesh.PrimitiveType.Triangles);cityFaces[ci]=cf2;}
                // Size is a half-extent, so it is doubled; centring at h/2 puts the box's base on
                // the ground.
                cf2.AppendFrom(beam,0,new Transform3D(basis.Scaled(new Vector3(size.X*2,h,size.Y*2)), G(pos,h*.5f)));
                // Roof slabs are grouped by colour including alpha; each slab is 0.3 wider than
                // its box, 0.4 thick, and sits on top.
                var key=col.ToHtml(true);
                if(!cityRoofs.TryGetValue(key,out var cr)){cr=(new SurfaceTool(),col);cr.st.Begin(Mesh.PrimitiveType.Triangles);cityRoofs[key]=cr;}
                cr.st.AppendFrom(beam,0,new Transform3D(basis.Scaled(new Vector3(size.X*2+.3f,.4f,size.Y*2+.3f)), G(pos,h+.2f)));
                break;
            }
            case 1: {
                // Trunk 4 tall, centred at 2; the crown sphere is scaled from size.X and sits
                // above the trunk.
                trunks.AppendFrom(cyl,0,new Transform3D(Basis.Identity.Scaled(new Vector3(.5f,4f,.5f)), G(pos,2f)));
                plants.AppendFrom(sphere,0,new Transform3D(Basis.Identity.Scaled(new Vector3(size.X*2,size.X*1.6f,size.X*2)), G(pos,4f+size.X*.6f)));
                haveTrees=true; break;
            }
            case 2: {
                // Trunk is 12+size.X tall with nine blades fanned at equal angles around its top.
                // Each blade is tilted 0.45 rad about X and pushed out along -Z in proportion to
                // size.X.
                var th=12f+size.X;
                trunks.AppendFrom(cyl,0,new Transform3D(Basis.Identity.Scaled(new Vector3(.34f,th,.34f)), G(pos,th*.5f)));
                for(var arm=0;arm<9;arm++){
                    var ab=new Basis(Vector3.Up,rot+arm*Mathf.Tau/9f);
                    plants.AppendFrom(beam,0,new Transform3D(ab, G(pos,th)) * new Transform3D(new Basis(Vector3.Right,.45f).Scaled(new Vector3(.5f,.05f,size.X*1.25f)), new Vector3(0,-.35f*size.X*.5f,-size.X*.55f)));
                }
                haveTrees=true; break;
            }
            case 3: {
                // Tower legs run from corners at ±1.6 on the ground to ±0.7 at height 30, tapering
                // inward.
                var piv=new TowerPivot{ piv=new Transform3D(basis, G(pos,0f)) };
                // leg splays with lean
                foreach(var sx in new[]{-1f,1f}) foreach(var sz in new[]{-1f,1f})
                    Strut(new Vector3(sx*1.6f,0,sz*1.6f), new Vector3(sx*.7f,30,sz*.7f), .09f, ref parts, ref piv);
                // ys takes 0,3,…,27 for ten bracing levels; the 29.9 bound guards against float
                // drift.
                for(var ys=0f;ys<29.9f;ys+=3f){
                    var r=Mathf.Lerp(1.6f,.7f,ys/30f); var rn=Mathf.Lerp(1.6f,.7f,(ys+3f)/30f);
                    for(var q=0;q<4;q++){
                        // Each brace runs diagonally from the (-r,-r) corner to the (rn,-rn)
                        // corner one level up across the -Z face; quarter turns cover all four
                        // faces.
                        var a0=new Vector3(-r,ys,-r).Rotated(Vector3.Up,q*MathF.PI/2); var a0r=new Vector3(rn,ys+3,-rn).Rotated(Vector3.Up,q*MathF.PI/2);
                        Strut(a0,a0r,.04f,ref parts,ref piv);
                    }
                }
                // lamp box + glazed front
                parts.steel.AppendFrom(beam,0,piv.piv*new Transform3D(Basis.Identity.Scaled(new Vector3(9,3.6f,.5f)), new Vector3(0,31.8f,0)));
                // Glass is slightly smaller and pushed 0.28 forward, just past the lamp box's
                // front face at +0.25.
                glass.AppendFrom(beam,0,piv.piv*new Transform3D(Basis.Identity.Scaled(new Vector3(8.6f,3.2f,.1f)), new Vector3(0,31.8f,.28f)));
                haveSteel=true; break;
            }
            // Kind 0 and kinds 5 to 8 add nothing.
            default: continue;
            }
        }
        foreach(var (ci,st) in cityFaces){st.GenerateNormals();root.AddChild(new MeshInstance3D{Mesh=st.Commit(),MaterialOverride=mats.Of(towerP[ci],.85f),Name="City"+ci});}
        foreach(var (key,cr) in cityRoofs){cr.st.GenerateNormals();root.AddChild(new MeshInstance3D{Mesh=cr.st.Commit(),MaterialOverride=mats.Of(cr.col,.85f),Name="CityRoofs"});}
        if(haveTrees){plants.GenerateNormals();trunks.GenerateNormals();
            root.AddChild(new MeshInstance3D{Mesh=plants.Commit(),MaterialOverride=mats.Of(new Color(.2f,.36f,.16f),.95f),Name="Trees"});
            root.AddChild(new MeshInstance3D{Mesh=trunks.Commit(),MaterialOverride=mats.Of(new Color(.45f,.38f,.3f),.85f),Name="Trunks"});
        }
        // Tower steel and lamp glass are added only if at least one tower was built.
        if(haveSteel){
            root.AddChild(new MeshInstance3D{Mesh=parts.steel.Commit(),MaterialOverride=mats.Of(towerCol.Darkened(.1f),.6f),Name="TowerSteel"});
            root.AddChild(new MeshInstance3D{Mesh=glass.Commit(),MaterialOverride=Lamp,Name="Lamps"});
        }
    }

    // box beam from p0 to p1 with given radius
    static void Strut(Vector3 p0,Vector3 p1,float r,ref TowerParts parts,ref TowerPivot pivot){
        // The basis columns stretch the unit box's Y axis along the segment to length len and its
        // X and Z axes to width 2r. Centring at the midpoint and applying the pivot places it in
        // the world.
        var len=p0.DistanceTo(p1);var dir=(p1-p0).Normalized();
        // The helper axis is Forward unless dir is nearly parallel to it (|dot| ≥ 0.9), so the
        // cross product never collapses; vertical legs use Forward.
        var un=dir.Cross(MathF.Abs(dir.Dot(Vector3.Forward))<.9f?Vector3.Forward:Vector3.Right).Normalized();
        var vn=un.Cross(dir);
        parts.steel.AppendFrom(parts.beam,0,pivot.piv*new Transform3D(new Basis(un*r*2,dir*len,vn*r*2),(p0+p1)*.5f));
    }
}
