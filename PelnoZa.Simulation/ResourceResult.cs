namespace PelnoZa.Simulation
{
    /// <summary>
    /// Outcome of an inventory operation; Success means the change was applied.
    /// </summary>
    public enum ResourceResult
    {
        Success,
        InvalidQuantity,
        InsufficientQuantity,
        MassCapacityExceeded,
        StackCapacityExceeded,
        SlotCapacityExceeded,
        ResourceMismatch,
        SameInventory,
        HandsOccupied,
        EmptyHands
    }
}
