/*
 * Runs one recipe at a time. Carriers deposit input, and TryStart consumes the recipe's input
 * quantity into a reserved job. Advance then accumulates time and adds the output once the
 * duration is reached, and both inventories can be drained into other inventories. Input and
 * output are separate inventories with their own gram capacities. IsProcessing,
 * ReservedInputQuantity and elapsed together describe the job, and Restore rebuilds them from
 * saved counts under the same consistency rules.
 */
using System;

namespace PelnoZa.Simulation
{
    public sealed class ProcessingStation
    {
        private readonly Inventory input;
        private readonly Inventory output;
        /// <summary>
        /// Seconds into the current job, clamped to DurationSeconds; after completion it stays at
        /// the duration until the next TryStart resets it to 0.
        /// </summary>
        private double elapsed;

        public RecipeDefinition Recipe { get; }
        public bool IsProcessing { get; private set; }
        /// <summary>
        /// Input units already consumed by the running job: zero when idle, otherwise exactly
        /// Recipe.InputQuantity.
        /// </summary>
        public int ReservedInputQuantity { get; private set; }
        public int InputQuantity => input.GetQuantity(Recipe.Input.Id);
        public int OutputQuantity => output.GetQuantity(Recipe.Output.Id);

        /// <summary>
        /// Example: 3 of 6 seconds gives 0.5; Min caps it at 1.0 while a finished job waits for
        /// output space, and an idle station reports 0.
        /// </summary>
        public double Progress => IsProcessing ? Math.Min(1.0, elapsed / Recipe.DurationSeconds) : 0.0;
        public double ElapsedSeconds => elapsed;

        public static ProcessingStation Restore(RecipeDefinition recipe, long inputCapacityGrams, long outputCapacityGrams,
            int inputQuantity, int outputQuantity, int reservedQuantity, double elapsedSeconds)
        {
            var station = new ProcessingStation(recipe, inputCapacityGrams, outputCapacityGrams);
            // A saved job is consistent only when reserved is 0 or exactly the recipe input and
            // elapsed is finite and non-negative. A reserved job must also be below its duration,
            // and an idle station must have elapsed at exactly 0 or exactly the duration.
            if (inputQuantity < 0 || outputQuantity < 0 || (reservedQuantity != 0 && reservedQuantity != recipe.InputQuantity) ||
                double.IsNaN(elapsedSeconds) || double.IsInfinity(elapsedSeconds) || elapsedSeconds < 0 ||
                reservedQuantity > 0 && elapsedSeconds >= recipe.DurationSeconds ||
                reservedQuantity == 0 && elapsedSeconds != 0 && elapsedSeconds != recipe.DurationSeconds)
            {
                throw new ArgumentException("Invalid saved processing job.");
            }

            if (inputQuantity > 0 && station.input.TryAdd(recipe.Input, inputQuantity) != ResourceResult.Success)
            {
                throw new ArgumentException("Saved station input exceeds capacity.");
            }

            if (outputQuantity > 0 && station.output.TryAdd(recipe.Output, outputQuantity) != ResourceResult.Success)
            {
                throw new ArgumentException("Saved station output exceeds capacity.");
            }

            // A running job must already have room for its output so Advance can deliver it on
            // completion.
            if (reservedQuantity > 0 && station.output.CanAccept(recipe.Output, recipe.OutputQuantity) != ResourceResult.Success)
            {
                throw new ArgumentException("Saved output has no capacity for its reserved job.");
            }

            station.ReservedInputQuantity = reservedQuantity;
            station.IsProcessing = reservedQuantity > 0;
            station.elapsed = elapsedSeconds;
            return station;
        }

        public ProcessingStation(RecipeDefinition recipe, long inputCapacityGrams, long outputCapacityGrams)
        {
            Recipe = recipe ?? throw new ArgumentNullException(nameof(recipe));
            input = new Inventory(inputCapacityGrams, 1);
            output = new Inventory(outputCapacityGrams, 1);
        }

        /// <summary>
        /// Rejects a wrong resource before dropping anything, so the carrier keeps that stack; any
        /// failed drop is reported as InputFull.
        /// </summary>
        public StationResult TryDeposit(CarryState carrier)
        {
            if (carrier == null) throw new ArgumentNullException(nameof(carrier));

            var stack = carrier.CarriedStack;
            if (stack == null) return StationResult.EmptyHands;
            if (!Recipe.Input.Matches(stack.Resource)) return StationResult.WrongResource;
            if (carrier.TryDropInto(input) != ResourceResult.Success) return StationResult.InputFull;

            return StationResult.Success;
        }

        public StationResult TryStart()
        {
            // Busy is reported before missing input, so a running station never reports
            // InsufficientInput.
            if (IsProcessing) return StationResult.Busy;
            if (InputQuantity < Recipe.InputQuantity) return StationResult.InsufficientInput;
            // Output room is checked before input is consumed, so a job that could not deliver
            // does not use up materials.
            if (output.CanAccept(Recipe.Output, Recipe.OutputQuantity) != ResourceResult.Success)
            {
                return StationResult.OutputFull;
            }

            // A consume that fails after the quantity check is still reported as InsufficientInput
            // and leaves the station idle.
            if (input.TryConsume(Recipe.Input, Recipe.InputQuantity) != ResourceResult.Success)
            {
                return StationResult.InsufficientInput;
            }

            ReservedInputQuantity = Recipe.InputQuantity;
            elapsed = 0;
            IsProcessing = true;
            return StationResult.Success;
        }

        public void Advance(double seconds)
        {
            // Seconds are validated even when the station is idle.
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(seconds));
            }

            if (!IsProcessing) return;
            elapsed = Math.Min(Recipe.DurationSeconds, elapsed + seconds);
            if (elapsed < Recipe.DurationSeconds) return;
            // If the output does not fit, the job stays processing at full elapsed time, and every
            // later call retries the add, even with zero seconds.
            if (output.TryAdd(Recipe.Output, Recipe.OutputQuantity) != ResourceResult.Success) return;

            ReservedInputQuantity = 0;
            IsProcessing = false;
        }

        public StationResult TryWithdrawInputInto(Inventory destination)
        {
            return TransferAll(input, destination, Recipe.Input, StationResult.EmptyInput);
        }

        public StationResult TryCollectOutputInto(Inventory destination)
        {
            return TransferAll(output, destination, Recipe.Output, StationResult.EmptyOutput);
        }

        /// <summary>
        /// Moves the source's entire quantity of the recipe resource in one call. A quantity of 0
        /// returns the supplied empty code, and any transfer failure becomes DestinationFull.
        /// </summary>
        private static StationResult TransferAll(Inventory source, Inventory destination,
            ResourceDefinition resource, StationResult empty)
        {
            if (destination == null) throw new ArgumentNullException(nameof(destination));

            int quantity = source.GetQuantity(resource.Id);
            if (quantity == 0) return empty;
            if (source.TryTransferTo(destination, resource, quantity) != ResourceResult.Success)
            {
                return StationResult.DestinationFull;
            }

            return StationResult.Success;
        }
    }
}
