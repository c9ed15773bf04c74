/*
 * Holds a construction id that Configure sets on a built object.
 */
namespace PelnoZa.World.Resources
{
    using UnityEngine;

    public sealed class ConstructionIdentity : MonoBehaviour
    {
        public string Id { get; private set; }
        public void Configure(string id) { Id = id; }
    }
}
