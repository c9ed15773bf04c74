/*
 * Serializable save data for the settlement, plus the checks that guard loading it. Validate
 * rejects unknown versions, bad counts and out-of-range poses. It then sums the grams held by
 * nodes, piles, hands, cart lots, the station, built pieces and demolished mass, and requires the
 * total to equal three raw units per expected node. It also runs RestoreSite and, for version 3,
 * RestoreCart, so their exceptions fail validation. UpgradeFromVersion1 and UpgradeForCart migrate
 * older data in place up to version 3.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelnoZa.Simulation
{
    [Serializable]
    public sealed class SavedNode { public string id; public int remaining; }

    [Serializable]
    public sealed class SavedPile { public string resourceId; public int quantity; public float x, y, z; }

    [Serializable]
    public sealed class SavedConstruction
    {
        public string id;
        public string definitionId;
        public double x, y, z;
        public int rotation;
        public bool doorOpen;
    }

    [Serializable]
    public sealed class SavedCartLot { public string resourceId; public int quantity; }

    [Serializable]
    public sealed class SavedCart
    {
        public float yaw;
        public bool hitched;
        /// <summary>
        /// Default cart pose that UpgradeForCart starts from; x is mirrored to -3.75 when the
        /// player stands within 2 units of it.
        /// </summary>
        public float x = 3.75f;
        public float y = 0.56f;
        public float z = -20f;
        public SavedCartLot[] lots = new SavedCartLot[0];
    }

    [Serializable]
    public sealed class SettlementSnapshot
    {
        /// <summary>
        /// Version 1 has no construction history, version 2 adds history and definition IDs, and
        /// version 3 adds the cart; new snapshots start at 3.
        /// </summary>
        public int version = 3;
        public string catalogSignature;
        public SavedNode[] nodes;
        public SavedPile[] ground;
        public SavedPile hands;
        public SavedConstruction[] walls;
        public ConstructionCommand[] constructionHistory;
        public long demolishedMassGrams;
        public int storedPlanks, stationInput, stationOutput, stationReserved;
        public double stationElapsed;
        public float playerX, playerY, playerZ, playerYaw;
        public SavedCart cart;

        public void Validate(ResourceDefinition raw, ResourceDefinition planks, RecipeDefinition recipe,
            BuildPieceDefinition wall, string[] expectedNodeIds, BuildPieceDefinition[] authoredCatalog = null)
        {
            // Version 1 must carry no history or demolished mass, versions 2 and up need a history
            // of at most 10000 commands, and only version 3 has a cart. Demolished mass cannot
            // exceed the whole starting supply of nodes × 3 raw units.
            if (version < 1 || version > 3 || nodes == null || ground == null || walls == null ||
                nodes.Length != expectedNodeIds.Length || ground.Length > 1000 || walls.Length > 1000 ||
                storedPlanks < 0 || storedPlanks > 6 || demolishedMassGrams < 0 ||
                demolishedMassGrams > expectedNodeIds.Length * 3L * raw.UnitMassGrams ||
                version == 1 && (demolishedMassGrams != 0 || constructionHistory != null) ||
                version >= 2 && (constructionHistory == null || constructionHistory.Length > 10000) ||
                version < 3 && cart != null || version == 3 && cart == null)
            {
                throw new ArgumentException("Unknown save version or invalid counts.");
            }
            if (!Finite(playerX) || !Finite(playerY) || !Finite(playerZ) || !Finite(playerYaw) ||
                Math.Abs(playerX) > 47f || Math.Abs(playerZ) > 47f || playerY < -1f || playerY > 20f)
            {
                throw new ArgumentException("Invalid saved player pose.");
            }

            var expected = new HashSet<string>(expectedNodeIds);
            // Starts from stored planks, and every holder below adds its grams. For example, 4
            // nodes with 500 g raw units must total 4 × 3 × 500 = 6000 g.
            long mass = (long)storedPlanks * planks.UnitMassGrams;
            foreach (var saved in nodes)
            {
                // Remove both tests membership and consumes the ID, so unknown or duplicate nodes
                // fail; together with the length check, every expected ID appears exactly once.
                if (saved == null || !expected.Remove(saved.id) || saved.remaining < 0 || saved.remaining > 3)
                {
                    throw new ArgumentException("Invalid or duplicate saved resource node.");
                }
                mass += (long)saved.remaining * raw.UnitMassGrams;
            }
            foreach (var pile in ground) mass += ValidatePile(pile, raw, planks);
            // Absent hands or a zero quantity means empty hands and adds nothing; any other
            // quantity, including a negative one, is checked like a ground pile.
            if (hands != null && hands.quantity != 0) mass += ValidatePile(hands, raw, planks);
            if (version == 3)
            {
                if (!Finite(cart.x) || !Finite(cart.y) || !Finite(cart.z) || !Finite(cart.yaw) ||
                    Math.Abs(cart.x) > 46.9f || Math.Abs(cart.z) > 46.9f || cart.y < 0.4f || cart.y > 20f ||
                    Math.Abs(cart.yaw) > 360f)
                {
                    throw new ArgumentException("Invalid cart pose.");
                }
                // A hitched cart must be within 3.5 units of the player on the ground plane, since
                // 3.5 squared is 12.25.
                if (cart.hitched && Math.Pow(cart.x - playerX, 2) + Math.Pow(cart.z - playerZ, 2) > 12.25)
                {
                    throw new ArgumentException("Saved hauler is too far from its cart.");
                }
                // RestoreCart checks the lots and supplies their total mass.
                mass += RestoreCart(raw, planks).MassGrams;
            }

            // Called only to apply the station's consistency rules; the rebuilt station is
            // discarded.
            ProcessingStation.Restore(recipe, 12000, 6000, stationInput, stationOutput,
                stationReserved, stationElapsed);
            // Reserved input counts as raw mass because TryStart has consumed it while its output
            // does not exist yet.
            mass += ((long)stationInput + stationReserved) * raw.UnitMassGrams +
                (long)stationOutput * planks.UnitMassGrams;
            var catalog = authoredCatalog ?? Catalog(wall, planks);
            // A signed save must match the current catalog's signature exactly.
            if (!string.IsNullOrEmpty(catalogSignature) && catalogSignature != ConstructionCatalog.Signature(catalog))
            {
                throw new ArgumentException("Saved construction catalog differs from the current definitions.");
            }
            // An unsigned save given an authored catalog passes only if that catalog equals the
            // built-in one piece for piece, comparing ID, cost, kind, material and dimensions
            // within 0.000001.
            if (string.IsNullOrEmpty(catalogSignature) && authoredCatalog != null)
            {
                var legacy = ConstructionCatalog.Create(planks);
                if (catalog.Length != legacy.Length || catalog.Any(definition => !legacy.Any(old =>
                    old.Id == definition.Id && old.Cost == definition.Cost && old.Kind == definition.Kind &&
                    old.Material.Matches(definition.Material) &&
                    Math.Abs(old.Width - definition.Width) < 0.000001 &&
                    Math.Abs(old.Height - definition.Height) < 0.000001 &&
                    Math.Abs(old.Depth - definition.Depth) < 0.000001)))
                {
                    throw new ArgumentException("An unsigned legacy save requires the original catalog; migrate it before changing piece rules.");
                }
            }
            for (int i = 0; i < walls.Length; i++)
            {
                var saved = walls[i] ?? throw new ArgumentException("Null saved construction.");
                // Version 1 pieces are all the given wall; later versions resolve each piece by
                // its definition ID in the catalog.
                var definition = version == 1 ? wall : ConstructionCatalog.Resolve(catalog, saved.definitionId);
                // Version 1 walls must sit at y 0 with no definition ID and no open door, and an
                // open door is allowed only on a Doorway.
                if (version == 1 && (saved.y != 0 || saved.doorOpen || !string.IsNullOrEmpty(saved.definitionId)) ||
                    saved.doorOpen && definition.Kind != BuildPieceKind.Doorway)
                {
                    throw new ArgumentException("Invalid saved construction type or door state.");
                }
                // Each built piece holds its cost in planks.
                mass += (long)definition.Cost * planks.UnitMassGrams;
            }
            // The rebuilt site is discarded; this call makes any exception from rebuilding fail
            // validation.
            RestoreSite(wall, planks, catalog);
            mass += demolishedMassGrams;

            if (mass != expectedNodeIds.Length * 3L * raw.UnitMassGrams)
            {
                throw new ArgumentException("Saved economy does not conserve material mass.");
            }
        }

        /// <summary>
        /// Builds parallel arrays of ID, pose and definition, one entry per saved piece, with y
        /// passed last to BuildPose; version 1 passes no history.
        /// </summary>
        public ConstructionSite RestoreSite(BuildPieceDefinition wall, ResourceDefinition planks,
            BuildPieceDefinition[] authoredCatalog = null)
        {
            var catalog = authoredCatalog ?? Catalog(wall, planks);
            string[] ids = new string[walls.Length];
            var poses = new BuildPose[walls.Length];
            var definitions = new BuildPieceDefinition[walls.Length];
            for (int i = 0; i < walls.Length; i++)
            {
                var saved = walls[i] ?? throw new ArgumentException("Null saved construction.");
                ids[i] = saved.id;
                poses[i] = new BuildPose(saved.x, saved.z, saved.rotation, saved.y);
                definitions[i] = version == 1 ? wall : ConstructionCatalog.Resolve(catalog, saved.definitionId);
            }
            return ConstructionSite.Restore("local.player", 5, 5, definitions, ids, poses,
                version == 1 ? null : constructionHistory, demolishedMassGrams, catalog);
        }


        /// <summary>
        /// Turns each version 1 wall into a Place command whose command and target IDs are the
        /// wall's own ID, and stamps the wall definition ID on each wall. It then sets the version
        /// to 2; other versions are left unchanged.
        /// </summary>
        public void UpgradeFromVersion1(BuildPieceDefinition wall)
        {
            if (version != 1) return;
            constructionHistory = new ConstructionCommand[walls.Length];
            for (int i = 0; i < walls.Length; i++)
            {
                walls[i].definitionId = wall.Id;
                constructionHistory[i] = new ConstructionCommand
                {
                    commandId = walls[i].id, targetId = walls[i].id, definitionId = wall.Id,
                    action = ConstructionAction.Place, x = walls[i].x, z = walls[i].z, rotation = walls[i].rotation
                };
            }
            version = 2;
        }

        /// <summary>
        /// Runs the version 1 upgrade first, so one call brings version 1 or 2 to version 3;
        /// version 3 is left unchanged.
        /// </summary>
        public void UpgradeForCart(BuildPieceDefinition wall)
        {
            UpgradeFromVersion1(wall);
            if (version != 2) return;
            cart = new SavedCart();
            // A squared distance under 4 means the player stands within 2 units of the default
            // spot, so the cart moves to the mirrored x.
            if (Math.Pow(playerX - cart.x, 2) + Math.Pow(playerZ - cart.z, 2) < 4) cart.x = -3.75f;
            version = 3;
        }

        /// <summary>
        /// Versions before 3 get an empty cart for raw and planks. Otherwise each lot must name raw
        /// or planks and fit one stack, and the lot count is capped at SlotCapacity; hands count as
        /// free when absent or empty.
        /// </summary>
        public CartState RestoreCart(ResourceDefinition raw, ResourceDefinition planks)
        {
            if (version < 3) return new CartState("local.player", new[] { raw, planks });
            if (cart == null || cart.lots == null || cart.lots.Length > CartState.SlotCapacity) throw new ArgumentException("Missing saved cargo.");
            var lots = new ResourceStack[cart.lots.Length];
            for (int i = 0; i < lots.Length; i++)
            {
                var saved = cart.lots[i] ?? throw new ArgumentException("Null cargo lot.");
                var resource = saved.resourceId == raw.Id ? raw : saved.resourceId == planks.Id ? planks : null;
                if (resource == null) throw new ArgumentException("Unknown cargo resource.");
                lots[i] = new ResourceStack(resource, saved.quantity);
            }
            return CartState.Restore("local.player", new[] { raw, planks }, lots, cart.hitched,
                hands == null || hands.quantity == 0);
        }

        /// <summary>
        /// Returns the built-in catalog with its first entry replaced by the given wall definition.
        /// </summary>
        private static BuildPieceDefinition[] Catalog(BuildPieceDefinition wall, ResourceDefinition planks)
        {
            var catalog = ConstructionCatalog.Create(planks);
            catalog[0] = wall;
            return catalog;
        }

        /// <summary>
        /// A pile needs a positive quantity, a finite position within 48 on x and z and -1 to 20 on
        /// y, a raw or planks ID, and at most one stack; the method returns the pile's grams.
        /// </summary>
        private static long ValidatePile(SavedPile pile, ResourceDefinition raw, ResourceDefinition planks)
        {
            if (pile == null || pile.quantity <= 0 || !Finite(pile.x) || !Finite(pile.y) || !Finite(pile.z) ||
                Math.Abs(pile.x) > 48f || Math.Abs(pile.z) > 48f || pile.y < -1f || pile.y > 20f)
            {
                throw new ArgumentException("Invalid saved resource pile.");
            }
            var resource = pile.resourceId == raw.Id ? raw : pile.resourceId == planks.Id ? planks : null;
            if (resource == null || pile.quantity > resource.MaxStackSize)
            {
                throw new ArgumentException("Unknown saved resource or quantity.");
            }
            return (long)pile.quantity * resource.UnitMassGrams;
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
