// Stands in for Unity's value types and maths: vectors, rects, colours, 2D GUI matrices (translation and
// scale; the only rotation the game uses is Quaternion.identity), Mathf and Random, and textures kept as pixels.
namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 operator *(Vector3 v, float f) { return new Vector3(v.x * f, v.y * f, v.z * f); }
    }

    public struct Quaternion
    {
        public static Quaternion identity => new Quaternion();
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        internal bool Contains(Vector2 point) { return point.x >= x && point.x < x + width && point.y >= y && point.y < y + height; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f);
    }

    public struct Matrix4x4
    {
        float sx, sy, tx, ty;
        Matrix4x4(float sx, float sy, float tx, float ty) { this.sx = sx; this.sy = sy; this.tx = tx; this.ty = ty; }

        internal static Matrix4x4 identity => new Matrix4x4(1f, 1f, 0f, 0f);
        /// <summary>
        /// Rotation and the z parts are ignored: only 2D scale and offset are kept, while Unity's
        /// TRS builds a full 4x4 transform that includes the rotation.
        /// </summary>
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) { return new Matrix4x4(s.x, s.y, pos.x, pos.y); }
        public static Matrix4x4 Translate(Vector3 v) { return new Matrix4x4(1f, 1f, v.x, v.y); }
        internal static Matrix4x4 Scale(Vector2 s) { return new Matrix4x4(s.x, s.y, 0f, 0f); }
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) { return new Matrix4x4(a.sx * b.sx, a.sy * b.sy, a.sx * b.tx + a.tx, a.sy * b.ty + a.ty); }

        internal Rect Map(Rect r)
        {
            float x0 = sx * r.x + tx, x1 = sx * (r.x + r.width) + tx, y0 = sy * r.y + ty, y1 = sy * (r.y + r.height) + ty;
            return new Rect(System.Math.Min(x0, x1), System.Math.Min(y0, y1), System.Math.Abs(x1 - x0), System.Math.Abs(y1 - y0));
        }
    }

    public static class Mathf
    {
        public static float Abs(float f) { return System.Math.Abs(f); }
        public static float Sin(float f) { return (float)System.Math.Sin(f); }
        public static float Min(float a, float b) { return System.Math.Min(a, b); }
        public static float Max(float a, float b) { return System.Math.Max(a, b); }
        public static int Max(int a, int b) { return System.Math.Max(a, b); }
        public static float Clamp(float value, float min, float max) { return System.Math.Clamp(value, min, max); }
        public static int Clamp(int value, int min, int max) { return System.Math.Clamp(value, min, max); }
        public static float Clamp01(float value) { return Clamp(value, 0f, 1f); }
        public static float Lerp(float a, float b, float t) { return a + (b - a) * Clamp01(t); }
        public static int RoundToInt(float f) { return (int)System.Math.Round(f, System.MidpointRounding.ToEven); }
        public static bool Approximately(float a, float b) { return Abs(a - b) < 1e-6f * Max(1f, Max(Abs(a), Abs(b))); }
        public static float MoveTowards(float current, float target, float maxDelta) { return Abs(target - current) <= maxDelta ? target : current + System.Math.Sign(target - current) * maxDelta; }
    }

    public static class Random
    {
        static readonly System.Random random = new System.Random();
        /// <summary>
        /// Each run draws from a new unseeded System.Random, and there is no Random.InitState to
        /// seed it as Unity allows.
        /// </summary>
        public static float Range(float min, float max) { return min + (float)random.NextDouble() * (max - min); }
    }

    public class Texture : Object { }

    public enum TextureFormat { RGBA32 }

    public sealed class Texture2D : Texture
    {
        readonly int width;
        readonly Color[] pixels;

        /// <summary>
        /// The format and mip chain are ignored, and the height is kept only in the pixel count.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { this.width = width; pixels = new Color[width * height]; }

        public void SetPixel(int x, int y, Color color) { pixels[y * width + x] = color; }

        // The stand-in has no GPU to upload the pixels to.
        public void Apply() { }
    }
}
