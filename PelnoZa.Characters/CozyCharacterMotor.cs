/*
 * Moves a CharacterController from player commands, turning stick input into camera-relative
 * velocity with acceleration, ground snapping, gravity and slope limits, and turning the body
 * toward the input. When a LocomotionConstraint is assigned, it can forbid running, scale speed
 * and filter the final horizontal velocity. The component disables itself in Awake unless commands
 * and a movement reference are serialized; Configure supplies both and re-enables it.
 */
using PelnoZa.Core;
using UnityEngine;

namespace PelnoZa.Characters
{
    [RequireComponent(typeof(CharacterController)), DisallowMultipleComponent]
    public sealed class CozyCharacterMotor : MonoBehaviour
    {
        [Header("Locomotion (metres / seconds)")]
        [SerializeField, Min(.1f)] private float walkSpeed = 2.6f;
        [SerializeField, Min(.1f)] private float runSpeed = 5.2f;
        [SerializeField, Min(.1f)] private float acceleration = 12f;
        [SerializeField, Min(.1f)] private float deceleration = 18f;
        [SerializeField, Min(1)] private float rotationSpeed = 540f;

        [Header("Grounding")]
        [SerializeField] private LayerMask groundMask = 1;
        [SerializeField, Min(.01f)] private float groundProbeDistance = .22f;
        [SerializeField, Min(.1f)] private float gravity = 24f;
        [SerializeField, Min(.1f)] private float groundStickSpeed = 4f;
        [SerializeField, Min(1)] private float terminalFallSpeed = 40f;

        [SerializeField] private PlayerCommandSource commands;
        [SerializeField] private Transform movementReference;
        [SerializeField] private LocomotionConstraint locomotionConstraint;
        private CharacterController controller;
        private Vector3 horizontalVelocity;
        private float verticalVelocity;

        /// <summary>
        /// Also re-enables the motor, undoing the self-disable in Awake.
        /// </summary>
        public void Configure(PlayerCommandSource source, Transform reference) { commands = source; movementReference = reference; enabled = true; }
        public void ConfigureConstraint(LocomotionConstraint constraint) { locomotionConstraint = constraint; }

        private void Awake()
        {
            controller = GetComponent<CharacterController>();
            if (commands == null || movementReference == null)
            {
                Debug.LogError("PelnoZa: motor requires commands and a movement reference.", this);
                enabled = false;
            }
        }

        private void Update()
        {
            float deltaTime = Time.deltaTime;
            if (deltaTime <= 0) return;
            // Clamping to length 1 keeps diagonal input from going past full speed.
            Vector2 raw = Vector2.ClampMagnitude(commands.Movement, 1);
            // Only the reference's yaw is used, so a pitched camera does not shorten or tilt the
            // input.
            Vector3 inputDirection = Quaternion.Euler(0, movementReference.eulerAngles.y, 0) * new Vector3(raw.x, 0, raw.y);
            bool canRun = locomotionConstraint == null || locomotionConstraint.AllowsRunning;
            float speedScale = locomotionConstraint == null ? 1 : Mathf.Clamp01(locomotionConstraint.SpeedScale);
            // For example, walking with a speedScale of 0.5 targets 2.6 × 0.5 = 1.3 m/s.
            Vector3 targetVelocity = inputDirection * ((commands.Run && canRun ? runSpeed : walkSpeed) * speedScale);
            horizontalVelocity = Vector3.MoveTowards(horizontalVelocity, targetVelocity,
                (raw.sqrMagnitude > .001f ? acceleration : deceleration) * deltaTime);
            if (locomotionConstraint != null) horizontalVelocity = locomotionConstraint.FilterVelocity(horizontalVelocity);

            // The bottom of the capsule, found as its centre minus half its height.
            Vector3 sphereCenter = transform.TransformPoint(controller.center) - Vector3.up * (controller.height * .5f);
            float sphereRadius = controller.radius * .85f;
            // The sphere's lowest point starts 0.1 m above the capsule bottom and sweeps down to
            // groundProbeDistance below it.
            bool found = Physics.SphereCast(sphereCenter + Vector3.up * (sphereRadius + .1f),
                sphereRadius, Vector3.down, out var hit, .1f + groundProbeDistance, groundMask, QueryTriggerInteraction.Ignore);
            bool walkableGround = found && Vector3.Angle(hit.normal, Vector3.up) <= controller.slopeLimit;
            // Upward velocity never counts as grounded, so snapping does not cancel rising motion.
            bool grounded = walkableGround && verticalVelocity <= 0;
            Vector3 motionVelocity = horizontalVelocity;
            if (grounded)
            {
                motionVelocity = Vector3.ProjectOnPlane(horizontalVelocity, hit.normal);
                // A constant downward speed keeps the capsule pressed onto descending slopes and
                // steps.
                verticalVelocity = -groundStickSpeed;
            }
            else
            {
                verticalVelocity = Mathf.Max(verticalVelocity - gravity * deltaTime, -terminalFallSpeed);
                if (found && !walkableGround)
                {
                    Vector3 downhill = Vector3.ProjectOnPlane(Vector3.down, hit.normal).normalized;
                    float climb = Vector3.Dot(motionVelocity, -downhill);
                    // On ground steeper than slopeLimit, the uphill part of the velocity is
                    // removed, so the character cannot climb while gravity pulls it down.
                    if (climb > 0) motionVelocity += downhill * climb;
                }
            }
            // Hitting a ceiling while rising zeroes the upward speed so that it stops pushing into
            // it.
            if ((controller.Move((motionVelocity + Vector3.up * verticalVelocity) * deltaTime) & CollisionFlags.Above) != 0 && verticalVelocity > 0)
                verticalVelocity = 0;

            // Turning happens only with input, so the character keeps facing the same way when
            // idle; at 540°/s a 180° turn takes a third of a second.
            if (inputDirection.sqrMagnitude > .001f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation,
                    Quaternion.LookRotation(inputDirection), rotationSpeed * deltaTime);
        }
    }
}
