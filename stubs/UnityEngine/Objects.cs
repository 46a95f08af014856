// Stand-in for UnityEngine's object model: objects that compare equal to null once destroyed,
// game objects with components, a transform hierarchy with local and world poses, Instantiate
// copying a hierarchy, and the frame clock. Only the members the mod and the stand-in game call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }

    public class Object : Il2CppObjectBase
    {
        internal bool Destroyed;
        private string _name = "";
        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.Destroyed, bNull = b is null || b.Destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object o) => o is Object u && this == u;
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>Unity destroys at the end of the frame; the stand-in destroys at once.</summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (obj == null) return;
            switch (obj)
            {
                case GameObject go:
                    foreach (var child in go.transform.Children.ToList()) DestroyImmediate(child.gameObject);
                    foreach (var c in go.Components.ToList()) c.Destroyed = true;
                    go.transform.SetParent(null, true);
                    GameObject.Roots.Remove(go);
                    break;
                case Transform _:
                    throw new InvalidOperationException("Can't destroy a Transform; destroy its GameObject.");
                case Component c:
                    c.gameObject.Components.Remove(c);
                    break;
            }
            obj.Destroyed = true;
        }

        /// <summary>
        /// Unlike Unity, Awake is never called on the copied components.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            var map = new Dictionary<Object, Object>();
            var copy = CopyTree(original, map);
            foreach (var c in map.Values.OfType<Component>()) Remap(c, map);
            copy.transform.SetParent(null, false);
            copy.transform.localPosition = original.transform.position;
            copy.transform.localRotation = original.transform.rotation;
            copy.transform.localScale = original.transform.lossyScale;
            if (worldPositionStays) copy.transform.SetParent(parent, true);
            else
            {
                copy.transform.localPosition = original.transform.localPosition;
                copy.transform.localRotation = original.transform.localRotation;
                copy.transform.localScale = original.transform.localScale;
                copy.transform.SetParent(parent, false);
            }
            return copy;
        }

        private static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name) { layer = src.layer };
            go.SetActive(src.activeSelf);
            map[src] = go;
            map[src.transform] = go.transform;
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            go.transform.localScale = src.transform.localScale;
            foreach (var c in src.Components)
            {
                if (c is Transform) continue;
                var clone = c.CloneFor(go);
                map[c] = clone;
            }
            foreach (var child in src.transform.Children)
                CopyTree(child.gameObject, map).transform.SetParent(go.transform, false);
            return go;
        }

        /// <summary>References to objects inside the copied hierarchy point at their copies.</summary>
        private static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (var t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.GetValue(c) is Object o && map.TryGetValue(o, out var mapped)) f.SetValue(c, mapped);
                    else if (f.GetValue(c) is Array a && typeof(Object).IsAssignableFrom(f.FieldType.GetElementType()))
                    {
                        var copy = (Array)a.Clone();
                        for (int i = 0; i < copy.Length; i++)
                            if (copy.GetValue(i) is Object e && map.TryGetValue(e, out var m)) copy.SetValue(m, i);
                        f.SetValue(c, copy);
                    }
                }
        }
    }

    public enum PrimitiveType { Sphere, Cylinder, Cube }

    public sealed class GameObject : Object
    {
        /// <summary>The scene's root objects, in creation order.</summary>
        public static readonly List<GameObject> Roots = new List<GameObject>();

        internal readonly List<Component> Components = new List<Component>();
        public Transform transform { get; }
        public int layer;
        public bool activeSelf { get; private set; } = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            Components.Add(transform);
            Roots.Add(this);
        }

        /// <summary>
        /// Only sets the flag. Unlike Unity, no OnEnable or OnDisable is called on the components.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            Components.Add(c);
            // Only Awake is called here. Unity also calls OnEnable and, later, Start on a new
            // MonoBehaviour.
            c.Awake();
            return c;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            // Only each object's own flag is checked, so a search that starts on an active object
            // under an inactive parent still finds components. Unity goes by activeInHierarchy and
            // would find none.
            if (!includeInactive && !go.activeSelf) return;
            list.AddRange(go.Components.OfType<T>());
            foreach (var child in go.transform.Children) Collect(child.gameObject, includeInactive, list);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            // A cylinder gets a BoxCollider here, where Unity gives it a CapsuleCollider. The mesh
            // is an empty Mesh that only carries the primitive's name.
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else go.AddComponent<BoxCollider>();
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        internal virtual void Awake() { }

        internal virtual Component CloneFor(GameObject owner)
        {
            var c = (Component)MemberwiseClone();
            c.gameObject = owner;
            owner.Components.Add(c);
            return c;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
    }

    public class Behaviour : Component { public bool enabled = true; }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            if (_parent != null) _parent.Children.Remove(this);
            else GameObject.Roots.Remove(gameObject);
            _parent = newParent;
            if (_parent != null) _parent.Children.Add(this);
            else GameObject.Roots.Add(gameObject);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            var ps = _parent != null ? _parent.lossyScale : Vector3.one;
            localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 pos, Quaternion rot)
        {
            position = pos;
            rotation = rot;
        }

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var local = Quaternion.Inverse(rotation) * (p - position);
            var s = lossyScale;
            return new Vector3(local.x / s.x, local.y / s.y, local.z / s.z);
        }
    }

    public class Collider : Component { public bool isTrigger; }
    public class SphereCollider : Collider { public float radius = 0.5f; }
    public class BoxCollider : Collider { }
    public class Rigidbody : Component { public bool isKinematic; public bool useGravity = true; }
    public class Joint : Component { }
    public class ConfigurableJoint : Joint { }

    public class Shader : Object
    {
        private static readonly string[] BuiltIn = { "Universal Render Pipeline/Lit", "Unlit/Color" };
        internal readonly string[] Properties;
        private Shader(string name, string[] properties) { this.name = name; Properties = properties; }

        /// <summary>
        /// Only the two names in BuiltIn are found. Each call builds a new Shader, where Unity
        /// returns the one loaded shader.
        /// </summary>
        public static Shader Find(string name) => Array.IndexOf(BuiltIn, name) < 0 ? null
            : new Shader(name, name.StartsWith("Universal") ? new[] { "_BaseColor", "_EmissionColor" } : new[] { "_Color" });
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private readonly HashSet<string> _keywords = new HashSet<string>();
        public Shader shader { get; }
        public Material(Shader shader) { this.shader = shader; name = shader.name; }
        public bool HasProperty(string property) => Array.IndexOf(shader.Properties, property) >= 0;
        public void SetColor(string property, Color color) => _colors[property] = color;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
    }

    public class Mesh : Object { }

    public class MeshFilter : Component { public Mesh sharedMesh; }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Il2CppReferenceArray<Material> sharedMaterials = new Material[0];
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;

        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        /// <summary>
        /// Only renames the target mesh. Unlike Unity, no vertices are baked into it.
        /// </summary>
        public void BakeMesh(Mesh mesh, bool useScale) => mesh.name = sharedMesh.name + " (baked)";
    }

    public class Texture2D : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
    }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>Reads a PNG's size from its header; anything that isn't a PNG fails.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            // Unity also accepts JPG data, which fails here.
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(PngSignature)) return false;
            tex.width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            tex.height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return true;
        }
    }

    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand, UpperChest
    }

    public class Animator : Behaviour
    {
        public readonly Dictionary<HumanBodyBones, Transform> Bones = new Dictionary<HumanBodyBones, Transform>();
        /// <summary>
        /// Here the animator counts as humanoid as soon as any bone is put in Bones. Unity takes
        /// this from the animator's avatar.
        /// </summary>
        public bool isHuman => Bones.Count > 0;
        public Transform GetBoneTransform(HumanBodyBones bone) => Bones.TryGetValue(bone, out var t) ? t : null;
    }

    /// <summary>The frame clock, advanced by the loader stand-in.</summary>
    public static class Time
    {
        public static float realtimeSinceStartup { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Application
    {
        /// <summary>
        /// Writes the address to the console instead of opening it.
        /// </summary>
        public static void OpenURL(string url) => Console.WriteLine("[OpenURL] " + url);
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}
