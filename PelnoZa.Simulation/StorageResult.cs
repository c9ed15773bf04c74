namespace PelnoZa.Simulation
{
    /// <summary>
    /// Outcome of a storage operation.
    /// </summary>
    public enum StorageResult
    {
        Success,
        AccessDenied,
        WrongResource,
        EmptyHands,
        Full,
        Empty,
        DestinationFull
    }
}
