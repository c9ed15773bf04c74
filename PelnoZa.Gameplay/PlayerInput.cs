/*
 * Merges keyboard, mouse and gamepad input from an Input System action map built in code with
 * touch input pushed in by outside callers, and exposes the result through the overridden
 * PlayerCommandSource properties. Touch calls write into pending fields, and Update copies them
 * into the live fields once per frame, then clears the pending ones. A queued touch command
 * therefore reads as pressed for a single frame. The early execution order runs that swap before
 * default-order scripts read the properties in the same frame. Every property returns zero or
 * false unless the map exists and is enabled, which OnEnable and OnDisable control.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using PelnoZa.Core;

namespace PelnoZa.Gameplay
{
    [DefaultExecutionOrder(-100)]
    [DisallowMultipleComponent]
    public sealed class LocalPlayerInput : PlayerCommandSource
    {
        /// <summary>
        /// Created in Awake and enabled or disabled with the component; Ready reads its state.
        /// </summary>
        InputActionMap actions;
        InputAction move, run, pointerLook, stickLook, orbit, zoom;
        InputAction interact, drop, withdraw, build, rotate, snap, cancel, save, load, nextPiece, anchors, movePiece, removePiece, cart;
        /// <summary>
        /// touchMovement persists until it is set again, while look is double-buffered. For
        /// example, AddTouchLook((3,0)) and AddTouchLook((2,1)) between two Updates give touchLook
        /// (5,1) for one frame, then zero.
        /// </summary>
        Vector2 touchMovement, touchLook, pendingLook;
        /// <summary>
        /// pendingButtons collects OR'd commands between Updates, and touchButtons is the snapshot
        /// read during the current frame.
        /// </summary>
        TouchCommand touchButtons, pendingButtons;
        bool touchInteractHeld;

        /// <summary>
        /// True when any bit of the given command is set in this frame's snapshot.
        /// </summary>
        bool Pulse(TouchCommand command) => (touchButtons & command) != 0;
        /// <summary>
        /// Clamping keeps touch within the unit circle, so (2,0) is stored as (1,0). Calls made
        /// while the component is inactive are dropped, so stale input cannot build up.
        /// </summary>
        public void SetTouchMovement(Vector2 value) { if (isActiveAndEnabled) touchMovement = Vector2.ClampMagnitude(value, 1); }
        public void AddTouchLook(Vector2 value) { if (isActiveAndEnabled) pendingLook += value; }
        public void QueueTouchCommand(TouchCommand command) { if (isActiveAndEnabled) pendingButtons |= command; }
        /// <summary>
        /// Queues an Interact pulse only on a false-to-true edge, so repeated calls with true do
        /// not fire again. Release only clears the held flag.
        /// </summary>
        public void SetTouchInteractHeld(bool held)
        {
            if (!isActiveAndEnabled) return;
            if (held && !touchInteractHeld) pendingButtons |= TouchCommand.Interact;
            touchInteractHeld = held;
        }
        /// <summary>
        /// Resets both the pending and live buffers, so nothing queued can surface on the next
        /// Update.
        /// </summary>
        public void ClearTouchInput()
        {
            touchMovement = touchLook = pendingLook = Vector2.zero;
            touchButtons = pendingButtons = TouchCommand.None;
            touchInteractHeld = false;
        }
        /// <summary>
        /// Swaps the pending values into the live ones and clears the pending ones. Touch pulses
        /// and look deltas therefore last exactly one frame.
        /// </summary>
        void Update()
        {
            touchButtons = pendingButtons;
            pendingButtons = TouchCommand.None;
            touchLook = pendingLook;
            pendingLook = Vector2.zero;
        }
        /// <summary>
        /// Losing focus drops touch state so a held finger cannot stay latched.
        /// </summary>
        void OnApplicationFocus(bool focused) { if (!focused) ClearTouchInput(); }
        /// <summary>
        /// Sums device and touch vectors before clamping. Keyboard (1,0) plus touch (0.6,0.8) gives
        /// (1.6,0.8), about 1.79 long, which is clamped to about (0.89,0.45).
        /// </summary>
        public override Vector2 Movement => Ready ? Vector2.ClampMagnitude(move.ReadValue<Vector2>() + touchMovement, 1) : Vector2.zero;
        public override bool Run => Ready && run.IsPressed();
        /// <summary>
        /// Mouse delta counts only while the orbit button is held, but touch look is added either
        /// way.
        /// </summary>
        public override Vector2 LookDelta => Ready ? (orbit.IsPressed() ? pointerLook.ReadValue<Vector2>() : Vector2.zero) + touchLook : Vector2.zero;
        /// <summary>
        /// The raw stick position, a rate rather than a per-frame delta like LookDelta.
        /// </summary>
        public override Vector2 LookRate => Ready ? stickLook.ReadValue<Vector2>() : Vector2.zero;
        public override float Zoom => Ready ? zoom.ReadValue<float>() : 0f;
        /// <summary>
        /// Combines the held device button with the touch held flag set by SetTouchInteractHeld.
        /// </summary>
        public override bool InteractHeld => Ready && (interact.IsPressed() || touchInteractHeld);
        public override bool InteractPressed => Ready && (interact.WasPressedThisFrame() || Pulse(TouchCommand.Interact));
        public override bool DropPressed => Ready && (drop.WasPressedThisFrame() || Pulse(TouchCommand.Drop));
        public override bool WithdrawPressed => Ready && (withdraw.WasPressedThisFrame() || Pulse(TouchCommand.Withdraw));
        public override bool BuildTogglePressed => Ready && (build.WasPressedThisFrame() || Pulse(TouchCommand.Build));
        public override bool BuildRotatePressed => Ready && (rotate.WasPressedThisFrame() || Pulse(TouchCommand.Withdraw));
        public override bool BuildSnapPressed => Ready && snap.WasPressedThisFrame();
        public override bool BuildCancelPressed => Ready && (cancel.WasPressedThisFrame() || Pulse(TouchCommand.Cancel));
        public override bool BuildNextPressed => Ready && (nextPiece.WasPressedThisFrame() || Pulse(TouchCommand.NextPiece));
        public override bool BuildAnchorsPressed => Ready && anchors.WasPressedThisFrame();
        public override bool BuildMovePressed => Ready && movePiece.WasPressedThisFrame();
        public override bool BuildRemovePressed => Ready && removePiece.WasPressedThisFrame();
        public override bool SavePressed => Ready && save.WasPressedThisFrame();
        public override bool LoadPressed => Ready && load.WasPressedThisFrame();
        public override bool CartTogglePressed => Ready && (cart.WasPressedThisFrame() || Pulse(TouchCommand.Cart));
        bool Ready => actions != null && actions.enabled;

        /// <summary>
        /// Builds the map here, and it stays disabled until OnEnable runs.
        /// </summary>
        void Awake()
        {
            actions = new InputActionMap("Exploration");
            move = actions.AddAction("Move", InputActionType.Value);
            // Two composites on one action let WASD and the arrow keys both drive movement.
            move.AddCompositeBinding("2DVector").With("Up", "<Keyboard>/w").With("Down", "<Keyboard>/s").With("Left", "<Keyboard>/a").With("Right", "<Keyboard>/d");
            move.AddCompositeBinding("2DVector").With("Up", "<Keyboard>/upArrow").With("Down", "<Keyboard>/downArrow").With("Left", "<Keyboard>/leftArrow").With("Right", "<Keyboard>/rightArrow");
            move.AddBinding("<Gamepad>/leftStick");
            run = actions.AddAction("Run", InputActionType.Button, "<Keyboard>/leftShift"); run.AddBinding("<Gamepad>/leftStickPress");
            orbit = actions.AddAction("Orbit", InputActionType.Button, "<Mouse>/rightButton");
            pointerLook = actions.AddAction("PointerLook", InputActionType.Value, "<Mouse>/delta");
            stickLook = actions.AddAction("StickLook", InputActionType.Value, "<Gamepad>/rightStick");
            zoom = actions.AddAction("Zoom", InputActionType.Value, "<Mouse>/scroll/y");
            interact = actions.AddAction("Interact", InputActionType.Button, "<Keyboard>/e"); interact.AddBinding("<Gamepad>/buttonSouth");
            drop = actions.AddAction("Drop", InputActionType.Button, "<Keyboard>/f"); drop.AddBinding("<Gamepad>/buttonEast");
            withdraw = actions.AddAction("Withdraw", InputActionType.Button, "<Keyboard>/r"); withdraw.AddBinding("<Gamepad>/buttonWest");
            build = actions.AddAction("Build", InputActionType.Button, "<Keyboard>/b"); build.AddBinding("<Gamepad>/start");
            rotate = actions.AddAction("BuildRotate", InputActionType.Button, "<Keyboard>/r"); rotate.AddBinding("<Gamepad>/rightShoulder");
            snap = actions.AddAction("BuildSnap", InputActionType.Button, "<Keyboard>/g"); snap.AddBinding("<Gamepad>/leftShoulder");
            cancel = actions.AddAction("BuildCancel", InputActionType.Button, "<Keyboard>/escape"); cancel.AddBinding("<Gamepad>/buttonEast");
            save = actions.AddAction("Save", InputActionType.Button, "<Keyboard>/f5");
            load = actions.AddAction("Load", InputActionType.Button, "<Keyboard>/f9");
            nextPiece = actions.AddAction("NextPiece", InputActionType.Button, "<Keyboard>/tab"); nextPiece.AddBinding("<Gamepad>/buttonNorth");
            anchors = actions.AddAction("BuildAnchors", InputActionType.Button, "<Keyboard>/h");
            movePiece = actions.AddAction("MovePiece", InputActionType.Button, "<Keyboard>/t");
            removePiece = actions.AddAction("RemovePiece", InputActionType.Button, "<Keyboard>/delete");
            cart = actions.AddAction("Cart", InputActionType.Button, "<Keyboard>/c"); cart.AddBinding("<Gamepad>/dpad/up");
        }
        void OnEnable() => actions?.Enable();
        void OnDisable() { actions?.Disable(); ClearTouchInput(); }
        /// <summary>
        /// Releases the map built in Awake.
        /// </summary>
        void OnDestroy() => actions?.Dispose();
    }
    /// <summary>
    /// Each value is a distinct bit, so several commands can be OR'd into one pending mask within a
    /// frame.
    /// </summary>
    [System.Flags]
    public enum TouchCommand
    {
        None = 0,
        Interact = 1 << 0,
        Drop = 1 << 1,
        Withdraw = 1 << 2,
        Build = 1 << 3,
        Cancel = 1 << 4,
        NextPiece = 1 << 5,
        Cart = 1 << 6
    }
}
