/*
 * Checks the construction rules and the settlement save rules by their results and side effects.
 * The site tests use the shared fixtures: a plot built as new(Owner, 5, 5), pieces from the
 * catalog, and storages funded with planks. They assert which BuildResult each placement, move or
 * removal returns, and that a refused call leaves storage, records and demolished mass unchanged.
 * The snapshot tests change one field group of a fresh snapshot per case. Validate must then pass,
 * or throw with a message naming the broken rule. Last, the version upgrades run, and a site and
 * cart are restored from the result.
 */
using System;
using System.Linq;
using PelnoZa.Simulation;
using Xunit;
using static PelnoZa.Tests.SimulationFixtures;
using static PelnoZa.Simulation.BuildResult;

namespace PelnoZa.Tests;

public class SimulationConstructionSiteTests
{
    private const string Owner = "owner";
    /// <summary>
    /// The pieces are picked by catalog position, so reordering the catalog changes what every test
    /// below builds.
    /// </summary>
    private static readonly BuildPieceDefinition Wall = Catalog[0], Doorway = Catalog[1], Floor = Catalog[3], Roof = Catalog[4], Table = Catalog[5];

    private static ConstructionSite NewSite() => new(Owner, 5, 5);

    /// <summary>
    /// By default the owner places a wall with the clearance flag set. The first test changes one
    /// of these at a time so that each call trips a single check.
    /// </summary>
    private static BuildResult Try(ConstructionSite site, string id, BuildPose pose, LocalStorage storage, BuildPieceDefinition? piece = null, string actor = Owner, bool clear = true) =>
        site.TryPlace(id, actor, piece ?? Wall, pose, storage, clear, out _);

    /// <summary>
    /// Expects an ArgumentException whose message contains the phrase. The Func&lt;object&gt; lets
    /// it wrap calls that return a site.
    /// </summary>
    private static void Refused(string reason, Func<object> restore) =>
        Assert.Contains(reason, Assert.Throws<ArgumentException>(restore).Message);

    // Places with a freshly funded storage holding exactly the piece's cost.
    private static BuildResult Place(ConstructionSite site, string id, BuildPieceDefinition definition, double x, double z, int turns = 0, double y = 0) =>
        site.TryPlace(id, Owner, definition, new BuildPose(x, z, turns, y), Storage(Owner, definition.Cost), true, out _);

    // Two parallel walls carrying a floor at 2.5 m.
    private static ConstructionSite Platform()
    {
        var site = NewSite();
        // The two walls stand 2.3 m apart along z. The floor at y 2.5 spans between them, and that
        // is what the support check needs.
        Assert.Equal(Success, Place(site, "a", Wall, 0, -1.15));
        Assert.Equal(Success, Place(site, "b", Wall, 0, 1.15));
        Assert.Equal(Success, Place(site, "f", Floor, 0, 0, 0, 2.5));
        return site;
    }

    [Fact]
    public void TryPlace_DebitsStorageOnlyWhenEveryCheckPasses()
    {
        var site = NewSite();
        // Five planks pay for one wall, which costs 3, but not for a second. After the success 2
        // remain.
        var storage = Storage(Owner, 5);
        var pose = At(0, 0);

        // Each refusal below fails on a different check, and none of them may touch the storage,
        // which stays at 5.
        Assert.Equal(AccessDenied, Try(site, "c1", pose, storage, actor: "stranger"));
        Assert.Equal(OutsidePlot, Try(site, "c1", At(4, 0), storage));
        Assert.Equal(InvalidPose, Try(site, "c1", At(0, 0, 4), storage));
        Assert.Equal(Blocked, Try(site, "c1", pose, storage, clear: false));
        // A blank command id is refused as a conflict rather than accepted.
        Assert.Equal(CommandConflict, Try(site, " ", pose, storage));
        Assert.Equal(5, storage.Quantity);

        Assert.Equal(Success, site.TryPlace("c1", Owner, Wall, pose, storage, true, out var record));
        Assert.Equal("c1", record!.Id);
        // Only 2 planks remain, so the second wall fails on materials and adds no record.
        Assert.Equal(InsufficientMaterials, Try(site, "c2", At(0, 2), storage));
        Assert.Equal((2, 1), (storage.Quantity, site.Records.Count));
    }

