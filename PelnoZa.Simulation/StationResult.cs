namespace PelnoZa.Simulation
{
    /// <summary>
    /// Outcome of a station operation.
    /// </summary>
    public enum StationResult
    {
        Success,
        Busy,
        InsufficientInput,
        InputFull,
        OutputFull,
        WrongResource,
        EmptyInput,
        EmptyOutput,
        DestinationFull,
        EmptyHands
    }
}
