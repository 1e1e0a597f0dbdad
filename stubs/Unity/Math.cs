// Stand-in for the Unity engine's value types: vectors, a rotation about z, colours, rects, bounds and Mathf.
using System;
using System.Globalization;

namespace UnityEngine {
public struct Vector2 {
  public float x, y;
  public Vector2(float x, float y) { this.x = x; this.y = y; }
  public static Vector2 zero => new Vector2(0f, 0f);
  public static Vector2 one => new Vector2(1f, 1f);
  public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
  public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
  public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
  public static Vector2 operator *(Vector2 a, float f) => new Vector2(a.x * f, a.y * f);
  /// <summary>
  /// The comparison is exact, unlike Unity, whose Vector2 == treats vectors as equal when they are
  /// merely very close.
  /// </summary>
  public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
  public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
  public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
  public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
  public override bool Equals(object o) => o is Vector2 v && v == this;
  public override int GetHashCode() => x.GetHashCode() ^ y.GetHashCode() * 7;
  public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##})", x, y);
}

public struct Vector3 {
  public float x, y, z;
  public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
  public Vector3(float x, float y) : this(x, y, 0f) { }
  public static Vector3 one => new Vector3(1f, 1f, 1f);
  public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
  public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
  public static Vector3 operator *(Vector3 a, float f) => new Vector3(a.x * f, a.y * f, a.z * f);
  public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##}, {2:0.##})", x, y, z);
}

public struct Vector4 {
  public float x, y, z, w;
  public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
  public static Vector4 zero => new Vector4(0f, 0f, 0f, 0f);
  /// <summary>
  /// The comparison is exact, unlike Unity, where Vector4 == also accepts vectors that are very
  /// close.
  /// </summary>
  public static bool operator ==(Vector4 a, Vector4 b) => a.x == b.x && a.y == b.y && a.z == b.z && a.w == b.w;
  public static bool operator !=(Vector4 a, Vector4 b) => !(a == b);
  public override bool Equals(object o) => o is Vector4 v && v == this;
  public override int GetHashCode() => x.GetHashCode() ^ y.GetHashCode() ^ z.GetHashCode() ^ w.GetHashCode();
}

/// <summary>Only rotations about z, which is all a screen-space UI uses; angle in degrees.</summary>
public struct Quaternion {
  internal float angle;
  public static Quaternion identity => new Quaternion();
  /// <summary>
  /// x and y are dropped here, whereas Unity's Euler builds a full 3-D rotation.
  /// </summary>
  public static Quaternion Euler(float x, float y, float z) => new Quaternion { angle = z };
  public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion { angle = a.angle + b.angle };
  internal Vector3 Rotate(Vector3 v) {
    if (angle == 0f) return v;
    double r = angle * Math.PI / 180.0, c = Math.Cos(r), s = Math.Sin(r);
    return new Vector3((float)(v.x * c - v.y * s), (float)(v.x * s + v.y * c), v.z);
  }
}

public struct Color {
  public float r, g, b, a;
  public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
  public static Color white => new Color(1f, 1f, 1f, 1f);
  public static Color clear => new Color(0f, 0f, 0f, 0f);
  /// <summary>
  /// The comparison is exact, unlike Unity, which compares colours through Vector4 and so also
  /// accepts near matches.
  /// </summary>
  public static bool operator ==(Color x, Color y) => x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a;
  public static bool operator !=(Color x, Color y) => !(x == y);
  public override bool Equals(object o) => o is Color c && c == this;
  public override int GetHashCode() => r.GetHashCode() ^ g.GetHashCode() ^ b.GetHashCode() ^ a.GetHashCode();
  public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:0.##}, {1:0.##}, {2:0.##}, {3:0.##})", r, g, b, a);
}

public struct Color32 {
  public byte r, g, b, a;
  public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
  static byte Byte(float f) => (byte)Math.Round(Mathf.Clamp01(f) * 255f);
  public static implicit operator Color32(Color c) => new Color32(Byte(c.r), Byte(c.g), Byte(c.b), Byte(c.a));
  public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
}

public struct Rect {
  public float x, y, width, height;
  public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
  public float xMin => x;
  public float yMin => y;
  public float xMax => x + width;
  public float yMax => y + height;
  public Vector2 size => new Vector2(width, height);
  public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);
}

public struct Bounds {
  public Vector3 center, size;
  public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
  public Vector3 min => center - size * .5f;
}

public static class Mathf {
  public const float PI = (float)Math.PI;
  public const float Infinity = float.PositiveInfinity;
  public static float Min(float a, float b) => a < b ? a : b;
  public static float Max(float a, float b) => a > b ? a : b;
  public static int Max(int a, int b) => a > b ? a : b;
  public static float Abs(float f) => Math.Abs(f);
  public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
  public static float Clamp01(float v) => Clamp(v, 0f, 1f);
  public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
  public static int FloorToInt(float f) => (int)Math.Floor(f);
  public static float Ceil(float f) => (float)Math.Ceiling(f);
  public static float Sin(float f) => (float)Math.Sin(f);
  public static float Cos(float f) => (float)Math.Cos(f);
  public static float Pow(float f, float p) => (float)Math.Pow(f, p);
  /// <summary>A critically damped spring toward target that reaches it in about smoothTime, never overshooting.</summary>
  public static float SmoothDamp(float current, float target, ref float velocity, float smoothTime, float maxSpeed, float deltaTime) {
    smoothTime = Max(.0001f, smoothTime);
    float omega = 2f / smoothTime, x = omega * deltaTime;
    float decay = 1f / (1f + x + .48f * x * x + .235f * x * x * x);
    float change = Clamp(current - target, -maxSpeed * smoothTime, maxSpeed * smoothTime);
    float goal = current - change;
    float temp = (velocity + omega * change) * deltaTime;
    velocity = (velocity - omega * temp) * decay;
    float output = goal + (change + temp) * decay;
    if (target - current > 0f == output > target) { output = target; velocity = 0f; }
    return output;
  }
}
}
