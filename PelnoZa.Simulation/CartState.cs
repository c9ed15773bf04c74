/*
 * Models a cart that belongs to one owner ID and holds up to three lots of allowed resources, with
 * a combined mass limit of 24,000 g. Each lot is its own Inventory holding one stack. Loading
 * moves a player's whole carried stack into a new lot, and unloading moves one whole lot out to a
 * destination. Loading and unloading are refused while the cart is hitched. Restore rebuilds a
 * cart from saved stacks under the same catalog, slot and mass checks, then reapplies the hitch.
 */
namespace PelnoZa.Simulation;

using System;
using System.Collections.Generic;

public sealed class CartState
{
    /// <summary>
    /// This is the limit on the total mass of all lots, and it is also the capacity each lot
    /// inventory is created with.
    /// </summary>
    public const long CapacityGrams = 24_000;
    public const int SlotCapacity = 3;
    /// <summary>
    /// The constructor clones the array, so later changes to the caller's array do not change the
    /// catalog. The definition objects themselves are shared.
    /// </summary>
    private readonly ResourceDefinition[] resources;
    /// <summary>
    /// Every load creates a new lot, so two loads of the same resource take two slots rather than
    /// merging.
    /// </summary>
    private readonly List<Inventory> lots = [];
    public string OwnerId { get; }
    public string? HaulerId { get; private set; }
    public bool IsHitched => HaulerId is not null;
    public int Count => lots.Count;
    /// <summary>
    /// The total is summed on every read and is not cached.
    /// </summary>
    public long MassGrams { get { long total = 0; foreach (var lot in lots) total += lot.MassGrams; return total; } }

    public CartState(string ownerId, ResourceDefinition[] allowedResources)
    {
        if (string.IsNullOrWhiteSpace(ownerId)) throw new ArgumentException("Cart owner required.", nameof(ownerId));
        if (allowedResources is null || allowedResources.Length == 0) throw new ArgumentException("Cargo catalog required.", nameof(allowedResources));
        // Rejects null entries and repeated Ids, compared ordinally, before any state is set.
        var ids = new HashSet<string>();
        foreach (var item in allowedResources)
            if (item is null || !ids.Add(item.Id)) throw new ArgumentException("Invalid or duplicate cargo definition.");
        OwnerId = ownerId;
        resources = (ResourceDefinition[])allowedResources.Clone();
    }

    public ResourceStack GetLot(int index)
    {
        if (index < 0 || index >= lots.Count) throw new ArgumentOutOfRangeException(nameof(index));
        // Returns the lot's first stack and throws if the lot has no stack.
        foreach (var stack in lots[index].Stacks) return stack;
        throw new InvalidOperationException("An empty lot cannot occupy a cargo slot.");
    }

    public CartResult TryLoad(string actorId, CarryState hands)
    {
        // Access is checked before the busy state and before the null-hands check, so a non-owner
        // gets AccessDenied and not an exception.
        if (actorId != OwnerId) return CartResult.AccessDenied;
        if (IsHitched) return CartResult.Busy;
        if (hands is null) throw new ArgumentNullException(nameof(hands));
        var carried = hands.CarriedStack;
        if (carried is null) return CartResult.EmptyHands;
        if (Array.Find(resources, resource => resource.Matches(carried.Resource)) is null) return CartResult.WrongResource;
        // For example, with 20,000 g already loaded, a 5,000 g stack is refused because 5,000 >
        // 24,000 − 20,000 = 4,000. A fourth lot is also refused.
        if (Count >= SlotCapacity || carried.MassGrams > CapacityGrams - MassGrams) return CartResult.Full;
        var lot = new Inventory(CapacityGrams, 1);
        // If the drop fails, the new lot is discarded without being added, and the result is Full
        // whatever the reason.
        if (hands.TryDropInto(lot) != ResourceResult.Success) return CartResult.Full;
        lots.Add(lot);
        return CartResult.Success;
    }

    public CartResult TryUnload(string actorId, int index, Inventory destination)
    {
        if (actorId != OwnerId) return CartResult.AccessDenied;
        if (IsHitched) return CartResult.Busy;
        if (destination is null) throw new ArgumentNullException(nameof(destination));
        // An out-of-range index reports Empty here, whereas GetLot would throw.
        if (index < 0 || index >= Count) return CartResult.Empty;
        var carried = GetLot(index);
        // The lot stays in place unless its whole quantity transfers.
        if (lots[index].TryTransferTo(destination, carried.Resource, carried.Quantity) != ResourceResult.Success)
            return CartResult.DestinationFull;
        // RemoveAt shifts later lots down, so each later lot's index drops by one.
        lots.RemoveAt(index);
        return CartResult.Success;
    }

    public CartResult TryHitch(string actorId, bool handsFree)
    {
        if (actorId != OwnerId) return CartResult.AccessDenied;
        if (IsHitched) return CartResult.Busy;
        // The caller supplies handsFree; the cart does not inspect any CarryState itself.
        if (!handsFree) return CartResult.HandsOccupied;
        HaulerId = actorId;
        return CartResult.Success;
    }

    public CartResult TryUnhitch(string actorId)
    {
        if (actorId != OwnerId) return CartResult.AccessDenied;
        // There is no busy check, so unhitching succeeds even when the cart is not hitched.
        HaulerId = null;
        return CartResult.Success;
    }

    public static CartState Restore(string ownerId, ResourceDefinition[] resources, ResourceStack[]? stacks, bool hitched, bool handsFree)
    {
        // Null stacks or more than three stacks are rejected before a cart is built.
        if (stacks is null || stacks.Length > SlotCapacity) throw new ArgumentException("Invalid cargo slots.");
        var cart = new CartState(ownerId, resources);
        foreach (var stack in stacks)
        {
            // cart.MassGrams grows as lots are added, so the running total of restored stacks must
            // stay within 24,000 g.
            if (stack is null || Array.Find(resources, resource => resource.Matches(stack.Resource)) is null ||
                stack.MassGrams > CapacityGrams - cart.MassGrams)
                throw new ArgumentException("Invalid saved cargo.");
            var lot = new Inventory(CapacityGrams, 1);
            if (lot.TryAdd(stack.Resource, stack.Quantity) != ResourceResult.Success) throw new ArgumentException("Invalid saved cargo stack.");
            cart.lots.Add(lot);
        }
        // The hitch is reapplied after the cargo, and TryHitch checks the saved handsFree flag.
        if (hitched && cart.TryHitch(ownerId, handsFree) != CartResult.Success)
            throw new ArgumentException("Saved hauler has occupied hands.");
        return cart;
    }
}
