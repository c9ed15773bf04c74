/*
 * Holds recipe settings as an editable asset and builds a RecipeDefinition from them on first
 * access, caching the result. Clearing the cache in OnValidate makes inspector edits take effect
 * on the next read.
 */
using PelnoZa.World.Resources;
using PelnoZa.Simulation;
using UnityEngine;

namespace PelnoZa.World.Processing
{
    [CreateAssetMenu(menuName = "PelnoZa/Processing Recipe")]
    public sealed class RecipeDefinitionAsset : ScriptableObject
    {
        [SerializeField] private string recipeId = "saw.wood_to_planks";
        [SerializeField, Min(1)] private int inputQuantity = 3;
        [SerializeField, Min(1)] private int outputQuantity = 6;
        [SerializeField, Min(0.1f)] private float durationSeconds = 4f;
        [SerializeField] private ResourceDefinitionAsset input;
        [SerializeField] private ResourceDefinitionAsset output;
        private RecipeDefinition definition;
        /// <summary>
        /// Both resource assets must be assigned before the first read, because their definitions
        /// are read while building.
        /// </summary>
        public RecipeDefinition Definition => definition ??= new RecipeDefinition(
            recipeId,
            input.Definition,
            inputQuantity,
            output.Definition,
            outputQuantity,
            durationSeconds);
        private void OnValidate() => definition = null;
    }
}
