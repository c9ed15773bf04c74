/*
 * Defines buildable pieces, their poses and a plot that places, moves and removes them under
 * owner, bounds, overlap and support rules. Every accepted change is stored as a command, keyed by
 * command ID so that retries are answered without applying twice, and also kept in an ordered
 * history. Placement pays the material cost from a storage. Removal adds the piece's material mass
 * to a running demolished total. Restore rebuilds a plot from saved pieces and then either creates
 * one Place command per piece or replays a saved journal. The replay must reproduce exactly the
 * saved poses and demolished mass. The catalog signature is a hash over the piece data, taken in
 * Id order.
 */
namespace PelnoZa.Simulation;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

public static class ConstructionCatalog
{
    /// <summary>Stable identity for the catalog data that shapes a saved command journal.</summary>
    public static string Signature(BuildPieceDefinition[] catalog)
    {
        var text = new StringBuilder();
        // Sorting by Id ordinally makes the hash independent of array order. Each dimension is
        // cast to float and written in round-trip invariant format, so the text does not depend on
        // locale, and doubles that differ only beyond float precision give the same text.
        foreach (var piece in catalog.OrderBy(piece => piece.Id, StringComparer.Ordinal))
            text.Append(piece.Id).Append('\0').Append(piece.Material.Id).Append('\0')
                .Append(piece.Material.UnitMassGrams).Append(':').Append(piece.Cost).Append(':')
                .Append((int)piece.Kind).Append(':').Append(((float)piece.Width).ToString("R", CultureInfo.InvariantCulture)).Append(':')
                .Append(((float)piece.Height).ToString("R", CultureInfo.InvariantCulture)).Append(':')
                .Append(((float)piece.Depth).ToString("R", CultureInfo.InvariantCulture)).Append('\n');
        using var sha = SHA256.Create();
        // Produces the SHA-256 of the UTF-8 text as 64 lowercase hex characters without dashes.
        return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text.ToString()))).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Each of the six pieces costs 3 units of the given material. The arguments run width, depth,
    /// height, so the walls, doorway and window are 2.5 × 0.2 × 2.5, the floor is 2.5 × 2.5 × 0.12,
    /// the roof is 2.5 × 2.5 × 0.2 and the table is 1.4 × 0.8 × 0.85.
    /// </summary>
    public static BuildPieceDefinition[] Create(ResourceDefinition planks) => [
        new BuildPieceDefinition("wall.planks", planks, 3, 2.5, 0.2, 2.5, BuildPieceKind.Wall),
        new BuildPieceDefinition("doorway.planks", planks, 3, 2.5, 0.2, 2.5, BuildPieceKind.Doorway),
        new BuildPieceDefinition("window.planks", planks, 3, 2.5, 0.2, 2.5, BuildPieceKind.Window),
        new BuildPieceDefinition("floor.planks", planks, 3, 2.5, 2.5, 0.12, BuildPieceKind.Floor),
        new BuildPieceDefinition("roof.planks", planks, 3, 2.5, 2.5, 0.2, BuildPieceKind.Roof),
        new BuildPieceDefinition("table.planks", planks, 3, 1.4, 0.8, 0.85, BuildPieceKind.Table)];

    /// <summary>
    /// Returns the first definition whose Id matches exactly, and throws ArgumentException when
    /// none does.
    /// </summary>
    public static BuildPieceDefinition Resolve(BuildPieceDefinition[] catalog, string id) =>
        Array.Find(catalog, definition => definition.Id == id)
        ?? throw new ArgumentException("Unknown construction definition: " + id);
}

[Serializable]
public sealed class ConstructionCommand
{
    public string? commandId;
    public string? targetId;
    public string? definitionId;
    /// <summary>
    /// For removals these fields hold the default pose of zeros, which is what TryRemove and
    /// CheckEdit compare against.
    /// </summary>
    public ConstructionAction action;
    public double x;
    public double y;
    public double z;
    public int rotation;

    /// <summary>
    /// BuildPose takes (x, z, quarterTurns, y), so y is passed last.
    /// </summary>
    public BuildPose Pose => new(x, z, rotation, y);
}

public sealed class BuildPieceDefinition
{
    public string Id { get; }
    public ResourceDefinition Material { get; }
    public int Cost { get; }
    public double Width { get; }
    public double Depth { get; }
    public double Height { get; }
    public BuildPieceKind Kind { get; }

