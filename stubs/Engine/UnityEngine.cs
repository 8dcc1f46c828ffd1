// Stand-in for the Unity engine core (objects, hierarchy, messages, input, fonts, events): a plain
// replacement written from the plugin's calls so that it runs on .NET. It is not Unity.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new();
        private string _name;
        [NonSerialized] internal bool destroyed;

        public Object() => Live.Add(this);

        public virtual string name { get => _name; set => _name = value; }

        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || (IsNull(a) && IsNull(b));
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => base.GetHashCode();
        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        /// <summary>
        /// Destroy acts at once here; Unity waits until the end of the frame, so the object is
        /// still there for the rest of that frame.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (obj != null)
                obj.Kill();
        }

        internal virtual void Kill()
        {
            destroyed = true;
            Live.Remove(this);
        }

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            Live.OfType<T>().Where(o => includeInactive || o is not Component c || c.gameObject.activeInHierarchy).ToArray();

        /// <summary>
        /// Copies a GameObject with its hierarchy, or an asset. Component fields are copied, and
        /// references into the copied hierarchy point at the copies.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent = null, bool worldPositionStays = false) where T : Object
        {
            var map = new Dictionary<Object, Object>();
            if (original is not GameObject source)
            {
                var asset = (Object)Activator.CreateInstance(original.GetType(), true);
                map[original] = asset;
                CopyFields(original, asset, map);
                asset.name = original.name + "(Clone)";
                return (T)asset;
            }
            var copy = CloneTree(source, map);
            foreach (var pair in map)
                if (pair.Key is Component component)
                    CopyFields(component, pair.Value, map);
            copy.name = source.name + "(Clone)";
            copy.transform.SetParent(parent, worldPositionStays);
            return (T)(Object)copy;
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            copy.SetActiveState(source.activeSelf, false);
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (var component in source.components.Where(c => c is not Transform))
                map[component] = copy.Attach((Component)Activator.CreateInstance(component.GetType(), true));
            foreach (var child in source.transform.children)
                CloneTree(child.gameObject, map).transform.Link(copy.transform);
            return copy;
        }

        /// <summary>
        /// Every instance field not marked NonSerialized is copied, private ones included, and
        /// lists and arrays are shared rather than copied; Unity's Instantiate copies only
        /// serialized fields and gives the copy its own lists.
        /// </summary>
        private static void CopyFields(object source, object target, Dictionary<Object, Object> map)
        {
            for (var type = source.GetType(); type != typeof(Component) && type != typeof(Object); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!field.IsNotSerialized)
                        field.SetValue(target, Remap(field.GetValue(source), map));
        }

        internal static object Remap(object value, Dictionary<Object, Object> map) => value switch
        {
            Object o when map.TryGetValue(o, out var copy) => copy,
            UnityEventBase e => e.CopyPersistent(map),
            _ => value
        };
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        private bool _activeSelf = true;
        /// <summary>The active state the components were last told of.</summary>
        private bool _notifiedActive = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = (Transform)Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (var type in components.Where(t => t != typeof(RectTransform)))
                AddComponent(type);
        }

        public Transform transform { get; }
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => SetActiveState(value, true);

        internal void SetActiveState(bool value, bool notify)
        {
            _activeSelf = value;
            if (notify)
                SyncActive();
            else
                _notifiedActive = false;
        }

        /// <summary>Sends Awake/OnEnable or OnDisable where the active state in the hierarchy changed.</summary>
        internal void SyncActive()
        {
            var active = activeInHierarchy;
            if (active != _notifiedActive)
            {
                _notifiedActive = active;
                foreach (var behaviour in components.OfType<MonoBehaviour>().ToArray())
                    if (active) behaviour.Activate();
                    else behaviour.Deactivate();
            }
            foreach (var child in transform.children.ToArray())
                child.gameObject.SyncActive();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type) => Attach((Component)Activator.CreateInstance(type, true));

        internal Component Attach(Component component)
        {
            component.owner = this;
            components.Add(component);
            if (_notifiedActive && component is MonoBehaviour behaviour)
                behaviour.Activate();
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive = false) => InChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => InChildren<T>(includeInactive).ToArray();

        private IEnumerable<T> InChildren<T>(bool includeInactive)
        {
            var own = includeInactive || activeInHierarchy ? components.OfType<T>() : Enumerable.Empty<T>();
            return own.Concat(transform.children.ToArray().SelectMany(child => child.gameObject.InChildren<T>(includeInactive)));
        }

        internal override void Kill()
        {
            SetActive(false);
            foreach (var child in transform.children.ToArray())
                child.gameObject.Kill();
            foreach (var component in components.ToArray())
                component.Kill();
            transform.Link(null);
            base.Kill();
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject owner;

        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner.name; set => owner.name = value; }

        public T GetComponent<T>() => owner.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    foreach (var component in t.gameObject.components.OfType<T>())
                        return component;
            return default;
        }

        internal override void Kill()
        {
            if (this is MonoBehaviour behaviour)
                behaviour.Deactivate(true);
            owner.components.Remove(this);
            base.Kill();
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field here: changing it sends no OnEnable or OnDisable, as Unity's property
        /// does.
        /// </summary>
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] private bool _awake;

        internal void Activate()
        {
            if (!_awake)
            {
                _awake = true;
                Send("Awake");
            }
            if (enabled && gameObject.activeInHierarchy)
                Send("OnEnable");
        }

        internal void Deactivate(bool destroying = false)
        {
            if (_awake && enabled && (!destroying || gameObject.activeInHierarchy))
                Send("OnDisable");
            if (destroying && _awake)
                Send("OnDestroy");
        }

        /// <summary>Calls a message method by name, private ones included, as the engine does.</summary>
        private void Send(string message)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (var type = GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
                if (type.GetMethod(message, flags, null, Type.EmptyTypes, null) is { } method)
                {
                    // Exceptions reach the caller here; Unity logs an exception thrown by a
                    // message method and goes on.
                    method.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
                    return;
                }
        }
    }

    public class Transform : Component
    {
        [NonSerialized] private Transform _parent;
        [NonSerialized] internal readonly List<Transform> children = new();
        public Quaternion localRotation;

        public Transform parent => _parent;

        /// <summary>
        /// worldPositionStays is ignored, as this stub keeps no positions.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Link(parent);
            gameObject.SyncActive();
        }

        internal void Link(Transform parent)
        {
            _parent?.children.Remove(this);
            _parent = parent;
            parent?.children.Add(this);
        }

        /// <summary>
        /// Only a direct child's exact name is matched; Unity's Find also takes a path with
        /// slashes.
        /// </summary>
        public Transform Find(string childName) => children.FirstOrDefault(child => child.name == childName);

        public bool IsChildOf(Transform ancestor)
        {
            for (var t = this; t != null; t = t._parent)
                if (t == ancestor)
                    return true;
            return false;
        }

        public int GetSiblingIndex() => _parent == null ? 0 : _parent.children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            var siblings = _parent.children;
            siblings.Remove(this);
            siblings.Insert(Mathf.Clamp(index, 0, siblings.Count), this);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new(0.5f, 0.5f), anchorMax = new(0.5f, 0.5f), pivot = new(0.5f, 0.5f);
        public Vector2 anchoredPosition, sizeDelta;

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set => SetOffsets(value, offsetMax);
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set => SetOffsets(offsetMin, value);
        }

        /// <summary>The parent's size times the anchor span, plus sizeDelta.</summary>
        public Rect rect
        {
            get
            {
                var parentSize = parent is RectTransform p ? new Vector2(p.rect.width, p.rect.height) : Vector2.zero;
                var size = Vector2.Scale(parentSize, anchorMax - anchorMin) + sizeDelta;
                return new Rect { width = size.x, height = size.y };
            }
        }

        private void SetOffsets(Vector2 min, Vector2 max)
        {
            sizeDelta = max - min;
            anchoredPosition = min + Vector2.Scale(sizeDelta, pivot);
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0f, 0f);
        public static Vector2 one => new(1f, 1f);
        public static Vector2 Scale(Vector2 a, Vector2 b) => new(a.x * b.x, a.y * b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public static Vector4 zero => default;
    }

    public struct Rect
    {
        public float width, height;
    }

    public struct Quaternion
    {
        /// <summary>The Euler angles, kept as given.</summary>
        public float x, y, z;
        public static Quaternion Euler(float x, float y, float z) => new() { x = x, y = y, z = z };
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1f, 1f, 1f);
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max) => Math.Min(Math.Max(value, min), max);
    }

    public static class Time
    {
        /// <summary>Advanced by the host when a frame ends.</summary>
        public static int frameCount;
    }

    public enum OperatingSystemFamily { Other, MacOSX, Windows, Linux }

    public static class SystemInfo
    {
        /// <summary>
        /// Fixed to Windows here, whatever the host runs on; Unity reports the actual system.
        /// </summary>
        public static OperatingSystemFamily operatingSystemFamily = OperatingSystemFamily.Windows;
    }

    public static class Input
    {
        /// <summary>Text that the input method is still composing.</summary>
        public static string compositionString = "";
    }

    public enum KeyCode { None = 0, Backspace = 8, Escape = 27, Delete = 127 }

    [Flags]
    public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8 }

    public class Event
    {
        public KeyCode keyCode;
        public char character;
        public EventModifiers modifiers;
        public bool control => (modifiers & EventModifiers.Control) != 0;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public class Texture2D : Object { }

    public class Material : Object { }

    public class Font : Object
    {
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new() { name = fontname };
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        private List<(Object Target, string Method)> _persistent = new();
        [NonSerialized] private List<Delegate> _listeners = new();

        public int GetPersistentEventCount() => _persistent.Count;
        public Object GetPersistentTarget(int index) => _persistent[index].Target;
        public string GetPersistentMethodName(int index) => _persistent[index].Method;

        /// <summary>A call set up in the scene, as the editor would.</summary>
        public void AddPersistentListener(Object target, string method) => _persistent.Add((target, method));

        protected void AddDelegate(Delegate listener) => _listeners.Add(listener);

        /// <summary>Runs the persistent calls, then returns the runtime listeners to run.</summary>
        protected IEnumerable<T> Calls<T>() where T : Delegate
        {
            foreach (var (target, method) in _persistent.ToArray())
                if (target != null)
                    target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null)
                        ?.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
            return _listeners.OfType<T>().ToArray();
        }

        internal UnityEventBase CopyPersistent(Dictionary<Object, Object> map)
        {
            var copy = (UnityEventBase)MemberwiseClone();
            copy._listeners = new List<Delegate>();
            copy._persistent = _persistent.Select(call => ((Object)Object.Remap(call.Target, map), call.Method)).ToList();
            return copy;
        }
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => AddDelegate(call);
        public void Invoke()
        {
            foreach (var call in Calls<UnityAction>())
                call();
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => AddDelegate(call);
        public void Invoke(T0 arg0)
        {
            foreach (var call in Calls<UnityAction<T0>>())
                call(arg0);
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; private set; }
        public GameObject currentSelectedGameObject { get; private set; }
        public BaseInputModule currentInputModule => GetComponent<BaseInputModule>();

        private void OnEnable() => current = this;

        /// <summary>
        /// Only stores the object; Unity also sends OnDeselect and OnSelect to the objects losing
        /// and gaining the selection.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
    }

    public class BaseInputModule : MonoBehaviour
    {
        public BaseInput input => GetComponent<BaseInput>();
    }

    public class BaseInput : MonoBehaviour
    {
        public string compositionString => Input.compositionString;
    }

    public class EventTrigger : MonoBehaviour { }
}
