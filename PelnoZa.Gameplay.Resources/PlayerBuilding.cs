/*
 * Runs the player's build mode each frame: it reads build commands, proposes a pose three units
 * ahead of the player, shows it as a tinted ghost copy of the piece, and on confirm places, moves
 * or removes pieces through the plot's construction state. Configure must be called first, since
 * Update does nothing while plot or commands is null. Placing, moving and removing each run an
 * evaluation of reach, ownership and geometry before the state's matching Try call. Scene objects
 * change only after that call succeeds. While build mode is on, other resource interactions are
 * suppressed.
 */
using System;
using PelnoZa.Core;
using PelnoZa.Simulation;
using PelnoZa.World.Resources;
using UnityEngine;

namespace PelnoZa.Gameplay.Resources
{
    /// <summary>
    /// Order -30 makes this Update run before scripts left at the default order of 0.
    /// </summary>
    [DefaultExecutionOrder(-30)]
    public sealed class PlayerBuilding : MonoBehaviour
    {
        private PlayerCommandSource commands;
        private PlayerResourceInteraction interaction;
        private ConstructionPlotView plot;
        private GameObject ghost;
        private Material ghostMaterial;
        /// <summary>
        /// Kept in 0..3 by the modulo wherever it is advanced.
        /// </summary>
        private int quarterTurns;
        private int selectedIndex;
        private bool snap = true;
        private bool anchors = true;
        /// <summary>
        /// When non-null, the preview relocates this existing record instead of placing a new
        /// piece.
        /// </summary>
        private string movingId;
        /// <summary>
        /// Last candidate computed in Update; ConfirmPreview reuses it rather than computing a
        /// fresh one.
        /// </summary>
        private BuildPose pose;

        public bool IsBuilding { get; private set; }
        public string Feedback { get; private set; } = "B — Construire (3 planches par pièce)";
        public BuildResult PreviewResult { get; private set; }
        public BuildPieceDefinition SelectedDefinition => plot.Catalog[selectedIndex];

        public void Configure(PlayerCommandSource source, PlayerResourceInteraction resources, ConstructionPlotView site)
        {
            commands = source;
            interaction = resources;
            plot = site;
        }

        public void SelectPiece(int index)
        {
            // Changing the piece also leaves move mode and drops the ghost, so the next Update
            // rebuilds the ghost with the new piece's shape.
            if (index < 0 || index >= plot.Catalog.Length) throw new ArgumentOutOfRangeException(nameof(index));
            selectedIndex = index;
            movingId = null;
            ClearGhost();
        }

        public bool ToggleBuildMode()
        {
            // Both entering and leaving build mode are refused while carrying or towing.
            if (interaction.State.IsCarrying || interaction.IsTowing)
            {
                Feedback = "Libère tes mains et dételle le chariot avant de construire";
                return false;
            }
            if (IsBuilding) StopBuilding();
            else { IsBuilding = true; interaction.InteractionsSuppressed = true; }
            return true;
        }

        public void RotatePreview() => quarterTurns = (quarterTurns + 1) % 4;
        public void ToggleGrid() => snap = !snap;
        public void ToggleAnchors() => anchors = !anchors;

        public BuildResult ConfirmPreview()
        {
            // Outside build mode a confirm is reported as OutOfReach.
            if (!IsBuilding) return BuildResult.OutOfReach;
            bool moving = movingId != null;
            BuildResult result = moving ? TryMove(movingId, pose) : TryBuild(pose);
            // A failed move keeps movingId and the ghost so the player can adjust and retry.
            if (moving && result == BuildResult.Success) { movingId = null; ClearGhost(); }
            Feedback = result == BuildResult.Success ? (moving ? "Pièce déplacée" : "Pièce construite") : Explain(result);
            return result;
        }

