/*
 * Builds belt attachment visuals from the game's own item assets. Copy clones an item prefab's
 * meshes into a holder that is rotated and scaled to a target size. MakeLantern hangs such a
 * Lantern copy from a kinematic anchor by a limited swing joint, and MegingjordFront turns the
 * front centre of the worn Megingjord into a small plate. BeltLanternSwing and BeltMeshCleanup tie
 * each result's lifetime to its source.
 */
using System.Linq; using HarmonyLib; using UnityEngine;
namespace UtilityBelt;internal static class NativeBeltParts
{
 // Copies the native item prefab's meshes and materials, scaled uniformly
 // so that its longest side matches the given size.
 internal static GameObject Copy(string prefabName,Transform parent,float size)
 {
  var prefab=ObjectDB.instance.GetItemPrefab(prefabName); if(!prefab) return null;
  var model=prefab.transform.Find("attach")??prefab.transform;
  var holder=new GameObject(prefabName+" native belt part"); holder.transform.SetParent(parent,false);
  // When the model has an LODGroup, only renderers of its first LOD level are copied, so
  // lower-detail duplicates are not stacked on top.
  var worldLod=model.GetComponentsInChildren<LODGroup>(true); var lodRenderers=worldLod.Length>0?worldLod[0].GetLODs().FirstOrDefault().renderers:null;
  foreach(var filter in model.GetComponentsInChildren<MeshFilter>(true)){var renderer=filter.GetComponent<MeshRenderer>();
   if(!renderer||!filter.sharedMesh||lodRenderers!=null&&lodRenderers.Length>0&&!lodRenderers.Contains(renderer))continue;
   var part=new GameObject(filter.name,typeof(MeshFilter),typeof(MeshRenderer));part.transform.SetParent(holder.transform,false);
   // Placement is taken relative to the model, dropping the prefab's own world transform; a part
   // with lossy scale 2 under a model of 0.5 gets local scale 4.
   part.transform.localPosition=model.InverseTransformPoint(filter.transform.position);part.transform.localRotation=Quaternion.Inverse(model.rotation)*filter.transform.rotation;
   var ws=filter.transform.lossyScale;var ps=model.lossyScale;part.transform.localScale=new Vector3(ws.x/ps.x,ws.y/ps.y,ws.z/ps.z);
   part.GetComponent<MeshFilter>().sharedMesh=filter.sharedMesh;part.GetComponent<MeshRenderer>().sharedMaterials=renderer.sharedMaterials;}
  var meshes=holder.GetComponentsInChildren<MeshFilter>();if(meshes.Length==0){Object.Destroy(holder);return null;}
  Bounds bounds=new Bounds();bool first=true;
  // Each mesh's eight local bounding-box corners are mapped into holder space; the bits of i
  // choose the sign on each axis, so i=5 gives (+x,-y,+z).
  foreach(var filter in meshes){var lb=filter.sharedMesh.bounds;for(int i=0;i<8;i++){var c=lb.center+Vector3.Scale(lb.extents,new Vector3((i&1)==0?-1:1,(i&2)==0?-1:1,(i&4)==0?-1:1));c=holder.transform.InverseTransformPoint(filter.transform.TransformPoint(c));if(first){bounds=new Bounds(c,Vector3.zero);first=false;}else bounds.Encapsulate(c);}}
  var dim=bounds.size;var length=dim.x>=dim.y&&dim.x>=dim.z?Vector3.right:(dim.y>=dim.z?Vector3.up:Vector3.forward);
  // Length is the largest bounds axis and width the smallest, with ties going to x and then y; the
  // rotation below turns length onto the parent's up and width onto its forward.
  var width=dim.z<=dim.x&&dim.z<=dim.y?Vector3.forward:(dim.y<=dim.x?Vector3.up:Vector3.right);if(length==width)width=length==Vector3.up?Vector3.forward:Vector3.up;
  var rot=Quaternion.Inverse(Quaternion.LookRotation(width,length));
  // Scaling makes the longest side equal size, so size .09 over a 0.45 side gives 0.2, and the
  // offset puts the rotated, scaled bounds centre on the parent's origin.
  var scale=size/Mathf.Max(dim.x,dim.y,dim.z);holder.transform.localRotation=rot;holder.transform.localScale=Vector3.one*scale;holder.transform.localPosition=-(rot*bounds.center)*scale;
  return holder;
 }

