/*
 * Shared fixtures and unit tests for the resource layer. The types under test are inventories
 * limited by slots, stack size and mass; hands that carry one stack; an owner-only plank storage;
 * harvestable nodes; the sawing station; and the cart. Each fixture builds its container through
 * the real calls and asserts they succeed, so a broken add or pick-up fails every test that uses
 * them. Many tests check a refusal result and then that quantities and masses on both sides are
 * unchanged.
 */
using System;
using System.Linq;
using PelnoZa.Simulation;
using Xunit;
using static PelnoZa.Tests.SimulationFixtures;

namespace PelnoZa.Tests;

// Shared definitions: the game's raw wood, planks and sawing recipe.
internal static class SimulationFixtures
{
    /// <summary>
    /// The third argument is the unit mass in grams (2,000 for raw, 1,000 for planks), and the
    /// fourth is the stack limit. The mass arithmetic in the tests relies on these figures.
    /// </summary>
    public static readonly ResourceDefinition Raw = new("wood.raw", "Bois brut", 2000, 6);
    public static readonly ResourceDefinition Planks = new("wood.planks", "Planches", 1000, 6, ResourceStage.Processed);
    /// <summary>
    /// Saws 3 raw into 6 planks in 4 seconds. The station test reads a progress of 0.75 after 3 s.
    /// </summary>
    public static readonly RecipeDefinition Recipe = new("saw", Raw, 3, Planks, 6, 4);
    public static readonly BuildPieceDefinition[] Catalog = ConstructionCatalog.Create(Planks);
    public static readonly BuildPieceDefinition Wall = Catalog[0];

    /// <summary>
    /// Builds an inventory with the given gram capacity and slot count, then fills it. A quantity
    /// above the stack limit of 6 would fail the assert.
    /// </summary>
    public static Inventory Holding(ResourceDefinition resource, int quantity, long capacity = 100_000, int slots = 4)
    {
        var inventory = new Inventory(capacity, slots);
        Assert.Equal(ResourceResult.Success, inventory.TryAdd(resource, quantity));
        return inventory;
    }

    public static CarryState Carrying(ResourceDefinition resource, int quantity, long capacity = 100_000)
    {
        var hands = new CarryState(capacity);
        // The hands take the whole quantity from a throwaway inventory, so the result carries a
        // single stack.
        Assert.Equal(ResourceResult.Success, hands.TryPickUp(Holding(resource, quantity), resource, quantity));
        return hands;
    }

    public static BuildPose At(double x, double z, int turns = 0) => new(x, z, turns);

    /// <summary>
    /// The storage takes planks only, and the tests below show it holds up to six. A count of zero
    /// skips the deposit and leaves it empty.
    /// </summary>
    public static LocalStorage Storage(string owner, int planks)
    {
        var storage = new LocalStorage(owner, Planks, 6000);
        if (planks > 0) Assert.Equal(StorageResult.Success, storage.TryDeposit(owner, Carrying(Planks, planks)));
        return storage;
    }
}

public class SimulationInventoryTests
{
    [Theory]
    [InlineData(1, 6, 1, 100_000, ResourceResult.SlotCapacityExceeded)] // second resource, one slot
    [InlineData(4, 4, 5, 100_000, ResourceResult.StackCapacityExceeded)] // 2 + 5 raw > stack of 6
    [InlineData(4, 2, 2, 9_999, ResourceResult.MassCapacityExceeded)] // 6000 g + 4000 g > 9999 g
    [InlineData(4, 2, 2, 10_000, ResourceResult.Success)] // exactly at the mass limit
    [InlineData(4, 2, 4, 100_000, ResourceResult.Success)] // exactly at the stack limit
    public void TryAdd_EnforcesSlotStackAndMassLimits(int slots, int planksHeld, int rawAdded, long capacity, ResourceResult expected)
    {
        // Planks fill the first slot. When there is more than one slot, 2 raw are added, so each
        // row starts from a known quantity and mass.
        var inventory = new Inventory(capacity, slots);
        inventory.TryAdd(Planks, planksHeld);
        if (slots > 1) inventory.TryAdd(Raw, 2);
        var before = (inventory.GetQuantity(Raw.Id), inventory.MassGrams);

        Assert.Equal(expected, inventory.TryAdd(Raw, rawAdded));
        int added = expected == ResourceResult.Success ? rawAdded : 0;
        // A refused add leaves the raw count and the total mass as they were. A success adds 2,000
        // g per unit.
        Assert.Equal((before.Item1 + added, before.Item2 + added * 2000L), (inventory.GetQuantity(Raw.Id), inventory.MassGrams));
    }

