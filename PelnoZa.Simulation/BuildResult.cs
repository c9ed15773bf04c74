/*
 * Outcome codes for build attempts; Success is the zero, default value.
 */
namespace PelnoZa.Simulation
{
    public enum BuildResult
    {
        Success, AccessDenied, InvalidPose, OutsidePlot, Overlap, Blocked,
        InsufficientMaterials, CommandConflict, UnknownConstruction, SupportRequired, AlreadyApplied, OutOfReach
    }
}
