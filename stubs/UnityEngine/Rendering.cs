// Stand-in for the Unity engine's rendering data (meshes, renderers, materials, textures, lights), not the real engine: nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine {
 public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
 public enum FilterMode { Bilinear = 1 }
 public enum TextureWrapMode { Repeat, Clamp }
 public enum LightType { Point = 2 }
 public enum LightShadows { None }

 public sealed class Mesh : Object {
  Vector3[] v = { };
  Vector2[] uvs = { };
  int[] tri = { };
  static T[] C<T>(T[] a) => (T[])a.Clone();
  public Vector3[] vertices { get => C(v); set { v = C(value); RecalculateBounds(); } }
  public Vector2[] uv { get => C(uvs); set => uvs = C(value); }
  public int[] triangles { get => C(tri); set => tri = C(value); }
  public Matrix4x4[] bindposes { get; set; } = { };
  public Bounds bounds { get; private set; }
  public int vertexCount => v.Length;
  /// <summary>
  /// There is always exactly one submesh here, and the submesh argument is ignored, while Unity
  /// meshes can hold several submeshes with their own triangle lists.
  /// </summary>
  public int subMeshCount => 1;
  public int[] GetTriangles(int submesh) => C(tri);
  public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
  public void SetTriangles(List<int> triangles, int submesh) => tri = triangles.ToArray();
  /// <summary>
  /// The channel argument is ignored and every call overwrites the same UV set, unlike Unity, which
  /// keeps a separate set per channel.
  /// </summary>
  public void SetUVs(int channel, List<Vector2> uvs) => this.uvs = uvs.ToArray();
  public void RecalculateBounds() { var b = new Bounds(v.Length > 0 ? v[0] : default, Vector3.zero); foreach (var p in v) b.Encapsulate(p); bounds = b; }
  // Normals only serve lighting, and nothing is drawn here.
  public void RecalculateNormals() { }
 }

 public sealed class MeshFilter : Component {
  public Mesh sharedMesh { get; set; }
 }
 public class Renderer : Component {
  Material[] mats = { };
  Dictionary<int, MaterialPropertyBlock> blocks = new();
  public bool enabled { get; set; } = true;
  public bool forceRenderingOff { get; set; }
  public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = (Material[])value.Clone(); }
  public Material sharedMaterial { get => mats.FirstOrDefault(); set => mats = new[] { value }; }
  public void GetPropertyBlock(MaterialPropertyBlock properties) => GetPropertyBlock(properties, -1);
  public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => properties.colors = blocks.TryGetValue(materialIndex, out var b) ? new(b.colors) : new();
  public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);
  public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => blocks[materialIndex] = new MaterialPropertyBlock { colors = new(properties.colors) };
  internal override Object Dup() { var r = (Renderer)base.Dup(); r.blocks = new(); return r; }
 }
 public sealed class MeshRenderer : Renderer { }
 public sealed class SkinnedMeshRenderer : Renderer {
  public Mesh sharedMesh { get; set; }
  public Transform[] bones { get; set; } = { };
  public Transform rootBone { get; set; }
  /// <summary>
  /// Only copies the shared mesh's data here; the scale flag, the bones and any pose are not
  /// applied, while Unity bakes the currently skinned shape.
  /// </summary>
  public void BakeMesh(Mesh mesh, bool useScale) { mesh.vertices = sharedMesh.vertices; mesh.uv = sharedMesh.uv; mesh.triangles = sharedMesh.triangles; }
 }
 public sealed class MaterialPropertyBlock {
  internal Dictionary<string, Color> colors = new();
  public void SetColor(string name, Color value) => colors[name] = value;
 }

 public sealed class Shader : Object {
  static readonly Dictionary<string, Shader> All = new();
  internal string[] properties = { };
  /// <summary>
  /// A name never seen before gives a new shader with no properties instead of null, which Unity
  /// returns when no shader of that name exists.
  /// </summary>
  public static Shader Find(string name) {
   if (!All.TryGetValue(name, out var s)) All[name] = s = new Shader { name = name, properties = name == "Standard" ? new[] { "_Color", "_MainTex", "_Glossiness", "_Metallic", "_BumpMap", "_EmissionColor" } : new string[0] };
   return s;
  }
 }
 public class Material : Object {
  readonly Dictionary<string, object> values = new();
  readonly HashSet<string> keywords = new();
  public Shader shader { get; set; }
  public Material(Shader shader) { this.shader = shader; if (HasProperty("_Color")) color = Color.white; }
  public Material(Material source) { name = source.name; shader = source.shader; values = new(source.values); keywords = new(source.keywords); }
  internal override Object Dup() => new Material(this);
  public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
  public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
  public bool HasProperty(string name) => shader.properties.Contains(name);
  public void SetFloat(string name, float value) => values[name] = value;
  public void SetColor(string name, Color value) => values[name] = value;
  public Color GetColor(string name) => values.TryGetValue(name, out var v) ? (Color)v : default;
  public void SetTexture(string name, Texture value) => values[name] = value;
  public Texture GetTexture(string name) => values.TryGetValue(name, out var v) ? (Texture)v : null;
  public void EnableKeyword(string keyword) => keywords.Add(keyword);
  public void DisableKeyword(string keyword) => keywords.Remove(keyword);
 }

 public class Texture : Object {
  public int width { get; protected set; }
  public int height { get; protected set; }
  public FilterMode filterMode { get; set; }
  public TextureWrapMode wrapMode { get; set; }
 }
 public sealed class Texture2D : Texture {
  static Texture2D white;
  Color[] px;
  public Texture2D(int width, int height) => Reinitialize(width, height);
  public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height) { }
  public static Texture2D whiteTexture { get { if (!white) { white = new Texture2D(4, 4) { name = "UnityWhite" }; white.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray()); } return white; } }
  public bool Reinitialize(int width, int height) { this.width = width; this.height = height; px = new Color[width * height]; return true; }
  public void SetPixel(int x, int y, Color color) => px[y * width + x] = color;
  public Color GetPixel(int x, int y) => px[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
  public void SetPixels(Color[] colors) => colors.CopyTo(px, 0);
  /// <summary>
  /// Neighbouring texels are always clamped at the edges through GetPixel here, whatever wrapMode
  /// says, while Unity honours the texture's wrap mode.
  /// </summary>
  public Color GetPixelBilinear(float u, float v) {
   float x = u * width - .5f, y = v * height - .5f;
   int x0 = (int)MathF.Floor(x), y0 = (int)MathF.Floor(y);
   float fx = x - x0, fy = y - y0;
   Color Mix(Color a, Color b, float t) => new(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
   return Mix(Mix(GetPixel(x0, y0), GetPixel(x0 + 1, y0), fx), Mix(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), fx), fy);
  }
  public void Apply() { }
  internal override Object Dup() { var t = (Texture2D)base.Dup(); t.px = (Color[])px.Clone(); return t; }
 }
 public sealed class Sprite : Object {
  public Texture2D texture { get; private set; }
  /// <summary>
  /// The rect, pivot and pixels-per-unit are ignored here; only the texture is kept, while Unity
  /// builds the sprite from all of them.
  /// </summary>
  public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100) => new() { texture = texture };
 }
 public sealed class Font : Object { }

 public sealed class Light : Behaviour {
  public LightType type { get; set; } = LightType.Point;
  public Color color { get; set; } = Color.white;
  public float intensity { get; set; } = 1;
  public float range { get; set; } = 10;
  public LightShadows shadows { get; set; }
 }
 public struct LOD { public Renderer[] renderers; }
 public sealed class LODGroup : Component {
  /// <summary>
  /// Always an empty array here, while Unity returns the group's configured levels of detail.
  /// </summary>
  public LOD[] GetLODs() => new LOD[0];
 }
 public sealed class Animator : Behaviour {
  Dictionary<string, bool> bools = new();
  public bool GetBool(string name) => bools.TryGetValue(name, out var b) && b;
  public void SetBool(string name, bool value) => bools[name] = value;
  internal override Object Dup() { var a = (Animator)base.Dup(); a.bools = new(bools); return a; }
 }
}
