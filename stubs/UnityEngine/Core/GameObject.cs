// Stand-in for the engine's scene graph: GameObject, Component, Behaviour, MonoBehaviour, Transform and
// RectTransform, with the engine's activation rules (Awake, OnEnable, OnDisable, OnDestroy).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfRaw = true;
        public int layer;
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, typeof(Transform)) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            var tt = components.FirstOrDefault(typeof(Transform).IsAssignableFrom) ?? typeof(Transform);
            Attach((Component)Activator.CreateInstance(tt, true));
            foreach (var c in components) if (!typeof(Transform).IsAssignableFrom(c)) AddComponent(c);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf => activeSelfRaw;
        public bool activeInHierarchy => activeSelfRaw && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public bool CompareTag(string t) => tag == t;

        internal override bool InScene(bool includeInactive) => includeInactive || activeInHierarchy;

        internal void Attach(Component c)
        {
            c.go = this;
            components.Add(c);
        }

        public void SetActive(bool value)
        {
            if (activeSelfRaw == value) return;
            bool was = activeInHierarchy;
            activeSelfRaw = value;
            if (was && !activeInHierarchy) Deactivate();
            else if (!was && activeInHierarchy) Activate();
        }

        // Runs Awake (once) and OnEnable on the behaviours of this tree that are now active.
        internal void Activate()
        {
            if (!activeInHierarchy) return;
            foreach (var c in components.ToList()) if (c is Behaviour b) b.Wake();
            foreach (var t in transform.children.ToList()) if (t.gameObject.activeSelfRaw) t.gameObject.Activate();
        }

        internal void Deactivate()
        {
            foreach (var c in components.ToList()) if (c is Behaviour b) b.Sleep();
            foreach (var t in transform.children.ToList()) if (t.gameObject.activeSelfRaw) t.gameObject.Deactivate();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            if (c is Transform t)
            {
                // A RectTransform takes the place of the plain Transform.
                var old = transform;
                components[0] = t;
                t.go = this;
                old.MoveTo(t);
                old.DestroyNow();
                return t;
            }
            Attach(c);
            if (activeInHierarchy && c is Behaviour b) b.Wake();
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public bool TryGetComponent<T>(out T c) => (c = GetComponent<T>()) != null;
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            void Walk(GameObject g)
            {
                if (!includeInactive && !g.activeInHierarchy) return;
                list.AddRange(g.components.OfType<T>());
                foreach (var t in g.transform.children) Walk(t.gameObject);
            }
            Walk(this);
            return list.ToArray();
        }
        public T GetComponentInParent<T>(bool includeInactive = false) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) list.AddRange(t.gameObject.components.OfType<T>());
            return list.ToArray();
        }

        public static GameObject Find(string name)
            => live.OfType<GameObject>().FirstOrDefault(g => g.activeInHierarchy && g.name == name);

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (activeInHierarchy) Deactivate();
            var tr = transform;
            foreach (var t in tr.children.ToList()) t.gameObject.DestroyNow();
            foreach (var c in components.ToList()) c.DestroyNow();
            tr.parent?.children.Remove(tr);
            base.DestroyNow();
        }
    }

    public partial class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public override string name { get => go?.name; set { if (go != null) go.name = value; } }
        public string tag { get => go.tag; set => go.tag = value; }
        public bool CompareTag(string t) => go.tag == t;
        internal override bool InScene(bool includeInactive) => go != null && go.InScene(includeInactive);

        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public bool TryGetComponent<T>(out T c) => go.TryGetComponent(out c);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => go.GetComponentsInParent<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is Behaviour b) b.Sleep(true);
            go?.components.Remove(this);
            base.DestroyNow();
        }
    }

    public partial class Behaviour : Component
    {
        internal bool enabledRaw = true, awoken, enabledCalled;
        internal bool started;

        public bool enabled
        {
            get => enabledRaw;
            set
            {
                if (enabledRaw == value) return;
                enabledRaw = value;
                if (go == null || !go.activeInHierarchy) return;
                if (value) Wake(); else Sleep();
            }
        }
        public bool isActiveAndEnabled => enabledRaw && go != null && go.activeInHierarchy && !destroyed;

        internal void Wake()
        {
            if (!awoken) { awoken = true; EngineLoop.Register(this); EngineLoop.Invoke(this, "Awake"); }
            if (enabledRaw && !enabledCalled && !destroyed && go.activeInHierarchy)
            {
                enabledCalled = true;
                EngineLoop.Invoke(this, "OnEnable");
            }
        }

        internal void Sleep(bool destroying = false)
        {
            if (enabledCalled)
            {
                enabledCalled = false;
                if (this is MonoBehaviour m) m.StopAllCoroutines();
                EngineLoop.Invoke(this, "OnDisable");
            }
            if (destroying && awoken) EngineLoop.Invoke(this, "OnDestroy");
        }
    }

    public partial class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(this, routine);
            EngineLoop.StartCoroutine(c);
            return c;
        }
        public void StopCoroutine(Coroutine c) { if (c != null) c.done = true; }
        public void StopAllCoroutines() => EngineLoop.StopCoroutines(this);
        public static void print(object message) => Debug.Log(message);
    }

    public partial class Transform : Component, IEnumerable
    {
        internal Transform parentRaw;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => parentRaw; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.parentRaw != null) t = t.parentRaw; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public Matrix4x4 localToWorldMatrix
            => parentRaw == null ? LocalMatrix : parentRaw.localToWorldMatrix * LocalMatrix;
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        Matrix4x4 LocalMatrix => Matrix4x4.TRS(localPosition, localRotation, localScale);

        public Vector3 position
        {
            get => parentRaw == null ? localPosition : parentRaw.TransformPoint(localPosition);
            set => localPosition = parentRaw == null ? value : parentRaw.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentRaw == null ? localRotation : parentRaw.rotation * localRotation;
            set => localRotation = parentRaw == null ? value : Quaternion.Inverse(parentRaw.rotation) * value;
        }
        public Vector3 lossyScale => parentRaw == null ? localScale : Vector3.Scale(parentRaw.lossyScale, localScale);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public void LookAt(Vector3 target) { var d = target - position; if (d.sqrMagnitude > 0) rotation = Quaternion.LookRotation(d); }
        public void Translate(Vector3 d) => position += rotation * d;
        public void Rotate(Vector3 axis, float angle) => localRotation = localRotation * Quaternion.AngleAxis(angle, axis);

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentRaw) return;
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            bool was = go.activeInHierarchy;
            parentRaw?.children.Remove(this);
            parentRaw = null;
            if (p != null) AttachTo(p);
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                var ps = parentRaw == null ? Vector3.one : parentRaw.lossyScale;
                localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
            }
            if (was && !go.activeInHierarchy) go.Deactivate();
            else if (!was && go.activeInHierarchy) go.Activate();
        }
        internal void AttachTo(Transform p) { parentRaw = p; p.children.Add(this); }

        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.parentRaw) if (t == p) return true; return false; }
        public int GetSiblingIndex() => parentRaw == null ? 0 : parentRaw.children.IndexOf(this);
        public void SetSiblingIndex(int i)
        {
            if (parentRaw == null) return;
            var list = parentRaw.children;
            list.Remove(this);
            list.Insert(Math.Max(0, Math.Min(i, list.Count)), this);
        }

        // 'a/b' finds a grandchild by path.
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        // Hands the place in the tree to the transform that replaces this one.
        internal void MoveTo(Transform t)
        {
            t.localPosition = localPosition; t.localRotation = localRotation; t.localScale = localScale;
            if (parentRaw != null) { int i = parentRaw.children.IndexOf(this); parentRaw.children[i] = t; t.parentRaw = parentRaw; }
            foreach (var c in children) { c.parentRaw = t; t.children.Add(c); }
            children.Clear(); parentRaw = null;
        }
        internal virtual void CopyLayoutTo(Transform t) { }
    }

    public partial class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition, sizeDelta = new Vector2(100, 100), pivot = new Vector2(0.5f, 0.5f);

        // The size comes from sizeDelta plus the part of the parent's rect the anchors span.
        public Rect rect
        {
            get
            {
                var pr = parentRaw is RectTransform p ? p.rect.size : Vector2.zero;
                var size = sizeDelta + Vector2.Scale2(anchorMax - anchorMin, pr);
                return new Rect(-size.x * pivot.x, -size.y * pivot.y, size.x, size.y);
            }
        }

        internal override void CopyLayoutTo(Transform t)
        {
            if (!(t is RectTransform r)) return;
            r.anchorMin = anchorMin; r.anchorMax = anchorMax; r.anchoredPosition = anchoredPosition;
            r.sizeDelta = sizeDelta; r.pivot = pivot;
        }
    }

    public partial struct Vector2
    {
        internal static Vector2 Scale2(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
    }
}