    public BuildPieceDefinition(string id, ResourceDefinition material, int cost, double width, double depth, double height = 2.5, BuildPieceKind kind = BuildPieceKind.Wall)
    {
        if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("Piece ID required.", nameof(id));
        Material = material ?? throw new ArgumentNullException(nameof(material));
        // Cost must lie in 1..MaxStackSize of the material.
        if (cost <= 0 || cost > material.MaxStackSize) throw new ArgumentOutOfRangeException(nameof(cost));
        // NaN, infinite or non-positive dimensions and undefined kinds are all reported under the
        // width parameter name.
        if (!Finite(width) || !Finite(depth) || !Finite(height) || width <= 0 || depth <= 0 || height <= 0 || !Enum.IsDefined(typeof(BuildPieceKind), kind))
            throw new ArgumentOutOfRangeException(nameof(width));
        Id = id; Cost = cost; Width = width; Depth = depth; Height = height; Kind = kind;
    }

    internal static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}

public readonly struct BuildPose
{
    public readonly double X, Y, Z;
    public readonly int QuarterTurns;
    /// <summary>
    /// The parameter order is x, z, turns, y, with y defaulting to 0.
    /// </summary>
    public BuildPose(double x, double z, int quarterTurns, double y = 0) { X = x; Y = y; Z = z; QuarterTurns = quarterTurns; }
    /// <summary>
    /// Only finiteness is checked for X and Z, because the plot checks its own bounds. Y must lie
    /// in 0..10 and turns in 0..3.
    /// </summary>
    public bool IsValid => BuildPieceDefinition.Finite(X) && BuildPieceDefinition.Finite(Z) && BuildPieceDefinition.Finite(Y) && Y >= 0 && Y <= 10 && QuarterTurns is >= 0 and < 4;
    /// <summary>
    /// Doubles are compared exactly, so a retried command must resend identical coordinates to
    /// match.
    /// </summary>
    public bool SameAs(BuildPose other) => X == other.X && Y == other.Y && Z == other.Z && QuarterTurns == other.QuarterTurns;
}

public sealed class ConstructionRecord
{
    public string Id { get; }
    public BuildPieceDefinition Definition { get; }
    /// <summary>
    /// Only the site changes a pose, through TryMove.
    /// </summary>
    public BuildPose Pose { get; internal set; }

    internal ConstructionRecord(string id, BuildPieceDefinition definition, BuildPose pose)
    {
        Id = id; Definition = definition; Pose = pose;
    }
}

public sealed class ConstructionSite
{
    /// <summary>
    /// Holds the live pieces in placement order. Each piece's Id is the command ID that placed it.
    /// </summary>
    private readonly List<ConstructionRecord> records = [];
    /// <summary>
    /// Holds every accepted command in order, including removals of pieces that no longer exist.
    /// </summary>
    private readonly List<ConstructionCommand> history = [];
    /// <summary>
    /// Maps command IDs to the same command objects as the history. Entries are never removed, so a
    /// used ID stays bound to its first command.
    /// </summary>
    private readonly Dictionary<string, ConstructionCommand> commands = [];
    public IReadOnlyList<ConstructionRecord> Records => records.AsReadOnly();

    /// <summary>Returns a detached, command-ordered placement journal for authoritative saves.</summary>
    public ConstructionCommand[] CaptureHistory() => history.ConvertAll(Clone).ToArray();

    /// <summary>
    /// Running sum of Cost × UnitMassGrams over removed pieces.
    /// </summary>
    public long DemolishedMassGrams { get; private set; }
    public string OwnerId { get; }
    public double HalfWidth { get; }
    public double HalfDepth { get; }

    public ConstructionSite(string ownerId, double halfWidth, double halfDepth)
    {
        if (string.IsNullOrWhiteSpace(ownerId)) throw new ArgumentException("Plot owner required.", nameof(ownerId));
        // The plot spans −HalfWidth..HalfWidth on X and −HalfDepth..HalfDepth on Z.
        if (!BuildPieceDefinition.Finite(halfWidth) || !BuildPieceDefinition.Finite(halfDepth) || halfWidth <= 0 || halfDepth <= 0) throw new ArgumentOutOfRangeException(nameof(halfWidth));
        OwnerId = ownerId; HalfWidth = halfWidth; HalfDepth = halfDepth;
    }

