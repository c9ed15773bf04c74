/*
 * A harvestable node whose HarvestableResource reserve is created on first need, so Remaining
 * works even before Awake. TryHarvest moves up to unitsPerHarvest units into a new pile at the
 * drop anchor and hides the node once it is empty. RestoreRemaining rebuilds the reserve at a
 * saved count and sets the visuals to match.
 */
using System.Globalization;
using PelnoZa.Simulation;
using UnityEngine;

namespace PelnoZa.World.Resources
{
    [DisallowMultipleComponent]
    public sealed class ResourceNodeView : ResourceTarget
    {
        [SerializeField] private ResourceDefinitionAsset resource = null!;
        [SerializeField] private WorldResourcePile yieldPrefab = null!;
        [SerializeField, Min(1)] private int initialQuantity = 3;
        [SerializeField, Min(1)] private int unitsPerHarvest = 3;
        [SerializeField, Min(.1f)] private float harvestSeconds = 1.5f;
        [SerializeField] private GameObject visual = null!;
        [SerializeField] private Transform dropAnchor = null!;
        [SerializeField] private LayerMask placementMask = 1;
        private HarvestableResource reserve = null!;

        public int Remaining { get { Initialize(); return reserve.Remaining; } }
        public float HarvestSeconds => harvestSeconds;
        /// <summary>
        /// Built from world x and z with round-trip, culture-invariant formatting, so nodes at the
        /// same x and z share an id.
        /// </summary>
        public string StableId => string.Format(CultureInfo.InvariantCulture, "tree:{0:R}:{1:R}", transform.position.x, transform.position.z);
        public void RestoreRemaining(int quantity)
        {
            // Starts from a full reserve and harvests the difference into a throwaway inventory
            // sized for every unit: 3 initial and 1 saved removes 2.
            if (quantity < 0 || quantity > initialQuantity) throw new System.ArgumentOutOfRangeException(nameof(quantity));
            reserve = new HarvestableResource(resource.Definition, initialQuantity);
            if (quantity < initialQuantity)
            {
                var temporary = new Inventory((long)initialQuantity * resource.Definition.UnitMassGrams, 1);
                reserve.TryHarvestTo(temporary, initialQuantity - quantity);
            }
            visual.SetActive(quantity > 0);
            foreach (var collider in GetComponents<Collider>()) collider.enabled = quantity > 0;
        }

        public override bool IsAvailable => Remaining > 0;

        private void Awake() => Initialize();
        private void Initialize() => reserve ??= new HarvestableResource(resource.Definition, initialQuantity);

        public bool TryHarvest(out WorldResourcePile? pile)
        {
            pile = null; Initialize();
            if (reserve.Remaining <= 0) return false;
            if (!ResourceDropPlacement.TryFind(dropAnchor.position, dropAnchor.position, yieldPrefab.PlacementRadius, yieldPrefab.PlacementHeight, placementMask, out var position))
                return false;
            var created = Instantiate(yieldPrefab, position, Quaternion.identity, transform.parent);
            // A prefab holding another resource is refused, and so is a failed transfer. With 3
            // units left and 3 per harvest, one harvest empties the node.
            if (created.Resource.Id != resource.Definition.Id || reserve.TryHarvestTo(created.Contents, Mathf.Min(unitsPerHarvest, reserve.Remaining)) != ResourceResult.Success)
            {
                Destroy(created.gameObject);
                return false;
            }
            pile = created;
            if (reserve.Remaining == 0) { visual.SetActive(false); foreach (var collider in GetComponents<Collider>()) collider.enabled = false; }
            return true;
        }
    }
}
