/*
 * A single-owner chest holding one resource in a one-slot inventory. Whole carried stacks go in
 * through TryDeposit, everything comes out at once through TryWithdraw, and the internal CanPay
 * and TryPay let other simulation code spend from it. Each deposit, withdrawal and payment first
 * requires the caller's id to equal OwnerId exactly.
 */
using System;

namespace PelnoZa.Simulation
{
    public sealed class LocalStorage
    {
        public string OwnerId { get; }
        public ResourceDefinition Resource { get; }
        public long CapacityGrams => contents.MassCapacityGrams;
        public int Quantity => contents.GetQuantity(Resource.Id);

        private readonly Inventory contents;

        public LocalStorage(string ownerId, ResourceDefinition resource, long capacityGrams)
        {
            if (string.IsNullOrWhiteSpace(ownerId))
            {
                throw new ArgumentException("Storage requires an owner.", nameof(ownerId));
            }

            OwnerId = ownerId;
            Resource = resource ?? throw new ArgumentNullException(nameof(resource));
            // With one slot, only Resource can be stored, and capacity is counted in grams, not
            // units.
            contents = new Inventory(capacityGrams, 1);
        }

        public bool CanAccess(string actorId)
        {
            // The match is exact and case-sensitive; since OwnerId is never blank, a null actorId
            // never matches.
            return string.Equals(OwnerId, actorId, StringComparison.Ordinal);
        }

        public StorageResult TryDeposit(string actorId, CarryState carrier)
        {
            if (!CanAccess(actorId))
            {
                return StorageResult.AccessDenied;
            }

            if (carrier == null)
            {
                throw new ArgumentNullException(nameof(carrier));
            }

            ResourceStack carried = carrier.CarriedStack;
            if (carried == null)
            {
                return StorageResult.EmptyHands;
            }

            if (!Resource.Matches(carried.Resource))
            {
                return StorageResult.WrongResource;
            }

            // Any drop failure, such as too little mass room, is reported as Full.
            return carrier.TryDropInto(contents) == ResourceResult.Success
                ? StorageResult.Success
                : StorageResult.Full;
        }

        public StorageResult TryWithdraw(string actorId, Inventory destination)
        {
            if (!CanAccess(actorId))
            {
                return StorageResult.AccessDenied;
            }

            if (destination == null)
            {
                throw new ArgumentNullException(nameof(destination));
            }

            if (Quantity == 0)
            {
                return StorageResult.Empty;
            }

            // Moves the whole quantity or nothing; a destination without room for all of it gets
            // DestinationFull.
            return contents.TryTransferTo(destination, Resource, Quantity) == ResourceResult.Success
                ? StorageResult.Success
                : StorageResult.DestinationFull;
        }

        internal bool CanPay(string actorId, ResourceDefinition resource, int quantity)
        {
            // The full amount must be present; a partial payment is never made.
            return CanAccess(actorId) && Resource.Matches(resource) && quantity > 0 && Quantity >= quantity;
        }

        internal bool TryPay(string actorId, ResourceDefinition resource, int quantity)
        {
            // TryConsume runs only after CanPay has passed.
            return CanPay(actorId, resource, quantity) && contents.TryConsume(resource, quantity) == ResourceResult.Success;
        }
    }
}
