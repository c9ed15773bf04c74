// Console host standing in for the engine's player, written for this project, not the engine's
// code: boots the first scene, steps frames of 1/60 s, turns typed commands into device input and
// UI events through the engine stand-in, and prints what the screen shows as text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using static System.FormattableString;

namespace PelnoZa.Host
{
    public sealed class ConsoleHost
    {
        public const string DefaultScene = "PelnoZa_Settlement";
        public const float FrameTime = 1f / 60f;
        private static readonly string[] Usage =
        {
            "hold CONTROL [CONTROL...] SECONDS   hold keys or buttons: e, w, leftShift, f5, mouse/rightButton, gamepad/buttonSouth...",
            "press CONTROL [CONTROL...]          press for one frame, then release",
            "stick left|right X Y SECONDS        push a gamepad stick",
            "mouse DX DY [FRAMES]                move the mouse by DX DY each frame",
            "drag DX DY [FRAMES]                 the same with the right button held (orbit the camera)",
            "scroll Y                            turn the mouse wheel",
            "click TEXT                          click the visible button whose text is (or starts with) TEXT",
            "touch ELEMENT down|move|up|cancel X Y [POINTER]   touch an element (by name or button text) at X Y in its own space",
            "wait SECONDS | screen | focus on|off | help | quit",
        };
        private readonly TextWriter output;

        public ConsoleHost(TextWriter output) { this.output = output; }

        /// <summary>Starts afresh with the given scene, else the one of the argument -scene NAME, else the build's first scene.</summary>
        public void Boot(string firstScene = null)
        {
            var args = Environment.GetCommandLineArgs();
            int index = Array.IndexOf(args, "-scene");
            Engine.Reset();
            Engine.Boot(firstScene ?? (index >= 0 && index + 1 < args.Length ? args[index + 1] : DefaultScene));
        }

        public void Frame() => Engine.Step(FrameTime);
        private void Frames(int count) { for (int i = 0; i < count; i++) Frame(); }

        /// <summary>Runs the script's commands until quit or the end of input.</summary>
        public void Run(TextReader script)
        {
            string line;
            while ((line = script.ReadLine()) != null && Execute(line)) { }
        }

        /// <summary>Runs one command; false once it was quit.</summary>
        public bool Execute(string line)
        {
            var args = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (args.Length == 0 || args[0].StartsWith("#")) return true;
            var command = args[0].ToLowerInvariant();
            try
            {
                switch (command)
                {
                    case "quit": case "exit": return false;
                    case "help": foreach (var usage in Usage) output.WriteLine(usage); break;
                    case "screen": output.Write(Screen()); break;
                    case "wait": Frames(Seconds(args[1])); break;
                    case "focus": Engine.SetFocus(args[1] == "on" ? true : args[1] == "off" ? false : throw new FormatException()); break;
                    case "hold": Hold(args.Skip(1).SkipLast(1).Select(Control).ToArray(), Seconds(args[^1])); break;
                    case "press": Hold(args.Skip(1).Select(Control).ToArray(), 1); break;
                    case "stick":
                        var stick = args[1] is "left" or "right" ? "<Gamepad>/" + args[1] + "Stick" : throw new FormatException();
                        InputState.Set(stick, new Vector2(Number(args[2]), Number(args[3])));
                        Frames(Seconds(args[4]));
                        InputState.Release(stick);
                        Frame();
                        break;
                    case "mouse": Mouse(args, false); break;
                    case "drag": Mouse(args, true); break;
                    case "scroll": InputState.Pulse("<Mouse>/scroll", new Vector2(0, Number(args[1]))); Frame(); break;
                    case "click": Click(string.Join(" ", args.Skip(1))); break;
                    case "touch": Touch(args); break;
                    default: output.WriteLine("unknown command '" + args[0] + "' (help lists them)"); break;
                }
            }
            catch (Exception exception) when (exception is FormatException or IndexOutOfRangeException or ArgumentOutOfRangeException)
            {
                output.WriteLine("usage: " + (Usage.FirstOrDefault(u => u.Contains(command + " ")) ?? command));
            }
            catch (Exception exception) { output.WriteLine("error: " + exception.Message); }
            return true;
        }

