/*
 * Drives a humanoid Animator from the character's measured or network-supplied motion, and from
 * the activity and carry state of a LocomotionConstraint found in a parent. Awake resolves the
 * motion root, the constraint, the carry anchor and an optional "Activities" layer, and spawns
 * hidden tool props under the right-hand bone. Each Update feeds the Speed, Carrying and Activity
 * parameters, fades the activity layer and shows the tool that matches the activity. OnAnimatorIK
 * then pulls both hands toward a carry point and, while harvesting, pins the left hand to the
 * harvest tool.
 */
using PelnoZa.Core;
using UnityEngine;

namespace PelnoZa.Characters
{
    [RequireComponent(typeof(Animator)), DisallowMultipleComponent]
    public sealed class CharacterAnimationDriver : MonoBehaviour
    {
        [SerializeField] private GameObject harvestToolPrefab;
        [SerializeField] private GameObject buildToolPrefab;
        private GameObject harvestTool;
        private GameObject buildTool;
        /// <summary>
        /// Index of the "Activities" layer, or negative when the controller has none; every step
        /// that uses the layer checks for this.
        /// </summary>
        private int activityLayer;
        public GameObject HarvestTool => harvestTool;
        public GameObject BuildTool => buildTool;
        private Animator animator;
        private Transform motionRoot;
        private Transform carryAnchor;
        private LocomotionConstraint constraint;
        private Vector3 previousPosition;
        private static readonly int Speed = Animator.StringToHash("Speed");
        private static readonly int Carrying = Animator.StringToHash("Carrying");
        private static readonly int ActivityParameter = Animator.StringToHash("Activity");
        private CharacterActivity Activity => constraint != null ? constraint.Activity : CharacterActivity.None;
        private bool externalCarry;
        private bool externalState;
        private bool externalMotion;
        private float externalSpeed;
        private float handWeight;
        /// <summary>
        /// Once called, the carry state comes from here and the constraint's carry pose is no
        /// longer consulted.
        /// </summary>
        public void SetCarryState(bool carrying) { externalState = true; externalCarry = carrying; }
        /// <summary>
        /// Once called, Update uses this clamped speed instead of measuring displacement, and
        /// nothing clears the flag again.
        /// </summary>
        public void SetNetworkMotion(float speed, bool carrying)
        {
            externalMotion = true;
            externalSpeed = Mathf.Clamp(speed, 0, 8);
            SetCarryState(carrying);
        }
        private bool IsCarrying => externalState ? externalCarry : constraint != null && constraint.UsesCarryPose;
        private void Awake()
        {
            animator = GetComponent<Animator>();
            animator.applyRootMotion = false;
            var controller = GetComponentInParent<CharacterController>();
            // Speed is measured on the CharacterController's object when a parent has one, since
            // that is what moves; otherwise it is measured on this object.
            motionRoot = controller != null ? controller.transform : transform;
            constraint = GetComponentInParent<LocomotionConstraint>();
            carryAnchor = constraint == null ? null : constraint.transform.Find("CarryAnchor");
            previousPosition = motionRoot.position;
            activityLayer = animator.GetLayerIndex("Activities");
            if (activityLayer >= 0) animator.SetLayerWeight(activityLayer, 0);
            harvestTool = CreateTool(harvestToolPrefab, "Harvest tool");
            buildTool = CreateTool(buildToolPrefab, "Build tool");
        }
        private GameObject CreateTool(GameObject prefab, string name)
        {
            // Tools need the right-hand bone, which only a humanoid rig provides; otherwise no
            // tool is created, and ShowTool and the IK code skip the null.
            if (prefab == null || !animator.isHuman) return null;
            var instance = Instantiate(prefab, animator.GetBoneTransform(HumanBodyBones.RightHand), false);
            instance.name = name;
            instance.transform.localPosition = Vector3.zero;
            instance.transform.localRotation = Quaternion.Euler(0, 90, 90);
            instance.SetActive(false);
            return instance;
        }
        /// <summary>
        /// Resets the reference point so that movement while disabled is not read as one large
        /// step.
        /// </summary>
        private void OnEnable() { if (motionRoot != null) previousPosition = motionRoot.position; }