    private static (int, long, int, long) State(Inventory a, Inventory b) =>
        (a.GetQuantity(Raw.Id), a.MassGrams, b.GetQuantity(Raw.Id), b.MassGrams);

    [Fact]
    public void TryTransferTo_RefusedByDestination_LeavesBothSidesUnchanged()
    {
        var source = Holding(Raw, 5);
        // The source holds 10,000 g of raw, and the destination holds 4,000 g under an 11,000 g
        // cap.
        var destination = Holding(Raw, 2, capacity: 11_000);

        // Moving 5 overflows the stack (2 + 5 > 6). Moving 4 makes 12,000 g, over 11,000 g. Moving
        // 3 makes 10,000 g and succeeds.
        Assert.Equal(ResourceResult.StackCapacityExceeded, source.TryTransferTo(destination, Raw, 5));
        Assert.Equal(ResourceResult.MassCapacityExceeded, source.TryTransferTo(destination, Raw, 4));
        Assert.Equal((5, 10_000L, 2, 4_000L), State(source, destination));

        Assert.Equal(ResourceResult.Success, source.TryTransferTo(destination, Raw, 3));
        Assert.Equal((2, 4_000L, 5, 10_000L), State(source, destination));
    }

    [Fact]
    public void TryTransferTo_RefusesSameInventoryMissingStockAndMismatchedDefinition()
    {
        // It has the same id as Raw but a different mass, so it counts as a mismatched definition
        // rather than as a second resource.
        var lightRaw = new ResourceDefinition("wood.raw", "Bois léger", 1000, 6);
        var source = Holding(Raw, 3);
        var destination = new Inventory(100_000, 4);

        Assert.Equal(ResourceResult.SameInventory, source.TryTransferTo(source, Raw, 1));
        Assert.Equal(ResourceResult.InsufficientQuantity, source.TryTransferTo(destination, Raw, 4));
        // Asking for planks the source does not hold reports insufficient quantity, not a
        // mismatch.
        Assert.Equal(ResourceResult.InsufficientQuantity, source.TryTransferTo(destination, Planks, 1));
        Assert.Equal(ResourceResult.ResourceMismatch, source.TryTransferTo(destination, lightRaw, 1));
        Assert.Equal(ResourceResult.ResourceMismatch, source.TryAdd(lightRaw, 1));
        Assert.Equal(ResourceResult.ResourceMismatch, source.TryConsume(lightRaw, 1));
        var mismatchedDestination = Holding(lightRaw, 1);
        Assert.Equal(ResourceResult.ResourceMismatch, source.TryTransferTo(mismatchedDestination, Raw, 1));

        Assert.Equal((3, 6_000L, 0, 0L), State(source, destination));
        Assert.Equal(1_000, mismatchedDestination.MassGrams);
    }
}

public class SimulationCarryAndStorageTests
{
    [Fact]
    public void CarryState_RefusesPickUpWhileCarryingAndDropWithEmptyHands()
    {
        var hands = new CarryState(100_000);
        Assert.Equal(ResourceResult.EmptyHands, hands.TryDropInto(new Inventory(100_000, 1)));

        var pile = Holding(Raw, 5);
        Assert.Equal(ResourceResult.Success, hands.TryPickUp(pile, Raw, 2));
        // A second pick-up is refused while 2 are held, and the pile keeps its 3.
        Assert.Equal(ResourceResult.HandsOccupied, hands.TryPickUp(pile, Raw, 1));
        Assert.Equal(2, hands.CarriedStack!.Quantity);
        Assert.Equal(3, pile.GetQuantity(Raw.Id));
    }

