/*
 * Swaps a belt drop prefab's native look for the raven belt model, replacing its meshes, LODs and
 * colliders with a single fitted box collider.
 */
using System.Linq; using UnityEngine;
namespace UtilityBelt;internal static class RavenBeltModel
{
 public static void Build(Transform root)=>ReferenceRavenBelt.Build(root);
 public static void ReplaceDrop(GameObject prefab)
 {
  foreach(var r in prefab.GetComponentsInChildren<Renderer>(true)) if(r is MeshRenderer|| r is SkinnedMeshRenderer)r.enabled=false;
  foreach(var l in prefab.GetComponentsInChildren<LODGroup>(true)) Object.DestroyImmediate(l);
  foreach(var c in prefab.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(c);
  var model=new GameObject("Raven belt dropped model");model.transform.SetParent(prefab.transform,false);
  Build(model.transform);
  // Detaching each mesh before removing its cleanup component keeps the generated meshes alive for
  // the prefab.
  foreach(var part in model.GetComponentsInChildren<BeltMeshCleanup>(true)){part.Mesh=null;Object.DestroyImmediate(part);}
  var col=prefab.AddComponent<BoxCollider>();col.center=new Vector3(0,-.02f,.02f);col.size=new Vector3(.43f,.22f,.36f);
 }
}
