// Stand-in for Unity's value types, components and rendering types. Rendering types only hold their values.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        /// <summary>
        /// Compares components exactly. Unity's Vector3 == also counts vectors as equal when their
        /// difference is shorter than about 1e-5.
        /// </summary>
        public static bool operator ==(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object? other) => other is Vector3 v && this == v;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity => new Quaternion { w = 1f };

        public static Quaternion Euler(float x, float y, float z)
        {
            double cx = Math.Cos(x * Math.PI / 360), sx = Math.Sin(x * Math.PI / 360);
            double cy = Math.Cos(y * Math.PI / 360), sy = Math.Sin(y * Math.PI / 360);
            double cz = Math.Cos(z * Math.PI / 360), sz = Math.Sin(z * Math.PI / 360);
            return new Quaternion
            {
                w = (float)(cx * cy * cz + sx * sy * sz),
                x = (float)(sx * cy * cz + cx * sy * sz),
                y = (float)(cx * sy * cz - sx * cy * sz),
                z = (float)(cx * cy * sz - sx * sy * cz)
            };
        }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => a > b ? a : b;
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 center { get; set; }
        public Vector3 size { get; set; }

        public bool Contains(Vector3 point) =>
            Math.Abs(point.x - center.x) <= size.x / 2 && Math.Abs(point.y - center.y) <= size.y / 2
            && Math.Abs(point.z - center.z) <= size.z / 2;
    }

    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }
    public enum PrimitiveType { Sphere }

    public class Light : Behaviour { }
    public class Camera : Behaviour { }

    public class Collider : Component
    {
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => new Bounds(transform.position, size);
    }

    public class Renderer : Component
    {
        public Material material { get; set; } = new Material(Shader.Find("Standard"));
    }

    public class MeshRenderer : Renderer { }

    public class Shader
    {
        private Shader(string name) { this.name = name; }
        public string name { get; }
        /// <summary>
        /// Always returns a shader with the given name. Unity returns null for a shader it cannot
        /// find.
        /// </summary>
        public static Shader Find(string name) => new Shader(name);
    }

    public class Material
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();

        public Material(Shader shader)
        {
            this.shader = shader ?? throw new ArgumentNullException(nameof(shader));
            if (shader.name.StartsWith("HDRP/"))
            {
                _properties["_BaseColorMap"] = Texture2D.whiteTexture;
                _properties["_BaseColorMap_ST"] = new Vector4(1f, 1f, 0f, 0f);
            }
        }

        public Shader shader { get; }
        public Texture? mainTexture { get; set; }
        public Vector2 mainTextureScale { get; set; }
        public Vector2 mainTextureOffset { get; set; }

        /// <summary>
        /// Knows only names set on this material or given as HDRP defaults. Unity's HasProperty
        /// asks the material's shader instead.
        /// </summary>
        public bool HasProperty(string name) => _properties.ContainsKey(name);
        public void SetVector(string name, Vector4 value) => _properties[name] = value;
        public void SetTexture(string name, Texture value) => _properties[name] = value;
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            // Only the width is kept; height, format and mip chain are ignored. Unity's texture
            // records them.
            this.width = width;
        }

        public static Texture2D whiteTexture { get; } = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Clamp }
    public enum FilterMode { Bilinear }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>Takes the width from a PNG's header; anything that is not a PNG is refused.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            if (data == null || data.Length < 24 || !data.AsSpan(0, 8).SequenceEqual(PngSignature))
                return false;
            // Unity's LoadImage also accepts JPG data and loads the height and pixels as well.
            tex.width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            return true;
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public struct Scene { }

    public enum LoadSceneMode { Single }

    public static class SceneManager
    {
        public static event UnityEngine.Events.UnityAction<Scene, LoadSceneMode>? sceneLoaded;

        /// <summary>The scene's objects are built by the game stand-in; this announces that the scene is loaded.</summary>
        public static void LoadScene(string sceneName) =>
            sceneLoaded?.Invoke(new Scene(), LoadSceneMode.Single);
    }
}
