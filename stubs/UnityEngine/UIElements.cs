// Stand-in for the engine's UI Toolkit (Unity 6 API), written for this project, not the engine's
// code: documents, the element tree, inline styles, labels, buttons, progress bars and pointer
// events with capture. No layout is computed and nothing is drawn; the console host prints the
// tree and sends pointer events at positions given in an element's own space.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum PickingMode { Position, Ignore }
    public enum Position { Relative, Absolute }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum Wrap { NoWrap, Wrap, WrapReverse }
    public enum WhiteSpace { Normal, NoWrap }
    public enum DisplayStyle { Flex, None }
    public enum LengthUnit { Pixel, Percent }

    public struct Length
    {
        public Length(float value, LengthUnit unit = LengthUnit.Pixel) { this.value = value; this.unit = unit; }
        public float value { get; set; }
        public LengthUnit unit { get; set; }
        public static Length Percent(float value) => new(value, LengthUnit.Percent);
        public static implicit operator Length(float value) => new(value);
        public override string ToString() => value + (unit == LengthUnit.Percent ? "%" : "px");
    }

    public struct StyleLength
    {
        public StyleLength(Length value) { this.value = value; }
        public Length value { get; set; }
        public static implicit operator StyleLength(float value) => new(new Length(value));
        public static implicit operator StyleLength(Length value) => new(value);
    }

    public struct StyleFloat
    {
        public StyleFloat(float value) { this.value = value; }
        public float value { get; set; }
        public static implicit operator StyleFloat(float value) => new(value);
    }

    public struct StyleColor
    {
        public StyleColor(Color value) { this.value = value; }
        public Color value { get; set; }
        public static implicit operator StyleColor(Color value) => new(value);
    }

    public struct StyleFont
    {
        public StyleFont(Font value) { this.value = value; }
        public Font value { get; set; }
        public static implicit operator StyleFont(Font value) => new(value);
    }

    public struct StyleEnum<T> where T : struct, IConvertible
    {
        public StyleEnum(T value) { this.value = value; }
        public T value { get; set; }
        public static implicit operator StyleEnum<T>(T value) => new(value);
    }

    /// <summary>An element's inline style: the values set in code; an unset one reads as its type's default.</summary>
    public interface IStyle
    {
        StyleColor backgroundColor { get; set; }
        StyleColor color { get; set; }
        StyleColor borderLeftColor { get; set; }
        StyleColor borderRightColor { get; set; }
        StyleColor borderTopColor { get; set; }
        StyleColor borderBottomColor { get; set; }
        StyleFloat borderLeftWidth { get; set; }
        StyleFloat borderRightWidth { get; set; }
        StyleFloat borderTopWidth { get; set; }
        StyleFloat borderBottomWidth { get; set; }
        StyleLength borderTopLeftRadius { get; set; }
        StyleLength borderTopRightRadius { get; set; }
        StyleLength borderBottomLeftRadius { get; set; }
        StyleLength borderBottomRightRadius { get; set; }
        StyleLength paddingLeft { get; set; }
        StyleLength paddingRight { get; set; }
        StyleLength paddingTop { get; set; }
        StyleLength paddingBottom { get; set; }
        StyleLength marginLeft { get; set; }
        StyleLength marginRight { get; set; }
        StyleLength marginTop { get; set; }
        StyleLength marginBottom { get; set; }
        StyleLength left { get; set; }
        StyleLength top { get; set; }
        StyleLength right { get; set; }
        StyleLength bottom { get; set; }
        StyleLength width { get; set; }
        StyleLength height { get; set; }
        StyleLength maxWidth { get; set; }
        StyleLength fontSize { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleEnum<Wrap> flexWrap { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
        StyleFont unityFont { get; set; }
    }

    internal sealed class InlineStyle : IStyle
    {
        public StyleColor backgroundColor { get; set; }
        public StyleColor color { get; set; }
        public StyleColor borderLeftColor { get; set; }
        public StyleColor borderRightColor { get; set; }
        public StyleColor borderTopColor { get; set; }
        public StyleColor borderBottomColor { get; set; }
        public StyleFloat borderLeftWidth { get; set; }
        public StyleFloat borderRightWidth { get; set; }
        public StyleFloat borderTopWidth { get; set; }
        public StyleFloat borderBottomWidth { get; set; }
        public StyleLength borderTopLeftRadius { get; set; }
        public StyleLength borderTopRightRadius { get; set; }
        public StyleLength borderBottomLeftRadius { get; set; }
        public StyleLength borderBottomRightRadius { get; set; }
        public StyleLength paddingLeft { get; set; }
        public StyleLength paddingRight { get; set; }
        public StyleLength paddingTop { get; set; }
        public StyleLength paddingBottom { get; set; }
        public StyleLength marginLeft { get; set; }
        public StyleLength marginRight { get; set; }
        public StyleLength marginTop { get; set; }
        public StyleLength marginBottom { get; set; }
        public StyleLength left { get; set; }
        public StyleLength top { get; set; }
        public StyleLength right { get; set; }
        public StyleLength bottom { get; set; }
        public StyleLength width { get; set; }
        public StyleLength height { get; set; }
        public StyleLength maxWidth { get; set; }
        public StyleLength fontSize { get; set; }
        public StyleEnum<Position> position { get; set; }
        public StyleEnum<FlexDirection> flexDirection { get; set; }
        public StyleEnum<Wrap> flexWrap { get; set; }
        public StyleEnum<DisplayStyle> display { get; set; }
        public StyleEnum<WhiteSpace> whiteSpace { get; set; }
        public StyleFont unityFont { get; set; }
    }

    public delegate void EventCallback<in TEventType>(TEventType evt);

    public abstract class EventBase
    {
        public VisualElement target { get; internal set; }
        public VisualElement currentTarget { get; internal set; }
        public bool isPropagationStopped { get; private set; }
        /// <summary>The elements above the current one do not receive the event.</summary>
        public void StopPropagation() => isPropagationStopped = true;
    }

    public abstract class PointerEventBase : EventBase
    {
        public int pointerId { get; internal set; }
        /// <summary>In panel space.</summary>
        public Vector3 position { get; internal set; }
        /// <summary>In the space of the element whose callback runs.</summary>
        public Vector3 localPosition { get; internal set; }
    }

    public sealed class PointerDownEvent : PointerEventBase { }
    public sealed class PointerMoveEvent : PointerEventBase { }
    public sealed class PointerUpEvent : PointerEventBase { }
    public sealed class PointerCancelEvent : PointerEventBase { }
    /// <summary>Sent to an element that loses a pointer's capture, by release or to another element.</summary>
    public sealed class PointerCaptureOutEvent : EventBase { public int pointerId { get; internal set; } }

    public class VisualElement
    {
        private readonly List<VisualElement> children = new();
        private readonly HashSet<string> classes = new();
        private readonly List<(Type type, Action<EventBase> callback)> callbacks = new();
        /// <summary>Which element holds each pointer; kept on a tree's root, which stands for its panel.</summary>
        private Dictionary<int, VisualElement> captures;

        public string name { get; set; } = "";
        public IStyle style { get; } = new InlineStyle();
        public VisualElement parent { get; private set; }
        public int childCount => children.Count;
        /// <summary>
        /// Only stored: Ignore does not keep an element from receiving the pointer events sent to
        /// it, unlike Unity, where such an element is never picked.
        /// </summary>
        public PickingMode pickingMode { get; set; }
        public string tooltip { get; set; } = "";

        /// <summary>Moves the child here from its former parent, if any.</summary>
        public void Add(VisualElement child)
        {
            if (child == null) throw new ArgumentNullException(nameof(child));
            child.parent?.Remove(child);
            child.parent = this;
            children.Add(child);
        }
        public void Remove(VisualElement child)
        {
            if (child == null || !children.Remove(child)) throw new ArgumentException("This VisualElement is not my child");
            child.parent = null;
        }
        public IEnumerable<VisualElement> Children() => children.ToArray();
        public void AddToClassList(string className) => classes.Add(className);
        public bool ClassListContains(string className) => classes.Contains(className);

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback) where TEventType : EventBase =>
            callbacks.Add((typeof(TEventType), evt => callback((TEventType)evt)));
        internal bool HasCallbacks => callbacks.Count > 0;

        private Dictionary<int, VisualElement> Captures
        {
            get
            {
                var root = this;
                while (root.parent != null) root = root.parent;
                return root.captures ??= new Dictionary<int, VisualElement>();
            }
        }
        public bool HasPointerCapture(int pointerId) => Captures.TryGetValue(pointerId, out var owner) && owner == this;
        public void CapturePointer(int pointerId)
        {
            var map = Captures;
            if (map.TryGetValue(pointerId, out var former) && former == this) return;
            map[pointerId] = this;
            // No event goes to the element gaining the capture, unlike Unity, which sends it a
            // PointerCaptureEvent.
            former?.Dispatch(new PointerCaptureOutEvent { pointerId = pointerId });
        }
        public void ReleasePointer(int pointerId)
        {
            if (!HasPointerCapture(pointerId)) return;
            Captures.Remove(pointerId);
            Dispatch(new PointerCaptureOutEvent { pointerId = pointerId });
        }

        /// <summary>
        /// Where this element's own space starts in the panel: the absolute left and top offsets
        /// (in pixels) of the element and its ancestors, as no layout is computed.
        /// </summary>
        internal Vector2 PanelOffset
        {
            get
            {
                var offset = Vector2.zero;
                for (var element = this; element != null; element = element.parent)
                {
                    Length left = element.style.left.value, top = element.style.top.value;
                    // Percent offsets, margins, borders, padding and the flow of siblings are left
                    // out, so for any element not placed by pixel left and top alone, positions
                    // differ from the layout Unity computes.
                    if (left.unit == LengthUnit.Pixel) offset.x += left.value;
                    if (top.unit == LengthUnit.Pixel) offset.y += top.value;
                }
                return offset;
            }
        }

        /// <summary>Runs the event's callbacks on this element, then on its ancestors until one stops it.</summary>
        internal void Dispatch(EventBase evt)
        {
            evt.target = this;
            // The event only bubbles from the target up to the root, unlike Unity, which first
            // trickles it down from the root and lets callbacks register for that phase.
            for (var element = this; element != null && !evt.isPropagationStopped; element = element.parent)
            {
                evt.currentTarget = element;
                if (evt is PointerEventBase pointer) pointer.localPosition = (Vector2)pointer.position - element.PanelOffset;
                // A stop also skips the remaining callbacks on the same element, unlike Unity,
                // where StopPropagation still lets them run and only StopImmediatePropagation ends
                // them.
                foreach (var (type, callback) in element.callbacks.ToArray())
                    if (type == evt.GetType() && !evt.isPropagationStopped) callback(evt);
            }
        }

        /// <summary>
        /// Sends a pointer event at a point in this element's own space; while another element holds
        /// that pointer's capture, the captor receives it instead, as in the engine.
        /// </summary>
        internal void SendPointer<TEvent>(Vector2 localPosition, int pointerId) where TEvent : PointerEventBase, new()
        {
            var target = Captures.TryGetValue(pointerId, out var captor) ? captor : this;
            target.Dispatch(new TEvent { pointerId = pointerId, position = localPosition + PanelOffset });
        }
    }

    public class TextElement : VisualElement
    {
        public string text { get; set; } = "";
    }

    public class Label : TextElement
    {
        public Label() { }
        public Label(string text) { this.text = text ?? ""; }
    }

    public class Button : TextElement
    {
        /// <summary>
        /// The action is kept for Click alone, so pointer events sent to the button do not run it,
        /// unlike Unity, where a press and release on the button does.
        /// </summary>
        private readonly Action clickEvent;
        public Button() { }
        public Button(Action clickEvent) { this.clickEvent = clickEvent; }
        /// <summary>What a click on the button does: runs its action.</summary>
        internal void Click() => clickEvent?.Invoke();
    }

    public class ProgressBar : VisualElement
    {
        public float lowValue { get; set; }
        public float highValue { get; set; } = 100f;
        public float value { get; set; }
        public string title { get; set; } = "";
    }

    public class PanelSettings : ScriptableObject { }

    public sealed class UIDocument : MonoBehaviour
    {
        [SerializeField] private PanelSettings m_PanelSettings;
        [SerializeField] private float m_SortingOrder;
        private VisualElement root;

        public PanelSettings panelSettings { get => m_PanelSettings; set => m_PanelSettings = value; }
        /// <summary>Documents with a higher order are drawn above those with a lower one.</summary>
        public float sortingOrder { get => m_SortingOrder; set => m_SortingOrder = value; }
        public VisualElement rootVisualElement => root ??= new VisualElement { name = gameObject.name + "-container" };
    }
}
