// Stand-in for the Unity engine's object model (UnityEngine and UnityEngine.Rendering): objects with
// Unity's null for destroyed ones and timed Destroy, GameObjects with components, a transform
// hierarchy with world and local poses, Instantiate copying a hierarchy, the Find and FindObjectsOfType
// searches, and the components the mod uses. Physics, rendering and sound are not simulated: a body
// goes where it is told, a renderer and a material only hold their settings, a clip has a name and a
// length, and an audio source only knows what it is playing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        internal static readonly List<Object> Live = new List<Object>();
        private static readonly List<(Object obj, float due)> Pending = new List<(Object, float)>();
        private string _name = "";
        private bool _destroyed;

        public Object() { Live.Add(this); }

        public virtual string name { get => _name; set => _name = value; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a._destroyed;
            bool bNull = b is null || b._destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && this == null;

        public override int GetHashCode() => base.GetHashCode();

        /// <summary>Destroys the object at the end of the current frame.</summary>
        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (obj != null) Pending.Add((obj, Time.time + t));
        }

        /// <summary>Carries out the destroys that are due; the game loop calls it after each step.</summary>
        internal static void DestroyDue()
        {
            List<(Object obj, float due)> due = Pending.Where(p => p.due <= Time.time).ToList();
            Pending.RemoveAll(p => p.due <= Time.time);
            foreach ((Object obj, float _) in due) DestroyNow(obj);
            Live.RemoveAll(o => o._destroyed);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj != null) obj.OnDestroy();
        }

        /// <summary>Forgets every object, as a new start of the game does.</summary>
        internal static void DestroyAll()
        {
            foreach (Object o in Live) o._destroyed = true;
            Live.Clear();
            Pending.Clear();
        }

        internal virtual void OnDestroy() { _destroyed = true; }

        /// <summary>
        /// Only a GameObject can be copied here, since any other Object fails the cast, unlike
        /// Unity, where instantiating a component copies its whole GameObject and returns the
        /// copy's component.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => (T)(Object)GameObject.Clone((GameObject)(Object)original);

        public static T FindObjectOfType<T>() where T : Object => InScenes<T>(false).FirstOrDefault();

        public static Il2CppArrayBase<T> FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            new Il2CppArrayBase<T>(InScenes<T>(includeInactive).ToArray());

        internal static IEnumerable<T> AllOf<T>() where T : Object => Live.OfType<T>().Where(o => o != null).ToList();

        internal static IEnumerable<T> InScenes<T>(bool includeInactive) where T : Object => AllOf<T>().Where(o =>
        {
            GameObject g = o as GameObject ?? (o as Component)?.gameObject;
            return g != null && g.scene.name != null && (includeInactive || g.activeInHierarchy);
        });
    }

    public sealed class GameObject : Object
    {
        /// <summary>The scene that new objects go into; the game's scene loader sets it.</summary>
        internal static Scene activeScene;
        internal readonly List<Component> components = new List<Component>();
        private Scene _scene;
        private bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            _scene = activeScene;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        /// <summary>
        /// Any string can be set as the tag here, unlike Unity, which throws for a tag that is not
        /// defined in the project's tag list.
        /// </summary>
        public string tag = "Untagged";

        /// <summary>The scene of the hierarchy's root; a prefab asset is in none (its name is null).</summary>
        public Scene scene => transform.root.gameObject._scene;

        public bool activeSelf => _active;

        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) { _active = value; }

        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T();
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault(c => c != null);

        public Il2CppArrayBase<T> GetComponents<T>() where T : Component =>
            new Il2CppArrayBase<T>(components.OfType<T>().Where(c => c != null).ToArray());

        public T GetComponentInChildren<T>() where T : Component => InChildren<T>(false).FirstOrDefault();

        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : Component =>
            new Il2CppArrayBase<T>(InChildren<T>(includeInactive).ToArray());

        private IEnumerable<T> InChildren<T>(bool includeInactive) where T : Component
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            foreach (T c in components.OfType<T>()) if (c != null) yield return c;
            for (int i = 0; i < transform.childCount; i++)
                foreach (T c in transform.GetChild(i).gameObject.InChildren<T>(includeInactive)) yield return c;
        }

        /// <summary>The first active object of that name in a loaded scene.</summary>
        public static GameObject Find(string name) =>
            AllOf<GameObject>().FirstOrDefault(g => g.name == name && g.scene.name != null && g.activeInHierarchy);

        /// <summary>
        /// Only a MeshRenderer and a plain Collider are added here, unlike Unity, which gives a
        /// primitive a MeshFilter and a collider of its shape, such as a BoxCollider for a cube.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject g = new GameObject(type.ToString());
            g.AddComponent<MeshRenderer>();
            g.AddComponent<Collider>();
            return g;
        }

        internal override void OnDestroy()
        {
            base.OnDestroy();
            foreach (Transform child in Enumerable.Range(0, transform.childCount).Select(transform.GetChild).ToList())
                DestroyNow(child.gameObject);
            foreach (Component c in components.ToList()) DestroyNow(c);
            transform.SetParent(null, false);
        }

        /// <summary>
        /// Copies a hierarchy as Instantiate does: the copy is a root in the active scene at the
        /// original's world pose, and its components' references to the original's objects point
        /// at the copy's.
        /// </summary>
        internal static GameObject Clone(GameObject original)
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            List<Component> copies = new List<Component>();
            GameObject copy = CloneTree(original, null, map, copies);
            copy.name = original.name + "(Clone)";
            copy.transform.SetPositionAndRotation(original.transform.position, original.transform.rotation);
            foreach (Component c in copies)
            {
                for (Type t = c.GetType(); t != typeof(Component); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        object v = f.GetValue(c);
                        if (v is Object o && map.TryGetValue(o, out Object mapped)) f.SetValue(c, mapped);
                        else if (v is Array a) f.SetValue(c, a.Clone());
                        else if (v is IList && v.GetType().IsGenericType) f.SetValue(c, Activator.CreateInstance(v.GetType(), v));
                    }
                }
            }
            return copy;
        }

        private static GameObject CloneTree(GameObject source, Transform parent, Dictionary<Object, Object> map, List<Component> copies)
        {
            GameObject g = new GameObject(source.name);
            g.tag = source.tag;
            g._active = source._active;
            g.transform.SetParent(parent, false);
            g.transform.localPosition = source.transform.localPosition;
            g.transform.localRotation = source.transform.localRotation;
            g.transform.localScale = source.transform.localScale;
            map[source] = g;
            map[source.transform] = g.transform;
            foreach (Component c in source.components)
            {
                if (c is Transform || c == null) continue;
                // MemberwiseClone makes every field, private and non-serialized ones included,
                // keep the original's value here, unlike Unity's Instantiate, which copies only
                // serialized fields into the new objects.
                Component cc = c.Copy();
                cc.gameObject = g;
                g.components.Add(cc);
                map[c] = cc;
                copies.Add(cc);
            }
            for (int i = 0; i < source.transform.childCount; i++)
                CloneTree(source.transform.GetChild(i).gameObject, g.transform, map, copies);
            return g;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>() where T : Component => gameObject.GetComponentInChildren<T>();

        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : Component =>
            gameObject.GetComponentsInChildren<T>(includeInactive);

        internal Component Copy()
        {
            Component c = (Component)MemberwiseClone();
            Live.Add(c);
            return c;
        }

        internal override void OnDestroy()
        {
            base.OnDestroy();
            gameObject.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class Transform : Component
    {
        private Transform _parent;
        private readonly List<Transform> _children = new List<Transform>();

        public Vector3 localPosition { get; set; } = Vector3.zero;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => _parent;

        public Transform root => _parent == null ? this : _parent.root;

        public int childCount => _children.Count;

        public Transform GetChild(int index) => _children[index];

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

        private Vector3 TransformPoint(Vector3 p)
        {
            Vector3 q = localPosition + localRotation * Vector3.Scale(localScale, p);
            return _parent == null ? q : _parent.TransformPoint(q);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 q = Quaternion.Inverse(localRotation) * ((_parent == null ? p : _parent.InverseTransformPoint(p)) - localPosition);
            return new Vector3(q.x / localScale.x, q.y / localScale.y, q.z / localScale.z);
        }

        public void SetPositionAndRotation(Vector3 p, Quaternion r)
        {
            position = p;
            rotation = r;
        }

        /// <summary>
        /// With worldPositionStays true, only position and rotation are restored here and
        /// localScale stays as it was, unlike Unity, which also changes localScale to keep the
        /// world scale.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 p = position;
            Quaternion r = rotation;
            _parent?._children.Remove(this);
            _parent = newParent;
            newParent?._children.Add(this);
            if (worldPositionStays) SetPositionAndRotation(p, r);
        }

        /// <summary>The descendant at a path of child names such as "HexaBody/PlayerHexaPelvis".</summary>
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t._children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }
    }

    public class Camera : Behaviour
    {
        public StereoTargetEyeMask stereoTargetEye = StereoTargetEyeMask.Both;

        /// <summary>The first enabled camera tagged MainCamera.</summary>
        public static Camera main => Enabled().FirstOrDefault(c => c.gameObject.tag == "MainCamera");

        public static Il2CppArrayBase<Camera> allCameras => new Il2CppArrayBase<Camera>(Enabled().ToArray());

        private static IEnumerable<Camera> Enabled() => InScenes<Camera>(false).Where(c => c.enabled);
    }

    public class Rigidbody : Component
    {
        public bool isKinematic;
        public bool useGravity = true;
        public bool detectCollisions = true;
        public RigidbodyInterpolation interpolation;
        public CollisionDetectionMode collisionDetectionMode;
        public float mass = 1f;
        public float drag;
        public float angularDrag = 0.05f;
        public Vector3 velocity;
        public Vector3 angularVelocity;

        /// <summary>
        /// The body moves at once here, unlike Unity, where MovePosition and MoveRotation take
        /// effect during the next physics step.
        /// </summary>
        public void MovePosition(Vector3 p) { transform.position = p; }

        public void MoveRotation(Quaternion r) { transform.rotation = r; }
    }

    public class Collider : Component
    {
        public bool enabled = true;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;

        /// <summary>
        /// Reading material gives the shared material itself here, so a change reaches every
        /// renderer that shares it, unlike Unity, which gives this renderer its own copy on the
        /// first read.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }

        /// <summary>Nothing is rendered here, so a renderer's bounds are the point it stands at.</summary>
        public Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public class MeshRenderer : Renderer
    {
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[0];

        public bool useWorldSpace = true;

        public int positionCount
        {
            get => _positions.Length;
            set => Array.Resize(ref _positions, value);
        }

        public void SetPosition(int index, Vector3 p) { _positions[index] = p; }
    }

    public class ConfigurableJoint : Component
    {
    }

    public class ParticleSystem : Component
    {
        /// <summary>No particles are simulated, so there is nothing to stop.</summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { }
    }

    public class AudioClip : Object
    {
        internal AudioClip(string name, float length)
        {
            this.name = name;
            this.length = length;
        }

        public float length { get; }
    }

    public class AudioSource : Behaviour
    {
        private bool _playing;
        private float _startedAt;

        public AudioClip clip;
        public bool loop;
        public bool playOnAwake = true;
        public float volume = 1f;
        public float pitch = 1f;
        public float spatialBlend;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public AudioRolloffMode rolloffMode;

        /// <summary>The clips started with PlayOneShot, with their volume scale and start time.</summary>
        public readonly List<(AudioClip clip, float volumeScale, float startedAt)> oneShots = new List<(AudioClip, float, float)>();

        /// <summary>
        /// Pitch is ignored when timing the clip, and only enabled is checked, not whether the
        /// GameObject is active, unlike Unity, where a higher pitch ends a clip sooner and
        /// deactivating the GameObject stops the source.
        /// </summary>
        public bool isPlaying => enabled && ((_playing && clip != null && (loop || Time.time < _startedAt + clip.length))
            || oneShots.Any(s => Time.time < s.startedAt + s.clip.length));

        public void Play()
        {
            _playing = true;
            _startedAt = Time.time;
        }

        /// <summary>Stops the clip and every one-shot playing on this source.</summary>
        public void Stop()
        {
            _playing = false;
            oneShots.Clear();
        }

        public void PlayOneShot(AudioClip oneShot, float volumeScale) { oneShots.Add((oneShot, volumeScale, Time.time)); }
    }

    public class Shader : Object
    {
        // The shaders the game's build includes, with their properties.
        private static readonly Dictionary<string, string[]> Included = new Dictionary<string, string[]>
        {
            { "Universal Render Pipeline/Unlit", new[] { "_BaseColor", "_BaseMap" } },
            { "Sprites/Default", new[] { "_Color", "_MainTex" } },
        };

        private Shader(string name, string[] properties)
        {
            this.name = name;
            Properties = properties;
        }

        internal string[] Properties { get; }

        public static Shader Find(string name) => Included.TryGetValue(name, out string[] p) ? new Shader(name, p) : null;
    }

    public class Material : Object
    {
        private readonly Shader _shader;
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public Material(Shader shader) { _shader = shader; }

        /// <summary>The _Color property, as for the built-in shaders.</summary>
        public Color color
        {
            get => _values.TryGetValue("_Color", out object c) ? (Color)c : new Color(1f, 1f, 1f, 1f);
            set => _values["_Color"] = value;
        }

        public bool HasProperty(string name) => _shader != null && _shader.Properties.Contains(name);

        public void SetColor(string name, Color value) { _values[name] = value; }

        public void SetFloat(string name, float value) { _values[name] = value; }
    }

    public static class Physics
    {
        private static readonly HashSet<(Collider, Collider)> Ignored = new HashSet<(Collider, Collider)>();

        public static void IgnoreCollision(Collider a, Collider b, bool ignore)
        {
            if (ignore) { Ignored.Add((a, b)); Ignored.Add((b, a)); }
            else { Ignored.Remove((a, b)); Ignored.Remove((b, a)); }
        }

        public static bool GetIgnoreCollision(Collider a, Collider b) => Ignored.Contains((a, b));

        internal static void Reset() { Ignored.Clear(); }
    }

    public static class Resources
    {
        /// <summary>Every object of the type, prefab assets and inactive objects included.</summary>
        public static Il2CppArrayBase<T> FindObjectsOfTypeAll<T>() where T : Object => new Il2CppArrayBase<T>(Object.AllOf<T>().ToArray());
    }

    public static class Application
    {
        /// <summary>
        /// This is a folder under the system temp path here, unlike Unity, whose path depends on
        /// the platform and on the project's company and product names.
        /// </summary>
        public static string persistentDataPath => Path.Combine(Path.GetTempPath(), "DenjiChainsawsGame");
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; internal set; } = 0.02f;
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    [Flags]
    public enum StereoTargetEyeMask { None = 0, Left = 1, Right = 2, Both = 3 }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }

    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal Scene(string name) { this.name = name; }

        public string name { get; }
    }
}
