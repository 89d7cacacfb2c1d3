// Stand-in for the host's engine (UnityEngine): plain vector maths, and a renderer that records each draw call.
using static System.FormattableString;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public override string ToString() => Invariant($"({x}, {y})");
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 up => new(0f, 1f, 0f);
        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized => magnitude > 1E-05f ? new(x / magnitude, y / magnitude, z / magnitude) : default;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public override string ToString() => Invariant($"({x}, {y}, {z})");
    }

    public record struct Color(float r, float g, float b, float a)
    {
        public static Color grey => new(0.5f, 0.5f, 0.5f, 1f);
        public override string ToString() => Invariant($"RGBA({r}, {g}, {b}, {a})");
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Abs(float f) => Math.Abs(f);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Pow(float f, float p) => MathF.Pow(f, p);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    }

    public struct Quaternion
    {
        public float angle;
        public Vector3 axis;
        public static Quaternion identity => default;
        /// <summary>
        /// Stores angle and axis as given, unlike Unity, which builds a normalized x, y, z, w
        /// rotation.
        /// </summary>
        public static Quaternion AngleAxis(float angle, Vector3 axis) => new() { angle = angle, axis = axis };
    }

    public struct Matrix4x4
    {
        public Vector3 position, scale;
        public Quaternion rotation;
        /// <summary>
        /// Stores the parts as given, unlike Unity, which composes a 4x4 transform.
        /// </summary>
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) => new() { position = pos, rotation = q, scale = s };
    }

    public class Mesh { public string name; }
    public class Shader { public string name; }
    public class Camera { }

    public class Material
    {
        public string texPath, file;
        public Shader shader;
    }

    public class MaterialPropertyBlock
    {
        public Color color;
        public void SetColor(string name, Color value) => color = value;
    }

    public record DrawCall(Mesh mesh, Matrix4x4 matrix, Material material, Color? color);

    public static class Graphics
    {
        public static readonly List<DrawCall> calls = new();
        /// <summary>
        /// Records instead of rendering, unlike Unity; layer, camera and submesh are ignored, and
        /// only the block's last set color is kept.
        /// </summary>
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera = null, int submeshIndex = 0, MaterialPropertyBlock properties = null)
            => calls.Add(new(mesh, matrix, material, properties?.color));
    }
}
