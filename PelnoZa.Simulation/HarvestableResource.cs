/*
 * A finite supply of one resource that moves units into an inventory and shrinks only when the
 * inventory accepts them.
 */
using System;

namespace PelnoZa.Simulation
{
    public sealed class HarvestableResource
    {
        public ResourceDefinition Resource { get; }
        public int Remaining { get; private set; }

        public HarvestableResource(ResourceDefinition resource, int quantity)
        {
            Resource = resource ?? throw new ArgumentNullException(nameof(resource));
            // A supply cannot be created empty; zero or a negative quantity throws.
            if (quantity <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(quantity));
            }

            Remaining = quantity;
        }

        public ResourceResult TryHarvestTo(Inventory destination, int quantity)
        {
            if (destination == null)
            {
                throw new ArgumentNullException(nameof(destination));
            }

            if (quantity <= 0)
            {
                return ResourceResult.InvalidQuantity;
            }

            // Requests larger than Remaining fail instead of delivering what is left; e.g. asking
            // for 5 of 3 returns InsufficientQuantity.
            if (quantity > Remaining)
            {
                return ResourceResult.InsufficientQuantity;
            }

            ResourceResult result = destination.TryAdd(Resource, quantity);
            // Remaining drops only on success, so a full destination leaves the supply unchanged.
            if (result == ResourceResult.Success)
            {
                Remaining -= quantity;
            }

            return result;
        }
    }
}