    /// <summary>
    /// Applies the pose rules first, then asks the storage whether the cost can be paid, without
    /// paying it. A null storage reports InsufficientMaterials.
    /// </summary>
    public BuildResult Preview(string actorId, BuildPieceDefinition definition, BuildPose pose, LocalStorage? storage, bool geometryClear)
    {
        var validation = ValidatePose(actorId, definition, pose, geometryClear, ignored: null);
        if (validation != BuildResult.Success) return validation;
        if (storage is null || !storage.CanPay(actorId, definition.Material, definition.Cost)) return BuildResult.InsufficientMaterials;
        return BuildResult.Success;
    }

    public BuildResult TryPlace(string commandId, string actorId, BuildPieceDefinition definition, BuildPose pose, LocalStorage? storage, bool geometryClear, out ConstructionRecord? record)
    {
        record = null;
        // A blank ID can never match a retry, so it is refused outright.
        if (string.IsNullOrWhiteSpace(commandId)) return BuildResult.CommandConflict;
        if (commands.TryGetValue(commandId, out var previous))
        {
            // An acknowledgement lost at disconnect may only be answered after
            // reconnect. It succeeds only when the generated ID names the same
            // accepted placement, and then without debiting a second time.
            if (actorId != OwnerId || definition is null || previous.action != ConstructionAction.Place || previous.definitionId != definition.Id || !previous.Pose.SameAs(pose))
                return BuildResult.CommandConflict;
            // The current record is returned even if it has moved since. If a later removal has
            // erased it, the result is AlreadyApplied with a null record.
            record = records.Find(item => item.Id == previous.targetId);
            return record is null ? BuildResult.AlreadyApplied : BuildResult.Success;
        }
        // A null definition is stopped inside ValidatePose as InvalidPose before it is
        // dereferenced. A Success here also guarantees that storage is non-null.
        var validation = Preview(actorId, definition!, pose, storage, geometryClear);
        if (validation != BuildResult.Success) return validation;
        // The command ID becomes the record's Id, which RestoreJournal requires of every Place.
        // The record is added only after TryPay succeeds.
        var created = new ConstructionRecord(commandId, definition!, pose);
        if (!storage!.TryPay(actorId, definition!.Material, definition.Cost)) return BuildResult.InsufficientMaterials;
        records.Add(created);
        RecordCommand(commandId, ConstructionAction.Place, created, pose);
        record = created;
        return BuildResult.Success;
    }

    public ConstructionRecord? Find(string id) => records.Find(record => record.Id == id);

    /// <summary>
    /// The moved piece is ignored, so it neither overlaps nor supports itself. StructureValid then
    /// checks that every other piece is still supported with the piece standing at its new pose.
    /// </summary>
    public BuildResult PreviewMove(string actorId, string id, BuildPose pose, bool geometryClear)
    {
        if (actorId != OwnerId) return BuildResult.AccessDenied;
        var record = Find(id);
        if (record is null) return BuildResult.UnknownConstruction;
        var validation = ValidatePose(actorId, record.Definition, pose, geometryClear, record);
        if (validation != BuildResult.Success) return validation;
        return StructureValid(record, record.Definition, pose) ? BuildResult.Success : BuildResult.SupportRequired;
    }

    public BuildResult TryMove(string commandId, string actorId, string id, BuildPose pose, bool geometryClear)
    {
        // Duplicate handling comes first, so a retried move returns AlreadyApplied without
        // revalidating against a structure that has since changed.
        var duplicate = CheckEdit(commandId, actorId, ConstructionAction.Move, id, pose);
        if (duplicate != BuildResult.Success) return duplicate;
        var validation = PreviewMove(actorId, id, pose, geometryClear);
        if (validation != BuildResult.Success) return validation;
        var record = Find(id)!;
        record.Pose = pose;
        RecordCommand(commandId, ConstructionAction.Move, record, pose);
        return BuildResult.Success;
    }

