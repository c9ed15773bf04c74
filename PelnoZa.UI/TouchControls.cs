/*
 * Builds an on-screen touch overlay with UI Toolkit and forwards its gestures to a
 * LocalPlayerInput. Start creates a panel from a copied PanelSettings resource, then adds a
 * joystick, a right-hand look area and a block of buttons inside a container that Update keeps
 * fitted to the screen safe area. Each draggable control serves one pointer id at a time, with -1
 * meaning free, and captures that pointer so moves outside the element still arrive. Up, cancel
 * and capture loss free the control again. The input reference must be set before Start, or no
 * overlay is built.
 */
namespace PelnoZa.UI
{
    using Gameplay;
    using System;
    using System.Linq;
    using UnityEngine;
    using UnityEngine.InputSystem;
    using UnityEngine.UIElements;

    /// <summary>Uses native Android/iOS/preview touch automatically; desktop keyboard builds are untouched.</summary>
    public sealed class TouchControls : MonoBehaviour
    {
        /// <summary>
        /// Set by serialization or by ConfigureInput; a call that comes after Start has no effect,
        /// because Start returns early when this is null.
        /// </summary>
        [SerializeField] private LocalPlayerInput input;
        private PanelSettings settings;
        private VisualElement safe;
        /// <summary>
        /// Id of the finger that owns the joystick, or -1 when no finger does; lookPointer works
        /// the same way for the look area.
        /// </summary>
        private int joystickPointer = -1;
        private int lookPointer = -1;
        /// <summary>
        /// Cached screen size and safe area, so that Update lays things out again only when one of
        /// them changes.
        /// </summary>
        private int lastWidth;
        private int lastHeight;
        private Rect lastArea;
        /// <summary>
        /// Position of the previous look event; each move sends its difference from this value.
        /// </summary>
        private Vector2 lastLook;

        /// <summary>
        /// True on mobile platforms, when any touchscreen device exists, or when the process was
        /// started with the preview argument.
        /// </summary>
        public static bool Requested => Application.isMobilePlatform || Touchscreen.current != null
            || System.Environment.GetCommandLineArgs().Contains("-pelnoza-touch-preview");
        public void ConfigureInput(LocalPlayerInput source) => input = source;

