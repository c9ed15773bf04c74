/*
 * Names five cooperative actions, with Take as the zero default value.
 */
namespace PelnoZa.Simulation
{
    public enum CoopAction
    {
        Take,
        Deposit,
        Place,
        GrantBuild,
        Drop
    }
}