    public BuildResult TryRemove(string commandId, string actorId, string id)
    {
        // The default pose is compared here because removals are recorded with it.
        var duplicate = CheckEdit(commandId, actorId, ConstructionAction.Remove, id, default);
        if (duplicate != BuildResult.Success) return duplicate;
        var record = Find(id);
        if (record is null) return BuildResult.UnknownConstruction;
        // Removal is refused if any remaining piece would lose its support.
        if (!StructureValid(record, null, default)) return BuildResult.SupportRequired;
        // The new total is computed before anything changes, so an OverflowException from checked
        // leaves the site untouched. For example, a cost of 3 at 2,000 g per unit adds 6,000 g.
        var newDemolishedMass = checked(DemolishedMassGrams + (long)record.Definition.Cost * record.Definition.Material.UnitMassGrams);
        RecordCommand(commandId, ConstructionAction.Remove, record, default);
        records.Remove(record);
        DemolishedMassGrams = newDemolishedMass;
        return BuildResult.Success;
    }

    /// <summary>
    /// Returns Success for an unused ID and AlreadyApplied when action, target and pose all match
    /// the stored command. Any other use of a known ID is a CommandConflict. The definition is not
    /// compared.
    /// </summary>
    private BuildResult CheckEdit(string commandId, string actorId, ConstructionAction action, string id, BuildPose pose)
    {
        if (actorId != OwnerId) return BuildResult.AccessDenied;
        if (string.IsNullOrWhiteSpace(commandId)) return BuildResult.CommandConflict;
        if (!commands.TryGetValue(commandId, out var previous)) return BuildResult.Success;
        return previous.action == action && previous.targetId == id && previous.Pose.SameAs(pose)
            ? BuildResult.AlreadyApplied : BuildResult.CommandConflict;
    }

    private void RecordCommand(string commandId, ConstructionAction action, ConstructionRecord record, BuildPose pose)
    {
        var command = new ConstructionCommand { commandId = commandId, targetId = record.Id, definitionId = record.Definition.Id, action = action, x = pose.X, y = pose.Y, z = pose.Z, rotation = pose.QuarterTurns };
        // Dictionary.Add throws on a repeated key, so callers check for the ID first. The same
        // object goes into both collections.
        commands.Add(commandId, command);
        history.Add(command);
    }

    private static ConstructionCommand Clone(ConstructionCommand receipt) => new()
    { commandId = receipt.commandId, targetId = receipt.targetId, definitionId = receipt.definitionId, action = receipt.action, x = receipt.x, y = receipt.y, z = receipt.z, rotation = receipt.rotation };

    /// <summary>
    /// Every id gets the single given definition, with no journal and zero demolished mass. A null
    /// ids array throws before ConvertAll runs.
    /// </summary>
    public static ConstructionSite Restore(string ownerId, double halfWidth, double halfDepth, BuildPieceDefinition definition, string[] ids, BuildPose[] poses) =>
        Restore(ownerId, halfWidth, halfDepth, Array.ConvertAll(ids ?? throw new ArgumentException("Invalid construction snapshot."), _ => definition), ids, poses, null, 0);

    /// <summary>Restores a complete structure, retaining its recoverable state and any edit sequence.</summary>
    public static ConstructionSite Restore(string ownerId, double halfWidth, double halfDepth, BuildPieceDefinition[] definitions, string[] ids, BuildPose[] poses, ConstructionCommand[]? journal, long demolishedMass, BuildPieceDefinition[]? catalog = null)
    {
        // The three arrays must have equal lengths, and the demolished mass must not be negative.
        if (ids is null || poses is null || definitions is null || ids.Length != poses.Length || ids.Length != definitions.Length || demolishedMass < 0) throw new ArgumentException("Invalid construction snapshot.");
        var restored = new ConstructionSite(ownerId, halfWidth, halfDepth);
        var seen = new HashSet<string>();
        for (var i = 0; i < ids.Length; i++)
        {
            // Support is skipped here because a piece may rest on one listed after it. Overlap is
            // checked only against earlier records, which still covers every pair once. Geometry
            // is treated as clear.
            if (string.IsNullOrWhiteSpace(ids[i]) || !seen.Add(ids[i]) || definitions[i] is null || restored.ValidatePose(ownerId, definitions[i], poses[i], true, null, false) != BuildResult.Success)
                throw new ArgumentException("Saved construction is duplicated, overlapping or outside its plot.");
            var record = new ConstructionRecord(ids[i], definitions[i], poses[i]);
            restored.records.Add(record);
        }
        // Once all pieces are loaded, every one must be supported.
        if (!restored.StructureValid(null, null, default)) throw new ArgumentException("Saved construction has no support.");
        restored.DemolishedMassGrams = demolishedMass;
        // Without a journal, one Place command per piece is created, with the piece Id as its
        // command ID, so later retries of those IDs are recognised. Demolished mass must then be
        // zero, because no Remove commands account for it. With a journal, removed pieces are
        // looked up in catalog, falling back to the live definitions.
        if (journal is null)
        {
            if (demolishedMass != 0) throw new ArgumentException("Demolition requires its command journal.");
            foreach (var record in restored.records) restored.RecordCommand(record.Id, ConstructionAction.Place, record, record.Pose);
        }
        else restored.RestoreJournal(journal, catalog ?? definitions);
        return restored;
    }