    /// <summary>
    /// The rows fix the wall's extents. It reaches 1.25 either side of its centre along x and 0.1
    /// along z (4.9 + 0.1 = 5 after a quarter turn), and it stands 2.5 high under a 10 m limit.
    /// </summary>
    [Theory]
    [InlineData(3.75, 0, 0, 0, Success)] // 3.75 + 1.25 = 5 touches the edge
    [InlineData(3.76, 0, 0, 0, OutsidePlot)]
    [InlineData(-3.76, 0, 0, 0, OutsidePlot)]
    [InlineData(4.9, 0, 1, 0, Success)] // a quarter turn swaps width and depth
    [InlineData(0, 4.91, 0, 0, OutsidePlot)]
    [InlineData(0, 0, 0, 7.6, OutsidePlot)] // 7.6 + 2.5 > 10
    [InlineData(0, 0, 0, -0.1, InvalidPose)]
    public void TryPlace_KeepsPiecesInsideThePlot(double x, double z, int turns, double y, BuildResult expected)
    {
        Assert.Equal(expected, Place(NewSite(), "w", Wall, x, z, turns, y));
    }

    [Fact]
    public void TryPlace_RefusesOverlapButAllowsTouchingFaces()
    {
        var site = NewSite();
        Assert.Equal(Success, Place(site, "a", Wall, 0, 0));
        // Each wall is 0.2 deep, so two walls 0.1 apart along z overlap. At 0.2 apart their faces
        // only touch.
        Assert.Equal(Overlap, Place(site, "b", Wall, 0, 0.1));
        // A doorway turned a quarter lies across the first wall and overlaps it.
        Assert.Equal(Overlap, Place(site, "b", Doorway, 0, 0, 1));
        Assert.Equal(Success, Place(site, "b", Wall, 0, 0.2));
        // The id b succeeds after two refusals under the same id, so a refused placement does not
        // claim its command id.
        Assert.Equal(2, site.Records.Count);
    }

    [Fact]
    public void TryPlace_RaisedFloorAndRoofNeedTwoWalls()
    {
        var site = NewSite();
        // A roof needs support even at ground level. The table at (3, 3) needs none.
        Assert.Equal(SupportRequired, Place(site, "roof0", Roof, 0, 0));
        Assert.Equal(Success, Place(site, "t", Table, 3, 3));
        Assert.Equal(Success, Place(site, "a", Wall, 0, -1.15));
        // One wall is not enough for a floor or roof at 2.5. After the second wall at z 1.15 goes
        // up, the roof succeeds.
        Assert.Equal(SupportRequired, Place(site, "f", Floor, 0, 0, 0, 2.5));
        Assert.Equal(SupportRequired, Place(site, "r", Roof, 0, 0, 0, 2.5));
        Assert.Equal(Success, Place(site, "b", Wall, 0, 1.15));
        Assert.Equal(Success, Place(site, "r", Roof, 0, 0, 0, 2.5));

        var platform = Platform();
        Assert.Equal(Success, Place(platform, "upper", Wall, 0, 0, 0, 2.62)); // a floor alone holds a wall
    }

