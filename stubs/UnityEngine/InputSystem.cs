// Stand-in for the engine's Input System package (Unity 6 API), written for this project, not the
// engine's code: action maps and actions with bindings and 2D vector composites, read from device
// controls that the console host and the tests set through InputState, one frame at a time.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button, PassThrough }

    public sealed class InputActionMap : IDisposable
    {
        public string name { get; }
        public bool enabled { get; private set; }
        public InputActionMap(string name = null) { this.name = name; }

        public InputAction AddAction(string name, InputActionType type = InputActionType.Value, string binding = null)
        {
            if (enabled) throw new InvalidOperationException("Cannot add an action to the enabled map '" + this.name + "'.");
            var action = new InputAction(this, name, type);
            if (binding != null) action.AddBinding(binding);
            return action;
        }
        public void Enable() => enabled = true;
        public void Disable() => enabled = false;
        /// <summary>The actions of a disposed map stay disabled and read nothing.</summary>
        public void Dispose() => enabled = false;
    }

    public sealed class InputAction
    {
        /// <summary>The press point of buttons, as in the engine's default settings.</summary>
        internal const float PressPoint = 0.5f;
        private readonly InputActionMap map;
        /// <summary>Each binding reads its value for the current frame (false) or the previous one (true).</summary>
        private readonly List<Func<bool, Vector2>> bindings = new();

        internal InputAction(InputActionMap map, string name, InputActionType type) { this.map = map; this.name = name; this.type = type; }
        public string name { get; }
        public InputActionType type { get; }
        public bool enabled => map.enabled;

        public void AddBinding(string path) => bindings.Add(previous => InputState.Read(path, previous));
        public CompositeSyntax AddCompositeBinding(string composite)
        {
            if (!string.Equals(composite, "2DVector", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("Only 2DVector composites are supported here, not '" + composite + "'.");
            var syntax = new CompositeSyntax();
            bindings.Add(syntax.Read);
            return syntax;
        }

        /// <summary>The bound control with the largest magnitude; a float reads the x of that value.</summary>
        public TValue ReadValue<TValue>() where TValue : struct
        {
            var value = Strongest(false);
            if (typeof(TValue) == typeof(Vector2)) return (TValue)(object)value;
            if (typeof(TValue) == typeof(float)) return (TValue)(object)value.x;
            throw new InvalidOperationException("Cannot read value of type '" + typeof(TValue).Name + "' from action '" + name + "'.");
        }
        public bool IsPressed() => Strongest(false).magnitude >= PressPoint;
        public bool WasPressedThisFrame() => IsPressed() && Strongest(true).magnitude < PressPoint;

        private Vector2 Strongest(bool previous)
        {
            var best = Vector2.zero;
            if (!enabled) return best;
            foreach (var binding in bindings)
            {
                var value = binding(previous);
                if (value.magnitude > best.magnitude) best = value;
            }
            return best;
        }
    }

    /// <summary>Adds the parts of a 2DVector composite: Up, Down, Left and Right.</summary>
    public sealed class CompositeSyntax
    {
        private static readonly string[] Parts = { "Up", "Down", "Left", "Right" };
        private readonly Dictionary<string, List<string>> parts = new(StringComparer.OrdinalIgnoreCase);
        internal CompositeSyntax() { }

        public CompositeSyntax With(string name, string binding)
        {
            if (!Parts.Contains(name, StringComparer.OrdinalIgnoreCase)) throw new ArgumentException("A 2DVector composite has no part '" + name + "'.");
            if (!parts.TryGetValue(name, out var paths)) parts[name] = paths = new List<string>();
            paths.Add(binding);
            return this;
        }

        /// <summary>(right − left, up − down), normalized when longer than 1.</summary>
        internal Vector2 Read(bool previous)
        {
            float Part(string part) => parts.TryGetValue(part, out var paths) ? paths.Max(p => InputState.Read(p, previous).magnitude) : 0f;
            var value = new Vector2(Part("Right") - Part("Left"), Part("Up") - Part("Down"));
            return value.magnitude > 1f ? value.normalized : value;
        }
    }

    /// <summary>
    /// The device controls, by path such as "&lt;Keyboard&gt;/w" or "&lt;Gamepad&gt;/leftStick" (case does not
    /// matter). Changes made between frames apply at the start of the next frame; a pulse lasts that one
    /// frame. A path ending in /x or /y reads that component of the control before it.
    /// </summary>
    public static class InputState
    {
        private static readonly StringComparer Paths = StringComparer.OrdinalIgnoreCase;
        private static readonly Dictionary<string, Vector2> held = new(Paths);
        private static Dictionary<string, Vector2> previousHeld = new(Paths), pulses = new(Paths), previousPulses = new(Paths), stagedPulses = new(Paths);
        /// <summary>Staged changes in order: a value, null for a release, or a null path to release everything.</summary>
        private static readonly List<(string path, Vector2? value)> staged = new();

        public static void Set(string controlPath, float value) => Set(controlPath, new Vector2(value, 0f));
        public static void Set(string controlPath, Vector2 value) => staged.Add((Check(controlPath), value));
        public static void Release(string controlPath) => staged.Add((Check(controlPath), null));
        public static void ReleaseAll() => staged.Add((null, null));
        public static void Pulse(string controlPath, float value) => Pulse(controlPath, new Vector2(value, 0f));
        /// <summary>Pulses for the same control before one frame add up, as mouse motion does.</summary>
        public static void Pulse(string controlPath, Vector2 value)
        {
            stagedPulses.TryGetValue(Check(controlPath), out var sum);
            stagedPulses[controlPath] = sum + value;
        }

        internal static void NextFrame()
        {
            previousHeld = new Dictionary<string, Vector2>(held, Paths);
            previousPulses = pulses;
            pulses = stagedPulses;
            stagedPulses = new Dictionary<string, Vector2>(Paths);
            foreach (var (path, value) in staged)
            {
                if (path == null) held.Clear();
                else if (value.HasValue) held[path] = value.Value;
                else held.Remove(path);
            }
            staged.Clear();
        }

        internal static void Reset()
        {
            held.Clear(); staged.Clear();
            previousHeld.Clear(); pulses.Clear(); previousPulses.Clear(); stagedPulses.Clear();
            Touchscreen.current = null;
        }

        internal static Vector2 Read(string path, bool previous) =>
            Lookup(previous ? previousHeld : held, path) + Lookup(previous ? previousPulses : pulses, path);

        private static Vector2 Lookup(Dictionary<string, Vector2> controls, string path)
        {
            if (controls.TryGetValue(path, out var value)) return value;
            int slash = path.LastIndexOf('/');
            var axis = path.Substring(slash + 1).ToLowerInvariant();
            if (slash > 0 && (axis is "x" or "y") && controls.TryGetValue(path.Substring(0, slash), out var vector))
                return new Vector2(axis == "x" ? vector.x : vector.y, 0f);
            return Vector2.zero;
        }

        private static string Check(string path) =>
            path != null && path.StartsWith("<") && path.Contains(">/") ? path : throw new ArgumentException("Not a control path: '" + path + "'.");
    }

    public class InputDevice
    {
        public string name { get; internal set; }
        public bool added { get; internal set; }
    }

    public class Touchscreen : InputDevice
    {
        /// <summary>The touchscreen last added; null while there is none.</summary>
        public static Touchscreen current { get; internal set; }
    }

    public static class InputSystem
    {
        public static TDevice AddDevice<TDevice>(string name = null) where TDevice : InputDevice
        {
            var device = (TDevice)Activator.CreateInstance(typeof(TDevice), true);
            device.name = name ?? typeof(TDevice).Name;
            device.added = true;
            if (device is Touchscreen touchscreen) Touchscreen.current = touchscreen;
            return device;
        }

        public static void RemoveDevice(InputDevice device)
        {
            device.added = false;
            if (Touchscreen.current == device) Touchscreen.current = null;
        }
    }
}
