// Host side of the Unity stand-in, for the example and the tests: it plays the engine's player
// loop (advance a frame with a time step), presses keys, and stands in for the screen by recording
// what IMGUI draws and taking clicks on it by text.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class UnityHost
    {
        private static readonly List<Component> LiveComponents = new List<Component>();
        private static readonly HashSet<Component> Started = new HashSet<Component>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        private static readonly HashSet<KeyCode> PendingKeys = new HashSet<KeyCode>();
        private static readonly List<string> PendingClicks = new List<string>();
        private static float? _pendingSlider;
        private static List<string> _drawing = new List<string>();
        private static List<string> _row;

        internal static readonly HashSet<KeyCode> KeysDown = new HashSet<KeyCode>();

        /// <summary>Lines drawn by the last frame's OnGUI pass: labels as text, buttons as [text], toggles as [x] or [ ] and their text, the slider as &lt;value&gt;; a horizontal group is one line.</summary>
        public static IReadOnlyList<string> Drawn { get; private set; } = Array.Empty<string>();

        /// <summary>The lines of the last frame that drew anything.</summary>
        public static IReadOnlyList<string> LastPanel { get; private set; } = Array.Empty<string>();

        internal static IEnumerable<Component> Live => LiveComponents.ToArray();

        internal static void Add(Component component) => LiveComponents.Add(component);

        internal static void Remove(Component component)
        {
            LiveComponents.Remove(component);
            Started.Remove(component);
        }

        internal static void Send(Component component, string message)
        {
            Type type = component.GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                Messages[(type, message)] = method;
            }

            method?.Invoke(component, BindingFlags.DoNotWrapExceptions, null, null, null);
        }

        /// <summary>Holds the key down for the next frame only.</summary>
        public static void PressKey(KeyCode key) => PendingKeys.Add(key);

        /// <summary>Clicks the button or toggle with this text the next time one is drawn.</summary>
        public static void Click(string text) => PendingClicks.Add(text);

        /// <summary>Drags the next slider drawn to this value.</summary>
        public static void SetSlider(float value) => _pendingSlider = value;

        /// <summary>
        /// One turn of the player loop: Start for new components, Update on every live component,
        /// then one OnGUI pass.
        /// </summary>
        public static void Frame(float deltaTime)
        {
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            KeysDown.Clear();
            KeysDown.UnionWith(PendingKeys);
            PendingKeys.Clear();

            foreach (Component component in Live.Where(c => Started.Add(c)))
            {
                Send(component, "Start");
            }
            foreach (Component component in Live.Where(c => c))
            {
                Send(component, "Update");
            }

            _drawing = new List<string>();
            foreach (Component component in Live.Where(c => c))
            {
                Send(component, "OnGUI");
            }
            Drawn = _drawing;
            if (_drawing.Count > 0)
            {
                LastPanel = _drawing;
            }
        }

        /// <summary>Destroys every GameObject, as the engine does when the game exits.</summary>
        public static void DestroyAll()
        {
            foreach (GameObject go in Live.Select(c => c.gameObject).Distinct())
            {
                Object.Destroy(go);
            }
            Drawn = LastPanel = Array.Empty<string>();
            PendingClicks.Clear();
            PendingKeys.Clear();
            _pendingSlider = null;
        }

        internal static void Draw(string item)
        {
            if (_row != null)
            {
                _row.Add(item);
            }
            else
            {
                _drawing.Add(item);
            }
        }

        internal static void BeginRow() => _row = new List<string>();

        internal static void EndRow()
        {
            List<string> row = _row;
            _row = null;
            if (row != null && row.Count > 0)
            {
                Draw(string.Join("  ", row));
            }
        }

        internal static bool TakeClick(string text)
        {
            return PendingClicks.Remove(text.Trim());
        }

        internal static float TakeSlider(float value)
        {
            float result = _pendingSlider ?? value;
            _pendingSlider = null;
            return result;
        }
    }
}
