/*
 * Base for targets with an availability flag and an interaction point; the offset is local, so the
 * point follows the object's transform.
 */
using UnityEngine;

namespace PelnoZa.World.Resources
{
    public abstract class ResourceTarget : MonoBehaviour
    {
        [SerializeField] private Vector3 interactionOffset = new(0, .65f, 0);
        public Vector3 InteractionPosition => transform.TransformPoint(interactionOffset);
        public abstract bool IsAvailable { get; }
    }
}