    private void RestoreJournal(ConstructionCommand[] journal, BuildPieceDefinition[] definitions)
    {
        // Tracks each live target's latest Place or Move command. Removals delete the entry.
        var last = new Dictionary<string, ConstructionCommand>();
        long derivedMass = 0;
        foreach (var original in journal)
        {
            // Because the commands dictionary fills as replay proceeds, a repeated command ID
            // anywhere in the journal is rejected. The zero pose of a removal counts as valid.
            if (original is null || string.IsNullOrWhiteSpace(original.commandId) || string.IsNullOrWhiteSpace(original.targetId) || string.IsNullOrWhiteSpace(original.definitionId) || !original.Pose.IsValid || commands.ContainsKey(original.commandId))
                throw new ArgumentException("Invalid construction journal.");
            var command = Clone(original);
            if (command.action == ConstructionAction.Place)
            {
                // A Place must name itself as target, and that target must never have appeared
                // before, even if it was removed, so piece IDs are never reused.
                if (command.commandId != command.targetId || last.ContainsKey(command.targetId) || history.Exists(item => item.targetId == command.targetId))
                    throw new ArgumentException("Duplicate placement history.");
                last.Add(command.targetId, command);
            }
            else
            {
                // Moves and removals must target a live piece with the same definition ID.
                if (!last.TryGetValue(command.targetId, out var existing) || existing.definitionId != command.definitionId)
                    throw new ArgumentException("Edit targets a missing or different construction.");
                if (command.action == ConstructionAction.Move) last[command.targetId] = command;
                else if (command.action == ConstructionAction.Remove)
                {
                    var definition = Array.Find(definitions, item => item.Id == command.definitionId) ?? throw new ArgumentException("Unknown demolished definition.");
                    derivedMass = checked(derivedMass + (long)definition.Cost * definition.Material.UnitMassGrams);
                    last.Remove(command.targetId);
                }
                else throw new ArgumentException("Unknown construction operation.");
            }
            commands.Add(command.commandId, command);
            history.Add(command);
        }
        // For example, a journal that places A and B and then removes A leaves {B}, so exactly one
        // saved record and A's demolished mass must match.
        if (last.Count != records.Count || derivedMass != DemolishedMassGrams) throw new ArgumentException("Construction journal does not match saved state.");
        // Each saved piece must sit exactly at the pose of its last journal command.
        foreach (var record in records)
            if (!last.TryGetValue(record.Id, out var command) || command.definitionId != record.Definition.Id || !command.Pose.SameAs(record.Pose))
                throw new ArgumentException("Construction pose differs from its journal.");
    }

