/*
 * Kinds of construction command; upgraded version 1 saves record each wall as Place.
 */
namespace PelnoZa.Simulation {
    public enum ConstructionAction { Place, Move, Remove }
}
