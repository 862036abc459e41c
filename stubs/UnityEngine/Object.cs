// Stands in for the Unity engine: objects, game objects, components and their lifecycle, written
// from what the plug-in, the game stand-in and the host call. It is not the engine.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        /// <summary>Every object not yet destroyed, in creation order.</summary>
        internal static readonly List<Object> live = new List<Object>();
        private static int lastId;
        private int id = ++lastId;
        private bool destroyed;

        protected Object() => live.Add(this);

        public virtual string name { get; set; }
        public int GetInstanceID() => id;

        // A destroyed object reads as null, as in the engine.
        public static implicit operator bool(Object value) => !(value is null) && !value.destroyed;
        public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => id;

        /// <summary>
        /// Destruction here takes effect at once: the object reads as null and leaves the live list
        /// immediately, whereas Unity delays actual destruction until after the current Update
        /// loop.
        /// </summary>
        public static void Destroy(Object value)
        {
            if (!value)
                return;
            if (value is GameObject gameObject)
            {
                foreach (var child in gameObject.children.ToArray())
                    Destroy(child);
                foreach (var component in gameObject.components.ToArray())
                    Destroy(component);
                gameObject.transform.parent = null;
            }
            else if (value is Component component)
            {
                if (component is MonoBehaviour { awake: true } behaviour)
                    Engine.Call(behaviour, "OnDestroy");
                component.gameObject.components.Remove(component);
            }
            value.destroyed = true;
            live.Remove(value);
        }

        /// <summary>
        /// Copies a prefab or object, with its children and components and their fields, into the
        /// world; the copy's components wake.
        /// </summary>
        public static GameObject Instantiate(GameObject original)
        {
            // The copy's components come from MemberwiseClone, so every field, private and
            // non-serialized ones included, is copied shallowly and references into the original's
            // hierarchy still point at the original; Unity instead copies serialized fields and
            // remaps such references to the copy.
            var copy = original.Copy(null);
            copy.name = original.name + "(Clone)";
            copy.Wake();
            return copy;
        }

        internal Object Clone()
        {
            var copy = (Object)MemberwiseClone();
            copy.id = ++lastId;
            live.Add(copy);
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal readonly List<GameObject> children = new List<GameObject>();
        internal GameObject parent;
        private readonly bool asset;

        /// <summary>An asset (a prefab) is in no valid scene and never wakes.</summary>
        public GameObject(string name = "GameObject", bool asset = false)
        {
            this.name = name;
            this.asset = asset;
            transform = new Transform { gameObject = this };
            components.Add(transform);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (parent == null || parent.activeInHierarchy);
        public Scene scene => parent != null ? parent.scene : new Scene(!asset);

        /// <summary>
        /// No OnEnable, OnDisable or Start is ever sent, unlike Unity on activation changes;
        /// SetActive only records the flag and runs any pending Awake.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
            Wake();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            Wake();
            return component;
        }

        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();

        public T GetComponentInParent<T>() where T : class
        {
            for (var current = this; current != null; current = current.parent)
                if (current.GetComponent<T>() is T found)
                    return found;
            return null;
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) where T : class
        {
            results.Clear();
            Collect(includeInactive, results);
        }

        private void Collect<T>(bool includeInactive, List<T> results) where T : class
        {
            if (!includeInactive && !activeInHierarchy)
                return;
            results.AddRange(components.OfType<T>());
            foreach (var child in children)
                child.Collect(includeInactive, results);
        }

        /// <summary>Runs Awake, in the order added, on each component not yet awake, once the object is in the world and active.</summary>
        internal void Wake()
        {
            if (!scene.IsValid() || !activeInHierarchy)
                return;
            foreach (var component in components.ToArray())
            {
                if (component.awake)
                    continue;
                component.awake = true;
                if (component is MonoBehaviour behaviour)
                    Engine.Call(behaviour, "Awake");
            }
            foreach (var child in children.ToArray())
                child.Wake();
        }

        internal GameObject Copy(GameObject parent)
        {
            var copy = new GameObject(name) { layer = layer, activeSelf = activeSelf };
            copy.transform.parent = parent?.transform;
            copy.transform.localPosition = transform.localPosition;
            foreach (var component in components.Skip(1))
            {
                var clone = (Component)component.Clone();
                clone.gameObject = copy;
                clone.awake = false;
                copy.components.Add(clone);
            }
            foreach (var child in children)
                child.Copy(copy);
            return copy;
        }
    }

    public class Component : Object
    {
        internal bool awake;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() where T : class => gameObject.GetComponentInParent<T>();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) where T : class => gameObject.GetComponentsInChildren(includeInactive, results);
    }

    public sealed class Transform : Component
    {
        public Vector3 localPosition;

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + localPosition;
            set => localPosition = parent == null ? value : value - parent.position;
        }

        public Transform parent
        {
            get => gameObject.parent?.transform;
            set
            {
                gameObject.parent?.children.Remove(gameObject);
                gameObject.parent = value?.gameObject;
                value?.gameObject.children.Add(gameObject);
            }
        }

        public bool IsChildOf(Transform other)
        {
            for (var current = this; current != null; current = current.parent)
                if (current == other)
                    return true;
            return false;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
    }
}

namespace UnityEngine.SceneManagement
{
    public readonly struct Scene
    {
        private readonly bool valid;
        internal Scene(bool valid) => this.valid = valid;
        public bool IsValid() => valid;
    }
}