        private void Hold(string[] controls, int frames)
        {
            if (controls.Length == 0) throw new FormatException();
            foreach (var control in controls) InputState.Set(control, 1f);
            Frames(frames);
            foreach (var control in controls) InputState.Release(control);
            // The release takes one frame, as a real key's does, so a following press is a new one.
            Frame();
        }

        private void Mouse(string[] args, bool orbit)
        {
            var delta = new Vector2(Number(args[1]), Number(args[2]));
            int frames = args.Length > 3 ? int.Parse(args[3], CultureInfo.InvariantCulture) : 1;
            if (orbit) InputState.Set("<Mouse>/rightButton", 1f);
            for (int i = 0; i < frames; i++) { InputState.Pulse("<Mouse>/delta", delta); Frame(); }
            if (orbit) InputState.Release("<Mouse>/rightButton");
        }

        private void Click(string text)
        {
            if (text.Length == 0) throw new FormatException();
            var buttons = Find(text).OfType<Button>().ToArray();
            if (buttons.Length == 0) { output.WriteLine("no visible button '" + text + "'"); return; }
            if (buttons.Select(b => b.text).Distinct().Count() > 1) { output.WriteLine("which one? " + string.Join(" ", buttons.Select(b => "[" + b.text + "]"))); return; }
            buttons[0].Click();
            Frame();
        }

        private void Touch(string[] args)
        {
            int at = Array.FindLastIndex(args, a => a is "down" or "move" or "up" or "cancel");
            if (at < 2 || args.Length - at is not (3 or 4)) throw new FormatException();
            var name = string.Join(" ", args.Skip(1).Take(at - 1));
            var local = new Vector2(Number(args[at + 1]), Number(args[at + 2]));
            int pointer = args.Length > at + 3 ? int.Parse(args[at + 3], CultureInfo.InvariantCulture) : 1;
            var element = Find(name).FirstOrDefault();
            if (element == null) { output.WriteLine("no visible element '" + name + "'"); return; }
            switch (args[at])
            {
                case "down": element.SendPointer<PointerDownEvent>(local, pointer); break;
                case "move": element.SendPointer<PointerMoveEvent>(local, pointer); break;
                case "up": element.SendPointer<PointerUpEvent>(local, pointer); break;
                default: element.SendPointer<PointerCancelEvent>(local, pointer); break;
            }
            Frame();
        }

        /// <summary>Visible elements named so, or buttons with that text; exact matches first, else those that start with it.</summary>
        private static IEnumerable<VisualElement> Find(string text)
        {
            var visible = Documents().SelectMany(d => Visible(d.rootVisualElement)).ToArray();
            bool Named(VisualElement e, Func<string, bool> match) => match(e.name) || e is Button b && match(b.text);
            var exact = visible.Where(e => Named(e, s => string.Equals(s, text, StringComparison.OrdinalIgnoreCase))).ToArray();
            return exact.Length > 0 ? exact : visible.Where(e => Named(e, s => s.Length > 0 && s.StartsWith(text, StringComparison.OrdinalIgnoreCase)));
        }

        private static IEnumerable<UIDocument> Documents() =>
            Engine.Active<UIDocument>().Where(d => d.isActiveAndEnabled).OrderBy(d => d.sortingOrder);

        private static IEnumerable<VisualElement> Visible(VisualElement element) =>
            element.style.display.value == DisplayStyle.None ? Enumerable.Empty<VisualElement>()
                : element.Children().SelectMany(Visible).Prepend(element);

        private static string Control(string name)
        {
            if (name.StartsWith("<")) return name;
            int slash = name.IndexOf('/');
            if (slash <= 0) return "<Keyboard>/" + name;
            return "<" + char.ToUpperInvariant(name[0]) + name.Substring(1, slash - 1) + ">" + name.Substring(slash);
        }

