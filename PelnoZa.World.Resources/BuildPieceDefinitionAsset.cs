/*
 * Turns an authored building piece asset into a simulation BuildPieceDefinition. It rejects assets
 * that lack a display name or material, and tables too small for their collision geometry.
 */
namespace PelnoZa.World.Resources
{
    using System;
    using PelnoZa.Simulation;
    using UnityEngine;

    [CreateAssetMenu(menuName = "PelnoZa/Building Piece")]
    public sealed class BuildPieceDefinitionAsset : ScriptableObject
    {
        [SerializeField] string pieceId;
        [SerializeField] string displayName;
        [SerializeField] ResourceDefinitionAsset material;
        [SerializeField, Min(1)] int cost = 3;
        [SerializeField] BuildPieceKind kind;
        [SerializeField] Vector3 dimensions = new Vector3(2.5f, 2.5f, 0.2f);
        [SerializeField] GameObject appearance;

        public string DisplayName { get { return displayName; } }
        public GameObject Appearance { get { return appearance; } }

        public BuildPieceDefinition CreateDefinition()
        {
            if (string.IsNullOrWhiteSpace(displayName) || material == null)
            {
                throw new InvalidOperationException("Building piece requires a name and material: " + name);
            }
            // Only tables get the size check: x and z must each exceed 0.24 and y must exceed
            // 0.12. The default 2.5 × 2.5 × 0.2 therefore fails for a table, because its z is 0.2.
            if (kind == BuildPieceKind.Table &&
                (dimensions.x <= 0.24f || dimensions.y <= 0.12f || dimensions.z <= 0.24f))
            {
                throw new InvalidOperationException("Furniture dimensions are too small for its collision geometry.");
            }
            return new BuildPieceDefinition(pieceId, material.Definition, cost,
                dimensions.x, dimensions.z, dimensions.y, kind);
        }
    }
}