    [Fact]
    public void MoveAndRemove_KeepEveryRemainingPieceSupported()
    {
        // The floor rests on walls a and b, so while it stands, wall a can neither move nor be
        // removed.
        var site = Platform();
        var away = At(3, -1.15);

        Assert.Equal(SupportRequired, site.TryMove("m1", Owner, "a", away, true));
        Assert.Equal(SupportRequired, site.TryRemove("r1", Owner, "a"));
        Assert.Equal(AccessDenied, site.TryRemove("r1", "stranger", "f"));
        Assert.Equal(UnknownConstruction, site.TryRemove("r1", Owner, "missing"));
        // None of the refusals moved a piece, removed a record or counted demolished mass.
        Assert.Equal((3, 0L, -1.15), (site.Records.Count, site.DemolishedMassGrams, site.Find("a")!.Pose.Z));

        // Removing the floor frees wall a and counts 3,000 g of demolished mass. Removing the wall
        // later adds another 3,000 g.
        Assert.Equal(Success, site.TryRemove("r1", Owner, "f"));
        Assert.Equal(3_000, site.DemolishedMassGrams);
        // The move reuses id m1, which the refused move did not claim, just as r1 is reused after
        // its refusals.
        Assert.Equal(Success, site.TryMove("m1", Owner, "a", away, true));
        Assert.Equal(3, site.Find("a")!.Pose.X);
        Assert.Equal(Success, site.TryRemove("r2", Owner, "a"));
        Assert.Equal(6_000, site.DemolishedMassGrams);
        Assert.Equal(new[] { "b" }, site.Records.Select(r => r.Id));
    }

    [Fact]
    public void RepeatedCommandId_IsAnsweredWithoutSecondEffect()
    {
        var site = NewSite();
        // Six planks pay for one wall and leave 3, so any second debit would show in the storage
        // count.
        var storage = Storage(Owner, 6);
        var pose = At(0, 0);

        Assert.Equal(Success, site.TryPlace("c1", Owner, Wall, pose, storage, true, out var first));
        // The same id with identical arguments returns Success and the very record from the first
        // call, with no second debit.
        Assert.Equal(Success, site.TryPlace("c1", Owner, Wall, pose, storage, true, out var again));
        Assert.Same(first, again);
        Assert.Equal((3, 1), (storage.Quantity, site.Records.Count));
        // Reusing c1 with a different pose or a different piece is a conflict, not a new
        // placement.
        Assert.Equal(CommandConflict, Try(site, "c1", At(0, 1), storage));
        Assert.Equal(CommandConflict, Try(site, "c1", pose, storage, Doorway));

        var moved = At(1, 0);
        Assert.Equal(Success, site.TryMove("m1", Owner, "c1", moved, true));
        // A repeated move answers AlreadyApplied rather than Success. A different pose under m1 is
        // a conflict, and so is an id used for a different kind of command (c1 as a move, m1 as a
        // placement).
        Assert.Equal(AlreadyApplied, site.TryMove("m1", Owner, "c1", moved, true));
        Assert.Equal(CommandConflict, site.TryMove("m1", Owner, "c1", At(2, 0), true));
        Assert.Equal(CommandConflict, site.TryMove("c1", Owner, "c1", At(2, 0), true));
        Assert.Equal(CommandConflict, Try(site, "m1", At(0, 3), storage));
        Assert.Equal(1, site.Find("c1")!.Pose.X);

        Assert.Equal(Success, site.TryRemove("r1", Owner, "c1"));
        Assert.Equal(AlreadyApplied, site.TryRemove("r1", Owner, "c1"));
        // After the removal, replaying the original placement c1 answers AlreadyApplied and does
        // not rebuild the wall.
        Assert.Equal(AlreadyApplied, Try(site, "c1", pose, storage));
        Assert.Equal((0, 3, 3_000L), (site.Records.Count, storage.Quantity, site.DemolishedMassGrams));
    }

