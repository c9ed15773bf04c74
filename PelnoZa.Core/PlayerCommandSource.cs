/*
 * Abstract Unity component that exposes player input as read-only properties: movement and look
 * vectors, a zoom value, and held or pressed flags for actions.
 */
using UnityEngine;

namespace PelnoZa.Core
{
    public abstract class PlayerCommandSource : MonoBehaviour
    {
        public abstract Vector2 Movement { get; }
        public abstract bool Run { get; }
        public abstract Vector2 LookDelta { get; }
        public abstract Vector2 LookRate { get; }
        public abstract float Zoom { get; }
        public abstract bool InteractHeld { get; }
        public abstract bool InteractPressed { get; }
        public abstract bool DropPressed { get; }
        public abstract bool WithdrawPressed { get; }
        /// <summary>
        /// The build, save, load and cart flags default to false, so a subclass overrides only the
        /// ones it supports; it must implement all nine abstract members above.
        /// </summary>
        public virtual bool BuildTogglePressed => false;
        public virtual bool BuildRotatePressed => false;
        public virtual bool BuildSnapPressed => false;
        public virtual bool BuildCancelPressed => false;
        public virtual bool BuildNextPressed => false;
        public virtual bool BuildAnchorsPressed => false;
        public virtual bool BuildMovePressed => false;
        public virtual bool BuildRemovePressed => false;
        public virtual bool SavePressed => false;
        public virtual bool LoadPressed => false;
        public virtual bool CartTogglePressed => false;
    }
}
