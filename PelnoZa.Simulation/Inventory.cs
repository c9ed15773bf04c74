/*
 * Keeps at most SlotCapacity stacks keyed by resource id, with a running mass total checked
 * against a gram capacity. CanAccept decides whether an add fits, and TryAdd and TryTransferTo
 * call it before changing anything. Only the private AddValidated and RemoveValidated change
 * stacks and MassGrams, which keeps MassGrams equal to unit mass times quantity summed over
 * stacks. Stacks are replaced with new ResourceStack objects rather than changed in place, and a
 * stack that reaches zero is removed, freeing its slot.
 */
using System;
using System.Collections.Generic;

namespace PelnoZa.Simulation
{
    public sealed class Inventory
    {
        /// <summary>
        /// Ordinal keys, so ids that differ only in case are separate stacks.
        /// </summary>
        private readonly Dictionary<string, ResourceStack> stacks =
            new Dictionary<string, ResourceStack>(StringComparer.Ordinal);

        public long MassCapacityGrams { get; }
        public long MassGrams { get; private set; }
        public int SlotCapacity { get; }
        public int UsedSlots => stacks.Count;
        public bool IsEmpty => stacks.Count == 0;
        public IEnumerable<ResourceStack> Stacks => stacks.Values;

        public Inventory(long massCapacityGrams, int slotCapacity)
        {
            if (massCapacityGrams <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(massCapacityGrams));
            }

            if (slotCapacity <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(slotCapacity));
            }

            MassCapacityGrams = massCapacityGrams;
            SlotCapacity = slotCapacity;
        }

        public int GetQuantity(string resourceId)
        {
            // Null or unknown ids give 0 instead of throwing.
            return resourceId != null && stacks.TryGetValue(resourceId, out ResourceStack stack)
                ? stack.Quantity
                : 0;
        }

        public ResourceResult TryAdd(ResourceDefinition resource, int quantity)
        {
            ResourceResult result = CanAccept(resource, quantity);
            if (result == ResourceResult.Success)
            {
                AddValidated(resource, quantity);
            }

            return result;
        }

        public ResourceResult TryTransferTo(
            Inventory destination,
            ResourceDefinition resource,
            int quantity)
        {
            if (destination == null)
            {
                throw new ArgumentNullException(nameof(destination));
            }

            if (ReferenceEquals(this, destination))
            {
                return ResourceResult.SameInventory;
            }

            if (resource == null)
            {
                throw new ArgumentNullException(nameof(resource));
            }

            if (quantity <= 0)
            {
                return ResourceResult.InvalidQuantity;
            }

            if (!stacks.TryGetValue(resource.Id, out ResourceStack stack) || stack.Quantity < quantity)
            {
                return ResourceResult.InsufficientQuantity;
            }

            // A stack with the same id but a resource that does not Match is reported instead of
            // being merged.
            if (!stack.Resource.Matches(resource))
            {
                return ResourceResult.ResourceMismatch;
            }

            // Nothing changes until every source and destination check has passed, so any failure
            // leaves both inventories as they were.
            ResourceResult destinationResult = destination.CanAccept(resource, quantity);
            if (destinationResult != ResourceResult.Success)
            {
                return destinationResult;
            }

            destination.AddValidated(resource, quantity);
            RemoveValidated(stack, quantity);
            return ResourceResult.Success;
        }

        public ResourceResult TryConsume(ResourceDefinition resource, int quantity)
        {
            if (resource == null)
            {
                throw new ArgumentNullException(nameof(resource));
            }

            if (quantity <= 0)
            {
                return ResourceResult.InvalidQuantity;
            }

            if (!stacks.TryGetValue(resource.Id, out ResourceStack stack) || stack.Quantity < quantity)
            {
                return ResourceResult.InsufficientQuantity;
            }

            if (!stack.Resource.Matches(resource))
            {
                return ResourceResult.ResourceMismatch;
            }

            RemoveValidated(stack, quantity);
            return ResourceResult.Success;
        }

        private void RemoveValidated(ResourceStack stack, int quantity)
        {
            // Callers have already checked quantity against stack.Quantity, so remaining is never
            // negative. At zero the key is removed, freeing the slot and making IsEmpty true if it
            // was the last stack.
            int remaining = stack.Quantity - quantity;
            if (remaining == 0)
                stacks.Remove(stack.Resource.Id);
            else
                stacks[stack.Resource.Id] = new ResourceStack(stack.Resource, remaining);
            // The product is computed in long so large quantities cannot overflow int.
            MassGrams -= (long)stack.Resource.UnitMassGrams * quantity;
        }

        /// <summary>
        /// Checks run in order: resource mismatch, room in the stack, a free slot for a new id,
        /// then room in mass. The first failure is returned.
        /// </summary>
        public ResourceResult CanAccept(ResourceDefinition resource, int quantity)
        {
            if (resource == null)
            {
                throw new ArgumentNullException(nameof(resource));
            }

            if (quantity <= 0)
            {
                return ResourceResult.InvalidQuantity;
            }

            stacks.TryGetValue(resource.Id, out ResourceStack existing);
            if (existing != null && !existing.Resource.Matches(resource))
            {
                return ResourceResult.ResourceMismatch;
            }

            // Written as a subtraction so that existing plus quantity cannot overflow. Example:
            // MaxStackSize 10 with 7 held accepts at most 3.
            if (quantity > resource.MaxStackSize - (existing?.Quantity ?? 0))
            {
                return ResourceResult.StackCapacityExceeded;
            }

            if (existing == null && UsedSlots >= SlotCapacity)
            {
                return ResourceResult.SlotCapacityExceeded;
            }

            // Example: a unit mass of 2000 g, a capacity of 12000 and 6000 g already held. Adding
            // 4 needs 8000 g, which exceeds the 6000 left, so it fails.
            if ((long)resource.UnitMassGrams * quantity > MassCapacityGrams - MassGrams)
            {
                return ResourceResult.MassCapacityExceeded;
            }

            return ResourceResult.Success;
        }

        private void AddValidated(ResourceDefinition resource, int quantity)
        {
            // GetQuantity returns 0 for a new id, so this line covers both new and existing
            // stacks.
            stacks[resource.Id] = new ResourceStack(resource, GetQuantity(resource.Id) + quantity);
            MassGrams += (long)resource.UnitMassGrams * quantity;
        }
    }
}