        private void Update()
        {
            if (animator.runtimeAnimatorController == null || Time.deltaTime <= 0) return;
            Vector3 delta = Vector3.ProjectOnPlane(motionRoot.position - previousPosition, Vector3.up);
            previousPosition = motionRoot.position;
            // A horizontal jump of more than one metre in a frame reads as zero speed; otherwise,
            // for example, 0.05 m in 0.02 s gives 2.5 m/s, capped at 8.
            float measuredSpeed = externalMotion ? externalSpeed : (delta.magnitude > 1 ? 0 : Mathf.Min(8, delta.magnitude / Time.deltaTime));
            // Speeds under 0.03 snap to zero so that idle jitter does not start the walk blend;
            // the value is damped over 0.12 s.
            animator.SetFloat(Speed, measuredSpeed < 0.03f ? 0 : measuredSpeed, 0.12f, Time.deltaTime);
            animator.SetBool(Carrying, IsCarrying);
            if (activityLayer >= 0)
            {
                animator.SetInteger(ActivityParameter, (int)Activity);
                // The weight moves 8 per second, so a full fade in or out takes 0.125 s.
                var weight = Mathf.MoveTowards(animator.GetLayerWeight(activityLayer), Activity == CharacterActivity.None ? 0 : 1, Time.deltaTime * 8);
                animator.SetLayerWeight(activityLayer, weight);
            }
            ShowTool(harvestTool, Activity == CharacterActivity.Harvest);
            ShowTool(buildTool, Activity == CharacterActivity.Build);
        }
        private static void ShowTool(GameObject tool, bool visible)
        {
            if (tool != null && tool.activeSelf != visible) tool.SetActive(visible);
        }
        private void OnDisable() { ShowTool(harvestTool, false); ShowTool(buildTool, false); }
        private void OnAnimatorIK(int layer)
        {
            // IK is applied on one layer only: the activity layer while it has weight, otherwise
            // the base layer, so the hands are not set twice per frame.
            int activeLayer = activityLayer >= 0 && animator.GetLayerWeight(activityLayer) > .001f ? activityLayer : 0;
            if (!animator.isHuman || layer != activeLayer) return;
            // Blends toward 0.85 at 6 per second, about 0.14 s from none to full.
            handWeight = Mathf.MoveTowards(handWeight, IsCarrying ? .85f : 0, Time.deltaTime * 6);
            // Without a CarryAnchor, the point sits 0.85 m up and 0.55 m forward of the motion
            // root.
            Vector3 anchor = carryAnchor != null ? carryAnchor.position : motionRoot.TransformPoint(new Vector3(0, .85f, .55f));
            animator.SetIKPositionWeight(AvatarIKGoal.LeftHand, handWeight);
            animator.SetIKPositionWeight(AvatarIKGoal.RightHand, handWeight);
            // The hands sit 0.26 m on either side of the anchor, 0.52 m apart along the root's
            // right axis.
            animator.SetIKPosition(AvatarIKGoal.LeftHand, anchor - motionRoot.right * .26f);
            animator.SetIKPosition(AvatarIKGoal.RightHand, anchor + motionRoot.right * .26f);
            if (Activity == CharacterActivity.Harvest && harvestTool != null)
            {
                // Overrides the carry weight set above for the left hand, placing it 0.14 m along
                // the tool's up axis.
                animator.SetIKPositionWeight(AvatarIKGoal.LeftHand, .85f);
                animator.SetIKPosition(AvatarIKGoal.LeftHand, harvestTool.transform.position + harvestTool.transform.up * .14f);
            }
        }
    }
}
