using UnityEngine;
using UnityEngine.UI;

namespace BrineTix
{
    /// <summary>Rounded rectangle with a vertical gradient fill and a border, built as a
    /// triangle fan around the rect center.</summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class HeroCardSurface:MaskableGraphic
    {
        public Color top=new Color(.025f,.10f,.13f),bottom=new Color(.02f,.075f,.095f);
        public Color border=new Color(.22f,.36f,.40f);
        public float radius=10,stroke=1;
        const int Segments=12;
        static Vector2[] Outline(Rect r,float rounding)
        {
            // Clamping to half the shorter side keeps opposite corner arcs from overlapping.
            rounding=Mathf.Clamp(rounding,0,Mathf.Min(r.width,r.height)*.5f);
            // Corner centers, counterclockwise with y growing upward: top-right, top-left, bottom-left, bottom-right.
            var corners=new[]{new Vector2(r.xMax-rounding,r.yMax-rounding),new Vector2(r.xMin+rounding,r.yMax-rounding),
                              new Vector2(r.xMin+rounding,r.yMin+rounding),new Vector2(r.xMax-rounding,r.yMin+rounding)};
            // 13 points per corner, 52 in all; each corner's last point links straight to the next
            // corner's first.
            var points=new Vector2[(Segments+1)*4];
            for(int corner=0;corner<4;corner++)for(int step=0;step<=Segments;step++)
            {
                // Corner k sweeps k*90 to k*90+90 degrees; top-right covers 0 to 90.
                float angle=(corner*90+90f*step/Segments)*Mathf.Deg2Rad;
                points[corner*(Segments+1)+step]=corners[corner]+new Vector2(Mathf.Cos(angle),Mathf.Sin(angle))*rounding;
            }
            return points;
        }
        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            var outer=GetPixelAdjustedRect();
            // Gradient by height, tinted by the graphic's color.
            Color Fill(float y)=>Color.Lerp(bottom,top,Mathf.InverseLerp(outer.yMin,outer.yMax,y))*color;
            // The inner radius shrinks by the stroke so the border keeps an even width around
            // corners.
            var inner=Outline(new Rect(outer.x+stroke,outer.y+stroke,outer.width-stroke*2,outer.height-stroke*2),Mathf.Max(0,radius-stroke));
            int first=mesh.currentVertCount;
            // Hub at the rect center, colored by its height in the gradient.
            mesh.AddVert(outer.center,Fill(outer.center.y),Vector2.zero);
            foreach(var point in inner)mesh.AddVert(point,Fill(point.y),Vector2.zero);
            // The last fan triangle wraps back to the first outline point.
            for(int i=0;i<inner.Length;i++)mesh.AddTriangle(first,first+1+i,first+1+(i+1)%inner.Length);
            if(stroke<=0)return;
            var edge=Outline(outer,radius);
            first=mesh.currentVertCount;
            // A quad per segment between the outer and inner outlines forms the border.
            var line=border*color;
            // The outlines share point count and order, so edge[i] pairs with inner[i].
            for(int i=0;i<edge.Length;i++)
            {
                mesh.AddVert(edge[i],line,Vector2.zero);
                mesh.AddVert(inner[i],line,Vector2.zero);
            }
            for(int i=0;i<edge.Length;i++)
            {
                // Parsed as ((i+1)%Length)*2, so the last quad closes onto the first pair.
                int o=first+i*2,n=first+(i+1)%edge.Length*2;
                mesh.AddTriangle(o,n,o+1);mesh.AddTriangle(o+1,n,n+1);
            }
        }
    }
}