        private void Start()
        {
            if (!Requested || input == null) return;
            // A copy of the asset is used, so OnDestroy destroys only this copy.
            settings = Instantiate(Resources.Load<PanelSettings>("PelnoZaPanel"));
            UIDocument document = gameObject.AddComponent<UIDocument>();
            document.panelSettings = settings;
            document.sortingOrder = -10;
            VisualElement root = document.rootVisualElement;
            // The root and the safe container ignore picking, so only the controls themselves
            // receive touches.
            root.pickingMode = PickingMode.Ignore;
            root.style.unityFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            safe = new VisualElement { pickingMode = PickingMode.Ignore };
            safe.style.position = Position.Absolute;
            root.Add(safe);
            VisualElement joystick = new() { name = "touch-joystick" };
            joystick.style.position = Position.Absolute; joystick.style.left = 28; joystick.style.bottom = 28;
            // The 160-unit square with radius 80 is a circle whose centre is at local (80, 80).
            joystick.style.width = joystick.style.height = 160; Round(joystick, 80);
            joystick.style.backgroundColor = new Color(.025f, .1f, .2f, .7f); safe.Add(joystick);
            VisualElement thumb = new() { pickingMode = PickingMode.Ignore };
            thumb.style.position = Position.Absolute; thumb.style.width = thumb.style.height = 48;
            // A left and top of 56 centres the 48-unit thumb: 56 + 24 = 80.
            thumb.style.left = thumb.style.top = 56; Round(thumb, 24);
            thumb.style.backgroundColor = new Color(.3f, .75f, .92f, .9f);
            joystick.Add(thumb);
            Action<Vector2> move = local =>
            {
                // The offset from the centre is scaled by the 56-unit travel and clamped to length
                // 1. For example, local (136, 80) gives (1, 0), and local (200, 80) is clamped to
                // (1, 0) as well.
                Vector2 signed = Vector2.ClampMagnitude((local - new Vector2(80, 80)) / 56f, 1f);
                thumb.style.left = 56 + signed.x * 56; thumb.style.top = 56 + signed.y * 56;
                // Local y grows downward, so dragging the thumb up sends a positive y.
                input.SetTouchMovement(new Vector2(signed.x, -signed.y));
            };
            Action release = () => { input.SetTouchMovement(Vector2.zero); thumb.style.left = thumb.style.top = 56; joystickPointer = -1; };
            joystick.RegisterCallback<PointerDownEvent>(evt =>
            {
                // A second finger is ignored while one finger already owns the joystick.
                if (joystickPointer >= 0) return;
                joystickPointer = evt.pointerId;
                joystick.CapturePointer(evt.pointerId);
                move(evt.localPosition);
                evt.StopPropagation();
            });
            joystick.RegisterCallback<PointerMoveEvent>(evt => { if (evt.pointerId == joystickPointer) move(evt.localPosition); });
            joystick.RegisterCallback<PointerUpEvent>(evt => { if (evt.pointerId == joystickPointer) { joystick.ReleasePointer(evt.pointerId); release(); } });
            // Cancel and capture loss release the joystick whatever their pointer id.
            joystick.RegisterCallback<PointerCancelEvent>(_ => release());
            joystick.RegisterCallback<PointerCaptureOutEvent>(_ => release());
            VisualElement look = new() { name = "touch-camera" };
            look.style.position = Position.Absolute; look.style.right = 0; look.style.top = 150; look.style.bottom = 210; look.style.width = Length.Percent(48);
            safe.Add(look);
            look.RegisterCallback<PointerDownEvent>(evt =>
            {
                if (lookPointer >= 0) return;
                // Storing the press position makes the first move's delta start from the point of
                // contact.
                lookPointer = evt.pointerId; lastLook = evt.position;
                look.CapturePointer(evt.pointerId);
            });
            look.RegisterCallback<PointerMoveEvent>(evt =>
            {
                if (evt.pointerId != lookPointer) return;
                // The delta is in panel coordinates; moving from (900, 400) to (910, 395) adds
                // (10, -5).
                Vector2 next = evt.position; input.AddTouchLook(next - lastLook); lastLook = next;
            });
            look.RegisterCallback<PointerUpEvent>(evt => { if (evt.pointerId == lookPointer) { look.ReleasePointer(evt.pointerId); lookPointer = -1; } });
            look.RegisterCallback<PointerCancelEvent>(_ => lookPointer = -1);
            look.RegisterCallback<PointerCaptureOutEvent>(_ => lookPointer = -1);
            VisualElement buttons = new();
            // Each button takes 108 + 6 = 114 units, so three fit in 350 per row. The six buttons
            // make two rows of 64, which is 128 + 26 = 154 units above the bottom and stays below
            // the look area's 210 bottom inset.
            buttons.style.position = Position.Absolute; buttons.style.right = 20; buttons.style.bottom = 26; buttons.style.width = 350;
            buttons.style.flexDirection = FlexDirection.Row; buttons.style.flexWrap = Wrap.Wrap;
            safe.Add(buttons);
            // Without a click action, this button's held state comes only from the pointer
            // callbacks below.
            Button interact = Button(buttons, "Action", null);
            // A local captured by these closures, tracking the one finger that holds the button.
            int interactPointer = -1;
            interact.RegisterCallback<PointerDownEvent>(evt =>
            {
                if (interactPointer >= 0) return;
                interactPointer = evt.pointerId;
                interact.CapturePointer(evt.pointerId);
                input.SetTouchInteractHeld(true);
            });
            interact.RegisterCallback<PointerUpEvent>(evt =>
            {
                if (evt.pointerId != interactPointer) return;
                interact.ReleasePointer(evt.pointerId);
                input.SetTouchInteractHeld(false);
                interactPointer = -1;
            });
            // Cancel, like capture loss, clears the held state and interactPointer, so a cancelled
            // touch does not block later presses.
            interact.RegisterCallback<PointerCancelEvent>(_ => { interactPointer = -1; input.SetTouchInteractHeld(false); });
            interact.RegisterCallback<PointerCaptureOutEvent>(_ =>
            {
                interactPointer = -1;
                input.SetTouchInteractHeld(false);
            });
            // These buttons queue one command per click through the button's clickable.
            Button(buttons, "Poser", () => input.QueueTouchCommand(TouchCommand.Drop));
            Button(buttons, "Reprendre / Tourner", () => input.QueueTouchCommand(TouchCommand.Withdraw));
            Button(buttons, "Chariot", () => input.QueueTouchCommand(TouchCommand.Cart));
            Button(buttons, "Construire", () => input.QueueTouchCommand(TouchCommand.Build));
            Button(buttons, "Pièce", () => input.QueueTouchCommand(TouchCommand.NextPiece));
            // Runs the safe-area layout at once, because Update only recalculates when the screen
            // size or safe area changes, and lastWidth/lastHeight start at 0.
            Update();
        }
        private static void Round(VisualElement element, int radius) => element.style.borderTopLeftRadius
            = element.style.borderTopRightRadius = element.style.borderBottomLeftRadius = element.style.borderBottomRightRadius = radius;
        private static Button Button(VisualElement parent, string text, Action action)
        {
            // The null-conditional call lets a button built with a null action do nothing on
            // click.
            Button button = new(() => action?.Invoke()) { text = text };
            button.style.width = 108; button.style.height = 58; button.style.marginRight = 6; button.style.marginBottom = 6;
            button.style.whiteSpace = WhiteSpace.Normal; button.style.fontSize = 14; button.style.backgroundColor = new Color(.04f, .23f, .37f, .9f);
            button.style.color = Color.white; Round(button, 12); parent.Add(button);
            return button;
        }
        private void Update()
        {
            // Does nothing before Start has built the container, or while size and safe area are
            // unchanged.
            if (safe == null || (lastWidth == Screen.width && lastHeight == Screen.height && lastArea == Screen.safeArea)) return;
            lastWidth = Screen.width; lastHeight = Screen.height; lastArea = Screen.safeArea;
            // Converts screen pixels by 1280 / Screen.width; a width of 2560 gives 0.5, so a
            // 100-pixel inset becomes 50. Max(1, …) avoids division by zero.
            float scale = 1280f / Mathf.Max(1, Screen.width); Rect area = Screen.safeArea;
            safe.style.left = area.xMin * scale;
            safe.style.right = (Screen.width - area.xMax) * scale;
            // Screen.safeArea has its origin at the bottom left, so yMin is the bottom inset and
            // the height minus yMax is the top inset.
            safe.style.bottom = area.yMin * scale;
            safe.style.top = (Screen.height - area.yMax) * scale;
        }
        /// <summary>
        /// Clearing on disable leaves no movement, look or held interact behind.
        /// </summary>
        private void OnDisable() { if (input != null) input.ClearTouchInput(); }
        /// <summary>
        /// Destroys the PanelSettings copy made in Start.
        /// </summary>
        private void OnDestroy() { if (settings != null) Destroy(settings); }
    }
}
