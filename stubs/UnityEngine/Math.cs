// Stand-in for the Unity engine's math types (vectors, quaternions, matrices, bounds, colours, Mathf), not the real engine.
using System;
using System.Linq;
using N = System.Numerics;

namespace UnityEngine {
 public struct Vector2 {
  public float x, y;
  public Vector2(float x, float y) { this.x = x; this.y = y; }
 }

 public struct Vector3 : IEquatable<Vector3> {
  public float x, y, z;
  public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
  public static Vector3 zero => new(0, 0, 0);
  public static Vector3 one => new(1, 1, 1);
  public static Vector3 up => new(0, 1, 0);
  public static Vector3 forward => new(0, 0, 1);
  public static Vector3 right => new(1, 0, 0);
  public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
  public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
  public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
  public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
  public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
  public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
  public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
  public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
  public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
  public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
  public static Vector3 operator *(float d, Vector3 a) => a * d;
  public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
  public static bool operator ==(Vector3 a, Vector3 b) => Dot(a - b, a - b) < 1e-10f;
  public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
  public bool Equals(Vector3 o) => x == o.x && y == o.y && z == o.z;
  public override bool Equals(object o) => o is Vector3 v && Equals(v);
  public override int GetHashCode() => HashCode.Combine(x, y, z);
 }

