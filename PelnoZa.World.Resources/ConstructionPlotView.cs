/*
 * Keeps a building site on a plot and turns its plot-local poses into scene objects and physics
 * checks. Configure must run first, because every other member reads the catalog, site, storage
 * and material it sets. Candidate snaps and stacks a cursor pose against the site's records,
 * GeometryClear tests that pose against the scene, and CreatePiece builds the object. Parts gives
 * each kind's boxes and feeds the colliders, the fallback cubes and the clearance test, so
 * changing it changes all three.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PelnoZa.Simulation;
using UnityEngine;

namespace PelnoZa.World.Resources
{
    public sealed class ConstructionPlotView : MonoBehaviour
    {
        /// <summary>
        /// Snap step for Candidate in plot-local units: a cursor x of 3.0 gives round(2.4) × 1.25 =
        /// 2.5.
        /// </summary>
        public const float GridSize = 1.25f;

        public ConstructionSite State { get; private set; }
        public LocalStorageView Storage { get; private set; }
        public BuildPieceDefinition[] Catalog { get; private set; }
        /// <summary>
        /// The first catalog entry is the default piece for CreateWall and the two-argument
        /// GeometryClear.
        /// </summary>
        public BuildPieceDefinition Wall => Catalog![0];
        public Material WallMaterial { get; private set; } = null!;

        /// <summary>
        /// Finds the definition's index in Catalog by Id and reads the authored piece at that same
        /// index, so both catalogs must keep the same order.
        /// </summary>
        public string DisplayName(BuildPieceDefinition definition)
        {
            var catalogIndex = Array.FindIndex(Catalog!, item => item.Id == definition.Id);
            return AuthoredCatalog.Piece(catalogIndex).DisplayName;
        }

        public ConstructionCatalogAsset AuthoredCatalog { get; private set; } = null!;

        /// <summary>
        /// Replaces any earlier site with a new, empty ConstructionSite, so a saved site goes back
        /// through RestoreState afterwards. A null catalog throws before any field changes.
        /// </summary>
        public void Configure(string ownerId, LocalStorageView storage, Material material, ConstructionCatalogAsset catalog)
        {
            if (catalog == null) throw new ArgumentNullException(nameof(catalog));
            var definitions = catalog.CreateDefinitions(storage.State.Resource);
            State = new ConstructionSite(ownerId, 5, 5);
            Storage = storage;
            WallMaterial = material;
            AuthoredCatalog = catalog;
            Catalog = definitions;
        }
        public Vector3 WorldPosition(BuildPose pose) => transform.TransformPoint(new Vector3((float)pose.X, (float)pose.Y, (float)pose.Z));
        public Quaternion WorldRotation(BuildPose pose) => transform.rotation * Quaternion.Euler(0f, pose.QuarterTurns * 90f, 0f);

        public ConstructionIdentity? FindView(string id) => GetComponentsInChildren<ConstructionIdentity>().FirstOrDefault(identity => identity.Id == id);

        /// <summary>
        /// Allowed only when the storage is available, the actor is within 6 units of it and the
        /// pose within 7, both measured flat. The line from one unit above the actor to the
        /// interaction point must be open or end on the storage itself.
        /// </summary>
        public bool CanUseStorage(Transform actor, BuildPose pose)
        {
            if (!Storage.IsAvailable) return false;
            if (Vector3.ProjectOnPlane(actor.position - Storage.transform.position, Vector3.up).magnitude > 6f) return false;
            if (Vector3.ProjectOnPlane(WorldPosition(pose) - Storage.transform.position, Vector3.up).magnitude > 7f) return false;
            return !Physics.Linecast(actor.position + Vector3.up, Storage.InteractionPosition, out var hit, 1, QueryTriggerInteraction.Ignore)
                   || hit.transform.IsChildOf(Storage.transform);
        }

        public bool GeometryClear(BuildPose pose, Transform actor) => GeometryClear(Wall, pose, actor);

        /// <summary>
        /// Fails if any collider outside ignored blocks the sight line, overlaps a part, or, for
        /// ground-level poses, is missing under the base. Passing a piece as ignored lets it be
        /// moved without colliding with itself.
        /// </summary>
        public bool GeometryClear(BuildPieceDefinition definition, BuildPose pose, Transform actor, Transform? ignored = null)
        {
            var actorHead = actor.position + Vector3.up;
            // Aims at the base raised by half the height, capped at 1: a 2.5-high wall is aimed at
            // 1.0 and a 0.12 slab at 0.06.
            var structureCenter = WorldPosition(pose) + Vector3.up * Mathf.Min(1f, (float)definition.Height * 0.5f);
            var vector = structureCenter - actorHead;
            foreach (var hit in Physics.RaycastAll(actorHead, vector.normalized, vector.magnitude, 1, QueryTriggerInteraction.Ignore))
                if (ignored == null || !hit.transform.IsChildOf(ignored)) return false;
            foreach (var part in GeometryParts(definition))
            {
                // Half extents shrink by 0.01, with a floor of 0.005, so pieces that only touch
                // face to face do not count as overlapping.
                var extents = Vector3.Max(Vector3.one * .005f, part.size * .5f - Vector3.one * .01f);
                foreach (var collider in Physics.OverlapBox(WorldPosition(pose) + WorldRotation(pose) * part.center, extents, WorldRotation(pose), 5, QueryTriggerInteraction.Ignore))
                    if (ignored == null || !collider.transform.IsChildOf(ignored)) return false;
            }
            // Raised poses rest on other pieces, so only ground-level poses are probed for ground.
            if (pose.Y > .001) return true;
            foreach (var x in new[] { -(float)definition.Width * .48f, 0f, (float)definition.Width * .48f })
            {
                // Probes at the centre and at 48% of the width to each side, along the rotated x
                // axis. Each starts 0.2 above the base and reaches 0.4 down.
                var hit = Physics.RaycastAll(WorldPosition(pose) + WorldRotation(pose) * new Vector3(x, 0, 0) + Vector3.up * .2f, Vector3.down, .4f, 1, QueryTriggerInteraction.Ignore)
                    .Where(hit => ignored == null || !hit.transform.IsChildOf(ignored)).OrderBy(hit => hit.distance).FirstOrDefault();
                // Ground under each probe must be nearly level (normal y at least 0.98), not a
                // resource or built piece, and within 0.08 of the base height.
                if (hit.collider == null || hit.normal.y < .98f || hit.collider.GetComponentInParent<ResourceTarget>() != null || hit.collider.GetComponentInParent<ConstructionIdentity>() != null || Mathf.Abs(hit.point.y - WorldPosition(pose).y) > .08f) return false;
            }
            return true;
        }

        /// <summary>
        /// Snaps the cursor to the grid, can pull a wall-type piece onto a nearby wall-type
        /// record's end, then lifts it onto the tallest support it overlaps. The record with
        /// ignoredId is skipped.
        /// </summary>
        public BuildPose Candidate(BuildPieceDefinition definition, Vector3 local, int rotation, bool snap, bool anchors, string ignoredId)
        {
            var x = snap ? Mathf.Round(local.x / GridSize) * GridSize : local.x;
            var z = snap ? Mathf.Round(local.z / GridSize) * GridSize : local.z;
            double bestHeight = 0;
            if (anchors && definition.Kind <= BuildPieceKind.Window)
            {
                // This is a squared distance, so anchoring reaches 0.5 units, and the nearest end
                // wins along with its support's height.
                var best = .25f;
                foreach (var supportRecord in State!.Records)
                {
                    if (supportRecord.Id == ignoredId || supportRecord.Definition.Kind > BuildPieceKind.Window) continue;
                    var directionAlong = Quaternion.Euler(0, supportRecord.Pose.QuarterTurns * 90f, 0) * Vector3.right;
                    foreach (var endSign in new[] { -1f, 1f })
                    {
                        var directionAcross = Quaternion.Euler(0, rotation * 90f, 0) * Vector3.right;
                        var supportEnd = new Vector3((float)supportRecord.Pose.X, 0, (float)supportRecord.Pose.Z) + directionAlong * endSign * (float)supportRecord.Definition.Width * .5f;
                        // A piece turned across the support has its joint pushed out by half its
                        // depth, so it meets the end rather than crossing it.
                        if (Mathf.Abs(Vector3.Dot(directionAlong, directionAcross)) < .5f) supportEnd += directionAlong * endSign * (float)definition.Depth * .5f;
                        foreach (var sideSign in new[] { -1f, 1f })
                        {
                            // Offsets half the new width along the piece's own axis. For a
                            // 2.5-wide wall at the origin, its right end at 1.25 gives centres 0
                            // and 2.5, and the nearer one to the cursor wins.
                            var end = supportEnd + directionAcross * sideSign * (float)definition.Width * .5f;
                            var distance = new Vector2(end.x - local.x, end.z - local.z).sqrMagnitude;
                            if (distance < best) { best = distance; x = end.x; z = end.z; bestHeight = supportRecord.Pose.Y; }
                        }
                    }
                }
            }
            foreach (var support in State!.Records)
            {
                if (support.Id == ignoredId) continue;
                var supportSpanX = (float)(support.Pose.QuarterTurns % 2 == 0 ? support.Definition.Width : support.Definition.Depth) * .5f;
                var supportSpanZ = (float)(support.Pose.QuarterTurns % 2 == 0 ? support.Definition.Depth : support.Definition.Width) * .5f;
                var pieceSpanX = (float)(rotation % 2 == 0 ? definition.Width : definition.Depth) * .5f;
                var pieceSpanZ = (float)(rotation % 2 == 0 ? definition.Depth : definition.Width) * .5f;
                // Odd quarter turns swap width and depth. Supports whose footprint misses the
                // piece on either axis are skipped, but touching edges still count.
                if (Mathf.Abs(x - (float)support.Pose.X) > supportSpanX + pieceSpanX || Mathf.Abs(z - (float)support.Pose.Z) > supportSpanZ + pieceSpanZ) continue;
                // Wall-type pieces and roofs sit on floors; a flat roof also rests on wall-type pieces. The
                // highest support top wins.
                var stackable = ((definition.Kind <= BuildPieceKind.Window || definition.Kind == BuildPieceKind.Roof) && support.Definition.Kind == BuildPieceKind.Floor) ||
                                (definition.Kind == BuildPieceKind.Roof && support.Definition.Kind <= BuildPieceKind.Window);
                if (stackable) bestHeight = Math.Max(bestHeight, support.Pose.Y + support.Definition.Height);
            }
            return new BuildPose(x, z, rotation, bestHeight);
        }

        public GameObject CreateWall(BuildPose pose) => CreatePiece(Wall, pose);

        /// <summary>
        /// Returns the piece as an inactive child placed at the pose.
        /// </summary>
        public GameObject CreatePiece(BuildPieceDefinition definition, BuildPose pose)
        {
            var structure = new GameObject(definition.Id);
            structure.SetActive(false);
            structure.AddComponent<ConstructionIdentity>();
            structure.transform.SetParent(transform, true);
            structure.transform.SetPositionAndRotation(WorldPosition(pose), WorldRotation(pose));
            // With an authored prefab the piece gets that visual plus one BoxCollider per part.
            // Without one, each part becomes a cube in WallMaterial.
            var catalogIndex = Array.FindIndex(Catalog!, item => item.Id == definition.Id);
            var prefab = catalogIndex < 0 ? null : AuthoredCatalog.Piece(catalogIndex).Appearance;
            if (prefab != null)
            {
                Instantiate(prefab, structure.transform);
                foreach (var part in Parts(definition))
                {
                    var collider = structure.AddComponent<BoxCollider>();
                    collider.center = part.center;
                    collider.size = part.size;
                }
            }
            else
                foreach (var part in Parts(definition)) CreateBox(structure.transform, part.center, part.size);
            // The hinge sits at (-0.2w, 0, -0.3d), so the panel lands centred in the opening at
            // (0, 0.4h, -0.3d). That is the same box GeometryParts adds.
            if (definition.Kind == BuildPieceKind.Doorway)
            {
                var hinge = new GameObject("Charnière").transform;
                hinge.SetParent(structure.transform, false);
                var width = (float)definition.Width;
                var height = (float)definition.Height;
                var depth = (float)definition.Depth;
                hinge.localPosition = new Vector3(-width * .2f, 0, -depth * .3f);
                var panel = CreateBox(hinge, new Vector3(width * .2f, height * .4f, 0), new Vector3(width * .4f, height * .8f, depth * .4f));
                structure.AddComponent<ConstructionDoor>().Configure(hinge, panel.transform);
            }
            return structure;
        }

        private GameObject CreateBox(Transform parent, Vector3 center, Vector3 size)
        {
            var box = GameObject.CreatePrimitive(PrimitiveType.Cube);
            box.transform.SetParent(parent, false);
            box.transform.localPosition = center;
            box.transform.localScale = size;
            box.GetComponent<Renderer>().sharedMaterial = WallMaterial;
            return box;
        }

        private readonly struct Part
        {
            public Part(Vector3 c, Vector3 s) { center = c; size = s; }
            public readonly Vector3 center;
            public readonly Vector3 size;
        }

        /// <summary>
        /// Adds the door panel for doorways, so GeometryClear checks the door's space even though
        /// Parts leaves the opening empty.
        /// </summary>
        private static IEnumerable<Part> GeometryParts(BuildPieceDefinition definition)
        {
            foreach (var part in Parts(definition)) yield return part;
            if (definition.Kind == BuildPieceKind.Doorway) yield return new Part(new Vector3(0,(float)definition.Height*.4f,-(float)definition.Depth*.3f),new Vector3((float)definition.Width*.4f,(float)definition.Height*.8f,(float)definition.Depth*.4f));
        }
        /// <summary>
        /// A roof is a 0.12 slab topped at h on four posts. A window or doorway is two 0.28w jambs
        /// at ±0.36w around a 0.44w opening, with a lintel over the top 18% and, for windows, a
        /// sill up to 0.4h.
        /// </summary>
        private static IEnumerable<Part> Parts(BuildPieceDefinition definition)
        {
            float w=(float)definition.Width,h=(float)definition.Height,d=(float)definition.Depth;
            if(definition.Kind==BuildPieceKind.Roof){
                yield return new Part(new Vector3(0,h-.06f,0),new Vector3(w,.12f,d));
                foreach(var x in new[]{-w*.4f,w*.4f})foreach(var z in new[]{-d*.35f,d*.35f})yield return new Part(new Vector3(x,(h-.12f)*.5f,z),new Vector3(.12f,h-.12f,.12f));
            }else if(definition.Kind is BuildPieceKind.Window or BuildPieceKind.Doorway){
                yield return new Part(new Vector3(-w*.36f,h*.5f,0),new Vector3(w*.28f,h,d));
                yield return new Part(new Vector3(w*.36f,h*.5f,0),new Vector3(w*.28f,h,d));
                yield return new Part(new Vector3(0,h*.91f,0),new Vector3(w*.44f,h*.18f,d));
                if(definition.Kind==BuildPieceKind.Window)yield return new Part(new Vector3(0,h*.2f,0),new Vector3(w*.44f,h*.4f,d));
            }else yield return new Part(new Vector3(0,h*.5f,0),new Vector3(w,h,d));
        }
        /// <summary>
        /// Swaps in the site wholesale, so it belongs after Configure.
        /// </summary>
        public void RestoreState(ConstructionSite restored) { State = restored; }
    }
}