        private static float Number(string text) => float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        private static int Seconds(string text) => Math.Max(1, (int)Math.Round(Number(text) / FrameTime));

        /// <summary>The HUD's text, then the characters, the camera, the animators and what stands near the player.</summary>
        public string Screen()
        {
            var text = new StringBuilder();
            text.AppendLine(Invariant($"-- frame {Time.frameCount}, {Time.time:0.00} s, scene {SceneManager.GetActiveScene().name} --"));
            foreach (var document in Documents()) Print(document.rootVisualElement, text);
            var characters = Engine.Active<CharacterController>();
            foreach (var character in characters)
                text.AppendLine(Invariant($"{character.name} at {Show(character.transform.position)} yaw {character.transform.eulerAngles.y:0}°"));
            if (UnityEngine.Camera.main is { } camera)
            {
                var angles = camera.transform.eulerAngles;
                text.AppendLine(Invariant($"camera at {Show(camera.transform.position)} yaw {angles.y:0}° pitch {(angles.x > 180 ? angles.x - 360 : angles.x):0}°"));
            }
            foreach (var animator in Engine.Active<Animator>().Where(a => a.isActiveAndEnabled))
                text.AppendLine("animator " + animator.name + ": " + string.Join(" ", animator.Parameters.Select(p => Invariant($"{p.name}={p.value:0.##}")))
                    + " | layers " + string.Join(" ", animator.Layers.Select(l => Invariant($"{l.name}={l.weight:0.##}"))));
            if (characters.FirstOrDefault() is { } player)
            {
                var here = player.transform.position;
                var near = Engine.GameObjects
                    // Objects that carry a script, at any depth: what a player can act on, not its parts.
                    .Where(go => go.activeInHierarchy && go.GetComponent<MonoBehaviour>() != null)
                    .Where(go => !go.transform.IsChildOf(player.transform) && !player.transform.IsChildOf(go.transform))
                    .Select(go => (go.name, distance: Vector3.Distance(go.transform.position, here)))
                    .Where(n => n.distance <= 6f).OrderBy(n => n.distance).Take(12).ToArray();
                if (near.Length > 0) text.AppendLine("near: " + string.Join(", ", near.Select(n => Invariant($"{n.name} {n.distance:0.0} m"))));
            }
            return text.ToString();
        }

        private static string Show(Vector3 v) => "(" + Show(v.x) + ", " + Show(v.y) + ", " + Show(v.z) + ")";
        /// <summary>Two decimals; a value that rounds to zero shows as 0.00, not -0.00.</summary>
        private static string Show(float value) => (MathF.Round(value, 2) + 0f).ToString("0.00", CultureInfo.InvariantCulture);

        /// <summary>One line per text; a row's buttons and touch areas share a line.</summary>
        private static void Print(VisualElement element, StringBuilder text)
        {
            var row = new List<string>();
            void Flush() { if (row.Count > 0) text.AppendLine(string.Join(" ", row)); row.Clear(); }
            foreach (var child in element.Children().Where(c => c.style.display.value != DisplayStyle.None))
            {
                if (child is Button button) { row.Add("[" + button.text.Replace('\n', ' ') + "]"); continue; }
                if (child.name.Length > 0 && child.HasCallbacks) row.Add("(" + child.name + ")");
                else Flush();
                if (child is TextElement label) { if (label.text.Length > 0) text.AppendLine(label.text.Replace("\n", "\n  ")); }
                else if (child is ProgressBar bar) text.AppendLine(Bar(bar));
                else Print(child, text);
            }
            Flush();
        }

        private static string Bar(ProgressBar bar)
        {
            float span = bar.highValue - bar.lowValue;
            float fraction = span > 0 ? Mathf.Clamp01((bar.value - bar.lowValue) / span) : 0f;
            int filled = (int)Math.Round(fraction * 10);
            return (bar.title.Length > 0 ? bar.title + " " : "") + "[" + new string('#', filled) + new string('-', 10 - filled) + "] "
                + Math.Round(fraction * 100).ToString(CultureInfo.InvariantCulture) + " %";
        }
    }
}
