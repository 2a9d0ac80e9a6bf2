// Stand-in for UnityEngine's Object, GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject and Transform
// (Unity is not on this machine): a real scene graph (parents, local and world position, rotation and scale,
// negative scale included) and the component life cycle, which UnityEngine.StandIn.Host drives frame by frame.
// Nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None }
    public enum Space { World }

    public class Object
    {
        string objectName = "";
        internal bool destroyed;

        internal virtual Object NameOwner => this;
        public string name { get => NameOwner.objectName; set => NameOwner.objectName = value; }

        // Like Unity: a destroyed object compares equal to null and is false.
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object u ? this == u : o is null && destroyed;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static void Destroy(Object o) => Host.ScheduleDestroy(o);
        /// <summary>
        /// Does nothing in this stub, whereas Unity keeps the object alive through the next scene
        /// load.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        public static T FindAnyObjectByType<T>() where T : Object
        {
            foreach (T t in Host.FindAll<T>()) return t;
            return null;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Host.FindAll<T>().ToArray();

        /// <summary>Deep copy of a GameObject tree (or of the tree holding a component) under parent.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject src = original is Component c ? c.gameObject : original as GameObject;
            if (src == null) throw new ArgumentException("Instantiate: not a GameObject or Component");
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject copy = CloneTree(src, map);
            copy.name = src.name + "(Clone)";
            copy.transform.SetParent(parent, false);
            // CopyFields copies every instance field of each cloned component, private and
            // non-serialized ones included, and remaps references into the copied tree, whereas
            // Unity copies only serialized fields and leaves the others at their initial values.
            foreach (var pair in map)
                if (pair.Value is Component nc && !(nc is Transform)) CopyFields((Component)pair.Key, nc, map);
            foreach (var pair in map)
                if (pair.Value is MonoBehaviour mb) Host.Added(mb);
            return (T)map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name) { tag = src.tag, layer = src.layer };
            go.activeSelfField = src.activeSelfField;
            map[src] = go;
            Transform st = src.transform, t = go.transform;
            t.SetLocal(st.localPosition, st.localRotation, st.localScale);
            map[st] = t;
            foreach (Component sc in src.components)
            {
                if (sc is Transform) continue;
                var nc = (Component)Activator.CreateInstance(sc.GetType(), true);
                go.Attach(nc);
                map[sc] = nc;
            }
            foreach (Transform child in st.children.ToArray())
                CloneTree(child.gameObject, map).transform.SetParent(t, false);
            return go;
        }

        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            if (from is Behaviour fb) ((Behaviour)to).enabled = fb.enabled;
            for (Type ty = from.GetType(); ty != typeof(MonoBehaviour) && ty != typeof(Behaviour) && ty != typeof(Component); ty = ty.BaseType)
                foreach (FieldInfo f in ty.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(from);
                    if (v is Object o && map.TryGetValue(o, out Object mapped)) v = mapped;
                    f.SetValue(to, v);
                }
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only the constructor runs in this stub, whereas Unity's CreateInstance also calls the
        /// new object's Awake and OnEnable.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfField = true;
        internal readonly bool inScene;
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }

        public GameObject(string name) : this(name, true) { }

        // inScene false: an asset (a prefab from Resources), not updated and not found by FindAnyObjectByType.
        internal GameObject(string name, bool inScene)
        {
            this.name = name;
            this.inScene = inScene;
            Attach(new Transform());
            if (inScene) Host.Register(this);
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => activeSelfField;
        public bool activeInHierarchy => activeSelfField && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == activeSelfField) return;
            bool was = activeInHierarchy;
            activeSelfField = value;
            // Nothing is reported when an object becomes inactive here, whereas Unity calls
            // OnDisable on the enabled behaviours that leave the active hierarchy.
            if (!was && activeInHierarchy) Host.Activated(this);
        }

        internal void Attach(Component c)
        {
            c.go = this;
            components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (inScene && c is MonoBehaviour mb) Host.Added(mb);
            return c;
        }

        Component GetComponent(Type type) => components.Find(type.IsInstanceOfType);

        public T GetComponent<T>()
        {
            foreach (Component c in components)
                if (c is T t) return t;
            return default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }

        static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.activeSelfField) return;
            foreach (Component c in go.components)
                if (c is T t) list.Add(t);
            foreach (Transform child in go.transform.children) Collect(child.gameObject, includeInactive, list);
        }

        /// <summary>Like Unity: a MeshFilter with a mesh, a MeshRenderer with a default material and a collider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // The mesh is empty and the collider is a plain Collider, whereas Unity gives the
            // primitive's shaped mesh and a matching collider type, such as a BoxCollider for a
            // cube.
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh();
            go.AddComponent<MeshRenderer>().sharedMaterial = Host.DefaultMaterial();
            go.AddComponent<Collider>();
            return go;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        internal override Object NameOwner => go is null ? this : go;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>(false);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;

        public Coroutine StartCoroutine(IEnumerator routine) => Host.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine) => Host.StopCoroutine(routine);
        /// <summary>Calls the method of that name on this behaviour after time seconds of game time.</summary>
        public void Invoke(string methodName, float time) => Host.Invoke(this, methodName, time);
    }

    /// <summary>Position, rotation and scale in a parent chain; world values come from the composed affine matrix.</summary>
    public class Transform : Component
    {
        Vector3 lp;
        Quaternion lr = Quaternion.identity;
        Vector3 ls = Vector3.one;
        Transform par;
        internal readonly List<Transform> children = new List<Transform>();

        // Cached world matrix (3x3 linear part m, translation t) and world rotation; dirty marks a whole subtree.
        bool dirty = true;
        readonly float[] m = new float[9];
        Vector3 t;
        Quaternion wr;

        internal void SetLocal(Vector3 p, Quaternion r, Vector3 s) { lp = p; lr = r; ls = s; MarkDirty(); }

        void MarkDirty()
        {
            if (dirty) return;
            dirty = true;
            foreach (Transform c in children) c.MarkDirty();
        }

        void Refresh()
        {
            if (!dirty) return;
            // Local linear part: rotation matrix with its columns scaled.
            float[] r = RotationMatrix(lr);
            var l = new float[9];
            for (int i = 0; i < 3; i++)
            {
                l[i * 3 + 0] = r[i * 3 + 0] * ls.x;
                l[i * 3 + 1] = r[i * 3 + 1] * ls.y;
                l[i * 3 + 2] = r[i * 3 + 2] * ls.z;
            }
            if (par is null)
            {
                Array.Copy(l, m, 9);
                t = lp;
                wr = lr;
            }
            else
            {
                par.Refresh();
                for (int i = 0; i < 3; i++)
                    for (int j = 0; j < 3; j++)
                        m[i * 3 + j] = par.m[i * 3] * l[j] + par.m[i * 3 + 1] * l[3 + j] + par.m[i * 3 + 2] * l[6 + j];
                t = par.Apply(lp);
                wr = par.wr * lr;
            }
            dirty = false;
        }

        static float[] RotationMatrix(Quaternion q)
        {
            float x = q.x, y = q.y, z = q.z, w = q.w;
            return new[]
            {
                1 - 2 * (y * y + z * z), 2 * (x * y - z * w), 2 * (x * z + y * w),
                2 * (x * y + z * w), 1 - 2 * (x * x + z * z), 2 * (y * z - x * w),
                2 * (x * z - y * w), 2 * (y * z + x * w), 1 - 2 * (x * x + y * y),
            };
        }

        Vector3 Apply(Vector3 p) => new Vector3(
            m[0] * p.x + m[1] * p.y + m[2] * p.z + t.x,
            m[3] * p.x + m[4] * p.y + m[5] * p.z + t.y,
            m[6] * p.x + m[7] * p.y + m[8] * p.z + t.z);

        public Vector3 localPosition { get => lp; set { lp = value; MarkDirty(); } }
        public Quaternion localRotation { get => lr; set { lr = value; MarkDirty(); } }
        public Vector3 localScale { get => ls; set { ls = value; MarkDirty(); } }

        public Vector3 position
        {
            get { Refresh(); return t; }
            set { localPosition = par is null ? value : par.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { Refresh(); return wr; }
            set { localRotation = par is null ? value : Quaternion.Inverse(par.rotation) * value; }
        }

        /// <summary>Like Unity: the diagonal of the world matrix with the world rotation taken out.</summary>
        public Vector3 lossyScale
        {
            get
            {
                Refresh();
                Quaternion inv = Quaternion.Inverse(wr);
                Vector3 cx = inv * new Vector3(m[0], m[3], m[6]);
                Vector3 cy = inv * new Vector3(m[1], m[4], m[7]);
                Vector3 cz = inv * new Vector3(m[2], m[5], m[8]);
                return new Vector3(cx.x, cy.y, cz.z);
            }
        }

        public Vector3 forward => rotation * Vector3.forward;

        public Transform parent { get => par; set => SetParent(value, true); }

        public Vector3 TransformPoint(Vector3 p) { Refresh(); return Apply(p); }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Refresh();
            float a = m[0], b = m[1], c = m[2], d = m[3], e = m[4], f = m[5], g = m[6], h = m[7], i = m[8];
            float det = a * (e * i - f * h) - b * (d * i - f * g) + c * (d * h - e * g);
            if (det == 0f) return Vector3.zero;
            float x = p.x - t.x, y = p.y - t.y, z = p.z - t.z, k = 1f / det;
            return new Vector3(
                ((e * i - f * h) * x + (c * h - b * i) * y + (b * f - c * e) * z) * k,
                ((f * g - d * i) * x + (a * i - c * g) * y + (c * d - a * f) * z) * k,
                ((d * h - e * g) * x + (b * g - a * h) * y + (a * e - b * d) * z) * k);
        }

        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);

        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 dir = worldPosition - position;
            if (dir == Vector3.zero) return;
            rotation = Quaternion.LookRotation(dir, worldUp);
        }

        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            Quaternion q = Quaternion.AngleAxis(angle, axis);
            rotation = relativeTo == Space.World ? q * rotation : rotation * q;
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, par)) return;
            Vector3 wp = position, wls = lossyScale;
            Quaternion wrot = rotation;
            par?.children.Remove(this);
            par = p;
            p?.children.Add(this);
            MarkDirtyForce();
            if (!worldPositionStays) return;
            position = wp;
            rotation = wrot;
            if (p is null) { localScale = wls; return; }
            Vector3 ps = p.lossyScale;
            localScale = new Vector3(ps.x != 0f ? wls.x / ps.x : 0f, ps.y != 0f ? wls.y / ps.y : 0f, ps.z != 0f ? wls.z / ps.z : 0f);
        }

        void MarkDirtyForce()
        {
            dirty = false;
            MarkDirty();
        }
    }
}
