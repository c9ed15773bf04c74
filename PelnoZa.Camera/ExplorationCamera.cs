/*
 * Orbits a Unity camera around a follow target, driven by look and zoom commands from a
 * PlayerCommandSource. Each LateUpdate turns input into yaw, pitch and a requested distance, eases
 * a pivot toward the target, then sphere-casts backward from the pivot so the camera stops short
 * of obstacles. A target and a command source are required: Awake disables the component without
 * them, and Configure supplies both and re-enables it. OnEnable resets the smoothed pivot and
 * distance so no stale lag carries over.
 */
using PelnoZa.Core;
using UnityEngine;

namespace PelnoZa.Camera
{
    [RequireComponent(typeof(UnityEngine.Camera))]
    [DisallowMultipleComponent]
    public sealed class ExplorationCamera : MonoBehaviour
    {
        [SerializeField] private Transform target;
        [SerializeField] private PlayerCommandSource commands;
        [SerializeField] private Vector3 targetOffset = new(0f, 1.45f, 0f);
        [Header("Orbit")]
        [SerializeField, Min(0.01f)] private float mouseSensitivity = 0.15f;
        [SerializeField, Min(1f)] private float continuousLookSpeed = 120f;
        [SerializeField] private float minPitch = -15f;
        [SerializeField] private float maxPitch = 70f;
        /// <summary>
        /// Yaw and pitch persist across enables; yaw is kept wrapped into [0, 360).
        /// </summary>
        [SerializeField] private float yaw;
        [SerializeField] private float pitch = 24f;
        [Header("Follow and zoom")]
        [SerializeField, Min(0.01f)] private float followSmoothTime = 0.12f;
        [SerializeField, Min(0.1f)] private float minDistance = 1.4f;
        [SerializeField, Min(0.1f)] private float maxDistance = 11f;
        [SerializeField, Min(0.1f)] private float distance = 6f;
        [Tooltip("Metres per scroll unit. Device scroll deltas are not multiplied by deltaTime.")]
        [SerializeField, Min(0.0001f)] private float zoomSensitivity = 0.012f;
        [SerializeField, Min(0.01f)] private float zoomSmoothTime = 0.12f;
        [Header("Obstacles (exclude the player layer)")]
        [SerializeField] private LayerMask obstacleMask = 1;
        [SerializeField, Min(0.01f)] private float collisionRadius = 0.22f;
        [SerializeField, Min(0.01f)] private float collisionPadding = 0.04f;

        private UnityEngine.Camera view;
        private Vector3 pivot;
        private Vector3 followVelocity;
        /// <summary>
        /// currentDistance is the collision-limited, smoothed distance actually applied, while
        /// distance is the player's requested zoom.
        /// </summary>
        private float currentDistance, zoomVelocity;

        /// <summary>
        /// If the component was disabled, setting enabled calls OnEnable, which snaps the pivot to
        /// the new target.
        /// </summary>
        public void Configure(Transform followTarget, PlayerCommandSource source)
        { target = followTarget; commands = source; enabled = true; }

        private void Awake()
        {
            view = GetComponent<UnityEngine.Camera>();
            if (target == null || commands == null)
            {
                Debug.LogError("PelnoZa: exploration camera requires a target and commands.", this);
                enabled = false;
            }
        }
        private void OnEnable()
        {
            // With no target the component was disabled in Awake, and LateUpdate never runs until
            // Configure enables it again.
            if (target == null) return;
            pivot = target.position + targetOffset;
            currentDistance = distance;
            followVelocity = Vector3.zero;
            zoomVelocity = 0f;
        }
        private void LateUpdate()
        {
            float delta = Time.deltaTime;
            if (delta <= 0f) return;
            // LookDelta is a per-frame amount and is only scaled, while LookRate is per second;
            // for example, LookRate.x = 1 at delta 0.02 adds 120 × 0.02 = 2.4 degrees of yaw.
            Vector2 look = commands.LookDelta * mouseSensitivity +
                commands.LookRate * (continuousLookSpeed * delta);
            yaw = Mathf.Repeat(yaw + look.x, 360f);
            pitch = Mathf.Clamp(pitch - look.y, minPitch, maxPitch);
            // Positive zoom shortens the distance, so a scroll of 120 moves in 120 × 0.012 = 1.44
            // m, clamped to the distance range.
            distance = Mathf.Clamp(distance - commands.Zoom * zoomSensitivity,
                minDistance, maxDistance);

            // SmoothDamp keeps remaining latency independent of refresh rate.
            Vector3 requested = target.position + targetOffset;
            pivot = Vector3.SmoothDamp(pivot, requested,
                ref followVelocity, followSmoothTime,
                Mathf.Infinity, delta);

            // The near-plane radius covers diagonal oblique-screen clipping.
            float near = view.nearClipPlane;
            float vertical = near *
                Mathf.Tan(view.fieldOfView * 0.5f * Mathf.Deg2Rad);
            // The square root is the half-diagonal of the near plane; with near 0.3, a 60° field
            // of view and 16:9 aspect, it is about 0.173 × 2.04 ≈ 0.35, which exceeds the default
            // 0.22.
            float effectiveRadius = Mathf.Max(collisionRadius,
                Mathf.Sqrt(vertical * vertical *
                (1f + view.aspect * view.aspect)));
            bool overlap = Physics.CheckSphere(pivot, effectiveRadius,
                obstacleMask, QueryTriggerInteraction.Ignore);
            // When the lagging pivot sits inside geometry, it jumps to the requested point and
            // loses its velocity, so the cast below starts from the target's own position.
            if (overlap)
            {
                pivot = requested;
                followVelocity = Vector3.zero;
            }
            Quaternion rotation = Quaternion.Euler(pitch, yaw, 0f);
            Vector3 offset = rotation * Vector3.back;
            float allowed = distance;
            if (Physics.SphereCast(pivot, effectiveRadius, offset,
                out RaycastHit hit, distance, obstacleMask,
                QueryTriggerInteraction.Ignore))
            {
                // Padding keeps the sphere off the surface, and the zero floor stops the camera
                // from passing to the far side of the pivot.
                allowed = Mathf.Max(0f, hit.distance - collisionPadding);
            }
            // Retract immediately, never interpolate through walls.
            if (allowed < currentDistance)
            {
                currentDistance = allowed;
                zoomVelocity = 0f;
            }
            else
            {
                currentDistance = Mathf.SmoothDamp(currentDistance, allowed,
                    ref zoomVelocity, zoomSmoothTime,
                    Mathf.Infinity, delta);
            }
            // The camera sits currentDistance behind the pivot along the rotated back vector.
            transform.SetPositionAndRotation(pivot + offset * currentDistance, rotation);
        }
        private void OnValidate()
        {
            // These checks keep the editor-set ranges ordered, so the Clamp calls in LateUpdate
            // always receive a minimum no greater than the maximum.
            maxDistance = Mathf.Max(minDistance, maxDistance);
            maxPitch = Mathf.Max(minPitch, maxPitch);
            distance = Mathf.Clamp(distance, minDistance, maxDistance);
            pitch = Mathf.Clamp(pitch, minPitch, maxPitch);
        }
    }
}
