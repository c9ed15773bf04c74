/*
 * Describes one conversion of a fixed input quantity into a fixed output quantity over a positive,
 * finite number of seconds; ProcessingStation reads these values to start, time and finish jobs.
 */
using System;

namespace PelnoZa.Simulation
{
    public sealed class RecipeDefinition
    {
        public string Id { get; }
        public ResourceDefinition Input { get; }
        public ResourceDefinition Output { get; }
        public int InputQuantity { get; }
        public int OutputQuantity { get; }
        public double DurationSeconds { get; }

        public RecipeDefinition(string id, ResourceDefinition input, int inputQuantity,
            ResourceDefinition output, int outputQuantity, double durationSeconds)
        {
            if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("Recipe ID is required.", nameof(id));
            Input = input ?? throw new ArgumentNullException(nameof(input));
            Output = output ?? throw new ArgumentNullException(nameof(output));
            // Each quantity must be between 1 and its resource's MaxStackSize, so it fits one
            // ResourceStack; for example, a MaxStackSize of 10 allows 1 to 10.
            if (inputQuantity <= 0 || inputQuantity > input.MaxStackSize)
            {
                throw new ArgumentOutOfRangeException(nameof(inputQuantity));
            }
            if (outputQuantity <= 0 || outputQuantity > output.MaxStackSize)
            {
                throw new ArgumentOutOfRangeException(nameof(outputQuantity));
            }
            // NaN, infinities, zero and negatives are rejected, and ProcessingStation divides
            // elapsed time by this value to compute Progress.
            if (double.IsNaN(durationSeconds) || double.IsInfinity(durationSeconds) || durationSeconds <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(durationSeconds));
            }

            Id = id;
            InputQuantity = inputQuantity;
            OutputQuantity = outputQuantity;
            DurationSeconds = durationSeconds;
        }
    }
}