        private void Update()
        {
            if (plot == null || commands == null) return;
            // The frame ends if the toggle was refused or it just switched building off; if it
            // just switched on, the preview runs in this same frame.
            if (commands.BuildTogglePressed && (!ToggleBuildMode() || !IsBuilding)) return;
            if (!IsBuilding) return;
            if (commands.BuildCancelPressed) { StopBuilding(); return; }
            // Wraps around, e.g. with 6 catalog entries index 5 goes to 0.
            if (commands.BuildNextPressed) SelectPiece((selectedIndex + 1) % plot.Catalog.Length);
            if (commands.BuildRotatePressed) quarterTurns = (quarterTurns + 1) % 4;
            if (commands.BuildSnapPressed) snap = !snap;
            if (commands.BuildAnchorsPressed) anchors = !anchors;
            if (commands.BuildMovePressed)
            {
                ConstructionIdentity target = FindTarget();
                if (target != null)
                {
                    ConstructionRecord record = plot.State.Find(target.Id);
                    // Selection and rotation are switched to the target's own definition and
                    // current quarter turns, so the ghost starts matching the piece.
                    selectedIndex = Array.FindIndex(plot.Catalog, definition => definition.Id == record.Definition.Id);
                    movingId = record.Id;
                    quarterTurns = record.Pose.QuarterTurns;
                    ClearGhost();
                }
            }
            if (commands.BuildRemovePressed)
            {
                ConstructionIdentity target = FindTarget();
                if (target != null) TryRemove(target.Id);
                // Move mode and the ghost are cleared and the preview skipped this frame even when
                // no target was found.
                movingId = null; ClearGhost();
                return;
            }

            // The point three units in front of the player is converted into plot-local space for
            // Candidate.
            Vector3 local = plot.transform.InverseTransformPoint(transform.position + transform.forward * 3f);
            pose = plot.Candidate(SelectedDefinition, local, quarterTurns, snap, anchors, movingId);
            // New pieces go through cost and storage checks; moves use EvaluateMove, which has no
            // material cost.
            PreviewResult = movingId == null ? Evaluate(pose) : EvaluateMove(movingId, pose);
            // Created lazily because several paths clear it when the selection or move target
            // changes.
            if (ghost == null) CreateGhost();
            ghost.transform.SetPositionAndRotation(plot.WorldPosition(pose), plot.WorldRotation(pose));
            // Green when the preview is valid, red for any failure.
            ghostMaterial.SetColor("_BaseColor", PreviewResult == BuildResult.Success ? new Color(0.3f, 0.85f, 0.5f) : new Color(0.9f, 0.25f, 0.2f));
            Feedback = plot.DisplayName(SelectedDefinition) + (movingId == null ? " : " + SelectedDefinition.Cost + " planches" : " — Déplacement sans coût") + " · coffre " + plot.Storage.State.Quantity + "/6 · " + Explain(PreviewResult) + "\nTab — Pièce · E — Confirmer · R — Tourner · G — " + (snap ? "Grille" : "Libre") + " · H — Ancrages " + (anchors ? "actifs" : "inactifs") + "\nT — Déplacer la pièce visée · Suppr — Démolir sans remboursement · Échap/B — Quitter";
            // Confirm runs after this frame's pose and preview were computed, so it acts on the
            // current candidate.
            if (commands.InteractPressed) ConfirmPreview();
        }

        private void CreateGhost()
        {
            ghost = plot.CreatePiece(SelectedDefinition, pose);
            ghost.name = "Aperçu de construction";
            // Colliders are disabled before Destroy, which is deferred to the end of the frame, so
            // the ghost never blocks physics or the player.
            foreach (Collider collision in ghost.GetComponentsInChildren<Collider>(true)) { collision.enabled = false; Destroy(collision); }
            // Without an identity the ghost cannot be picked by FindTarget.
            Destroy(ghost.GetComponent<ConstructionIdentity>());
            ConstructionDoor logic = ghost.GetComponent<ConstructionDoor>();
            if (logic != null) logic.enabled = false;
            // Layer 2 is Unity's built-in Ignore Raycast layer.
            foreach (Transform node in ghost.GetComponentsInChildren<Transform>(true)) node.gameObject.layer = 2;
            // A private copy is tinted so the shared wall material keeps its color; ClearGhost
            // destroys the copy.
            ghostMaterial = new Material(plot.WallMaterial);
            foreach (Renderer renderer in ghost.GetComponentsInChildren<Renderer>(true)) renderer.sharedMaterial = ghostMaterial;
            ghost.SetActive(true);
        }

