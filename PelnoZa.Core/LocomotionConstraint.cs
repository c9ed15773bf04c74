/*
 * Defines an activity enum and an abstract Unity component that gives a speed scale, whether
 * running is allowed, a carry-pose flag, an activity and a velocity filter.
 */
using UnityEngine;

namespace PelnoZa.Core
{
    public enum CharacterActivity
    {
        None,
        Harvest,
        Workshop,
        Build
    }

    public abstract class LocomotionConstraint : MonoBehaviour
    {
        public abstract float SpeedScale { get; }
        public abstract bool AllowsRunning { get; }
        public virtual bool UsesCarryPose => false;
        public virtual CharacterActivity Activity => CharacterActivity.None;

        /// <summary>
        /// By default this returns the velocity unchanged, so subclasses override it only when they
        /// need to reshape the velocity.
        /// </summary>
        public virtual Vector3 FilterVelocity(Vector3 velocity)
        {
            return velocity;
        }
    }
}
