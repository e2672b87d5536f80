// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component,
// MonoBehaviour). Not the engine: objects live in UnityHost's list, and UnityHost.Frame sends the
// messages (Awake, Start, Update, OnGUI, OnDestroy) that Unity would.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public string name { get; set; }
        public HideFlags hideFlags { get; set; }

        /// <summary>
        /// Destroys at once (Unity waits for the end of the frame). A GameObject takes its
        /// components with it, each getting OnDestroy.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null)
            {
                return;
            }

            switch (obj)
            {
                case GameObject go:
                    foreach (Component component in go.components.ToArray())
                    {
                        Destroy(component);
                    }
                    break;
                case Component component:
                    component.gameObject.components.Remove(component);
                    UnityHost.Remove(component);
                    UnityHost.Send(component, "OnDestroy");
                    break;
            }

            obj.destroyed = true;
        }

        public static void DontDestroyOnLoad(Object target)
        {
            // There is one scene here, so nothing is unloaded.
        }

        public static T[] FindObjectsOfType<T>() where T : Object => UnityHost.Live.OfType<T>().ToArray();

        // Unity's rule: a destroyed object compares equal to null and converts to false.
        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        public override bool Equals(object other) => other is Object o ? this == o : IsNull(this) && other == null;
        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// Runs the component's Awake before returning, as Unity does.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T();
            component.gameObject = this;
            components.Add(component);
            UnityHost.Add(component);
            UnityHost.Send(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
    }
}
