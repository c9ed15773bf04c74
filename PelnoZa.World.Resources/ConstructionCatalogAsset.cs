/*
 * Validates an authored list of building piece assets and converts them into simulation
 * definitions for a plank-only economy. It throws on the first broken entry instead of returning a
 * partial list.
 */
namespace PelnoZa.World.Resources
{
    using System;
    using PelnoZa.Simulation;
    using UnityEngine;
    using System.Collections.Generic;
    using System.Linq;

    [CreateAssetMenu(menuName = "PelnoZa/Construction Catalog")]
    public sealed class ConstructionCatalogAsset : ScriptableObject
    {
        [SerializeField] BuildPieceDefinitionAsset[] pieces;

        /// <summary>
        /// Reports 0 when the array is unassigned.
        /// </summary>
        public int Count { get { return pieces == null ? 0 : pieces.Length; } }

        public BuildPieceDefinitionAsset Piece(int index) { return pieces[index]; }

        public BuildPieceDefinition[] CreateDefinitions(ResourceDefinition planks)
        {
            if (pieces == null || pieces.Length == 0)
            {
                throw new InvalidOperationException("Empty construction catalog.");
            }
            // The planks passed in must be a processed resource; each piece's material is then
            // matched against them.
            if (planks.Stage != ResourceStage.Processed)
            {
                throw new InvalidOperationException("Construction requires transformed materials.");
            }
            HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
            BuildPieceDefinition[] definitions = new BuildPieceDefinition[pieces.Length];
            for (int index = 0; index < pieces.Length; index++)
            {
                if (pieces[index] == null)
                {
                    throw new InvalidOperationException("Missing construction piece at " + index);
                }
                BuildPieceDefinition definition = pieces[index].CreateDefinition();
                // Ids must have at most 64 characters and no control characters. They are compared
                // ordinally, so ids that differ only in case count as distinct.
                if (definition.Id.Length > 64 ||
                    definition.Id.Any(Char.IsControl))
                {
                    throw new InvalidOperationException("Invalid stable construction ID.");
                }
                if (!ids.Add(definition.Id))
                {
                    throw new InvalidOperationException("Duplicate construction ID: " + definition.Id);
                }
                if (!definition.Material.Matches(planks))
                {
                    throw new InvalidOperationException("This local economy supports plank construction only.");
                }
                // Only tables need an appearance prefab; other kinds may leave it unset.
                if (definition.Kind == BuildPieceKind.Table && pieces[index].Appearance == null)
                {
                    throw new InvalidOperationException("Furniture requires an authored appearance.");
                }
                definitions[index] = definition;
            }
            // Version 1 saves hold walls with no piece id, which load as the first piece, so the wall stays first.
            if (definitions[0].Id != "wall.planks" || definitions[0].Kind != BuildPieceKind.Wall)
            {
                throw new InvalidOperationException("Keep the legacy wall first for save migration.");
            }
            return definitions;
        }
    }
}
