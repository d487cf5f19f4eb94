// Stand-in for the Unity engine's object model: Object (null test for destroyed objects, Instantiate, Destroy), GameObject, Component, Behaviour, MonoBehaviour, Transform, Resources.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Only None and HideAndDontSave are defined in this stub; Unity's HideFlags also has the
    /// single flags that HideAndDontSave combines, such as HideInHierarchy and DontSave.
    /// </summary>
    [Flags]
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    public class Object
    {
        // Every live object, assets included, in creation order (Resources.FindObjectsOfTypeAll reads it).
        internal static readonly List<Object> registry = new List<Object>();
        static int nextId;
        internal static readonly List<(Object obj, double at)> pendingDestroy = new List<(Object, double)>();
        int id;
        internal bool destroyed;
        string objName = "";

        public Object() { Register(); }
        internal void Register() { id = ++nextId; destroyed = false; registry.Add(this); }

        public string name
        {
            get => this is Component c && c.go != null ? c.go.objName : objName;
            set { if (this is Component c && c.go != null) c.go.objName = value; else objName = value; }
        }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;

        static bool Same(Object a, Object b)
        {
            bool an = a is null, bn = b is null;
            if (an && bn) return true;
            if (bn) return a.destroyed;
            if (an) return b.destroyed;
            return a.id == b.id;
        }
        public static bool operator ==(Object a, Object b) => Same(a, b);
        public static bool operator !=(Object a, Object b) => !Same(a, b);
        public override bool Equals(object o) => o is Object ob ? Same(this, ob) : o == null && destroyed;
        public override int GetHashCode() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        // Destruction waits for the end of the current update phase (or t seconds), as in the engine.
        public static void Destroy(Object obj, float t)
        {
            if (obj is null || obj.destroyed) return;
            if (obj is Transform) { Debug.LogError("Can't destroy Transform component of '" + obj.name + "'."); return; }
            pendingDestroy.Add((obj, Time.timeAsDouble + t));
        }
        public static void DestroyImmediate(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            if (obj is GameObject go) go.Kill();
            else if (obj is Component c) { if (!(c is Transform)) c.Detach(true); }
            else obj.MarkDestroyed();
        }
        internal void MarkDestroyed() { destroyed = true; registry.Remove(this); }
        internal static void FlushDestroys(bool all)
        {
            for (int i = 0; i < pendingDestroy.Count; i++)
            {
                var (o, at) = pendingDestroy[i];
                if (!all && at > Time.timeAsDouble + 1e-9) continue;
                pendingDestroy.RemoveAt(i--);
                DestroyImmediate(o);
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.go;
            if (go != null) go.transform.root.go.sceneHandle = SceneManager.DontDestroyHandle;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, true, position, rotation);

        static Object Clone(Object original, bool place = false, Vector3 pos = default, Quaternion rot = default)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.go;
            if (srcGo == null)
            {
                var o = original.CloneAsset(); o.Register(); o.objName = original.objName + "(Clone)";
                return o;
            }
            var map = new Dictionary<Object, Object>();
            var made = new List<(Component src, Component dst)>();
            var rootCopy = CloneTree(srcGo, map, made);
            foreach (var (src, dst) in made) { CopyFields(src, dst, map); if (!(dst is Transform)) dst.Attached(); }
            rootCopy.objName = srcGo.objName + "(Clone)";
            if (place) rootCopy.transform.SetPositionAndRotation(pos, rot);
            rootCopy.WakeTree();
            return map[original];
        }

        internal virtual Object CloneAsset() => (Object)MemberwiseClone();
        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map, List<(Component, Component)> made)
        {
            var go = new GameObject(src.objName, true) { layer = src.layer, tag = src.tag, activeSelfField = src.activeSelfField, hideFlags = src.hideFlags };
            map[src] = go;
            foreach (var c in src.components)
            {
                Component nc = c is Transform ? go.transform : (Component)Activator.CreateInstance(c.GetType(), true);
                map[c] = nc; made.Add((c, nc));
                if (!(c is Transform)) { nc.go = go; go.components.Add(nc); }
            }
            foreach (var child in src.transform.children.ToArray())
                CloneTree(child.go, map, made).transform.SetParentRaw(go.transform);
            return go;
        }

        // Engine components copy their whole state; scripts copy what the engine serializes:
        // public fields and [SerializeField] ones, references into the copied tree remapped.
        static void CopyFields(Object src, Object dst, Dictionary<Object, Object> map)
        {
            for (var t = src.GetType(); t != typeof(Component) && t != typeof(Object) && t != null; t = t.BaseType)
            {
                bool engine = t.Assembly == typeof(Object).Assembly;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.Name == "parentT" || f.Name == "awoken" || f.Name == "started") continue;
                    if (!engine && (f.IsNotSerialized || !(f.IsPublic || f.IsDefined(typeof(SerializeField), false)))) continue;
                    // Any other reference value, such as a list of numbers or an instance of a
                    // plain serializable class, is handed over as the same reference here, so the
                    // original and the copy share it. Unity's Instantiate instead gives the copy
                    // its own serialized data. It also skips fields whose types it cannot
                    // serialize, such as dictionaries, which this stub copies.
                    f.SetValue(dst, Remap(f.GetValue(src), map));
                }
            }
        }
        static object Remap(object v, Dictionary<Object, Object> map)
        {
            if (v is Object o) return map.TryGetValue(o, out var n) ? n : o;
            if (v is Array a && typeof(Object).IsAssignableFrom(a.GetType().GetElementType()))
            {
                var r = (Array)a.Clone(); for (int i = 0; i < r.Length; i++) r.SetValue(Remap(r.GetValue(i), map), i); return r;
            }
            if (v is IList l && v.GetType().IsGenericType && typeof(Object).IsAssignableFrom(v.GetType().GetGenericArguments()[0]))
            {
                var r = (IList)Activator.CreateInstance(v.GetType()); foreach (var e in l) r.Add(Remap(e, map)); return r;
            }
            return v;
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.registry.OfType<T>().Where(o => !o.destroyed).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfField = true;
        internal int sceneHandle;
        Transform tr;
        public int layer { get; set; }
        /// <summary>
        /// This stub accepts any string as a tag, so a later CompareTag simply compares strings.
        /// Unity throws when a tag that is not defined in the project is assigned.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public GameObject(string name) : this(name, true) { }
        internal GameObject(string name, bool _)
        {
            this.name = name;
            sceneHandle = SceneManager.GetActiveScene().handle;
            tr = new Transform { go = this };
            this.components.Add(tr);
        }

        public Transform transform => tr;
        public Scene scene => destroyed ? default : new Scene(transform.root.go.sceneHandle);
        public bool activeSelf => activeSelfField;
        public bool activeInHierarchy => activeSelfField && !destroyed && (transform.parentT == null || transform.parentT.go.activeInHierarchy);
        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (value == activeSelfField) return;
            ChangeActivation(this, () => activeSelfField = value);
        }

        // Snapshot which scripts are live, apply the change, then send Awake/OnEnable/OnDisable for the difference.
        internal static void ChangeActivation(GameObject root, Action change)
        {
            var before = root.GetComponentsInChildren<MonoBehaviour>(true).Select(b => (b, live: b.Live)).ToList();
            change();
            foreach (var (b, was) in before)
            {
                if (b.destroyed) continue;
                if (!was && b.go.activeInHierarchy) { b.Awaken(); if (b.Live) Messages.Send(b, "OnEnable"); }
                else if (was && !b.Live) Messages.Send(b, "OnDisable");
            }
        }

        internal void WakeTree()
        {
            foreach (var b in GetComponentsInChildren<MonoBehaviour>(false))
                if (!b.awoken && !b.destroyed && b.go.activeInHierarchy) { b.Awaken(); if (b.Live) Messages.Send(b, "OnEnable"); }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            components.Add(c);
            c.Attached();
            if (c is MonoBehaviour b && activeInHierarchy) { b.Awaken(); if (b.Live) Messages.Send(b, "OnEnable"); }
            return c;
        }

        public T GetComponent<T>() { foreach (var c in components) if (c is T t) return t; return default; }
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(transform, includeInactive, list);
            return list.ToArray();
        }
        static void Collect<T>(Transform t, bool inactive, List<T> list)
        {
            if (!inactive && !t.go.activeInHierarchy) return;
            list.AddRange(t.go.components.OfType<T>());
            foreach (var c in t.children) Collect(c, inactive, list);
        }
        public T GetComponentInParent<T>(bool includeInactive = false) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (var t = transform; t != null; t = t.parentT)
                if (includeInactive || t.go.activeInHierarchy) list.AddRange(t.go.components.OfType<T>());
            return list.ToArray();
        }

        internal void Kill()
        {
            if (destroyed) return;
            var behaviours = GetComponentsInChildren<MonoBehaviour>(true);
            foreach (var b in behaviours) if (b.Live) Messages.Send(b, "OnDisable");
            foreach (var b in behaviours) if (b.awoken) Messages.Send(b, "OnDestroy");
            transform.SetParentRaw(null);
            KillTree();
        }
        void KillTree()
        {
            foreach (var c in transform.children.ToArray()) c.go.KillTree();
            foreach (var c in components.ToArray()) c.Detach(false);
            MarkDestroyed();
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public bool CompareTag(string t) => go.tag == t;
        // Hooks for the engine's own lists (colliders, bodies, cameras).
        internal virtual void Attached() { }
        internal virtual void Removed() { }
        internal void Detach(bool messages)
        {
            if (destroyed) return;
            if (messages && this is MonoBehaviour b)
            {
                if (b.Live) Messages.Send(b, "OnDisable");
                if (b.awoken) Messages.Send(b, "OnDestroy");
            }
            Removed();
            go.components.Remove(this);
            MarkDestroyed();
        }
        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        bool enabledField = true;
        public bool enabled
        {
            get => enabledField;
            set
            {
                if (value == enabledField) return;
                bool was = this is MonoBehaviour m ? m.Live : false;
                enabledField = value;
                if (this is MonoBehaviour b && b.awoken && !b.destroyed)
                {
                    if (!was && b.Live) Messages.Send(b, "OnEnable");
                    else if (was && !b.Live) Messages.Send(b, "OnDisable");
                }
            }
        }
        public bool isActiveAndEnabled => enabledField && go != null && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        internal bool Live => awoken && !destroyed && isActiveAndEnabled;
        internal override void Attached() { EngineLoop.behaviours.Add(this); }
        internal override void Removed() { EngineLoop.behaviours.Remove(this); }
        internal void Awaken() { if (awoken) return; awoken = true; Messages.Send(this, "Awake"); }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => parentT; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.parentT != null) t = t.parentT; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.parentT) if (t == p) return true; return false; }

        public Matrix4x4 localToWorldMatrix
        {
            get { var m = Matrix4x4.TRS(localPosition, localRotation, localScale); return parentT == null ? m : parentT.localToWorldMatrix * m; }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 position
        {
            get => parentT == null ? localPosition : parentT.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = parentT == null ? value : parentT.worldToLocalMatrix.MultiplyPoint3x4(value);
        }
        public Quaternion rotation
        {
            get => parentT == null ? localRotation : parentT.rotation * localRotation;
            set => localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }
        // As in the engine, only approximate under rotated non-uniform parents.
        public Vector3 lossyScale => parentT == null ? localScale : Vector3.Scale(parentT.lossyScale, localScale);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }

        public void SetPositionAndRotation(Vector3 p, Quaternion q) { position = p; rotation = q; }
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            var d = worldPosition - position;
            if (d.sqrMagnitude > 1e-10f) rotation = Quaternion.LookRotation(d, worldUp);
        }
        // Turns about the object's own axes.
        public void Rotate(float xAngle, float yAngle, float zAngle) => localRotation = localRotation * Quaternion.Euler(xAngle, yAngle, zAngle);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentT) return;
            if (p != null && p.IsChildOf(this)) { Debug.LogError("SetParent would make a cycle"); return; }
            var pos = position; var rot = rotation; var scale = lossyScale;
            GameObject.ChangeActivation(go, () => SetParentRaw(p));
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                var ps = p != null ? p.lossyScale : Vector3.one;
                localScale = new Vector3(ps.x != 0 ? scale.x / ps.x : 0, ps.y != 0 ? scale.y / ps.y : 0, ps.z != 0 ? scale.z / ps.z : 0);
            }
        }
        internal void SetParentRaw(Transform p)
        {
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
        }
    }
}