 // Cut the front centre out of the worn Megingjord belt mesh.
 internal static bool MegingjordFront(Player player,Transform parent)
 {
  var prefab=ObjectDB.instance.GetItemPrefab("BeltStrength");
  var sharedMeshes=prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true).Select(r=>r.sharedMesh).ToArray();
  var worn=player.GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault(r=>sharedMeshes.Contains(r.sharedMesh)); if(!worn) return false;
  var baked=new Mesh();worn.BakeMesh(baked,true);
  // Baking captures the current pose, and the vertices are then expressed in the space of parent's
  // parent.
  var v=baked.vertices.Select(p=>parent.parent.InverseTransformPoint(worn.transform.TransformPoint(p))).ToArray();
  var maxZ=v.Max(p=>p.z);var tris=new System.Collections.Generic.List<int>();
  // Keeps only triangles whose centroid lies within 3.5 cm of the frontmost vertex depth and
  // within 9 cm of the centre line.
  for(int sm=0;sm<baked.subMeshCount;sm++){var t=baked.GetTriangles(sm);for(int i=0;i<t.Length;i+=3){var c=(v[t[i]]+v[t[i+1]]+v[t[i+2]])/3f;if(c.z>maxZ-.035f&&Mathf.Abs(c.x)<.09f)tris.AddRange(new[]{t[i],t[i+1],t[i+2]});}}
  if(tris.Count==0){Object.Destroy(baked);return false;}
  // Vertices are recentred 1 cm behind the front and shrunk to 45%, so (.05, y, maxZ) becomes
  // (.0225, .45y, .0045).
  var center=new Vector3(0,0,maxZ-.01f);for(int i=0;i<v.Length;i++)v[i]=(v[i]-center)*.45f;
  var mesh=new Mesh{name="Native Megingjord front plate",vertices=v,uv=baked.uv,triangles=tris.ToArray()};mesh.RecalculateNormals();mesh.RecalculateBounds();
  var go=new GameObject(mesh.name,typeof(MeshFilter),typeof(MeshRenderer));go.transform.SetParent(parent,false);
  go.GetComponent<MeshFilter>().sharedMesh=mesh;go.GetComponent<MeshRenderer>().sharedMaterial=worn.sharedMaterial;
  // Copying the worn renderer's property block keeps its per-renderer material overrides on the
  // plate.
  var block=new MaterialPropertyBlock();worn.GetPropertyBlock(block);go.GetComponent<MeshRenderer>().SetPropertyBlock(block);
  go.AddComponent<BeltMeshCleanup>().Mesh=mesh;Object.Destroy(baked);return true;
 }
 // Native Dvergr Lantern geometry with a lightweight swinging physics joint.
 internal static GameObject MakeLantern(Transform root)
 {
  // The kinematic anchor moves with root, while the lantern body is left unparented so physics can
  // swing it in world space.
  var anchor=new GameObject("Lantern kinematic belt anchor",typeof(Rigidbody));anchor.transform.SetParent(root,false);anchor.transform.localPosition=new Vector3(.237f,-.015f,-.015f);
  var a=anchor.GetComponent<Rigidbody>();a.isKinematic=true;a.useGravity=false;
  var holder=new GameObject("Swinging native Dvergr lantern",typeof(Rigidbody));
  holder.transform.position=anchor.transform.position-Vector3.up*.053f;holder.transform.rotation=root.rotation;
  // The copy's longest side is 9 cm; the lowered centre of mass and the angular damping make it
  // hang and settle.
  Copy("Lantern",holder.transform,.09f);var mass=holder.GetComponent<Rigidbody>();mass.mass=.08f;mass.angularDamping=2.5f;mass.interpolation=RigidbodyInterpolation.Interpolate;mass.centerOfMass=new Vector3(0,-.015f,0);
  var joint=holder.AddComponent<ConfigurableJoint>();joint.connectedBody=a;joint.autoConfigureConnectedAnchor=false;joint.connectedAnchor=Vector3.zero;joint.anchor=new Vector3(0,.045f,0);
  // Position stays locked to the anchor, while rotation may swing up to 25 degrees about X and Z
  // and 20 about Y; projection snaps it back past 2.5 cm or 5 degrees.
  joint.xMotion=joint.yMotion=joint.zMotion=ConfigurableJointMotion.Locked;joint.angularXMotion=joint.angularYMotion=joint.angularZMotion=ConfigurableJointMotion.Limited;
  joint.lowAngularXLimit=new SoftJointLimit{limit=-25};joint.highAngularXLimit=new SoftJointLimit{limit=25};joint.angularYLimit=new SoftJointLimit{limit=20};joint.angularZLimit=new SoftJointLimit{limit=25};
  joint.enableCollision=false;joint.projectionMode=JointProjectionMode.PositionAndRotation;joint.projectionDistance=.025f;joint.projectionAngle=5;
  holder.AddComponent<BeltLanternSwing>().Anchor=anchor.transform;return holder;
 }
}

public sealed class BeltLanternSwing : MonoBehaviour
{
 public Transform Anchor;
 /// <summary>
 /// The lantern is not a child of the belt, so it removes itself once its anchor is gone; after a
 /// jump of more than 1 m it is reset below the anchor with zero velocity.
 /// </summary>
 void FixedUpdate(){if(!Anchor){Destroy(gameObject);return;}var body=GetComponent<Rigidbody>();if(Vector3.Distance(body.position,Anchor.position)>1){body.position=Anchor.position-Vector3.up*.053f;body.rotation=Anchor.rotation;body.linearVelocity=Vector3.zero;body.angularVelocity=Vector3.zero;}}
}

// Destroys the mesh generated beside it once it is itself destroyed.
public sealed class BeltMeshCleanup : MonoBehaviour
{
 public Mesh Mesh;
 void OnDestroy(){if(Mesh)Destroy(Mesh);}
}
