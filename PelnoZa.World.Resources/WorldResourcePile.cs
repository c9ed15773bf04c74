/*
 * A carriable pile whose inventory capacity is unit mass times maximum stack size, 12,000 g for
 * the defaults. Initialize runs once and records every child's collider state and layer, including
 * inactive ones. AttachTo disables those colliders and moves the parts to Ignore Raycast, and
 * PlaceOnGround restores the recorded values.
 */
using PelnoZa.Simulation;
using UnityEngine;

namespace PelnoZa.World.Resources
{
    [DisallowMultipleComponent]
    public sealed class WorldResourcePile : ResourceTarget
    {
        [SerializeField] private ResourceDefinitionAsset resource = null!;
        [SerializeField, Min(.05f)] private float placementRadius = .32f;
        [SerializeField, Min(.05f)] private float placementHeight = .45f;
        private Inventory inventory = null!;
        private Collider[] colliders = null!;
        private bool[] colliderStates = null!;
        private Transform[] parts = null!;
        private int[] layers = null!;
        public ResourceDefinition Resource => resource.Definition;
        public float PlacementRadius => placementRadius;
        public float PlacementHeight => placementHeight;
        public bool IsCarried { get; private set; }
        public Inventory Contents { get { Initialize(); return inventory; } }
        public int Quantity => Contents.GetQuantity(Resource.Id);
        public override bool IsAvailable => !IsCarried && Quantity > 0;

        private void Awake() => Initialize();

        private void Initialize()
        {
            if (inventory != null) return;
            inventory = new Inventory((long)Resource.UnitMassGrams * Resource.MaxStackSize, 1);
            colliders = GetComponentsInChildren<Collider>(true);
            colliderStates = new bool[colliders.Length];
            for (var i = 0; i < colliders.Length; i++) colliderStates[i] = colliders[i].enabled;
            parts = GetComponentsInChildren<Transform>(true);
            layers = new int[parts.Length];
            for (var i = 0; i < parts.Length; i++) layers[i] = parts[i].gameObject.layer;
        }

        public void AttachTo(Transform anchor)
        {
            Initialize();
            IsCarried = true;
            foreach (var collider in colliders) collider.enabled = false;
            foreach (var part in parts) part.gameObject.layer = LayerMask.NameToLayer("Ignore Raycast");
            transform.SetParent(anchor, false);
            // Snaps the pile to the anchor's origin and orientation.
            transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
        }

        /// <summary>
        /// Reads the arrays Initialize fills, so Awake or AttachTo must have run first.
        /// </summary>
        public void PlaceOnGround(Transform parent, Vector3 position)
        {
            transform.SetParent(parent, true);
            transform.SetPositionAndRotation(position, Quaternion.identity);
            for (var i = 0; i < parts.Length; i++) parts[i].gameObject.layer = layers[i];
            for (var i = 0; i < colliders.Length; i++) colliders[i].enabled = colliderStates[i];
            IsCarried = false;
        }
    }
}