        public BuildResult Evaluate(BuildPose candidate)
        {
            if (!candidate.IsValid) return BuildResult.InvalidPose;
            // The candidate must be within 5 units of the player and the plot storage must be
            // usable from here.
            if (interaction.State.IsCarrying || interaction.IsTowing || Vector3.Distance(transform.position, plot.WorldPosition(candidate)) > 5f || !plot.CanUseStorage(transform, candidate)) return BuildResult.OutOfReach;
            return plot.State.Preview(interaction.ActorId, SelectedDefinition, candidate, plot.Storage.State, plot.GeometryClear(SelectedDefinition, candidate, transform, null));
        }

        public BuildResult TryBuild(BuildPose candidate)
        {
            BuildResult result = Evaluate(candidate);
            if (result != BuildResult.Success) return result;
            GameObject instance = plot.CreatePiece(SelectedDefinition, candidate);
            // The scene object is created first and destroyed if TryPlace fails; each action gets
            // a fresh 32-digit hex GUID.
            result = plot.State.TryPlace(Guid.NewGuid().ToString("N"), interaction.ActorId, SelectedDefinition, candidate, plot.Storage.State, plot.GeometryClear(SelectedDefinition, candidate, transform, null), out ConstructionRecord placed);
            if (result != BuildResult.Success) { Destroy(instance); }
            else
            {
                instance.name = "Construction " + placed.Id;
                instance.GetComponent<ConstructionIdentity>().Configure(placed.Id);
                instance.SetActive(true);
                // Syncing lets physics queries in the same frame see the new or moved piece.
                Physics.SyncTransforms();
                interaction.ShowBuildGesture();
            }
            return result;
        }

        private bool CanModify(ConstructionIdentity view)
        {
            // Only the plot's owner can move or remove pieces, and only with free hands.
            if (view == null || interaction.State.IsCarrying || interaction.IsTowing || plot.State.OwnerId != interaction.ActorId) return false;
            ConstructionRecord record = plot.State.Find(view.Id);
            if (record == null) return false;
            // Aim point is raised by half the piece height, capped at 1: height 3 gives 1, height
            // 1 gives 0.5.
            Vector3 point = view.transform.position + Vector3.up * Mathf.Min(1f, (float)record.Definition.Height * 0.5f);
            if (Vector3.Distance(transform.position + Vector3.up, point) > 5f) return false;
            Vector3 facing = Vector3.ProjectOnPlane(point - transform.position, Vector3.up);
            // Targets more than 0.1 units away horizontally and behind the player are refused.
            if (facing.sqrMagnitude > 0.01f && Vector3.Dot(transform.forward, facing.normalized) < 0f) return false;
            // Sight line from one unit up to the aim point on the Default layer, ignoring
            // triggers; a hit on the target's own children still counts as clear.
            return !Physics.Linecast(transform.position + Vector3.up, point, out RaycastHit blocker, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore) || blocker.transform.IsChildOf(view.transform);
        }

        private ConstructionIdentity FindTarget()
        {
            ConstructionIdentity best = null; float bestScore = float.PositiveInfinity;
            foreach (ConstructionIdentity view in plot.GetComponentsInChildren<ConstructionIdentity>())
            {
                if (view.Id == null || !CanModify(view)) continue;
                Vector3 offset = Vector3.ProjectOnPlane(view.transform.position - transform.position, Vector3.up);
                // Squared horizontal distance plus a facing penalty of up to 30: a piece 2 units
                // straight ahead scores 4, one 1 unit directly to the side scores 16.
                float score = offset.sqrMagnitude + (1f - Vector3.Dot(transform.forward, offset.normalized)) * 15f;
                if (score < bestScore) { best = view; bestScore = score; }
            }
            return best;
        }