    [Fact]
    public void Restore_ReplaysItsJournalAndRefusesMismatches()
    {
        // The history mixes placements, a removal and a move, so the replay covers every action
        // these tests use.
        var site = Platform();
        Assert.Equal(Success, Place(site, "t", Table, 3, 3));
        Assert.Equal(Success, Place(site, "w3", Wall, -3, 3));
        Assert.Equal(Success, site.TryRemove("rt", Owner, "t"));
        Assert.Equal(Success, site.TryMove("mv", Owner, "w3", At(-3, -3), true));
        // Restore checks the journal against the current ids, poses and definitions.
        var journal = site.CaptureHistory();
        var ids = site.Records.Select(r => r.Id).ToArray();
        var poses = site.Records.Select(r => r.Pose).ToArray();
        var definitions = site.Records.Select(r => r.Definition).ToArray();
        // Rebuilds a site on the same plot from parallel record arrays, a journal and a demolished
        // mass, and resolves the pieces through the catalog.
        ConstructionSite Restore(BuildPose[] p, ConstructionCommand[]? j, long mass) =>
            ConstructionSite.Restore(Owner, 5, 5, definitions, ids, p, j, mass, Catalog);

        // Four records come back (a, b, f and the moved w3). The removed table's 3,000 g is the
        // whole demolished mass.
        var restored = Restore(poses, journal, 3_000);
        Assert.Equal((4, 3_000L), (restored.Records.Count, restored.DemolishedMassGrams));
        // Replayed commands are recognised: the move answers AlreadyApplied, and so does placing
        // the removed table, even with an empty storage.
        Assert.Equal(AlreadyApplied, restored.TryMove("mv", Owner, "w3", At(-3, -3), true));
        Assert.Equal(AlreadyApplied, restored.TryPlace("t", Owner, Table, At(3, 3), Storage(Owner, 0), true, out _));

        // Putting w3 back at its pose from before the move disagrees with the journal's move, so
        // Restore refuses it.
        var stale = (BuildPose[])poses.Clone();
        stale[Array.IndexOf(ids, "w3")] = At(-3, 3);
        Refused("pose differs", () => Restore(stale, journal, 3_000));
        // A wrong demolished mass is refused as a mismatch, and so is a journal without the
        // floor's placement. A null journal is refused outright.
        Refused("does not match", () => Restore(poses, journal, 0));
        Refused("does not match", () => Restore(poses, journal.Where(c => c.commandId != "f").ToArray(), 3_000));
        Refused("requires its command journal", () => Restore(poses, null, 3_000));
    }
}

public class SimulationSettlementSnapshotTests
{
    /// <summary>
    /// Validate receives these ids, so a snapshot that names any other node, or names one twice, is
    /// refused.
    /// </summary>
    private static readonly string[] NodeIds = ["tree.1", "tree.2", "tree.3", "tree.4"];

    // Four untouched trees of 3 raw units: 24 kg, everything else empty.
    private static SettlementSnapshot Fresh() => new()
    {
        nodes = NodeIds.Select(id => new SavedNode { id = id, remaining = 3 }).ToArray(),
        ground = [],
        walls = [],
        constructionHistory = [],
        cart = new SavedCart(),
    };

    /// <summary>
    /// Every variant is checked against the fixture resources, the sawing recipe and the wall.
    /// </summary>
    private static void Validate(SettlementSnapshot snapshot) =>
        snapshot.Validate(Raw, Planks, Recipe, Wall, NodeIds);

    /// <summary>
    /// Every command targets w1 with the wall definition. Only the id and the action vary.
    /// </summary>
    private static ConstructionCommand Command(string id, ConstructionAction action) =>
        new() { commandId = id, targetId = "w1", definitionId = Wall.Id, action = action };

    // One tree sawn into six planks, three of them spent on a wall.
    private static void Build(SettlementSnapshot s)
    {
        // By the recipe, the tree's 3 raw units become 6 planks: 3 stay stored and 3 are in the
        // wall.
        s.nodes[0].remaining = 0;
        s.storedPlanks = 3;
        s.walls = [new SavedConstruction { id = "w1", definitionId = Wall.Id }];
        // The journal holds the wall's placement. The builtWithoutJournal variant shows that
        // Validate refuses the wall without it.
        s.constructionHistory = [Command("w1", ConstructionAction.Place)];
    }

