// Stand-in for Unity (UnityEngine with its UI, Events and TMPro parts): game objects with their
// components and children kept in plain memory, with no engine, frames or rendering behind them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    public class Object
    {
        private bool destroyed;

        public virtual string name { get; set; }

        /// <summary>
        /// As in Unity, a destroyed object counts as false.
        /// </summary>
        public static implicit operator bool(Object target)
        {
            return !ReferenceEquals(target, null) && !target.destroyed;
        }

        /// <summary>
        /// Clones the game object of original with its components and children under parent, and
        /// returns the clone's counterpart of original.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            // worldPositionStays is ignored here, unlike Unity, where it decides whether the world
            // position survives the reparenting.
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            GameObject clone = source.Clone(parent);
            return original is GameObject ? (T)(Object)clone : (T)(Object)clone.components[source.components.IndexOf((Component)(Object)original)];
        }

        /// <summary>
        /// Destroys at once rather than at the end of the frame: the stand-in has no frames.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (target is GameObject gameObject)
            {
                foreach (Transform child in new List<Transform>(gameObject.transform.children))
                    Destroy(child.gameObject);
                foreach (Component component in gameObject.components)
                {
                    (component as MonoBehaviour)?.Send("OnDestroy");
                    component.destroyed = true;
                }
                gameObject.transform.parent = null;
            }
            target.destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }
        public bool activeInHierarchy => active && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            // Only the flag changes; Unity also calls OnEnable or OnDisable on the behaviours.
            active = value;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        /// <summary>
        /// Awake and then Start run at once, as the stand-in has no frames to wait for.
        /// </summary>
        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            (component as MonoBehaviour)?.Send("Awake");
            (component as MonoBehaviour)?.Send("Start");
            return component;
        }

        internal GameObject Clone(Transform parent)
        {
            GameObject clone = new GameObject(name + "(Clone)") { active = active };
            clone.transform.parent = parent;
            foreach (Component component in components)
            {
                if (component is Transform)
                    continue;
                // A shallow copy with no Awake, unlike Unity, which remaps references inside the
                // clone and runs Awake on active clones; here a cloned Button shares its onClick
                // event with the original.
                Component copy = component.CopyTo(clone);
                clone.components.Add(copy);
            }
            foreach (Transform child in transform.children)
                child.gameObject.Clone(clone.transform);
            return clone;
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

        public T GetComponentInChildren<T>(bool includeInactive) where T : Component
        {
            if (!includeInactive && !gameObject.activeInHierarchy)
                return null;
            foreach (Component component in gameObject.components)
                if (component is T found)
                    return found;
            foreach (Transform child in transform.children)
            {
                T found = child.GetComponentInChildren<T>(includeInactive);
                if (found)
                    return found;
            }
            return null;
        }

        internal Component CopyTo(GameObject target)
        {
            Component copy = (Component)MemberwiseClone();
            copy.gameObject = target;
            return copy;
        }
    }

    public sealed class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;

        public Transform parent
        {
            get => parentTransform;
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }

        public int GetSiblingIndex()
        {
            return parent ? parent.children.IndexOf(this) : 0;
        }

        public void SetSiblingIndex(int index)
        {
            parent.children.Remove(this);
            parent.children.Insert(Math.Min(index, parent.children.Count), this);
        }

        public IEnumerator GetEnumerator()
        {
            return children.GetEnumerator();
        }
    }

    public class MonoBehaviour : Component
    {
        /// <summary>
        /// Calls a message method such as Awake by name, public or private, as Unity does.
        /// </summary>
        internal void Send(string message)
        {
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call)
        {
            listeners.Add(call);
        }

        public void Invoke()
        {
            foreach (UnityAction listener in listeners.ToArray())
                listener();
        }
    }
}

namespace UnityEngine.UI
{
    public struct Navigation
    {
        public Selectable selectOnUp;
        public Selectable selectOnDown;
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
        public Navigation navigation { get; set; }
    }

    public class Button : Selectable
    {
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        /// <summary>
        /// A click reaches the listeners only on an active, interactable button, as in Unity.
        /// </summary>
        public void Click()
        {
            if (interactable && gameObject.activeInHierarchy)
                onClick.Invoke();
        }

        public class ButtonClickedEvent : UnityEvent
        {
        }
    }

    public class Toggle : Selectable
    {
        /// <summary>
        /// A plain field that notifies nothing, unlike Unity's isOn, whose setter invokes
        /// onValueChanged on a change.
        /// </summary>
        public bool isOn;

        public void SetIsOnWithoutNotify(bool value)
        {
            isOn = value;
        }
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text { get; set; }
    }
}
