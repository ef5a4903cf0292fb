// Stand-in for the Unity engine: the members that src/ calls, plus the least the engine itself does to drive them.
// Colliders are their world-space bounding boxes, drawing only keeps state, and the screen is the console.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float f) => new Vector3(a.x * f, a.y * f, a.z * f);
        public static Vector3 operator *(float f, Vector3 a) => a * f;
        public static Vector3 operator /(Vector3 a, float f) => new Vector3(a.x / f, a.y / f, a.z / f);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        public override string ToString() => "(" + x.ToString("0.00") + ", " + y.ToString("0.00") + ", " + z.ToString("0.00") + ")";
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        // Degrees, turned about z, then x, then y, as the engine does.
        public static Quaternion Euler(float x, float y, float z)
        {
            return Axis(0f, 1f, 0f, y) * Axis(1f, 0f, 0f, x) * Axis(0f, 0f, 1f, z);
        }

        private static Quaternion Axis(float ax, float ay, float az, float degrees)
        {
            float half = degrees * Mathf.PI / 360f;
            float s = (float)Math.Sin(half);
            return new Quaternion(ax * s, ay * s, az * s, (float)Math.Cos(half));
        }

        internal Quaternion Inverse => new Quaternion(-x, -y, -z, w);

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
                a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Quaternion r = q * new Quaternion(v.x, v.y, v.z, 0f) * q.Inverse;
            return new Vector3(r.x, r.y, r.z);
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color clear => new Color(0f, 0f, 0f, 0f);
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public override string ToString() => "RGBA(" + r.ToString("0.000") + ", " + g.ToString("0.000") + ", " + b.ToString("0.000") + ", " + a.ToString("0.000") + ")";
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public struct Bounds
    {
        public Vector3 center, extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            extents = size * 0.5f;
        }

        public Vector3 size => extents * 2f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        internal static Bounds Enclosing(Vector3[] points)
        {
            Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            Vector3 max = -min;
            foreach (Vector3 p in points)
            {
                min = new Vector3(Math.Min(min.x, p.x), Math.Min(min.y, p.y), Math.Min(min.z, p.z));
                max = new Vector3(Math.Max(max.x, p.x), Math.Max(max.y, p.y), Math.Max(max.z, p.z));
            }

            return new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public struct Ray
    {
        public Vector3 origin, direction;

        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction / direction.magnitude;
        }
    }

    public struct RaycastHit
    {
        public Collider collider;
        public Vector3 point;
        public float distance;
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public static float Abs(float f) => Math.Abs(f);
        public static float Clamp01(float f) => f < 0f ? 0f : f > 1f ? 1f : f;
        public static float Exp(float f) => (float)Math.Exp(f);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public enum FogMode
    {
        Linear = 1,
        Exponential,
        ExponentialSquared
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static int frameCount { get; private set; }

        // Stand-in only: one frame of the engine. Update, then OnGUI, on every live behaviour.
        public static void Step(float seconds)
        {
            // Only Update and OnGUI are sent; Start, LateUpdate, OnEnable and OnDisable never are,
            // as they would be in the engine.
            time += seconds;
            frameCount++;
            foreach (string message in new[] { "Update", "OnGUI" })
            {
                foreach (Object o in Object.Live.ToArray())
                {
                    if (o is MonoBehaviour b && !b.destroyed && b.gameObject.activeInHierarchy)
                    {
                        b.Send(message);
                    }
                }
            }
        }
    }

    public static class Random
    {
        // Seeded, so that every run plays the same.
        private static readonly System.Random Generator = new System.Random(1);

        public static float value => (float)Generator.NextDouble();
        public static int Range(int min, int max) => Generator.Next(min, max);
        public static float Range(float min, float max) => min + (max - min) * value;

        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    Vector3 v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    if (v.sqrMagnitude <= 1f)
                    {
                        return v;
                    }
                }
            }
        }
    }

    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        private static int _lastId;
        private readonly int _id = ++_lastId;
        internal bool destroyed;
        private string _name = string.Empty;

        public Object()
        {
            Live.Add(this);
        }

        public virtual string name
        {
            get => _name;
            set => _name = value;
        }

        public int GetInstanceID() => _id;

        // The engine's null rule: a destroyed object equals null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        /// <summary>
        /// This is plain reference equality, so a destroyed object's Equals(null) is false, while
        /// the engine's Equals follows the same null rule as ==.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => _id;

        /// <summary>
        /// Destruction happens at once, while the engine waits until the end of the frame.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (o is null || o.destroyed)
            {
                return;
            }

            if (o is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray())
                {
                    Destroy(child.gameObject);
                }

                foreach (Component c in go.components.ToArray())
                {
                    Destroy(c);
                }

                go.transform.SetParent(null, true);
            }
            else if (o is Component component)
            {
                (component as MonoBehaviour)?.Send("OnDestroy");
                component.gameObject.components.Remove(component);
            }

            o.destroyed = true;
            Live.Remove(o);
        }

        /// <summary>
        /// Only the vertex array is copied; uv, colors32 and triangles stay shared with the
        /// original, whereas an engine clone owns copies of all its data.
        /// </summary>
        public static Mesh Instantiate(Mesh original)
        {
            return new Mesh
            {
                name = original.name + "(Clone)",
                vertices = (Vector3[])original.vertices.Clone(),
                uv = original.uv,
                colors32 = original.colors32,
                triangles = original.triangles
            };
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }
        public int layer;
        public bool activeSelf { get; private set; } = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
        }

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only sets the flag and sends no Awake, OnEnable or OnDisable, so a behaviour added while
        /// inactive never gets Awake here, unlike in the engine.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T();
            c.gameObject = this;
            components.Add(c);
            if (activeInHierarchy)
            {
                (c as MonoBehaviour)?.Send("Awake");
            }

            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
            {
                if (c is T found)
                {
                    return found;
                }
            }

            return default(T);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        /// <summary>
        /// Inactive objects are searched too, whereas the engine skips them by default.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }

            return default(T);
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform _parent;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent
        {
            get => _parent;
            set => SetParent(value, true);
        }

        /// <summary>
        /// Scale is never adjusted, so under a scaled parent the world scale changes, while the
        /// engine keeps it when worldPositionStays is true.
        /// </summary>
        public void SetParent(Transform value, bool worldPositionStays)
        {
            Vector3 p = position;
            Quaternion r = rotation;
            _parent?.children.Remove(this);
            _parent = value;
            _parent?.children.Add(this);
            if (worldPositionStays)
            {
                position = p;
                rotation = r;
            }
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : _parent.rotation.Inverse * value;
        }

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = localPosition + localRotation * new Vector3(p.x * localScale.x, p.y * localScale.y, p.z * localScale.z);
            return _parent == null ? local : _parent.TransformPoint(local);
        }

        internal Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = localRotation.Inverse * ((_parent == null ? p : _parent.InverseTransformPoint(p)) - localPosition);
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t._parent)
            {
                if (t == other)
                {
                    return true;
                }
            }

            return false;
        }
    }

    public class MonoBehaviour : Component
    {
        // The engine's messages, found by name on the behaviour's own class or a base class.
        internal void Send(string message)
        {
            for (Type type = GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    // An exception from the message escapes to the caller and ends the frame,
                    // whereas the engine logs it and goes on with the other behaviours.
                    method.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
                    return;
                }
            }
        }
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        public Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 min = bounds.min, max = bounds.max;
            return new Vector3(Math.Clamp(p.x, min.x, max.x), Math.Clamp(p.y, min.y, max.y), Math.Clamp(p.z, min.z, max.z));
        }

        public bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            return Physics.Cast(this, ray.origin, ray.direction, maxDistance, 0f, out hit);
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        public bool convex;

        public override Bounds bounds => Bounds.Enclosing(Array.ConvertAll(sharedMesh.vertices, transform.TransformPoint));
    }

    public static class LayerMask
    {
        /// <summary>
        /// A fixed layer table, where the engine reads the project's layer names.
        /// </summary>
        private static readonly string[] Names = { "Default", "static_solid", "Default_small", "terrain", "piece", "character" };

        public static int GetMask(params string[] names)
        {
            int mask = 0;
            foreach (string name in names)
            {
                int layer = Array.IndexOf(Names, name);
                mask |= layer < 0 ? 0 : 1 << layer;
            }

            return mask;
        }

        public static string LayerToName(int layer) => layer >= 0 && layer < Names.Length ? Names[layer] : string.Empty;
    }

    public static class Physics
    {
        private static IEnumerable<Collider> Seen(int mask)
        {
            foreach (Object o in Object.Live.ToArray())
            {
                if (o is Collider c && c.enabled && c.gameObject.activeInHierarchy && (mask & (1 << c.gameObject.layer)) != 0)
                {
                    yield return c;
                }
            }
        }

        // A ray, or a sphere of the given radius, against a collider's box grown by that radius. As in the engine, a
        // cast that starts inside the collider does not hit it.
        internal static bool Cast(Collider c, Vector3 origin, Vector3 direction, float maxDistance, float radius, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            Vector3 dir = direction / direction.magnitude;
            Bounds box = c.bounds;
            box.extents += Vector3.one * radius;
            float near = 0f, far = maxDistance;
            float[] o = { origin.x, origin.y, origin.z }, d = { dir.x, dir.y, dir.z };
            float[] lo = { box.min.x, box.min.y, box.min.z }, hi = { box.max.x, box.max.y, box.max.z };
            bool inside = true;
            for (int i = 0; i < 3; i++)
            {
                inside &= o[i] > lo[i] && o[i] < hi[i];
                if (Math.Abs(d[i]) < 1e-8f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i])
                    {
                        return false;
                    }

                    continue;
                }

                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
            }

            if (inside || near > far)
            {
                return false;
            }

            hit.collider = c;
            hit.distance = near;
            hit.point = c.ClosestPoint(origin + dir * near);
            return true;
        }

        /// <summary>
        /// The query argument is ignored, as the stub has no triggers, and a sweep that starts
        /// inside a collider misses it here, while the engine reports it with distance zero.
        /// </summary>
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            foreach (Collider c in Seen(layerMask))
            {
                if (Cast(c, origin, direction, maxDistance, radius, out RaycastHit hit))
                {
                    hits.Add(hit);
                }
            }

            return hits.ToArray();
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            return SphereCastAll(origin, 0f, direction, maxDistance, layerMask, query);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            hitInfo = default(RaycastHit);
            foreach (RaycastHit hit in RaycastAll(origin, direction, maxDistance, layerMask, query))
            {
                if (hitInfo.collider == null || hit.distance < hitInfo.distance)
                {
                    hitInfo = hit;
                }
            }

            return hitInfo.collider != null;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction query)
        {
            int count = 0;
            foreach (Collider c in Seen(layerMask))
            {
                if (count < results.Length && (c.ClosestPoint(position) - position).magnitude <= radius)
                {
                    results[count++] = c;
                }
            }

            return count;
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int layerMask, QueryTriggerInteraction query)
        {
            // The orientation is ignored and the box stays aligned with the world axes, where the
            // engine turns it by the given rotation.
            Bounds box = new Bounds(center, halfExtents * 2f);
            int count = 0;
            foreach (Collider c in Seen(layerMask))
            {
                if (count < results.Length && Overlap(box, c.bounds, out _, out _))
                {
                    results[count++] = c;
                }
            }

            return count;
        }

        // Boxes that overlap on every axis; the depth is the smallest overlap, pushing a out of b along that axis.
        private static bool Overlap(Bounds a, Bounds b, out Vector3 direction, out float depth)
        {
            float[] amin = { a.min.x, a.min.y, a.min.z }, amax = { a.max.x, a.max.y, a.max.z };
            float[] bmin = { b.min.x, b.min.y, b.min.z }, bmax = { b.max.x, b.max.y, b.max.z };
            depth = float.MaxValue;
            float[] axis = new float[3];
            for (int i = 0; i < 3; i++)
            {
                float overlap = Math.Min(amax[i], bmax[i]) - Math.Max(amin[i], bmin[i]);
                if (overlap < 0f)
                {
                    direction = Vector3.zero;
                    depth = 0f;
                    return false;
                }

                if (overlap < depth)
                {
                    depth = overlap;
                    axis = new float[3];
                    axis[i] = amin[i] + amax[i] < bmin[i] + bmax[i] ? -1f : 1f;
                }
            }

            direction = new Vector3(axis[0], axis[1], axis[2]);
            return true;
        }

        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            // The given positions and rotations are ignored and the colliders' current bounds are
            // used, whereas the engine tests the colliders at the given poses.
            return Overlap(colliderA.bounds, colliderB.bounds, out direction, out distance) && distance > 0f;
        }
    }

    public sealed class Mesh : Object
    {
        /// <summary>
        /// A plain field, so writes into the array change the mesh at once, while the engine's
        /// vertices property hands out a copy.
        /// </summary>
        public Vector3[] vertices = new Vector3[0];
        public Vector2[] uv;
        public Color32[] colors32;
        public int[] triangles;
        public int vertexCount => vertices.Length;
        /// <summary>
        /// Always true here, while in the engine it depends on how the mesh was created or
        /// imported.
        /// </summary>
        public bool isReadable => true;

        /// <summary>
        /// Computed from the vertices on every read, so RecalculateBounds has nothing to do, while
        /// the engine caches bounds until it is called.
        /// </summary>
        public Bounds bounds => Bounds.Enclosing(vertices);

        public void RecalculateBounds()
        {
        }
    }

    public sealed class Texture2D : Object
    {
        public TextureWrapMode wrapMode;

        /// <summary>
        /// Keeps no size, format or pixels, and SetPixels32 and Apply do nothing, unlike the
        /// engine.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
        }

        public void SetPixels32(Color32[] colors)
        {
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Only these two shaders exist, and isSupported is always true.
        /// </summary>
        private static readonly Shader[] BuiltIn = { new Shader { name = "Legacy Shaders/Particles/Additive" }, new Shader { name = "Sprites/Default" } };
        public bool isSupported => true;
        public static Shader Find(string name) => Array.Find(BuiltIn, s => s.name == name);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Object.Live.FindAll(o => o is T).ConvertAll(o => (T)o).ToArray();
        }
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, Color> _colours = new Dictionary<string, Color>();
        public Shader shader { get; }
        public int renderQueue;
        public Texture2D mainTexture;

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        /// <summary>
        /// True for exactly one property name picked from the shader name, where the engine checks
        /// the properties the shader declares.
        /// </summary>
        public bool HasProperty(string property) => property == (shader.name.Contains("Particles") ? "_TintColor" : "_Color");

        public void SetColor(string property, Color colour)
        {
            _colours[property] = colour;
        }

        public Color GetColor(string property) => _colours.TryGetValue(property, out Color c) ? c : Color.clear;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;
    }

    public class MeshRenderer : Renderer
    {
    }

    public static class RenderSettings
    {
        public static bool fog;
        public static FogMode fogMode = FogMode.ExponentialSquared;
        public static float fogDensity = 0.01f;
        public static float fogStartDistance;
        public static float fogEndDistance = 300f;
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed 1920 by 1080 screen, not the window size the engine reports.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public class Camera : Component
    {
        public float fieldOfView = 60f;

        // A plain perspective projection: pixels from the bottom left, z the depth in front of the camera.
        public Vector3 WorldToScreenPoint(Vector3 world)
        {
            Vector3 local = transform.rotation.Inverse * (world - transform.position);
            float focal = Screen.height * 0.5f / (float)Math.Tan(fieldOfView * Mathf.PI / 360f);
            // A point behind the camera comes back as camera-local coordinates rather than pixels
            // as in the engine.
            return local.z <= 0f ? local : new Vector3(Screen.width * 0.5f + local.x / local.z * focal, Screen.height * 0.5f + local.y / local.z * focal, local.z);
        }
    }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIStyle
    {
        public int fontSize;
        public bool richText;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            richText = other.richText;
            normal.textColor = other.normal.textColor;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    // The stand-in screen is the console.
    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();

        public static void Box(Rect position, string text)
        {
            Label(position, text, null);
        }

        /// <summary>
        /// Position and style are ignored, and rich-text tags print as they are.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style)
        {
            if (text.Length > 0)
            {
                Console.WriteLine(text.TrimEnd('\n'));
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On
    }
}