    private static SettlementSnapshot Variant(string name)
    {
        // Accepted cases keep each tree unit accounted for across node, ground, hands, station,
        // storage, walls, demolished mass and cart. Refused cases break one named rule.
        var s = Fresh();
        switch (name)
        {
            case "fresh": break;
            // 1 unit left on the tree plus 2 on the ground keeps the tree's 3 units.
            case "harvested": s.nodes[0].remaining = 1; s.ground = [new SavedPile { resourceId = Raw.Id, quantity = 2 }]; break;
            case "carried": s.nodes[0].remaining = 2; s.hands = new SavedPile { resourceId = Raw.Id, quantity = 1 }; break;
            case "processed": s.nodes[0].remaining = 0; s.storedPlanks = 6; break;
            // The station holds the tree's 3 units as a running batch, 1 s in.
            case "processing": s.nodes[0].remaining = 0; s.stationReserved = 3; s.stationElapsed = 1; break;
            case "built": Build(s); break;
            case "demolished":
                // Demolishing gives no planks back. Storage stays at 3, the wall's 3,000 g go into
                // the demolished mass, and the journal gains the removal.
                Build(s); s.walls = []; s.demolishedMassGrams = 3_000;
                s.constructionHistory = [Command("w1", ConstructionAction.Place), Command("r1", ConstructionAction.Remove)];
                break;
            case "cargo": s.nodes[0].remaining = 0; s.cart.lots = [new SavedCartLot { resourceId = Raw.Id, quantity = 3 }]; break;
            // A hitched cart is accepted with the player at (3.75, -20). haulerFar hitches it but
            // leaves the player at the snapshot's default position.
            case "hitched": s.cart.hitched = true; s.playerX = 3.75f; s.playerZ = -20f; break;
            case "signed": s.catalogSignature = ConstructionCatalog.Signature(Catalog); break;
            // Refused variants.
            case "lost": s.nodes[0].remaining = 2; break;
            // minted holds a plank more than the trees can yield, just as lost drops a raw unit.
            // Both fail conservation.
            case "minted": s.storedPlanks = 1; break;
            case "unknownNode": s.nodes[0].id = "oak"; break;
            case "duplicateNode": s.nodes[1].id = s.nodes[0].id; break;
            case "noCart": s.cart = null; break;
            // A version 1 save is refused on the save version when its journal is an empty array
            // rather than null.
            case "v1WithHistory": s.version = 1; s.cart = null; break;
            case "haulerFar": s.cart.hitched = true; break;
            case "haulerLoaded": s.cart.hitched = true; s.playerX = 3.75f; s.playerZ = -20f; s.nodes[0].remaining = 2; s.hands = new SavedPile { resourceId = Raw.Id, quantity = 1 }; break;
            // Reserving 2 conserves wood (1 + 2 = 3) but is not a valid job, because the recipe
            // reserves 3.
            case "reservedPartial": s.nodes[0].remaining = 1; s.stationReserved = 2; s.stationElapsed = 1; break;
            case "demolishedWithoutJournal": s.nodes[0].remaining = 0; s.storedPlanks = 3; s.demolishedMassGrams = 3_000; break;
            case "builtWithoutJournal": Build(s); s.constructionHistory = []; break;
            case "doorOpenWall": Build(s); s.walls[0].doorOpen = true; break;
            case "wrongSignature": s.catalogSignature = "0"; break;
            default: throw new ArgumentOutOfRangeException(nameof(name));
        }
        return s;
    }

