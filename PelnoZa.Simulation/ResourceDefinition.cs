/*
 * Defines an immutable resource type: ID, display name, positive unit mass in grams, positive
 * stack limit and stage. Definitions are compared by value rather than by reference.
 */
using System;

namespace PelnoZa.Simulation
{
    public enum ResourceStage { Raw, Processed }

    public sealed class ResourceDefinition
    {
        public string Id { get; }
        public string DisplayName { get; }
        public int UnitMassGrams { get; }
        public int MaxStackSize { get; }
        public ResourceStage Stage { get; }

        public ResourceDefinition(string id, string displayName, int unitMassGrams, int maxStackSize,
            ResourceStage stage = ResourceStage.Raw)
        {
            if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("Resource ID is required.", nameof(id));
            if (string.IsNullOrWhiteSpace(displayName)) throw new ArgumentException("Resource name is required.", nameof(displayName));
            if (unitMassGrams <= 0) throw new ArgumentOutOfRangeException(nameof(unitMassGrams));
            if (maxStackSize <= 0) throw new ArgumentOutOfRangeException(nameof(maxStackSize));

            Id = id;
            DisplayName = displayName;
            UnitMassGrams = unitMassGrams;
            MaxStackSize = maxStackSize;
            Stage = stage;
        }

        /// <summary>
        /// Definitions match when ID, unit mass, stack size and stage agree; DisplayName is
        /// ignored, and null never matches. ProcessingStation uses this check to accept or refuse
        /// deposits.
        /// </summary>
        public bool Matches(ResourceDefinition other)
        {
            return other != null && Id == other.Id && UnitMassGrams == other.UnitMassGrams
                && MaxStackSize == other.MaxStackSize && Stage == other.Stage;
        }
    }
}
