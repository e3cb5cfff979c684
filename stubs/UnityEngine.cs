/*
 * Stand-in for the Unity engine (UnityEngine, UnityEngine.UI and TextMeshPro), which no registry
 * serves. It holds only what the plug-in and the other stand-ins call: game objects with components
 * and a transform hierarchy, cloning, MonoBehaviour Awake/Update and coroutines that really wait,
 * textures that read a PNG's size, meshes, materials and a seeded random source. Nothing is drawn.
 * PlayerLoop.Run is the stand-in's own frame driver: it advances time, calls Update and resumes
 * coroutines.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string m_name;
        public virtual string name { get => m_name; set => m_name = value; }

        /// <summary>Clones the whole hierarchy; the clone's MonoBehaviours get Awake.</summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject clone = original.CloneTree(null, original.name + "(Clone)");
            clone.transform.position = position;
            clone.transform.rotation = rotation;
            return clone;
        }

        /// <summary>
        /// instantiateInWorldSpace is ignored in this stub. The clone always keeps the original's
        /// local position, rotation and scale under the new parent, which is what Unity does only
        /// when the argument is false.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool instantiateInWorldSpace)
        {
            return original.CloneTree(parent, original.name + "(Clone)");
        }

        /// <summary>
        /// This stub destroys the object at once. Unity's Destroy waits until the end of the
        /// current frame.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        /// <summary>
        /// Only the object itself is flagged and, for a GameObject, detached from its parent. Its
        /// children and their components are not marked destroyed, unlike Unity, which destroys the
        /// whole hierarchy.
        /// </summary>
        public static void DestroyImmediate(Object obj)
        {
            if (obj is GameObject go) go.transform.SetParent(null, false);
            else if (obj is Component c && !(c is Transform)) c.gameObject.m_components.Remove(c);
            obj.m_destroyed = true;
        }

        /// <summary>
        /// This stub defines no == operator on Object, so a destroyed object does not compare equal
        /// to null as it does in Unity.
        /// </summary>
        internal bool m_destroyed;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_active = true;

        public GameObject(string name)
        {
            this.name = name;
            m_components.Add(new Transform { m_gameObject = this });
        }

        public Transform transform => (Transform)m_components[0];
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && !m_destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// This stub only sets the flag. An object made inactive keeps running its coroutines, and
        /// an object activated later never gets Awake. Unity stops the coroutines and calls Awake
        /// on first activation.
        /// </summary>
        public void SetActive(bool value) => m_active = value;

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            m_components.Add(c);
            if (c is MonoBehaviour mb) MonoBehaviour.Begin(mb);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component GetComponent(Type type) => m_components.Find(type.IsInstanceOfType);
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(string type) => m_components.Find(c => c.GetType().Name == type);

        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            var found = new List<Component>();
            Collect(this, type, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect(GameObject go, Type type, bool includeInactive, List<Component> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.m_components.Where(type.IsInstanceOfType));
            foreach (Transform child in go.transform.m_children.ToArray()) Collect(child.gameObject, type, includeInactive, found);
        }

        internal GameObject CloneTree(Transform parent, string cloneName)
        {
            var clone = new GameObject(cloneName) { m_active = m_active };
            Transform t = clone.transform;
            t.localPosition = transform.localPosition;
            t.localRotation = transform.localRotation;
            t.localScale = transform.localScale;
            if (parent != null) t.SetParent(parent, false);
            foreach (Component c in m_components.Skip(1)) clone.m_components.Add(c.CloneInto(clone));
            foreach (Transform child in transform.m_children) child.gameObject.CloneTree(t, child.name);
            foreach (Component c in clone.m_components) if (c is MonoBehaviour mb) MonoBehaviour.Begin(mb);
            return clone;
        }

        /// <summary>Cube, cylinder and quad get a mesh with UVs, a renderer and a collider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var mf = (MeshFilter)go.AddComponent(typeof(MeshFilter));
            mf.sharedMesh = Mesh.Primitive(type);
            ((MeshRenderer)go.AddComponent(typeof(MeshRenderer))).sharedMaterial = new Material(Shader.Find("Standard"));
            // Every primitive gets a BoxCollider here. Unity gives a sphere a SphereCollider, a
            // capsule or cylinder a CapsuleCollider, and a plane or quad a MeshCollider.
            go.AddComponent(typeof(BoxCollider));
            return go;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public Component GetComponent(string type) => m_gameObject.GetComponent(type);
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component[] GetComponentsInChildren(Type type, bool includeInactive) => m_gameObject.GetComponentsInChildren(type, includeInactive);

        /// <summary>Copies the component's fields for Instantiate; serialised data is copied deeper by overrides.</summary>
        internal virtual Component CloneInto(GameObject owner)
        {
            var c = (Component)MemberwiseClone();
            c.m_gameObject = owner;
            return c;
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        /// <summary>
        /// Parent scale is ignored in both directions here, unlike Unity, whose world position
        /// includes the scale of the parents.
        /// </summary>
        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + parent.rotation * localPosition;
            set => localPosition = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;
        /// <summary>
        /// This matches only the name of a direct child. Unity's Find also accepts a
        /// slash-separated path.
        /// </summary>
        public Transform Find(string n) => m_children.Find(c => c.name == n);

        /// <summary>
        /// worldPositionStays is ignored, so the local values are kept and the world pose changes.
        /// Unity does that only when the argument is false.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.m_children.Remove(this);
            parent = newParent;
            newParent?.m_children.Add(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal IEnumerator m_routine;
        internal double m_resumeAt;

        /// <summary>Runs the routine to its next yield; false once it has ended.</summary>
        internal bool Step()
        {
            if (!m_routine.MoveNext()) return false;
            // Any yield other than WaitForSeconds resumes on the next frame. That includes a
            // nested Coroutine, which Unity would wait on until it finished.
            m_resumeAt = PlayerLoop.Now + (m_routine.Current is WaitForSeconds w ? w.m_Seconds : 1e-4);
            return true;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> s_live = new List<MonoBehaviour>();
        internal List<Coroutine> m_coroutines = new List<Coroutine>();

        internal static void Begin(MonoBehaviour mb)
        {
            s_live.Add(mb);
            if (mb.gameObject.activeInHierarchy) Call(mb, "Awake");
        }

        internal static void Call(MonoBehaviour mb, string method)
        {
            for (Type t = mb.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(mb, null); return; }
            }
        }

        /// <summary>Runs the routine at once up to its first yield, then resumes it as time advances.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { m_routine = routine };
            if (c.Step()) m_coroutines.Add(c);
            return c;
        }

        internal override Component CloneInto(GameObject owner)
        {
            var c = (MonoBehaviour)base.CloneInto(owner);
            c.m_coroutines = new List<Coroutine>();
            return c;
        }
    }

    /// <summary>Stand-in frame driver: each frame calls Update on live, active behaviours and resumes due coroutines.</summary>
    public static class PlayerLoop
    {
        public const float FrameTime = 0.1f;
        internal static double Now;

        public static void Run(float seconds)
        {
            // Frames are fixed steps of 0.1 s, rounded up, with at least one per call. For
            // example, Run(0.25f) gives 3 frames, and Now advances by 0.3.
            int frames = Math.Max(1, (int)Math.Ceiling(seconds / FrameTime - 1e-4));
            for (int i = 0; i < frames; i++)
            {
                Now += FrameTime;
                MonoBehaviour.s_live.RemoveAll(mb => mb.m_destroyed || mb.gameObject.m_destroyed);
                foreach (MonoBehaviour mb in MonoBehaviour.s_live.ToArray())
                {
                    if (mb.enabled && mb.gameObject.activeInHierarchy) MonoBehaviour.Call(mb, "Update");
                    foreach (Coroutine c in mb.m_coroutines.ToArray())
                        if (c.m_resumeAt <= Now + 1e-6 && !c.Step()) mb.m_coroutines.Remove(c);
                }
            }
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public class Texture : Object
    {
        public int width;
        public int height;
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode = TextureWrapMode.Repeat;
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }
    }

    public static class ImageConversion
    {
        /// <summary>Accepts PNG data and resizes the texture to the size in its IHDR header.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            // Only PNG data is accepted here, and only the width and height from its header are
            // read. Unity's LoadImage also takes JPG and decodes the pixels.
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(signature)) return false;
            if (System.Text.Encoding.ASCII.GetString(data, 12, 4) != "IHDR") return false;
            tex.width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            tex.height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
    }

    public class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public int[] triangles = new int[0];
        public Vector3[] normals = new Vector3[0];

        /// <summary>Sums each triangle's face normal into its vertices, then normalises.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[vertices.Length];
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                Vector3 a = vertices[triangles[i]], b = vertices[triangles[i + 1]], c = vertices[triangles[i + 2]];
                Vector3 face = Vector3.Cross(b - a, c - a);
                for (int k = 0; k < 3; k++) n[triangles[i + k]] = n[triangles[i + k]] + face;
            }
            normals = n.Select(v => v.normalized).ToArray();
        }

        internal Mesh Copy() => new Mesh { name = name, vertices = (Vector3[])vertices.Clone(), uv = (Vector2[])uv.Clone(), triangles = (int[])triangles.Clone(), normals = (Vector3[])normals.Clone() };

        internal static Mesh Primitive(PrimitiveType type)
        {
            var mesh = new Mesh { name = type.ToString() };
            var v = new List<Vector3>();
            var u = new List<Vector2>();
            var t = new List<int>();
            void Face(Vector3 centre, Vector3 right, Vector3 up)
            {
                int b = v.Count;
                v.AddRange(new[] { centre - right - up, centre + right - up, centre - right + up, centre + right + up });
                u.AddRange(new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) });
                t.AddRange(new[] { b, b + 2, b + 1, b + 2, b + 3, b + 1 });
            }
            Vector3 x = new Vector3(0.5f, 0f, 0f), y = new Vector3(0f, 0.5f, 0f), z = new Vector3(0f, 0f, 0.5f);
            if (type == PrimitiveType.Quad) Face(Vector3.zero, x, y);
            else if (type == PrimitiveType.Cube)
            {
                Face(z, x * -1f, y); Face(z * -1f, x, y); Face(x, z, y); Face(x * -1f, z * -1f, y); Face(y, x, z); Face(y * -1f, x, z * -1f);
            }
            else
            {
                // Sphere, Capsule, Cylinder and Plane all get this same open tube: 20 segments,
                // radius 0.5, height 2 and no caps. Unity builds a distinct mesh for each of these
                // shapes.
                const int segments = 20;
                for (int i = 0; i <= segments; i++)
                {
                    float a = i * Mathf.PI * 2f / segments;
                    v.Add(new Vector3(Mathf.Cos(a) * 0.5f, 1f, Mathf.Sin(a) * 0.5f)); u.Add(new Vector2((float)i / segments, 1f));
                    v.Add(new Vector3(Mathf.Cos(a) * 0.5f, -1f, Mathf.Sin(a) * 0.5f)); u.Add(new Vector2((float)i / segments, 0f));
                    if (i < segments) t.AddRange(new[] { 2 * i, 2 * i + 2, 2 * i + 1, 2 * i + 1, 2 * i + 2, 2 * i + 3 });
                }
            }
            mesh.vertices = v.ToArray();
            mesh.uv = u.ToArray();
            mesh.triangles = t.ToArray();
            mesh.RecalculateNormals();
            return mesh;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
        private bool m_ownMesh;

        /// <summary>Reading gives this filter its own copy of the shared mesh, as the engine does.</summary>
        public Mesh mesh
        {
            get
            {
                if (!m_ownMesh && sharedMesh != null) { sharedMesh = sharedMesh.Copy(); m_ownMesh = true; }
                return sharedMesh;
            }
            set { sharedMesh = value; m_ownMesh = true; }
        }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, string[]> BuiltIn = new Dictionary<string, string[]>
        {
            { "Standard", new[] { "_Color", "_MainTex", "_EmissionColor" } },
            { "Unlit/Texture", new[] { "_MainTex" } },
            { "Unlit/Color", new[] { "_Color" } },
            { "Unlit/Transparent", new[] { "_MainTex" } },
            { "Legacy Shaders/Diffuse", new[] { "_Color", "_MainTex" } },
            { "Mobile/Diffuse", new[] { "_MainTex" } },
            { "Sprites/Default", new[] { "_Color", "_MainTex" } }
        };
        internal string[] m_properties;

        /// <summary>
        /// Only the names listed above are found, and each call gives a new Shader. Unity finds any
        /// shader included in the build.
        /// </summary>
        public static Shader Find(string name) => BuiltIn.TryGetValue(name, out string[] props) ? new Shader { name = name, m_properties = props } : null;
    }

    public class Material : Object
    {
        public Shader shader;
        private readonly Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
        public Texture mainTexture;

        public Material(Shader shader) { this.shader = shader; name = shader?.name; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            mainTexture = source.mainTexture;
            m_colors = new Dictionary<string, Color>(source.m_colors);
        }

        public Color color { get => m_colors.TryGetValue("_Color", out Color c) ? c : Color.white; set => m_colors["_Color"] = value; }
        public bool HasProperty(string name) => shader != null && Array.IndexOf(shader.m_properties, name) >= 0;
        public void SetColor(string name, Color value) => m_colors[name] = value;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = new Material[0];

        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }

        /// <summary>Reading gives this renderer its own copy of its first material.</summary>
        public Material material
        {
            get
            {
                if (sharedMaterial != null && !m_ownMaterial) { sharedMaterial = new Material(sharedMaterial); m_ownMaterial = true; }
                return sharedMaterial;
            }
            set { sharedMaterial = value; m_ownMaterial = true; }
        }
        private bool m_ownMaterial;
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }

    public class ParticleSystem : Component
    {
        public bool isPlaying = true;
        public int particleCount = 10;

        /// <summary>
        /// withChildren is ignored. The count starts at a fixed 10, and with StopEmitting it stays
        /// there for good, since no particle ever ages out in this stub.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            isPlaying = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) particleCount = 0;
        }
    }

    public class Collider : Component
    {
        public bool enabled = true;
    }

    public class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;
        public Vector3 center = Vector3.zero;
    }

    public class Light : Behaviour
    {
        public Color color = Color.white;
        public float intensity = 1f;
        public float range = 10f;
    }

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
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized => magnitude > 1e-6f ? this * (1f / magnitude) : zero;
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        /// <summary>Degrees; applied Z, then X, then Y, as the engine does.</summary>
        public static Quaternion Euler(float x, float y, float z)
        {
            Quaternion Axis(float deg, float ax, float ay, float az)
            {
                float h = deg * Mathf.PI / 360f, s = Mathf.Sin(h);
                return new Quaternion(ax * s, ay * s, az * s, Mathf.Cos(h));
            }
            return Axis(y, 0f, 1f, 0f) * Axis(x, 1f, 0f, 0f) * Axis(z, 0f, 0f, 1f);
        }

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Quaternion r = q * new Quaternion(v.x, v.y, v.z, 0f) * Inverse(q);
            return new Vector3(r.x, r.y, r.z);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color red => new Color(1f, 0f, 0f);
        public static Color operator *(Color c, float d) => new Color(c.r * d, c.g * d, c.b * d, c.a * d);
        /// <summary>
        /// White and red print by name here, while Unity's Color.ToString always gives the RGBA
        /// form.
        /// </summary>
        public override string ToString() => this.Equals(white) ? "white" : this.Equals(red) ? "red" : $"RGBA({r:0.00}, {g:0.00}, {b:0.00}, {a:0.00})";
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
        public static float Floor(float f) => (float)Math.Floor(f);
    }

    public static class Random
    {
        private static System.Random s_random = new System.Random();

        public static void InitState(int seed) => s_random = new System.Random(seed);

        /// <summary>A float in [0, 1].</summary>
        public static float value => (float)s_random.NextDouble();

        /// <summary>An int from min up to, not including, max.</summary>
        public static int Range(int min, int max) => max <= min ? min : s_random.Next(min, max);
    }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public Sprite sprite { get; set; }
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.Behaviour
    {
        public string text { get; set; } = "";
        public UnityEngine.Color color { get; set; } = UnityEngine.Color.white;
    }
}
