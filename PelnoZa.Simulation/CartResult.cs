/*
 * Outcome codes for cart operations; Success is the zero value, so default(CartResult) means
 * success.
 */
namespace PelnoZa.Simulation
{
    public enum CartResult
    {
        Success,
        AccessDenied,
        HandsOccupied,
        Busy,
        EmptyHands,
        Empty,
        Full,
        WrongResource,
        DestinationFull,
        OutOfRange
    }
}