    [Theory]
    [InlineData("harvested", null)]
    [InlineData("carried", null)]
    [InlineData("processed", null)]
    [InlineData("processing", null)]
    [InlineData("built", null)]
    [InlineData("demolished", null)]
    [InlineData("cargo", null)]
    [InlineData("hitched", null)]
    [InlineData("signed", null)]
    [InlineData("lost", "conserve")]
    [InlineData("minted", "conserve")]
    [InlineData("unknownNode", "resource node")]
    [InlineData("duplicateNode", "resource node")]
    [InlineData("noCart", "save version")]
    [InlineData("v1WithHistory", "save version")]
    [InlineData("haulerFar", "too far")]
    [InlineData("haulerLoaded", "occupied hands")]
    [InlineData("reservedPartial", "processing job")]
    [InlineData("demolishedWithoutJournal", "journal")]
    [InlineData("builtWithoutJournal", "journal")]
    [InlineData("doorOpenWall", "door state")]
    [InlineData("wrongSignature", "catalog differs")]
    public void Validate_AcceptsConservingStatesAndNamesTheBrokenRule(string variant, string? reason)
    {
        var snapshot = Variant(variant);
        // A null reason means Validate must pass. Otherwise the thrown message must contain the
        // reason.
        if (reason is null) Validate(snapshot);
        else Assert.Contains(reason, Assert.Throws<ArgumentException>(() => Validate(snapshot)).Message);
    }

    // A version 1 save: a turned wall, no journal, no cart, player next to the default cart spot.
    private static SettlementSnapshot Version1()
    {
        var s = Fresh();
        s.version = 1;
        s.cart = null;
        s.constructionHistory = null;
        s.nodes[0].remaining = 0;
        s.storedPlanks = 3;
        // The wall has a turned pose but no definition id, and the snapshot has no cart and a null
        // journal.
        s.walls = [new SavedConstruction { id = "w1", x = 1, z = 2, rotation = 1 }];
        s.playerX = 3.75f;
        s.playerZ = -20f;
        return s;
    }

    [Fact]
    public void UpgradeFromVersion1_WritesAPlacementJournal()
    {
        var s = Version1();
        Validate(s);
        // The upgrade sets version 2 and fills in the wall's definition. It writes one Place
        // command that copies the wall's id and pose, and the cart stays null.
        s.UpgradeFromVersion1(Wall);

        Assert.Equal((2, null, Wall.Id), (s.version, s.cart, s.walls[0].definitionId));
        var place = Assert.Single(s.constructionHistory);
        Assert.Equal(("w1", "w1", ConstructionAction.Place, 1.0, 2.0, 1), (place.commandId, place.targetId, place.action, place.x, place.z, place.rotation));
        Validate(s);
        var site = s.RestoreSite(Wall, Planks);
        // With zero planks, this placement can succeed only by matching the journal entry, which
        // proves that the restored site knows w1.
        Assert.Equal(Success, site.TryPlace("w1", "local.player", Wall, At(1, 2, 1), Storage("local.player", 0), true, out _));
    }

    [Theory]
    [InlineData(1)]
    [InlineData(2)]
    public void UpgradeForCart_ReachesVersion3WithJournalAndCart(int from)
    {
        var s = Version1();
        if (from == 2)
        {
            s.UpgradeFromVersion1(Wall);
            // Moving the player to x 0 takes them off the cart spot.
            s.playerX = 0;
        }
        var journal = s.constructionHistory;
        // From version 1 this upgrade also writes the journal. From version 2 it keeps the
        // existing journal object.
        s.UpgradeForCart(Wall);

        Assert.Equal(3, s.version);
        Assert.Single(s.constructionHistory);
        if (from == 2) Assert.Same(journal, s.constructionHistory);
        Assert.Empty(s.cart!.lots);
        Assert.Equal(from == 1 ? -3.75f : 3.75f, s.cart.x); // moved aside only when the player stands on the spot
        Validate(s);
        // The restored site holds the single wall, and the restored cart holds no lots.
        Assert.Single(s.RestoreSite(Wall, Planks).Records);
        Assert.Equal(0, s.RestoreCart(Raw, Planks).Count);
    }
}
