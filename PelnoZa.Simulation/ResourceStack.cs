/*
 * An immutable resource paired with a quantity from one up to its MaxStackSize.
 */
using System;

namespace PelnoZa.Simulation
{
    public sealed class ResourceStack
    {
        public ResourceDefinition Resource { get; }
        public int Quantity { get; }
        /// <summary>
        /// Widened to long before multiplying; for example, 500 g units times 40 give 20000 g, and
        /// larger products stay exact beyond int range.
        /// </summary>
        public long MassGrams => (long)Resource.UnitMassGrams * Quantity;

        public ResourceStack(ResourceDefinition resource, int quantity)
        {
            Resource = resource ?? throw new ArgumentNullException(nameof(resource));
            if (quantity <= 0 || quantity > resource.MaxStackSize)
            {
                throw new ArgumentOutOfRangeException(nameof(quantity));
            }

            Quantity = quantity;
        }
    }
}
