/*
 * Wraps a LocalStorage model so stored units come out as a pile on the ground. Configure must run
 * first, because TryWithdraw and RestoreQuantity read the state, pile prefab and release anchor it
 * sets.
 */
using System;
using PelnoZa.Simulation;
using UnityEngine;

namespace PelnoZa.World.Resources
{
    public sealed class LocalStorageView : ResourceTarget
    {
        public LocalStorage State { get; private set; } = null!;
        public override bool IsAvailable => isActiveAndEnabled && State != null;
        private WorldResourcePile pilePrefab = null!;
        private Transform release = null!;

        public void Configure(string ownerId, ResourceDefinitionAsset resource, WorldResourcePile pile, Transform releaseAnchor)
        {
            // The third argument is the capacity in grams, so a 2,000 g unit fits 3 times.
            State = new LocalStorage(ownerId, resource.Definition, 6000);
            pilePrefab = pile;
            release = releaseAnchor;
        }

        /// <summary>
        /// Result is AccessDenied, Empty for an empty store, DestinationFull when no drop spot
        /// exists, otherwise the store's own result. A pile made for a failed withdrawal is
        /// destroyed.
        /// </summary>
        public bool TryWithdraw(string actorId, out StorageResult result)
        {
            result = StorageResult.Empty;
            if (!State.CanAccess(actorId)) { result = StorageResult.AccessDenied; return false; }
            // An empty store reports Empty, not DestinationFull.
            if (State.Quantity == 0) return false;
            result = StorageResult.DestinationFull;
            if (!ResourceDropPlacement.TryFind(release.position, release.position, pilePrefab.PlacementRadius, pilePrefab.PlacementHeight, 1, out var position)) return false;
            var pile = Instantiate(pilePrefab, position, Quaternion.identity, transform.parent);
            result = State.TryWithdraw(actorId, pile.Contents);
            if (result == StorageResult.Success) return true;
            Destroy(pile.gameObject);
            return false;
        }

        public void RestoreQuantity(int quantity)
        {
            // Fills a fresh store through an inventory and a carry. A quantity that does not fit
            // throws, and State keeps its old value because it is replaced only at the end.
            var storage = new LocalStorage(State.OwnerId, State.Resource, State.CapacityGrams);
            if (quantity > 0)
            {
                var temporary = new Inventory(State.CapacityGrams, 1);
                if (temporary.TryAdd(State.Resource, quantity) != ResourceResult.Success) throw new ArgumentOutOfRangeException(nameof(quantity));
                var carry = new CarryState(State.CapacityGrams);
                carry.TryPickUp(temporary, State.Resource, quantity);
                storage.TryDeposit(State.OwnerId, carry);
            }
            else if (quantity < 0) throw new ArgumentOutOfRangeException(nameof(quantity));
            State = storage;
        }
    }
}
