/*
 * Inspector settings for one resource, built on first use into a cached ResourceDefinition.
 * OnValidate clears the cache so the next read of Definition reflects edits.
 */
using PelnoZa.Simulation;
using UnityEngine;

namespace PelnoZa.World.Resources
{
    [CreateAssetMenu(menuName = "PelnoZa/Resource Definition")]
    public sealed class ResourceDefinitionAsset : ScriptableObject
    {
        [SerializeField] private string resourceId = "wood.raw";
        [SerializeField] private string displayName = "Bois brut";
        [SerializeField, Min(1)] private int unitMassGrams = 2_000;
        [SerializeField, Min(1)] private int maxStackSize = 6;
        [SerializeField] private ResourceStage stage = ResourceStage.Raw;
        private ResourceDefinition? definition;

        public ResourceDefinition Definition => definition ??= new ResourceDefinition(resourceId, displayName, unitMassGrams, maxStackSize, stage);

        private void OnValidate() => definition = null;
    }
}