    [Fact]
    public void CarryState_DropIntoFullDestination_KeepsTheStack()
    {
        var hands = Carrying(Raw, 4);
        // The single slot already holds planks, so the raw stack stays in the hands with its 8,000
        // g.
        var full = Holding(Planks, 1, slots: 1);

        Assert.Equal(ResourceResult.SlotCapacityExceeded, hands.TryDropInto(full));
        Assert.Equal((4, 8_000L, 1_000L), (hands.CarriedStack!.Quantity, hands.MassGrams, full.MassGrams));
    }

    [Fact]
    public void LocalStorage_DepositOnlyForOwnerWithMatchingResourceAndRoom()
    {
        // The storage holds 4 planks. 3 more would pass its six, and 2 reach it exactly.
        var storage = Storage("alice", 4);
        var planks = Carrying(Planks, 3);

        Assert.Equal(StorageResult.AccessDenied, storage.TryDeposit("bob", planks));
        Assert.Equal(StorageResult.EmptyHands, storage.TryDeposit("alice", new CarryState(1000)));
        Assert.Equal(StorageResult.WrongResource, storage.TryDeposit("alice", Carrying(Raw, 1)));
        Assert.Equal(StorageResult.Full, storage.TryDeposit("alice", planks));
        // The refused deposit leaves the 3 planks in hand.
        Assert.Equal((3, 4), (planks.CarriedStack!.Quantity, storage.Quantity));
        Assert.Equal(StorageResult.Success, storage.TryDeposit("alice", Carrying(Planks, 2)));
        Assert.Equal(6, storage.Quantity);
    }

    [Fact]
    public void LocalStorage_WithdrawsWholeStockOrNothing()
    {
        var storage = Storage("alice", 5);
        // 5 planks weigh 5,000 g and this inventory takes 4,000 g, so the whole withdrawal is
        // refused.
        var small = new Inventory(4_000, 1);

        Assert.Equal(StorageResult.AccessDenied, storage.TryWithdraw("bob", new Inventory(100_000, 1)));
        Assert.Equal(StorageResult.DestinationFull, storage.TryWithdraw("alice", small));
        Assert.Equal((5, 0L), (storage.Quantity, small.MassGrams));

        var large = new Inventory(100_000, 1);
        Assert.Equal(StorageResult.Success, storage.TryWithdraw("alice", large));
        Assert.Equal((5, 0), (large.GetQuantity(Planks.Id), storage.Quantity));
        Assert.Equal(StorageResult.Empty, storage.TryWithdraw("alice", large));
    }

    [Fact]
    public void Harvest_HasNoPartialTakeAndDecreasesOnlyOnSuccess()
    {
        var node = new HarvestableResource(Raw, 3);
        // The bag takes 4,000 g, that is 2 raw units.
        var bag = new Inventory(4_000, 1);

        // Asking for more than remains, or for 3 units worth 6,000 g, takes nothing from the node.
        Assert.Equal(ResourceResult.InsufficientQuantity, node.TryHarvestTo(bag, 4));
        Assert.Equal(ResourceResult.MassCapacityExceeded, node.TryHarvestTo(bag, 3));
        Assert.Equal((3, 0L), (node.Remaining, bag.MassGrams));

        Assert.Equal(ResourceResult.Success, node.TryHarvestTo(bag, 2));
        Assert.Equal((1, 2), (node.Remaining, bag.GetQuantity(Raw.Id)));
    }
}

public class SimulationStationAndCartTests
{
    private static readonly ResourceDefinition Stone = new("stone", "Pierre", 500, 10);
    private static readonly ResourceDefinition[] Cargo = [Raw, Planks];

    [Fact]
    public void Station_StartsOnFullBatchAndDeliversOnCompletion()
    {
        // The input holds 12,000 g and the output 6,000 g, so one batch of six planks fills the
        // output exactly.
        var station = new ProcessingStation(Recipe, 12_000, 6_000);
        Assert.Equal(StationResult.WrongResource, station.TryDeposit(Carrying(Planks, 1)));
        Assert.Equal(StationResult.Success, station.TryDeposit(Carrying(Raw, 2)));
        // Two raw fall short of the recipe's 3, so nothing starts.
        Assert.Equal(StationResult.InsufficientInput, station.TryStart());
        Assert.False(station.IsProcessing);

        Assert.Equal(StationResult.Success, station.TryDeposit(Carrying(Raw, 2)));
        // Starting reserves 3 of the 4 raw and leaves 1 as input.
        Assert.Equal(StationResult.Success, station.TryStart());
        Assert.Equal((1, 3), (station.InputQuantity, station.ReservedInputQuantity));
        Assert.Equal(StationResult.Busy, station.TryStart());

        // 3 of the 4 seconds give a progress of 0.75 with no output yet. Advancing past the end
        // delivers 6 planks, and the elapsed time stops at 4.
        station.Advance(3);
        Assert.Equal((true, 0, 0.75), (station.IsProcessing, station.OutputQuantity, station.Progress));

        station.Advance(5);
        Assert.Equal((false, 0, 6, 4.0), (station.IsProcessing, station.ReservedInputQuantity, station.OutputQuantity, station.ElapsedSeconds));
    }

