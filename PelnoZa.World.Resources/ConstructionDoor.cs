/*
 * Swings a built door between closed (0°) and open (90° of local yaw) on a hinge transform. It
 * refuses a swing whose path hits anything outside the door.
 */
namespace PelnoZa.World.Resources
{
    using UnityEngine;

    public sealed class ConstructionDoor : ResourceTarget
    {
        private Transform hinge; private Transform leaf;
        public bool IsOpen { get; private set; }
        public override bool IsAvailable { get { return isActiveAndEnabled && hinge != null; } }

        /// <summary>
        /// Must be called before RestoreOpen or TryToggle, which use the hinge and leaf; until then
        /// IsAvailable is false.
        /// </summary>
        public void Configure(Transform pivot, Transform panel) { hinge = pivot; leaf = panel; }

        public void RestoreOpen(bool open)
        {
            IsOpen = open; hinge.localRotation = Quaternion.Euler(0f, open ? 90f : 0f, 0f);
        }

        public bool TryToggle()
        {
            float from = IsOpen ? 90f : 0f, to = IsOpen ? 0f : 90f;
            // Validate the complete sweep before changing state or visuals.
            for (int step = 1; step <= 6; step++)
            {
                // Six samples at 15° spacing cover the arc, each testing the leaf's box shrunk by
                // 0.01 m per half-extent so that merely touching neighbours do not block.
                Quaternion swing = transform.rotation * Quaternion.Euler(0f, Mathf.Lerp(from, to, step / 6f), 0f);
                foreach (Collider blocker in Physics.OverlapBox(hinge.position + swing * leaf.localPosition,
                    leaf.localScale * 0.5f - Vector3.one * .01f, swing, Physics.AllLayers,
                    QueryTriggerInteraction.Ignore))
                {
                    if (!blocker.transform.IsChildOf(transform)) return false;
                }
            }
            // SyncTransforms lets physics queries in the same step see the new hinge pose.
            RestoreOpen(!IsOpen); Physics.SyncTransforms(); return true;
        }
    }
}
