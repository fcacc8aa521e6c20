/*
 * Replaces an item prefab's look with procedurally built meshes, either a pendant charm or a ring
 * belt with a ship buckle. Apply loads the icon from an embedded PNG and hides the prefab's
 * existing renderers. It removes the prefab's LOD groups and colliders and rebuilds an "attach"
 * child from primitives. It then fits a box collider around the new geometry. The materials are
 * built once per process from a material found in the game and cached in static fields. Every
 * primitive is made through MeshObject, which all the builder helpers share.
 */
using Jotunn.Utils;
using System.IO;
using UnityEngine;

namespace SailingProgression {
 public static class TailwindVisuals {
  /// <summary>
  /// Shared across all Apply calls; a non-null bronze marks them as already built.
  /// </summary>
  static Material bronze, leather, dark, wind;
  public static void Apply(GameObject prefab, bool charm) {
   var itemData = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
   using (var stream = typeof(TailwindVisuals).Assembly.GetManifestResourceStream("TailwindGear." + (charm ? "charm" : "belt") + ".png")) using (var memory = new MemoryStream()) { stream.CopyTo(memory); var image = new Texture2D(2, 2); AssetUtils.LoadImage(image, memory.ToArray()); itemData.m_icons = new[] { Sprite.Create(image, new Rect(0, 0, image.width, image.height), new Vector2(.5f, .5f)) }; }
   Materials(prefab);
   // The original renderers are only disabled, not destroyed, so their meshes stay on the prefab
   // but are not drawn.
   foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
   foreach (var group in prefab.GetComponentsInChildren<LODGroup>(true)) Object.DestroyImmediate(group);
   foreach (var collider in prefab.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(collider);
   // Deleting any earlier "attach" child lets Apply run again on the same prefab without stacking
   // two models.
   var existing = prefab.transform.Find("attach"); if (existing) Object.DestroyImmediate(existing.gameObject);
   var attach = new GameObject("attach").transform; attach.SetParent(prefab.transform, false);
   if (charm) Charm(attach); else Belt(attach);
   // Takes every vertex into prefab-local space so the collider fits the model after the child
   // rotations and offsets. The 0.008 padding keeps flat parts from producing a zero-thickness
   // box.
   var bounds = new Bounds(Vector3.zero, Vector3.zero); bool first = true;
   foreach (var mesh in attach.GetComponentsInChildren<MeshFilter>()) foreach (var vertex in mesh.sharedMesh.vertices) {
    var point = prefab.transform.InverseTransformPoint(mesh.transform.TransformPoint(vertex));
    if (first) { bounds = new Bounds(point, Vector3.zero); first = false; } else bounds.Encapsulate(point); }
   var boxCollider = prefab.AddComponent<BoxCollider>(); boxCollider.center = bounds.center; boxCollider.size = bounds.size + Vector3.one * .008f;
   itemData.m_weight = charm ? .5f : 1f;
  }
  static void Materials(GameObject prefab) {
   // Source material is taken from the prefab's renderers first, or else from any material
   // currently loaded. With neither, no material can be cloned, so Apply fails.
   if (bronze) return; Material model = null;
   foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true)) foreach (var material in renderer.sharedMaterials) if (material) { model = material; break; }
   if (!model) foreach (var material in Resources.FindObjectsOfTypeAll<Material>()) if (material) { model = material; break; }
   if (!model) throw new System.InvalidOperationException("No native item material available.");
   bronze = Material(model, new Color(.61f, .40f, .15f), .65f); leather = Material(model, new Color(.22f, .105f, .045f), 0); dark = Material(model, new Color(.13f, .14f, .12f), .30f);
   wind = Material(model, new Color(.12f, .78f, .80f), .25f); wind.EnableKeyword("_EMISSION"); wind.SetColor("_EmissionColor", new Color(.035f, .35f, .40f));
  }
  /// <summary>
  /// The white main texture leaves the color as the only tint. The metallic and glossiness values
  /// are set through the standard shader property names.
  /// </summary>
  static Material Material(Material source, Color color, float metal) { var m = new Material(source) { mainTexture = Texture2D.whiteTexture, color = color }; m.SetFloat("_Metallic", metal); m.SetFloat("_Glossiness", .3f); return m; }
  static GameObject MeshObject(Transform parent, string name, Vector3[] vertices, int[] triangles, Material material) {
   var result = new GameObject(name); result.transform.SetParent(parent, false);
   // Normals are recalculated from the triangles, so shared vertices give smooth shading across
   // adjoining faces.
   var mesh = new Mesh { name = name, vertices = vertices, triangles = triangles }; mesh.RecalculateNormals(); mesh.RecalculateBounds();
   result.AddComponent<MeshFilter>().sharedMesh = mesh; result.AddComponent<MeshRenderer>().sharedMaterial = material; return result;
  }
  /// <summary>
  /// Builds an annulus in the XY plane, extruded along Z. Each segment stores four vertices: inner
  /// and outer, at front and back. The angle starts at +Y, so index 0 sits at the top.
  /// </summary>
  static GameObject Ring(Transform parent, string name, float radius, float width, float depth, Material material, int segments=32) {
   var vertices = new Vector3[segments*4]; var triangles = new System.Collections.Generic.List<int>();
   for (int index=0; index<segments; index++) {
    float angle = index*Mathf.PI*2/segments; Vector2 direction = new Vector2(Mathf.Sin(angle),Mathf.Cos(angle));
    vertices[index*4]=new Vector3(direction.x*(radius-width/2),direction.y*(radius-width/2),-depth/2);
    vertices[index*4+1]=new Vector3(direction.x*(radius+width/2),direction.y*(radius+width/2),-depth/2);
    vertices[index*4+2]=new Vector3(direction.x*(radius-width/2),direction.y*(radius-width/2),depth/2);
    vertices[index*4+3]=new Vector3(direction.x*(radius+width/2),direction.y*(radius+width/2),depth/2);
    // Using modulo on the next index joins the last segment to the first. With 32 segments the
    // ring has 128 vertices and 32·4·6 = 768 indices.
    int n=((index+1)%segments)*4,o=index*4;
    // The four quads form the front face, back face, inner wall and outer wall; their winding sets
    // which side each faces.
    Quad(triangles,o,o+1,n+1,n); Quad(triangles,o+2,n+2,n+3,o+3); Quad(triangles,o,n,n+2,o+2); Quad(triangles,o+1,o+3,n+3,n+1);
   }
   return MeshObject(parent,name,vertices,triangles.ToArray(),material);
  }
  /// <summary>
  /// Splits quad a-b-c-d into triangles a-b-c and a-c-d.
  /// </summary>
  static void Quad(System.Collections.Generic.List<int> t,int a,int b,int c,int d){t.AddRange(new[]{a,b,c,a,c,d});}
  static void Bar(Transform p,string name,Vector3 a,Vector3 b,float width,float thickness,Material m){
   // Side is perpendicular to a→b within the XY plane, so bars lie flat in XY and take their
   // thickness along +Z.
   var direction=b-a;var side=new Vector3(-direction.y,direction.x,0).normalized*width/2;
   var vertices=new[]{a+side,a-side,b-side,b+side,a+side+Vector3.forward*thickness,a-side+Vector3.forward*thickness,b-side+Vector3.forward*thickness,b+side+Vector3.forward*thickness};
   var triangles=new System.Collections.Generic.List<int>();Quad(triangles,0,3,2,1);Quad(triangles,4,5,6,7);Quad(triangles,0,1,5,4);Quad(triangles,1,2,6,5);Quad(triangles,2,3,7,6);Quad(triangles,3,0,4,7);
   MeshObject(p,name,vertices,triangles.ToArray(),m);
  }
  static void Gem(Transform p,string name,Vector3 center,float radius,Material m){
   // Octahedron with one vertex on each ± axis at the given radius, closed by eight triangles.
   var vertices=new[]{center+Vector3.forward*radius,center-Vector3.forward*radius,center+Vector3.up*radius,center-Vector3.up*radius,center+Vector3.right*radius,center-Vector3.right*radius};
   MeshObject(p,name,vertices,new[]{0,4,2,0,3,4,0,5,3,0,2,5,1,2,4,1,4,3,1,3,5,1,5,2},m);
  }
  static void Ship(Transform p,float scale,float y,float z){
   // Scales x and y, shifts y, and keeps z fixed, so the ship is drawn as a flat relief.
   Vector3 V(float x,float yy)=>new Vector3(x*scale,yy*scale+y,z);
   Bar(p,"Dragonship keel",V(-.055f,-.028f),V(.055f,-.028f),.010f*scale,.006f,bronze);
   Bar(p,"Raised prow",V(-.055f,-.028f),V(-.070f,.005f),.012f*scale,.006f,bronze);
   Bar(p,"Raised stern",V(.055f,-.028f),V(.064f,-.003f),.009f*scale,.006f,bronze);
   Bar(p,"Mast",V(0,-.022f),V(0,.052f),.009f*scale,.008f,bronze);
   // The sail lists both windings of its two triangles, so it shows from either side.
   MeshObject(p,"Curved sail",new[]{V(.006f,.045f),V(.047f,.036f),V(.054f,.001f),V(.007f,.002f)},new[]{0,1,2,0,2,3,2,1,0,3,2,0},bronze);
  }
  /// <summary>
  /// Draws three strokes starting 2.1 rad apart, each a 1.7 rad arc made of 13 bars between 14
  /// points. The radius wobbles between 0.67 and 0.93 of the given radius because of 0.8 ±
  /// 0.13·sin.
  /// </summary>
  static void Wind(Transform p,float radius,float z){for(int stroke=0;stroke<3;stroke++){var points=new Vector3[14];for(int i=0;i<points.Length;i++){float a=i/(float)(points.Length-1)*1.7f+stroke*2.1f;float r=radius*(.8f+.13f*Mathf.Sin(i*.8f));points[i]=new Vector3(Mathf.Sin(a)*r,Mathf.Cos(a)*r,z);}for(int i=1;i<points.Length;i++)Bar(p,"Turquoise wind",points[i-1],points[i],.004f,.002f,wind);}}
  static void Charm(Transform p){
   Ring(p,"Bronze pendant",.095f,.016f,.013f,bronze,32);
   Ring(p,"Dark inner band",.078f,.006f,.010f,dark,32);
   // Ring returns its GameObject, so it can be moved here to hang above the pendant.
   Ring(p,"Suspension ring",.016f,.007f,.012f,bronze,12).transform.localPosition=new Vector3(0,.115f,0);
   Bar(p,"Leather cord left",new Vector3(-.025f,.127f,0),new Vector3(-.065f,.230f,0),.009f,.007f,leather);
   Bar(p,"Leather cord right",new Vector3(.025f,.127f,0),new Vector3(.065f,.230f,0),.009f,.007f,leather);
   Gem(p,"Wind stone",new Vector3(0,.025f,-.012f),.023f,wind);
   Ship(p,1,-.039f,-.015f);Wind(p,.069f,-.023f);
   // Twelve rivets at π/6 (30°) steps on radius 0.096 sit just outside the 0.078 inner band.
   for(int i=0;i<12;i++){float a=i*Mathf.PI/6;Gem(p,"Bronze rivet",new Vector3(Mathf.Sin(a)*.096f,Mathf.Cos(a)*.096f,-.012f),.005f,bronze);}
  }
  static void Belt(Transform p){
   // Rotating 90° about X stands the ring's axis upright, so the band circles horizontally.
   var band=Ring(p,"Leather belt",.16f,.012f,.067f,leather,40);band.transform.localRotation=Quaternion.Euler(90,0,0);
   // z = -0.168 puts the buckle just past the band's outer edge at 0.16 + 0.006.
   var buckle=new GameObject("Ship buckle").transform;buckle.SetParent(p,false);buckle.localPosition=new Vector3(0,0,-.168f);
   Ring(buckle,"Bronze buckle rim",.063f,.012f,.014f,bronze,24);Ring(buckle,"Buckle inner rim",.049f,.006f,.009f,dark,24);Ship(buckle,.75f,.006f,-.011f);Wind(buckle,.052f,-.021f);
   Gem(buckle,"Turquoise buckle stone",new Vector3(0,-.046f,-.015f),.012f,wind);
   // Twenty knots at π/10 (18°) steps around the band. Each is turned by its own angle so its X of
   // two crossed bars faces outward.
   for(int i=0;i<20;i++){float a=i*Mathf.PI/10;var position=new Vector3(Mathf.Sin(a)*.168f,0,Mathf.Cos(a)*.168f);var knot=new GameObject("Bronze belt detail").transform;knot.SetParent(p,false);knot.localPosition=position;knot.localRotation=Quaternion.Euler(0,a*Mathf.Rad2Deg,0);
    Bar(knot,"Stamped knot",new Vector3(-.008f,-.024f,0),new Vector3(.008f,.024f,0),.003f,.003f,bronze);
    Bar(knot,"Stamped knot",new Vector3(.008f,-.024f,0),new Vector3(-.008f,.024f,0),.003f,.003f,bronze);
   }
  }
  /// <summary>
  /// Builds the same 40-segment upright band as Belt, with caller-chosen size and material.
  /// </summary>
  public static GameObject CreateLeatherBand(Transform parent, float radius, float thickness, float height, Material material) {
   var band = Ring(parent, "Leather belt", radius, thickness, height, material, 40);
   band.transform.localRotation = Quaternion.Euler(90, 0, 0); return band;
  }
 }
}