    [Fact]
    public void Station_RefusesStartWhenOutputCannotHoldTheBatch()
    {
        // Restored with 3 raw waiting and 1 plank in the output. 1 + 6 planks would overflow the
        // 6,000 g output, so the start is refused.
        var station = ProcessingStation.Restore(Recipe, 12_000, 6_000, 3, 1, 0, 0);
        Assert.Equal(StationResult.OutputFull, station.TryStart());
        // One plank weighs 1,000 g, more than the 500 g inventory holds.
        Assert.Equal(StationResult.DestinationFull, station.TryCollectOutputInto(new Inventory(500, 1)));
        Assert.Equal((false, 3, 1), (station.IsProcessing, station.InputQuantity, station.OutputQuantity));
    }

    [Theory]
    [InlineData(0, 0, 2, 1.0, false)] // reserved must equal recipe input
    [InlineData(0, 0, 3, 4.0, false)] // running job cannot already be complete
    [InlineData(0, 0, 0, 2.0, false)] // idle station cannot be mid-way
    [InlineData(0, 0, 0, -1.0, false)]
    [InlineData(0, 0, 0, double.NaN, false)]
    [InlineData(7, 0, 0, 0.0, false)] // 14 kg input over 12 kg capacity
    [InlineData(0, 1, 3, 1.0, false)] // running job could not deliver 6 more planks
    [InlineData(-1, 0, 0, 0.0, false)]
    [InlineData(6, 0, 0, 0.0, true)]
    [InlineData(0, 6, 0, 4.0, true)] // idle after a completed job
    [InlineData(3, 0, 3, 3.5, true)]
    public void StationRestore_AcceptsOnlyReachableStates(int input, int output, int reserved, double elapsed, bool reachable)
    {
        // After the capacities come the input, the output, the reserved input and the elapsed
        // seconds.
        ProcessingStation Restore() => ProcessingStation.Restore(Recipe, 12_000, 6_000, input, output, reserved, elapsed);
        if (!reachable)
        {
            Assert.Throws<ArgumentException>(Restore);
            return;
        }
        var station = Restore();
        // A reachable state is processing exactly when input is reserved.
        Assert.Equal((reserved > 0, input, output), (station.IsProcessing, station.InputQuantity, station.OutputQuantity));
    }

    [Fact]
    public void CartLoadAndHitch_RefuseStrangerBusyCartForeignResourceAndFullHands()
    {
        // Owned by p1 and limited to raw wood and planks.
        var cart = new CartState("p1", Cargo);
        var hands = Carrying(Raw, 1);
        // The second argument says whether the hauler's hands are free. Hitching needs free hands
        // and the owner.
        Assert.Equal(CartResult.HandsOccupied, cart.TryHitch("p1", false));
        Assert.Equal(CartResult.AccessDenied, cart.TryHitch("p2", true));
        Assert.False(cart.IsHitched);
        Assert.Equal(CartResult.AccessDenied, cart.TryLoad("p2", hands));
        Assert.Equal(CartResult.EmptyHands, cart.TryLoad("p1", new CarryState(1000)));
        Assert.Equal(CartResult.WrongResource, cart.TryLoad("p1", Carrying(Stone, 1)));
        // Once hitched, the cart refuses hitch, load and unload as busy, and the hands keep their
        // raw.
        Assert.Equal(CartResult.Success, cart.TryHitch("p1", true));
        Assert.Equal(CartResult.Busy, cart.TryHitch("p1", true));
        Assert.Equal(CartResult.Busy, cart.TryLoad("p1", hands));
        Assert.Equal(CartResult.Busy, cart.TryUnload("p1", 0, new Inventory(1000, 1)));
        Assert.Equal((0, true), (cart.Count, hands.IsCarrying));
    }

