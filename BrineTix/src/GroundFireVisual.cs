/*
 * Draws a timed burning ground area: a thin ring marks the zone edge, and 17 flame meshes spread
 * inside it flicker and sway. Sample is the only entry point. Its first call builds the child
 * hierarchy. Each call then moves the object to the zone, scales the ring and flames by the zone
 * radius, and shows them only inside the zone's time window. The flame mesh is static and shared
 * by every instance.
 */
using BrineTix.Core;
using UnityEngine;
namespace BrineTix { public sealed class GroundFireVisual:MonoBehaviour{const int FlameCount=17;Transform contents;static Mesh flameMesh;readonly Transform[] flames=new Transform[FlameCount];
 public bool Visible=>contents&&contents.gameObject.activeSelf;
 public float SampledTime{get;private set;}
 void Build(){contents=new GameObject("Fire area").transform;contents.SetParent(transform,false);
  WorldArt.Ring(contents,Vector3.zero,1f,.018f,WorldArt.Mat(new Color(1f,.24f,.025f),0f,1.2f),40).name="Burning area boundary";
  if(!flameMesh)flameMesh=CreateFlameMesh();
  var orange=WorldArt.Mat(new Color(1f,.23f,.015f),0,1.4f);var hot=WorldArt.Mat(new Color(1f,.7f,.13f),0,1.6f);
  for(int i=0;i<FlameCount;i++){var go=new GameObject("Flame",typeof(MeshFilter),typeof(MeshRenderer));go.transform.SetParent(contents,false);go.GetComponent<MeshFilter>().sharedMesh=flameMesh;var renderer=go.GetComponent<MeshRenderer>();renderer.sharedMaterial=(i%3==0?hot:orange);renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;renderer.receiveShadows=false;flames[i]=go.transform;}
 }
 /// <summary>
 /// Position and radius are applied even while hidden. Radius is floored at 0.01 so that a zero
 /// radius does not collapse the scale. The visible window is [starts, expires).
 /// </summary>
 public void Sample(GroundZone zone,float simulationTime){if(!contents)Build();SampledTime=simulationTime;bool visible=simulationTime>=zone.starts&&simulationTime<zone.expires;contents.gameObject.SetActive(visible);transform.position=WorldArt.V(zone.position,.18f);float radius=Mathf.Max(.01f,zone.radius);contents.localScale=new Vector3(radius,1,radius);if(!visible)return;
  float localTime=simulationTime-zone.starts;
  for(int i=0;i<flames.Length;i++)
  {
   // Golden-angle spiral: i*2.399963 rad with distance sqrt(i/17)*0.84 spreads the flames evenly,
   // and flame 16 lands at about 0.815, inside the unit ring.
   float angle=i*2.399963f;
   float distance=i==0?0:Mathf.Sqrt(i/(float)FlameCount)*.84f;
   // Flicker runs from 0.64 to 1.0 and scales both the width and the height.
   float flicker=.82f+.18f*Mathf.Sin(localTime*10f+i*1.7f);
   float height=(.22f+.09f*Mathf.Sin(i*4.1f))*flicker;
   flames[i].localPosition=new Vector3(Mathf.Cos(angle)*distance,.01f,Mathf.Sin(angle)*distance);
   flames[i].localScale=new Vector3(.13f*flicker,height,.13f*flicker);
   flames[i].localRotation=Quaternion.Euler(0,i*137.5f+12*Mathf.Sin(localTime*6f+i),0);
  }
 }
 static Mesh CreateFlameMesh()
 {
  // Four rings of eight vertices plus a tip at index 32. That gives 3 bands × 8 quads × 2
  // triangles plus 8 tip triangles, or 56 triangles and 168 indices.
  var vertices=new Vector3[33];
  var triangles=new int[24*7];
  float[] heights={0,.28f,.65f,.87f};float[] radii={.52f,1,.5f,.2f};
  for(int ring=0;ring<4;ring++)
   for(int segment=0;segment<8;segment++)
   {
    float angle=segment*Mathf.PI*2/8;
    vertices[ring*8+segment]=new Vector3(Mathf.Cos(angle)*radii[ring]+heights[ring]*heights[ring]*.28f,heights[ring],Mathf.Sin(angle)*radii[ring]);
   }
  vertices[32]=new Vector3(.45f,1.2f,0);
  int write=0;
  for(int ring=0;ring<3;ring++)
   for(int segment=0;segment<8;segment++)
   {
    int a=ring*8+segment,b=ring*8+(segment+1)%8,c=a+8,d=b+8;
    triangles[write++]=a;triangles[write++]=c;triangles[write++]=b;
    triangles[write++]=b;triangles[write++]=c;triangles[write++]=d;
   }
  for(int segment=0;segment<8;segment++)
  {
   triangles[write++]=24+segment;
   triangles[write++]=32;
   triangles[write++]=24+(segment+1)%8;
  }
  var mesh=new Mesh{name="Shared stylized flame",vertices=vertices,triangles=triangles};
  mesh.RecalculateNormals();mesh.RecalculateBounds();return mesh;
 }
}}
