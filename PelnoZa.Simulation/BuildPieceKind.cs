/*
 * Enumerates six build piece kinds; a saved open door is allowed only on a Doorway.
 */
namespace PelnoZa.Simulation
{
    public enum BuildPieceKind
    {
        Wall,
        Doorway,
        Window,
        Floor,
        Roof,
        Table
    }
}