    [Fact]
    public void CartLoad_IsFullBySlotsAndByMass()
    {
        var bySlots = new CartState("p1", Cargo);
        // Each load becomes a lot of its own, so three one-plank loads fill all three slots.
        for (int i = 0; i < 3; i++) Assert.Equal(CartResult.Success, bySlots.TryLoad("p1", Carrying(Planks, 1)));
        var fourth = Carrying(Planks, 1);
        Assert.Equal(CartResult.Full, bySlots.TryLoad("p1", fourth));
        Assert.Equal((3, true), (bySlots.Count, fourth.IsCarrying));

        var byMass = new CartState("p1", Cargo);
        // Two full raw stacks weigh 24,000 g, and one more plank (25,000 g) is refused.
        Assert.Equal(CartResult.Success, byMass.TryLoad("p1", Carrying(Raw, 6)));
        Assert.Equal(CartResult.Success, byMass.TryLoad("p1", Carrying(Raw, 6)));
        Assert.Equal(24_000, byMass.MassGrams);
        var extra = Carrying(Planks, 1);
        Assert.Equal(CartResult.Full, byMass.TryLoad("p1", extra));
        Assert.Equal((2, true), (byMass.Count, extra.IsCarrying));
    }

    [Fact]
    public void CartUnload_ReportsBadIndexAndKeepsLotWhenDestinationIsFull()
    {
        var cart = new CartState("p1", Cargo);
        cart.TryLoad("p1", Carrying(Raw, 4));
        cart.TryLoad("p1", Carrying(Planks, 2));
        var ground = new Inventory(100_000, 2);

        Assert.Equal(CartResult.AccessDenied, cart.TryUnload("p2", 0, ground));
        // Indices -1 and 2 both fall outside the two lots and report Empty.
        Assert.Equal(CartResult.Empty, cart.TryUnload("p1", -1, ground));
        Assert.Equal(CartResult.Empty, cart.TryUnload("p1", 2, ground));
        // 4 raw weigh 8,000 g, over the 6,000 g destination, so the lot stays on the cart.
        Assert.Equal(CartResult.DestinationFull, cart.TryUnload("p1", 0, new Inventory(6_000, 1)));
        Assert.Equal((2, 4), (cart.Count, cart.GetLot(0).Quantity));

        Assert.Equal(CartResult.Success, cart.TryUnload("p1", 0, ground));
        // Unloading lot 0 moves the planks lot down to index 0 and leaves 2,000 g on the cart.
        Assert.Equal((4, 1, Planks.Id, 2_000L), (ground.GetQuantity(Raw.Id), cart.Count, cart.GetLot(0).Resource.Id, cart.MassGrams));
    }

    [Fact]
    public void CartRestore_RefusesOversizedOverweightOrLoadedHauler()
    {
        ResourceStack Lot(int n) => new(Raw, n);
        // Takes the owner, the allowed cargo, the lots, the hitched flag and whether the hauler's
        // hands are free.
        CartState Restore(ResourceStack[] lots, bool hitched, bool handsFree) => CartState.Restore("p1", Cargo, lots, hitched, handsFree);
        // Four lots exceed the three slots, 26 kg exceeds the mass limit, stone is not cargo, and
        // a hitched cart needs free hands.
        Assert.Throws<ArgumentException>(() => Restore([Lot(1), Lot(1), Lot(1), Lot(1)], false, true));
        Assert.Throws<ArgumentException>(() => Restore([Lot(6), Lot(6), Lot(1)], false, true)); // 26 kg
        Assert.Throws<ArgumentException>(() => Restore([new ResourceStack(Stone, 1)], false, true));
        Assert.Throws<ArgumentException>(() => Restore([Lot(1)], true, false));

        var cart = Restore([Lot(6), Lot(6)], true, true);
        Assert.Equal((24_000L, true), (cart.MassGrams, cart.IsHitched));
        // An unhitched cart restores even when the hands are not free.
        Assert.False(Restore([Lot(1)], false, false).IsHitched);
    }
}