    /// <summary>
    /// The checks run in the order access, definition and pose validity, plot bounds, overlap and
    /// support. The caller's geometry flag only matters once every rule passes.
    /// </summary>
    private BuildResult ValidatePose(string actorId, BuildPieceDefinition definition, BuildPose pose, bool geometryClear, ConstructionRecord? ignored, bool checkSupport = true)
    {
        if (actorId != OwnerId) return BuildResult.AccessDenied;
        if (definition is null || !pose.IsValid) return BuildResult.InvalidPose;
        Extents(definition, pose, out var x, out var z);
        // For example, a wall 2.5 wide at X = 4 with no turn has a half-extent of 1.25, and 5.25 >
        // HalfWidth 5 gives OutsidePlot. A piece's top may not exceed 10.
        if (Math.Abs(pose.X) + x > HalfWidth || Math.Abs(pose.Z) + z > HalfDepth || pose.Y + definition.Height > 10)
            return BuildResult.OutsidePlot;
        foreach (var other in records)
        {
            if (ReferenceEquals(other, ignored)) continue;
            Extents(other.Definition, other.Pose, out var ox, out var oz);
            // The 0.001 tolerance on each axis lets faces touch. For example, walls at X = 0 and X
            // = 2.5 give 2.5 < 2.499, which is false, so there is no overlap.
            if (Math.Abs(pose.X - other.Pose.X) < x + ox - 0.001 && Math.Abs(pose.Z - other.Pose.Z) < z + oz - 0.001 && pose.Y < other.Pose.Y + other.Definition.Height - 0.001 && other.Pose.Y < pose.Y + definition.Height - 0.001)
                return BuildResult.Overlap;
        }
        if (checkSupport && !HasSupport(definition, pose, ignored, null, default)) return BuildResult.SupportRequired;
        return geometryClear ? BuildResult.Success : BuildResult.Blocked;
    }

    /// <summary>
    /// Checks every non-ignored piece as though the ignored record were gone and the proposed piece
    /// were present, then checks the proposed piece itself.
    /// </summary>
    private bool StructureValid(ConstructionRecord? ignored, BuildPieceDefinition? proposed, BuildPose pose)
    {
        foreach (var record in records)
            if (!ReferenceEquals(record, ignored) && !HasSupport(record.Definition, record.Pose, ignored, proposed, pose)) return false;
        return proposed is null || HasSupport(proposed, pose, ignored, null, default);
    }

    // Deliberately simple mutual support: a horizontal piece needs two distinct aligned wall/frame
    // supports; a floor is itself a support. This refuses overhangs without imposing real-time physics.
    private bool HasSupport(BuildPieceDefinition piece, BuildPose pose, ConstructionRecord? ignored, BuildPieceDefinition? proposed, BuildPose proposedPose)
    {
        // Non-roof pieces at ground level need nothing. Roofs always need pieces beneath them.
        if (piece.Kind != BuildPieceKind.Roof && Math.Abs(pose.Y) < 0.001) return true;
        // The wall count is shared across every candidate, including the proposed piece, so two
        // separate wall-type pieces together satisfy the rule.
        var walls = 0;
        foreach (var record in records)
            if (!ReferenceEquals(record, ignored) && Supports(record.Definition, record.Pose, piece, pose, ref walls)) return true;
        if (proposed is not null && Supports(proposed, proposedPose, piece, pose, ref walls)) return true;
        return walls >= 2;
    }

    private static bool Supports(BuildPieceDefinition support, BuildPose sp, BuildPieceDefinition piece, BuildPose pose, ref int walls)
    {
        // The top of the support must lie within 0.001 of the bottom of the piece.
        if (Math.Abs(sp.Y + support.Height - pose.Y) > 0.001) return false;
        Extents(support, sp, out var sx, out var sz); Extents(piece, pose, out var px, out var pz);
        // Footprints must overlap by at least 0.001, so merely touching edges gives no support.
        if (Math.Abs(sp.X - pose.X) > sx + px - 0.001 || Math.Abs(sp.Z - pose.Z) > sz + pz - 0.001) return false;
        // A floor alone holds any piece except roofs and floors.
        if (piece.Kind != BuildPieceKind.Roof && piece.Kind != BuildPieceKind.Floor && support.Kind == BuildPieceKind.Floor) return true;
        // Only walls, doorways and windows count. Tables and floors never add to the count.
        if (support.Kind is BuildPieceKind.Wall or BuildPieceKind.Doorway or BuildPieceKind.Window) walls++;
        return walls >= 2;
    }

    /// <summary>
    /// An odd number of quarter turns swaps width and depth. For example, a 2.5 × 0.2 wall turned
    /// once has half-extents x = 0.1 and z = 1.25.
    /// </summary>
    private static void Extents(BuildPieceDefinition definition, BuildPose pose, out double x, out double z)
    {
        var quarterTurn = pose.QuarterTurns % 2 == 1;
        x = (quarterTurn ? definition.Depth : definition.Width) / 2;
        z = (quarterTurn ? definition.Width : definition.Depth) / 2;
    }
}
