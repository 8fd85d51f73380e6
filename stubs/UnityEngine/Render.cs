// Stand-in for the game engine (UnityEngine): assets, materials, meshes, cameras and the math types
// the scripts use. Nothing is drawn; the values are kept as the engine would keep them.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Texture : Object { }

    public class Texture2D : Texture { }

    public class Font : Object { }

    public class Shader : Object
    {
        /// <summary>
        /// Any non-empty name gives a new shader in this stub, unlike Unity, which returns null for
        /// a shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            Shader shader = new Shader();
            shader.name = name;
            return shader;
        }
    }

    public class Material : Object
    {
        Dictionary<string, object> mValues = new Dictionary<string, object>();

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            mValues = new Dictionary<string, object>(source.mValues);
        }

        public Shader shader { get; set; }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
        public Color color { get { return Get("_Color", Color.white); } set { SetColor("_Color", value); } }

        T Get<T>(string key, T fallback)
        {
            object value;
            return mValues.TryGetValue(key, out value) ? (T)value : fallback;
        }

        public void SetTexture(string name, Texture value) { mValues[name] = value; }
        public Texture GetTexture(string name) { return Get<Texture>(name, null); }
        public void SetColor(string name, Color value) { mValues[name] = value; }
        public void SetFloat(string name, float value) { mValues[name] = value; }
        public void SetVector(string name, Vector4 value) { mValues[name] = value; }
        public void SetMatrix(string name, Matrix4x4 value) { mValues[name + "#matrix"] = value; }
        public void SetTextureOffset(string name, Vector2 value) { mValues[name + "#offset"] = value; }
        public void SetTextureScale(string name, Vector2 value) { mValues[name + "#scale"] = value; }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public int[] triangles = new int[0];
        public Vector2[] uv = new Vector2[0];
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;

        /// <summary>
        /// This stub hands back sharedMesh itself, unlike Unity, which duplicates an assigned
        /// shared mesh on first access, so edits here also change sharedMesh.
        /// </summary>
        public Mesh mesh
        {
            get
            {
                if (sharedMesh == null) sharedMesh = new Mesh();
                return sharedMesh;
            }
        }
    }

    public class Renderer : Component
    {
        Material[] mMaterials = new Material[0];
        Material mInstance;

        public Material sharedMaterial
        {
            get { return mMaterials.Length > 0 ? mMaterials[0] : null; }
            set { mMaterials = new[] { value }; }
        }

        public Material[] sharedMaterials { get { return mMaterials; } set { mMaterials = value; } }

        /// <summary>The renderer's own copy of its first material, made on first use.</summary>
        public Material material
        {
            get
            {
                if (mInstance == null)
                {
                    mInstance = sharedMaterial != null ? new Material(sharedMaterial) : new Material(Shader.Find("Default"));
                    sharedMaterial = mInstance;
                }
                return mInstance;
            }
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public Mesh mesh;
    }

    public class Camera : Behaviour
    {
        public float orthographicSize = 5f;

        /// <summary>For an orthographic camera: the screen point mapped onto the camera's view, z in front of it.</summary>
        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            float aspect = Screen.width / (float)Screen.height;
            Vector3 origin = transform.position;
            float x = (position.x / Screen.width * 2f - 1f) * orthographicSize * aspect;
            float y = (position.y / Screen.height * 2f - 1f) * orthographicSize;
            return new Vector3(origin.x + x, origin.y + y, origin.z + position.z);
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero { get { return new Vector2(0, 0); } }
        public static Vector2 one { get { return new Vector2(1, 1); } }
        public static Vector2 up { get { return new Vector2(0, 1); } }
        public static Vector2 right { get { return new Vector2(1, 0); } }
        public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.x + b.x, a.y + b.y); }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero { get { return new Vector3(0, 0, 0); } }
        public static Vector3 one { get { return new Vector3(1, 1, 1); } }
        public static Vector3 Scale(Vector3 a, Vector3 b) { return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z); }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static implicit operator Vector4(Vector3 v) { return new Vector4(v.x, v.y, v.z, 0); }
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static implicit operator Vector3(Vector4 v) { return new Vector3(v.x, v.y, v.z); }
    }

    public struct Matrix4x4
    {
        public float m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33;

        public static Matrix4x4 identity
        {
            get
            {
                Matrix4x4 m = new Matrix4x4();
                m.m00 = m.m11 = m.m22 = m.m33 = 1;
                return m;
            }
        }

        public static Vector4 operator *(Matrix4x4 m, Vector4 v)
        {
            return new Vector4(
                m.m00 * v.x + m.m01 * v.y + m.m02 * v.z + m.m03 * v.w,
                m.m10 * v.x + m.m11 * v.y + m.m12 * v.z + m.m13 * v.w,
                m.m20 * v.x + m.m21 * v.y + m.m22 * v.z + m.m23 * v.w,
                m.m30 * v.x + m.m31 * v.y + m.m32 * v.z + m.m33 * v.w);
        }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float yMin { get { return y; } }
        public float yMax { get { return y + height; } }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white { get { return new Color(1, 1, 1); } }
        public static Color black { get { return new Color(0, 0, 0); } }
    }
}
