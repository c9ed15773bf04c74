/*
 * Defines serializable shapes for co-op state: a sequenced command, snapshots of actors, piles and
 * the world, retained command outcomes, and a checkpoint bundling these with a construction
 * command history.
 */
namespace PelnoZa.Simulation;

using System;

[Serializable]
public sealed class CoopCommand
{
    public int sequence;
    public CoopAction action;
    public string? target;
    public double x;
    public double z;
    public int rotation;

    /// <summary>
    /// All fields must be exactly equal, doubles included, and a null argument yields false.
    /// </summary>
    public bool SameAs(CoopCommand? other)
    {
        return other is not null && sequence == other.sequence && action == other.action
            && target == other.target && x == other.x && z == other.z && rotation == other.rotation;
    }

    /// <summary>
    /// Every field is a value type or an immutable string, so the shallow copy shares nothing
    /// mutable.
    /// </summary>
    public CoopCommand Copy() => (CoopCommand)MemberwiseClone();
}

[Serializable]
public sealed class CoopActorSnapshot
{
    public ulong peer;
    public ulong connection;
    public double x;
    public double y;
    public double z;
    public float yaw;
    public float speed;
    public int carried;
    public int lastSequence;
    public bool canBuild;
}

[Serializable]
public sealed class CoopPileSnapshot
{
    public string? id;
    public double x;
    public double y;
    public double z;
    public int quantity;
}

[Serializable]
public sealed class CoopSnapshot
{
    public int revision;
    public int stored;
    public ulong owner;
    public long mass;
    public CoopActorSnapshot[]? actors;
    public CoopPileSnapshot[]? piles;
    public SavedConstruction[]? pieces;
}

/// <summary>A serializable copy of one retained command outcome.</summary>
[Serializable]
public sealed class CoopSavedReceipt
{
    public CoopCommand? command;
    public string? result;
}

[Serializable]
public sealed class CoopSavedActor
{
    public CoopActorSnapshot? actor;
    public CoopSavedReceipt[]? receipts;
}

[Serializable]
public sealed class CoopCheckpoint
{
    /// <summary>
    /// New instances start with version 1.
    /// </summary>
    public int version = 1;
    public string? catalogSignature;
    public bool ownerAssigned;
    public CoopSnapshot? world;
    public CoopSavedActor[]? actors;
    /// <summary>
    /// This uses the same command shape that CaptureHistory returns and Restore accepts as a
    /// journal.
    /// </summary>
    public ConstructionCommand[]? history;
}