 public struct Quaternion {
  public float x, y, z, w;
  public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
  public static Quaternion identity => new(0, 0, 0, 1);
  static Quaternion Axis(float degrees, float ax, float ay, float az) { float h = degrees * MathF.PI / 360f, s = MathF.Sin(h); return new(ax * s, ay * s, az * s, MathF.Cos(h)); }
  public static Quaternion Euler(float x, float y, float z) => Axis(y, 0, 1, 0) * Axis(x, 1, 0, 0) * Axis(z, 0, 0, 1);
  public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);
  public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection) {
   Vector3 f = fromDirection.normalized, t = toDirection.normalized, c = Vector3.Cross(f, t);
   float d = Vector3.Dot(f, t);
   if (d < -.999999f) { c = Vector3.Cross(Vector3.right, f); if (c.magnitude < 1e-5f) c = Vector3.Cross(Vector3.up, f); c = c.normalized; return new(c.x, c.y, c.z, 0); }
   float m = MathF.Sqrt(c.x * c.x + c.y * c.y + c.z * c.z + (1 + d) * (1 + d));
   return new(c.x / m, c.y / m, c.z / m, (1 + d) / m);
  }
  /// <summary>
  /// A zero forward vector normalizes to zero here and produces a degenerate matrix, where Unity
  /// returns the identity rotation and logs a message.
  /// </summary>
  public static Quaternion LookRotation(Vector3 forward, Vector3 upwards) {
   Vector3 f = forward.normalized, r = Vector3.Cross(upwards, f).normalized, u = Vector3.Cross(f, r);
   return From(N.Quaternion.CreateFromRotationMatrix(new N.Matrix4x4(r.x, r.y, r.z, 0, u.x, u.y, u.z, 0, f.x, f.y, f.z, 0, 0, 0, 0, 1)));
  }
  internal static Quaternion From(N.Quaternion q) => new(q.X, q.Y, q.Z, q.W);
  public static Quaternion operator *(Quaternion a, Quaternion b) => new(
   a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y, a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
   a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w, a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
  public static Vector3 operator *(Quaternion q, Vector3 v) { var u = new Vector3(q.x, q.y, q.z); var t = Vector3.Cross(u, v) * 2; return v + t * q.w + Vector3.Cross(u, t); }
 }

 // Kept as the transposed System.Numerics matrix (row vectors), so Unity's A * B is b.n * a.n.
 public struct Matrix4x4 {
  internal N.Matrix4x4 n;
  Matrix4x4(N.Matrix4x4 n) { this.n = n; }
  public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) =>
   new(N.Matrix4x4.CreateScale(s.x, s.y, s.z) * N.Matrix4x4.CreateFromQuaternion(new N.Quaternion(q.x, q.y, q.z, q.w)) * N.Matrix4x4.CreateTranslation(pos.x, pos.y, pos.z));
  public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new(b.n * a.n);
  public Matrix4x4 inverse { get { N.Matrix4x4.Invert(n, out var r); return new(r); } }
  public Quaternion rotation { get { N.Matrix4x4.Decompose(n, out _, out var q, out _); return Quaternion.From(q); } }
  internal Vector3 Diagonal => new(n.M11, n.M22, n.M33);
  public Vector3 MultiplyPoint3x4(Vector3 p) { var v = N.Vector3.Transform(new N.Vector3(p.x, p.y, p.z), n); return new(v.X, v.Y, v.Z); }
 }

 public struct Bounds {
  public Vector3 center, extents;
  public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * .5f; }
  public Vector3 size => extents * 2;
  public Vector3 min => center - extents;
  public Vector3 max => center + extents;
  public void Encapsulate(Vector3 point) {
   Vector3 a = min, b = max;
   a = new(MathF.Min(a.x, point.x), MathF.Min(a.y, point.y), MathF.Min(a.z, point.z));
   b = new(MathF.Max(b.x, point.x), MathF.Max(b.y, point.y), MathF.Max(b.z, point.z));
   center = (a + b) * .5f; extents = (b - a) * .5f;
  }
 }

 public struct Color : IEquatable<Color> {
  public float r, g, b, a;
  public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
  public static Color white => new(1, 1, 1);
  public static Color black => new(0, 0, 0);
  public static Color gray => new(.5f, .5f, .5f);
  public static Color operator *(Color c, float d) => new(c.r * d, c.g * d, c.b * d, c.a * d);
  /// <summary>
  /// This stub compares the components exactly, where Unity's Color equality goes through Vector4
  /// equality, which allows a tiny difference.
  /// </summary>
  public static bool operator ==(Color x, Color y) => x.Equals(y);
  public static bool operator !=(Color x, Color y) => !x.Equals(y);
  public bool Equals(Color o) => r == o.r && g == o.g && b == o.b && a == o.a;
  public override bool Equals(object o) => o is Color c && Equals(c);
  public override int GetHashCode() => HashCode.Combine(r, g, b, a);
 }

 public struct Rect {
  public float x, y, width, height;
  public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
 }

 public static class Mathf {
  public const float PI = MathF.PI, Rad2Deg = 180f / MathF.PI;
  public static float Sin(float f) => MathF.Sin(f);
  public static float Cos(float f) => MathF.Cos(f);
  public static float Atan2(float y, float x) => MathF.Atan2(y, x);
  public static float Abs(float f) => MathF.Abs(f);
  /// <summary>
  /// On an empty array this throws, because LINQ's Min has no element to return, where Unity's
  /// Mathf.Min returns 0.
  /// </summary>
  public static float Min(params float[] values) => values.Min();
  public static float Max(float a, float b) => MathF.Max(a, b);
  /// <summary>
  /// This also throws on an empty array, where Unity returns 0.
  /// </summary>
  public static float Max(params float[] values) => values.Max();
  public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
  public static float Clamp01(float value) => Clamp(value, 0, 1);
  public static float Repeat(float t, float length) => Clamp(t - MathF.Floor(t / length) * length, 0, length);
  // 2D gradient noise: hashed corner gradients (+-1, +-1), quintic fade, mapped from [-1, 1] to [0, 1].
  public static float PerlinNoise(float x, float y) {
   int ix = (int)MathF.Floor(x), iy = (int)MathF.Floor(y);
   float fx = x - ix, fy = y - iy, u = Fade(fx), v = Fade(fy);
   float a = Lerp(Grad(ix, iy, fx, fy), Grad(ix + 1, iy, fx - 1, fy), u), b = Lerp(Grad(ix, iy + 1, fx, fy - 1), Grad(ix + 1, iy + 1, fx - 1, fy - 1), u);
   return Clamp01((Lerp(a, b, v) + 1) * .5f);
  }
  static float Fade(float t) => t * t * t * (t * (t * 6 - 15) + 10);
  static float Lerp(float a, float b, float t) => a + (b - a) * t;
  static float Grad(int ix, int iy, float dx, float dy) {
   int h = unchecked(ix * 374761393 + iy * 668265263); h = unchecked((h ^ (h >> 13)) * 1274126177); h ^= h >> 16;
   return ((h & 1) == 0 ? dx : -dx) + ((h & 2) == 0 ? dy : -dy);
  }
 }
}