        public BuildResult EvaluateMove(string id, BuildPose candidate)
        {
            if (!candidate.IsValid) return BuildResult.InvalidPose;
            ConstructionIdentity view = plot.FindView(id);
            ConstructionRecord record = plot.State.Find(id);
            if (!CanModify(view) || record == null || Vector3.Distance(transform.position, plot.WorldPosition(candidate)) > 5f) return BuildResult.OutOfReach;
            // Passing the piece's own transform lets the geometry check ignore the piece being
            // moved.
            return plot.State.PreviewMove(interaction.ActorId, id, candidate, plot.GeometryClear(record.Definition, candidate, transform, view.transform));
        }

        public BuildResult TryMove(string id, BuildPose candidate)
        {
            BuildResult result = EvaluateMove(id, candidate);
            if (result != BuildResult.Success) return result;
            ConstructionIdentity view = plot.FindView(id);
            ConstructionRecord record = plot.State.Find(id);
            result = plot.State.TryMove(Guid.NewGuid().ToString("N"), interaction.ActorId, id, candidate, plot.GeometryClear(record.Definition, candidate, transform, view.transform));
            // The scene object is repositioned only after the state accepts the move.
            if (result == BuildResult.Success) { view.transform.SetPositionAndRotation(plot.WorldPosition(candidate), plot.WorldRotation(candidate)); Physics.SyncTransforms(); }
            return result;
        }

        public BuildResult TryRemove(string id)
        {
            ConstructionIdentity view = plot.FindView(id);
            if (!CanModify(view)) return BuildResult.OutOfReach;
            BuildResult result = plot.State.TryRemove(Guid.NewGuid().ToString("N"), interaction.ActorId, id);
            Feedback = result == BuildResult.Success ? "Pièce démolie sans remboursement" : Explain(result);
            // Deactivated before the deferred Destroy so it disappears at once; no planks are
            // returned.
            if (result == BuildResult.Success) { view.gameObject.SetActive(false); Destroy(view.gameObject); Physics.SyncTransforms(); }
            return result;
        }

        public void CancelPreview() => StopBuilding();

        /// <summary>
        /// Any kind not listed is labeled as a wall.
        /// </summary>
        private static string Name(BuildPieceKind kind) => kind switch { BuildPieceKind.Doorway => "Porte", BuildPieceKind.Window => "Fenêtre", BuildPieceKind.Floor => "Sol", BuildPieceKind.Roof => "Toit plat", BuildPieceKind.Table => "Table", _ => "Mur" };

        /// <summary>
        /// Results not listed, such as OutOfReach and InvalidPose, share the generic obstacle,
        /// reach or storage message.
        /// </summary>
        private static string Explain(BuildResult result) => result switch
        {
            BuildResult.Success => "Placement valide",
            BuildResult.InsufficientMaterials => "Planches insuffisantes dans le coffre local",
            BuildResult.OutsidePlot => "Hors parcelle",
            BuildResult.AccessDenied => "Parcelle privée",
            BuildResult.Overlap => "Emplacement occupé",
            BuildResult.SupportRequired => "Support absent ou pièce porteuse requise",
            _ => "Obstacle, portée ou coffre inaccessible"
        };

        private void ClearGhost()
        {
            // Deactivated first because Destroy only takes effect at the end of the frame.
            if (ghost != null) { ghost.SetActive(false); Destroy(ghost); ghost = null; }
            if (ghostMaterial != null) { Destroy(ghostMaterial); ghostMaterial = null; }
        }

        private void StopBuilding()
        {
            IsBuilding = false; movingId = null;
            // The null check covers OnDisable running before Configure.
            if (interaction != null) interaction.InteractionsSuppressed = false;
            ClearGhost();
        }

        /// <summary>
        /// Disabling the component leaves build mode, so interactions are no longer suppressed.
        /// </summary>
        private void OnDisable() => StopBuilding();
    }
}
