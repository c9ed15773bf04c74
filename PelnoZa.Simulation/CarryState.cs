/*
 * Keeps what one player holds in a single Inventory built with capacity 1 as its second argument.
 * A pickup is refused while anything is held. A drop moves the whole first stack into a
 * destination, and the Inventory's result is passed through unchanged.
 */
namespace PelnoZa.Simulation;

/// <summary>Single networking-neutral owner carried by one player.</summary>
public sealed class CarryState
{
    private readonly Inventory hands;

    public CarryState(long massCapacityGrams)
    {
        hands = new Inventory(massCapacityGrams, 1);
    }

    public bool IsCarrying => !hands.IsEmpty;
    public long MassGrams => hands.MassGrams;
    public long MassCapacityGrams => hands.MassCapacityGrams;

    public ResourceStack? CarriedStack
    {
        get
        {
            // Returns the first stack the hands hold, or null when there is none.
            foreach (var stack in hands.Stacks) return stack;
            return null;
        }
    }

    public ResourceResult TryPickUp(Inventory source, ResourceDefinition resource, int quantity)
    {
        // The occupancy check comes before any transfer, so a second pickup never merges into what
        // is already held.
        if (IsCarrying) return ResourceResult.HandsOccupied;
        return source.TryTransferTo(hands, resource, quantity);
    }

    public ResourceResult TryDropInto(Inventory destination)
    {
        var carried = CarriedStack;
        if (carried is null) return ResourceResult.EmptyHands;
        return hands.TryTransferTo(destination, carried.Resource, carried.Quantity);
    }
}
