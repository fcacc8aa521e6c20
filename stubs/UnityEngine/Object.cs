// Stand-in for the Unity engine's core (objects, hierarchy, components, player loop), not the real engine.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
 public enum FindObjectsSortMode { None }
 public enum PrimitiveType { Sphere }

 public class Object {
  internal static readonly HashSet<Object> Live = new();
  internal bool dead;
  string n = "";
  public Object() { Live.Add(this); }
  public virtual string name { get => n; set => n = value; }
  public static implicit operator bool(Object o) => o is not null && !o.dead;
  public static bool operator ==(Object a, Object b) => !a ? !b : ReferenceEquals(a, b);
  public static bool operator !=(Object a, Object b) => !(a == b);
  public override bool Equals(object o) => base.Equals(o);
  public override int GetHashCode() => base.GetHashCode();
  internal virtual Object Dup() { var o = (Object)MemberwiseClone(); Live.Add(o); return o; }
  internal virtual void Kill() { dead = true; Live.Remove(this); }
  /// <summary>
  /// In this stub destruction, including the OnDestroy call, happens at once, where Unity's Destroy
  /// waits until after the current Update loop and the object stays usable until then.
  /// </summary>
  public static void Destroy(Object obj) { if (obj) obj.Kill(); }
  public static void DestroyImmediate(Object obj) => Destroy(obj);
  public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
   Live.OfType<T>().Where(o => o is Component c ? c.go.activeInHierarchy : o is not GameObject g || g.activeInHierarchy).ToArray();
  public static T Instantiate<T>(T original) where T : Object => (T)Copy(original, null, true, null);
  public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Copy(original, parent, worldPositionStays, null);
  public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Copy(original, null, true, (position, rotation));

  static Object Copy(Object o, Transform parent, bool stays, (Vector3 p, Quaternion r)? at) {
   var src = o as GameObject ?? (o as Component)?.go;
   if (src is null) { var c = o.Dup(); c.name = o.name + "(Clone)"; return c; }
   var map = new Dictionary<Object, Object>();
   var g = new GameObject(src, map); g.name = src.name + "(Clone)";
   foreach (var k in map.Values.OfType<Component>().ToArray()) Remap(k, map);
   Transform t = g.transform, s = src.transform;
   if (at != null) { t.localPosition = at.Value.p; t.localRotation = at.Value.r; }
   else if ((parent is null || stays) && s.p is not null) { t.localPosition = s.position; t.localRotation = s.rotation; t.localScale = s.lossyScale; }
   if (parent is null) GameObject.Wake(g); else t.SetParent(parent, stays);
   return map[o];
  }
  static readonly Dictionary<Type, FieldInfo[]> Fields = new();
  /// <summary>
  /// MemberwiseClone has already copied every instance field, including private and non-serialized
  /// ones, and this step remaps them, where Unity clones only serialized fields and leaves the rest
  /// at their initial values.
  /// </summary>
  static void Remap(Component c, Dictionary<Object, Object> map) {
   var type = c.GetType();
   if (!Fields.TryGetValue(type, out var fs)) {
    var l = new List<FieldInfo>();
    for (var t = type; t != typeof(Object); t = t.BaseType) l.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
    Fields[type] = fs = l.ToArray();
   }
   foreach (var f in fs) {
    var v = f.GetValue(c);
    // A cloned component gets a new, empty event in this stub, where Unity keeps the serialized
    // persistent listeners and drops only those added in code.
    if (typeof(Events.UnityEventBase).IsAssignableFrom(f.FieldType)) f.SetValue(c, Activator.CreateInstance(f.FieldType));
    else if (v is Object o && map.TryGetValue(o, out var m)) f.SetValue(c, m);
    else if (v is Object[] a) {
     a = (Object[])a.Clone();
     for (int i = 0; i < a.Length; i++) if (a[i] is not null && map.TryGetValue(a[i], out m)) a[i] = m;
     f.SetValue(c, a);
    }
   }
  }
 }

 public sealed class GameObject : Object {
  internal readonly List<Component> comps = new();
  internal bool active = true;
  public int layer;
  public Transform transform { get; private set; }
  public GameObject(string name, params Type[] components) {
   this.name = name;
   Use(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
   foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
  }
  internal GameObject(GameObject s, Dictionary<Object, Object> map) {
   name = s.name; active = s.active; layer = s.layer; map[s] = this;
   foreach (var c in s.comps) {
    var k = (Component)c.Dup(); k.go = this; comps.Add(k); map[c] = k;
    if (k is MonoBehaviour m) m.awoken = false;
    if (k is Transform t) { transform = t; t.p = null; t.kids = new(); }
   }
   foreach (var ch in s.transform.kids) { var g = new GameObject(ch.go, map); g.transform.p = transform; transform.kids.Add(g.transform); }
  }
  void Use(Transform t) {
   var o = transform; t.go = this; transform = t;
   if (o is null) { comps.Insert(0, t); return; }
   comps[comps.IndexOf(o)] = t; t.localPosition = o.localPosition; t.localRotation = o.localRotation; t.localScale = o.localScale;
   t.p = o.p; t.kids = o.kids; foreach (var k in t.kids) k.p = t;
   if (t.p is not null) t.p.kids[t.p.kids.IndexOf(o)] = t;
   o.dead = true; Live.Remove(o);
  }
  public bool activeSelf => active;
  public bool activeInHierarchy => active && (transform.p is null || transform.p.go.activeInHierarchy);
  /// <summary>
  /// Only Awake is sent in this stub, where Unity also calls OnEnable on activation and OnDisable
  /// on deactivation.
  /// </summary>
  public void SetActive(bool value) { active = value; if (value) Wake(this); }
  internal static void Wake(GameObject g) { if (g.activeInHierarchy) Up(g); }
  static void Up(GameObject g) {
   foreach (var c in g.comps.ToArray()) if (c is MonoBehaviour m && !m.awoken && m) { m.awoken = true; PlayerLoop.Call(m, "Awake"); }
   foreach (var k in g.transform.kids.ToArray()) if (k.go.active) Up(k.go);
  }
  public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
  public Component AddComponent(Type componentType) {
   if (componentType == typeof(RectTransform)) { if (transform is not RectTransform) Use(new RectTransform()); return transform; }
   var c = (Component)Activator.CreateInstance(componentType, true); c.go = this; comps.Add(c);
   if (c is MonoBehaviour m && activeInHierarchy) { m.awoken = true; PlayerLoop.Call(m, "Awake"); }
   return c;
  }
  public T GetComponent<T>() => comps.OfType<T>().FirstOrDefault();
  public Component GetComponent(Type type) => comps.FirstOrDefault(type.IsInstanceOfType);
  public T[] GetComponents<T>() => comps.OfType<T>().ToArray();
  public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
  public T[] GetComponentsInChildren<T>(bool includeInactive = false) { var l = new List<T>(); if (includeInactive || activeInHierarchy) Collect(l, includeInactive); return l.ToArray(); }
  void Collect<T>(List<T> l, bool all) { l.AddRange(comps.OfType<T>()); foreach (var k in transform.kids) if (all || k.go.active) k.go.Collect(l, all); }
  /// <summary>
  /// Inactive objects are searched as well in this stub, where Unity's GetComponentInParent without
  /// arguments skips components on inactive objects.
  /// </summary>
  public T GetComponentInParent<T>() { for (var t = transform; t is not null; t = t.p) if (t.go.GetComponent<T>() is T c) return c; return default; }
  internal override void Kill() {
   dead = true; Live.Remove(this);
   transform.p?.kids.Remove(transform); transform.p = null;
   foreach (var k in transform.kids.ToArray()) k.go.Kill();
   foreach (var c in comps.ToArray()) c.Kill();
  }
  public static GameObject CreatePrimitive(PrimitiveType type) {
   // The sphere in this stub is an octahedron of six vertices and eight triangles rather than
   // Unity's finely tessellated sphere mesh, though the 0.5 radius matches.
   var g = new GameObject("Sphere", typeof(MeshFilter), typeof(MeshRenderer), typeof(SphereCollider));
   const float r = .5f;
   g.GetComponent<MeshFilter>().sharedMesh = new Mesh { name = "Sphere",
    vertices = new[] { new Vector3(r, 0, 0), new Vector3(-r, 0, 0), new Vector3(0, r, 0), new Vector3(0, -r, 0), new Vector3(0, 0, r), new Vector3(0, 0, -r) },
    triangles = new[] { 0, 2, 4, 1, 4, 2, 0, 4, 3, 1, 3, 4, 0, 5, 2, 1, 2, 5, 0, 3, 5, 1, 5, 3 } };
   g.GetComponent<MeshFilter>().sharedMesh.RecalculateNormals();
   g.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
   return g;
  }
 }

 public class Component : Object {
  internal GameObject go;
  public GameObject gameObject => go;
  public Transform transform => go.transform;
  public override string name { get => go.name; set => go.name = value; }
  public T GetComponent<T>() => go.GetComponent<T>();
  public T[] GetComponents<T>() => go.GetComponents<T>();
  public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
  public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
  public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
  internal override void Kill() {
   go.comps.Remove(this);
   if (this is MonoBehaviour m && m.awoken) PlayerLoop.Call(m, "OnDestroy");
   base.Kill();
  }
 }
 /// <summary>
 /// Changing enabled calls neither OnEnable nor OnDisable in this stub, as Unity would, and only
 /// gates the player loop's update calls.
 /// </summary>
 public class Behaviour : Component { public bool enabled { get; set; } = true; }
 public class MonoBehaviour : Behaviour { internal bool awoken; }
 /// <summary>
 /// Only the constructor runs in this stub, where Unity's CreateInstance also calls Awake and
 /// OnEnable on the new object.
 /// </summary>
 public class ScriptableObject : Object { public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true); }
 public static class Resources { public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray(); }

 public class Transform : Component {
  internal Transform p;
  internal List<Transform> kids = new();
  public Vector3 localPosition { get; set; }
  public Quaternion localRotation { get; set; } = Quaternion.identity;
  public Vector3 localScale { get; set; } = Vector3.one;
  public Transform parent { get => p; set => SetParent(value); }
  public void SetParent(Transform parent, bool worldPositionStays = true) {
   Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
   p?.kids.Remove(this); p = parent; p?.kids.Add(this);
   if (worldPositionStays) {
    var ps = p is null ? Vector3.one : p.lossyScale;
    position = wp; rotation = wr; localScale = new Vector3(ws.x / ps.x, ws.y / ps.y, ws.z / ps.z);
   }
   GameObject.Wake(go);
  }
  public int childCount => kids.Count;
  public Transform GetChild(int index) => kids[index];
  public int GetSiblingIndex() => p is null ? 0 : p.kids.IndexOf(this);
  public void SetAsLastSibling() { if (p is not null) { p.kids.Remove(this); p.kids.Add(this); } }
  public Transform Find(string n) {
   var t = this;
   foreach (var s in n.Split('/')) if ((t = t.kids.FirstOrDefault(k => k.name == s)) is null) return null;
   return t;
  }
  public Matrix4x4 localToWorldMatrix => p is null ? Local : p.localToWorldMatrix * Local;
  public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
  Matrix4x4 Local => Matrix4x4.TRS(localPosition, localRotation, localScale);
  public Vector3 position {
   get => p is null ? localPosition : p.localToWorldMatrix.MultiplyPoint3x4(localPosition);
   set => localPosition = p is null ? value : p.worldToLocalMatrix.MultiplyPoint3x4(value);
  }
  public Quaternion rotation {
   get => p is null ? localRotation : p.rotation * localRotation;
   set => localRotation = p is null ? value : Quaternion.Inverse(p.rotation) * value;
  }
  public Vector3 lossyScale { get { var m = Matrix4x4.TRS(Vector3.zero, Quaternion.Inverse(rotation), Vector3.one) * localToWorldMatrix; return m.Diagonal; } }
  public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);
  public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);
 }
 public sealed class RectTransform : Transform {
  public Vector2 anchorMin { get; set; } = new(.5f, .5f);
  public Vector2 anchorMax { get; set; } = new(.5f, .5f);
  public Vector2 pivot { get; set; } = new(.5f, .5f);
  public Vector2 anchoredPosition { get; set; }
  public Vector2 sizeDelta { get; set; } = new(100, 100);
  public Rect rect => new(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
 }

 public static class Time {
  public static float unscaledTime { get; internal set; }
 }
 public enum KeyCode { Escape = 27, E = 101 }
 public static class Input {
  static readonly HashSet<KeyCode> Down = new();
  public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
  public static void Press(KeyCode key) => Down.Add(key);
  internal static void EndFrame() => Down.Clear();
 }
 public static class PlayerLoop {
  static readonly Dictionary<(Type, string), MethodInfo> Methods = new();
  public static void RunFrame(float deltaTime) {
   Time.unscaledTime += deltaTime;
   // Start is never called in this stub, where Unity calls it once before a behaviour's first
   // Update.
   foreach (var n in new[] { "FixedUpdate", "Update", "LateUpdate" })
    foreach (var b in Object.Live.OfType<MonoBehaviour>().Where(On).ToArray()) if (On(b)) Call(b, n);
   Input.EndFrame();
  }
  static bool On(MonoBehaviour b) => b && b.enabled && b.go.activeInHierarchy;
  internal static void Call(MonoBehaviour b, string n) {
   var type = b.GetType();
   if (!Methods.TryGetValue((type, n), out var m)) {
    for (var t = type; m is null && t != typeof(MonoBehaviour); t = t.BaseType) m = t.GetMethod(n, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
    Methods[(type, n)] = m;
   }
   try { m?.Invoke(b, null); } catch (TargetInvocationException e) { Console.Error.WriteLine(e.InnerException); }
  }
 }
}
