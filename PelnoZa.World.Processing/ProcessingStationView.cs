/*
 * Connects a ProcessingStation simulation to the Unity scene. State creates the station on first
 * access from the recipe asset and the two capacities. Update advances it every frame and shows or
 * hides the input and output visuals. PromptFor builds the interaction text from what the carrier
 * holds and the station's state. Withdrawing input or collecting output spawns a pile near the
 * release anchor, fills it from the station, and keeps it only when the transfer succeeds. Restore
 * swaps in saved state only when its recipe id matches this station's recipe.
 */
using System;
using PelnoZa.World.Resources;
using PelnoZa.Simulation;
using UnityEngine;

namespace PelnoZa.World.Processing
{
    public sealed class ProcessingStationView : ResourceTarget
    {
        [SerializeField, Min(1)] private int inputCapacityGrams = 12000;
        [SerializeField, Min(1)] private int outputCapacityGrams = 6000;
        [SerializeField] private RecipeDefinitionAsset recipe;
        [SerializeField] private WorldResourcePile inputPilePrefab;
        [SerializeField] private WorldResourcePile outputPilePrefab;
        [SerializeField] private Transform releaseAnchor;
        [SerializeField] private LayerMask placementMask = 1;
        [SerializeField] private GameObject inputVisual;
        [SerializeField] private GameObject outputVisual;
        private ProcessingStation state;
        /// <summary>
        /// The station is built on first read, so the capacities and recipe are fixed at that
        /// moment, and later inspector edits do not reach an existing state. The recipe must be
        /// assigned before any caller touches State.
        /// </summary>
        public ProcessingStation State =>
            state ??= new ProcessingStation(recipe.Definition, inputCapacityGrams, outputCapacityGrams);
        public Vector3 ReleasePosition => releaseAnchor.position;
        public WorldResourcePile InputPilePrefab =>
            inputPilePrefab;
        public WorldResourcePile OutputPilePrefab =>
            outputPilePrefab;
        public void Restore(ProcessingStation restored)
        {
            // A null or mismatched save throws before the assignment, so the current state stays
            // in place.
            if (restored is null || restored.Recipe.Id != recipe.Definition.Id)
                throw new ArgumentException("Saved station recipe does not match.");
            state = restored;
            RefreshPresentation();
        }
        public override bool IsAvailable => isActiveAndEnabled;
        public string Status =>
            $"Bois déposé : {State.InputQuantity} · En traitement : {State.ReservedInputQuantity} · Planches prêtes : {State.OutputQuantity}";
        /// <summary>
        /// The checks run in a fixed order: a carried stack first, then ready output, then running
        /// work, then whether enough input is stored. For example, with a recipe input of 3 and 2
        /// stored, the last branch asks for 3 units.
        /// </summary>
        public string PromptFor(CarryState carrier)
        {
            if (carrier.IsCarrying)
                return State.Recipe.Input.Matches(carrier.CarriedStack.Resource)
                    ? "E — Déposer le bois dans la scierie"
                    : "La scierie accepte du bois brut";
            if (State.OutputQuantity > 0)
                return $"E — Sortir {State.OutputQuantity} planches au sol";
            if (State.IsProcessing)
                return $"Sciage en cours : {State.Progress * 100:0} %";
            return State.InputQuantity >= State.Recipe.InputQuantity
                ? $"E — Scier {State.Recipe.InputQuantity} bois en {State.Recipe.OutputQuantity} planches"
                : $"Apporte {State.Recipe.InputQuantity} unités de bois brut à la scierie";
        }
        private void Update()
        {
            // Advancing before refreshing lets the visuals reflect this frame's progress.
            State.Advance(Time.deltaTime);
            RefreshPresentation();
        }
        public void RefreshPresentation()
        {
            // Reserved input is counted so the input visual stays visible while a batch is being
            // processed.
            inputVisual.SetActive(State.InputQuantity + State.ReservedInputQuantity > 0);
            outputVisual.SetActive(State.OutputQuantity > 0);
        }
        public bool TryWithdrawInput(out WorldResourcePile pile, out StationResult result) =>
            TryRelease(inputPilePrefab, true, out pile, out result);
        public bool TryCollectOutput(out WorldResourcePile pile, out StationResult result) =>
            TryRelease(outputPilePrefab, false, out pile, out result);
        private bool TryRelease(
            WorldResourcePile prefab,
            bool fromInput,
            out WorldResourcePile pile,
            out StationResult result)
        {
            pile = null;
            // The matching empty reason is set first, so the early return below reports it.
            result = fromInput ? StationResult.EmptyInput : StationResult.EmptyOutput;
            if (fromInput ? State.InputQuantity == 0 : State.OutputQuantity == 0)
                return false;
            // A failed placement search is reported as DestinationFull.
            result = StationResult.DestinationFull;
            if (!ResourceDropPlacement.TryFind(
                    releaseAnchor.position,
                    releaseAnchor.position,
                    prefab.PlacementRadius,
                    prefab.PlacementHeight,
                    placementMask,
                    out Vector3 position))
                return false;
            // The pile is parented to the station's parent rather than the station itself.
            WorldResourcePile created = Instantiate(prefab, position, Quaternion.identity, transform.parent);
            var expected = fromInput ? State.Recipe.Input : State.Recipe.Output;
            // The prefab's resource must match the recipe side being emptied before any quantity
            // moves into its contents.
            if (!created.Resource.Matches(expected))
            {
                result = StationResult.WrongResource;
            }
            else
            {
                result = fromInput
                    ? State.TryWithdrawInputInto(created.Contents)
                    : State.TryCollectOutputInto(created.Contents);
            }
            if (result != StationResult.Success)
            {
                // Any result other than Success destroys the spawned pile, so no empty pile is
                // left behind.
                Destroy(created.gameObject);
                return false;
            }
            pile = created;
            RefreshPresentation();
            return true;
        }
    }
}
