/*
 * Saves and restores the settlement's whole state as a JSON snapshot inside a checksummed envelope
 * in the persistent data folder. Update turns save and load presses into Save or Load and reports
 * any failure through Status. Capture gathers nodes, ground piles, the carried lot, construction
 * records, storage, station, player and cart into a SettlementSnapshot. Save validates it, wraps
 * it with a SHA-256 digest and writes it through a temporary file with a backup. Load picks the
 * newest file generation that exists, then reads that file or its backup. Apply builds every new
 * object inactive under a staging root before destroying the old ones, so a staging failure leaves
 * the current scene objects in place.
 */
using PelnoZa.Core;
using PelnoZa.Simulation;
using PelnoZa.World.Processing;
using PelnoZa.World.Resources;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;

namespace PelnoZa.Gameplay.Resources
{
    /// <summary>
    /// Expects a SettlementBootstrap on the same GameObject, which Apply fetches to hand over the
    /// new cart.
    /// </summary>
    public sealed class SettlementPersistence : MonoBehaviour
    {
        /// <summary>
        /// The payload holds the snapshot JSON and sha256 holds its digest, so Read can reject
        /// truncated or edited files before parsing the snapshot.
        /// </summary>
        [Serializable]
        private sealed class Envelope
        {
            public string payload;
            public string sha256;
            /// <summary>
            /// Read accepts only version 1 and treats any other value as a damaged file.
            /// </summary>
            public int version = 1;
        }

        private PlayerResourceInteraction player;
        private ConstructionPlotView plot;
        /// <summary>
        /// Configure takes this from the player's GameObject; while it is null, Update returns at
        /// once, so nothing happens until Configure has run.
        /// </summary>
        private PlayerCommandSource commands;
        /// <summary>
        /// Apply replaces this with the freshly built cart, so later captures and pose checks use
        /// the restored cart.
        /// </summary>
        private CartView cart;
        /// <summary>
        /// Shown to the player. Each successful save or load overwrites it, and Update overwrites
        /// it with the exception message on failure.
        /// </summary>
        private string status = "F5 — Sauvegarder · F9 — Charger";

        public string Status => status;
        /// <summary>
        /// The current file generation and the only one Save writes, with .tmp and .bak siblings
        /// beside it.
        /// </summary>
        public string SavePath => Path.Combine(
            Application.persistentDataPath, "PelnoZa", "settlement-v3.json");
        /// <summary>
        /// Older generations, which Load reads only when no current file or backup exists; Read and
        /// Apply upgrade their snapshots with UpgradeForCart.
        /// </summary>
        private string VersionTwoSavePath => Path.Combine(
            Application.persistentDataPath, "PelnoZa", "settlement-v2.json");
        private string LegacySavePath => Path.Combine(
            Application.persistentDataPath, "PelnoZa", "settlement-v1.json");

        public void Configure(
            PlayerResourceInteraction actor,
            ConstructionPlotView site,
            CartView cargoCart)
        {
            player = actor;
            plot = site;
            cart = cargoCart;
            commands = actor.GetComponent<PlayerCommandSource>();
        }

        /// <summary>
        /// Collects components of type T under every root of this object's scene, inactive ones
        /// included, so staged and disabled objects are found too.
        /// </summary>
        private T[] SceneObjects<T>() where T : Component
        {
            return gameObject.scene.GetRootGameObjects()
                .SelectMany(root => root.GetComponentsInChildren<T>(true))
                .ToArray();
        }

        private void Update()
        {
            // Save is tested first, so when both commands are pressed in one frame only the save
            // happens.
            if (commands == null)
            {
                return;
            }

            try
            {
                if (commands.SavePressed)
                {
                    Save();
                }
                else if (commands.LoadPressed)
                {
                    Load();
                }
            }
            catch (Exception exception)
            {
                // Any failure from Save or Load ends here, including a missing file. The message
                // goes to Status, the full exception goes to the log, and the game keeps running.
                status = "Sauvegarde : " + exception.Message;
                Debug.LogWarning(status + "\n" + exception);
            }
        }

        public SettlementSnapshot Capture()
        {
            // Single() throws unless the scene holds exactly one processing station.
            var station = SceneObjects<ProcessingStationView>().Single().State;
            ResourceStack carried = player.State.CarriedStack;

            // Ground piles skip inactive, carried and empty ones. Hands is null when nothing is
            // carried and otherwise sits at the player's position. doorOpen is false for pieces
            // without a ConstructionDoor. Cart lots are copied in index order from 0 to Count - 1.
            return new SettlementSnapshot
            {
                catalogSignature = ConstructionCatalog.Signature(plot.Catalog),
                nodes = SceneObjects<ResourceNodeView>()
                    .Select(node => new SavedNode
                    {
                        id = node.StableId,
                        remaining = node.Remaining
                    })
                    .ToArray(),
                ground = SceneObjects<WorldResourcePile>()
                    .Where(pile => pile.gameObject.activeInHierarchy &&
                        !pile.IsCarried &&
                        pile.Quantity > 0)
                    .Select(pile => SavePile(
                        pile.Resource.Id,
                        pile.Quantity,
                        pile.transform.position))
                    .ToArray(),
                hands = carried == null
                    ? null
                    : SavePile(
                        carried.Resource.Id,
                        carried.Quantity,
                        player.transform.position),
                walls = plot.State.Records.Select(record => new SavedConstruction
                {
                    id = record.Id,
                    definitionId = record.Definition.Id,
                    x = record.Pose.X,
                    y = record.Pose.Y,
                    z = record.Pose.Z,
                    rotation = record.Pose.QuarterTurns,
                    doorOpen = plot.FindView(record.Id).GetComponent<ConstructionDoor>()?.IsOpen ?? false
                }).ToArray(),
                constructionHistory = plot.State.CaptureHistory(),
                demolishedMassGrams = plot.State.DemolishedMassGrams,
                storedPlanks = plot.Storage.State.Quantity,
                stationInput = station.InputQuantity,
                stationOutput = station.OutputQuantity,
                stationReserved = station.ReservedInputQuantity,
                stationElapsed = station.ElapsedSeconds,
                playerX = player.transform.position.x,
                playerY = player.transform.position.y,
                playerZ = player.transform.position.z,
                playerYaw = player.transform.eulerAngles.y,
                cart = new SavedCart
                {
                    x = cart.Body.position.x,
                    y = cart.Body.position.y,
                    z = cart.Body.position.z,
                    yaw = cart.Body.rotation.eulerAngles.y,
                    hitched = cart.State.IsHitched,
                    lots = Enumerable.Range(0, cart.State.Count)
                        .Select(i => new SavedCartLot
                        {
                            resourceId = cart.State.GetLot(i).Resource.Id,
                            quantity = cart.State.GetLot(i).Quantity
                        }).ToArray()
                }
            };
        }

        /// <summary>
        /// Flattens a resource lot into the serializable pile record, with the position split into
        /// x, y and z.
        /// </summary>
        private static SavedPile SavePile(string resource, int quantity, Vector3 position)
        {
            return new SavedPile
            {
                resourceId = resource,
                quantity = quantity,
                x = position.x,
                y = position.y,
                z = position.z
            };
        }

        /// <summary>
        /// Checks a snapshot against the live scene: the station recipe's input and output, the
        /// recipe itself, the plot's Wall, the stable ids of every resource node and the
        /// construction catalog.
        /// </summary>
        private void Validate(SettlementSnapshot snapshot)
        {
            ProcessingStationView station = SceneObjects<ProcessingStationView>().Single();
            snapshot.Validate(
                station.State.Recipe.Input,
                station.State.Recipe.Output,
                station.State.Recipe,
                plot.Wall,
                SceneObjects<ResourceNodeView>()
                    .Select(node => node.StableId)
                    .ToArray(),
                plot.Catalog);
        }

        public void Save()
        {
            SettlementSnapshot snapshot = Capture();
            // Validation runs on the fresh capture, so an inconsistent state throws before
            // anything touches the disk.
            Validate(snapshot);
            string payload = JsonUtility.ToJson(snapshot);
            var envelope = new Envelope
            {
                payload = payload,
                sha256 = Digest(payload)
            };

            // The outer serialization stores the payload as an escaped string, and the digest
            // covers exactly that inner string.
            string json = JsonUtility.ToJson(envelope);
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(json);
            // 1048576 bytes is 1 MiB, the same limit Read enforces. A larger save throws here and
            // leaves the existing file untouched.
            if (bytes.Length > 1048576)
            {
                throw new InvalidDataException("Sauvegarde trop volumineuse — fichier précédent conservé");
            }

            Directory.CreateDirectory(Path.GetDirectoryName(SavePath));
            // The bytes go to a .tmp sibling first, so a crash during the write damages only that
            // file; Flush(true) asks the OS to push them to disk before the swap.
            string temporary = SavePath + ".tmp";
            using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }

            // File.Replace swaps the new file in and keeps the previous save as .bak, which Load
            // falls back to. On the first save there is nothing to replace, so the temporary file
            // is only renamed.
            if (File.Exists(SavePath))
            {
                File.Replace(temporary, SavePath, SavePath + ".bak");
            }
            else
            {
                File.Move(temporary, SavePath);
            }

            status = "Sauvegarde locale enregistrée · F9 pour charger";
        }

        /// <summary>
        /// Rejects a file over 1 MiB before reading it; a missing file makes FileInfo.Length throw
        /// FileNotFoundException.
        /// </summary>
        private SettlementSnapshot Read(string path)
        {
            var info = new FileInfo(path);
            if (info.Length > 1048576)
            {
                throw new InvalidDataException("Fichier trop volumineux");
            }

            Envelope envelope = JsonUtility.FromJson<Envelope>(File.ReadAllText(path));
            // The envelope is refused when it is missing, has another version, has no payload or
            // has a digest that doesn't match. The digest comparison is ordinal, so the stored
            // value must be the uppercase hex that Digest produces.
            if (envelope == null || envelope.version != 1 ||
                envelope.payload == null || Digest(envelope.payload) != envelope.sha256)
            {
                throw new InvalidDataException("Fichier incomplet ou altéré");
            }

            var snapshot = JsonUtility.FromJson<SettlementSnapshot>(envelope.payload);
            if (snapshot == null)
            {
                throw new InvalidDataException("État absent");
            }
            // The snapshot is validated as read, upgraded for older generations, then validated
            // again, so the upgraded form must also meet the scene's rules.
            Validate(snapshot);
            snapshot.UpgradeForCart(plot.Wall);
            Validate(snapshot);
            return snapshot;
        }

        public void Load()
        {
            SettlementSnapshot snapshot;
            bool usedBackup = false;
            // A generation counts as present when either its file or its .bak exists, so a lone
            // backup still selects it. The order is current, then version two, then legacy; when
            // none exists, SavePath is tried and its error reaches Update.
            bool currentExists = File.Exists(SavePath) || File.Exists(SavePath + ".bak");
            bool versionTwoExists = File.Exists(VersionTwoSavePath) || File.Exists(VersionTwoSavePath + ".bak");
            bool legacyExists = File.Exists(LegacySavePath) || File.Exists(LegacySavePath + ".bak");
            string readPath = currentExists
                ? SavePath
                : versionTwoExists
                    ? VersionTwoSavePath
                    : legacyExists
                        ? LegacySavePath
                        : SavePath;
            try
            {
                snapshot = Read(readPath);
            }
            // InvalidDataException, Read's refusal of a damaged file, is not an IOException.
            catch (Exception exception) when (exception is IOException || exception is InvalidDataException || exception is ArgumentException)
            {
                // Without a backup the original error is rethrown. With one, a failure while
                // reading the backup is not caught here and propagates instead.
                if (!File.Exists(readPath + ".bak"))
                {
                    throw;
                }

                snapshot = Read(readPath + ".bak");
                usedBackup = true;
            }

            // Apply runs only once a snapshot was read and validated, from the main file or its
            // backup.
            Apply(snapshot);
            status = usedBackup
                ? "Copie de secours restaurée"
                : "Sauvegarde restaurée · ressources et travaux conservés";
        }

        /// <summary>
        /// Repeats validation and upgrade itself, then builds the restored station and site as
        /// plain state objects before it touches any scene object.
        /// </summary>
        public void Apply(SettlementSnapshot snapshot)
        {
            Validate(snapshot);
            snapshot.UpgradeForCart(plot.Wall);
            Validate(snapshot);
            ProcessingStationView station = SceneObjects<ProcessingStationView>().Single();
            // The live station's recipe is reused; the saved counters and elapsed time come from
            // the snapshot.
            ProcessingStation restoredStation = ProcessingStation.Restore(
                station.State.Recipe,
                12000L,
                6000L,
                snapshot.stationInput,
                snapshot.stationOutput,
                snapshot.stationReserved,
                snapshot.stationElapsed);
            ConstructionSite restoredSite = snapshot.RestoreSite(
                plot.Wall,
                plot.Storage.State.Resource,
                plot.Catalog);

            // New objects are built under this inactive root, so staged piles, pieces and the cart
            // neither render nor collide until the swap. The same name marks roots left under the
            // plot by earlier restorations.
            var staged = new GameObject("Restauration en préparation");
            staged.SetActive(false);
            WorldResourcePile handsPile = null;
            CartView candidate = null;
            try
            {
                foreach (SavedPile saved in snapshot.ground)
                {
                    StagePile(saved, staged.transform, station);
                }
                // Missing or empty hands create no pile, so handsPile stays null and the player
                // ends up carrying nothing.
                if (snapshot.hands != null && snapshot.hands.quantity > 0)
                {
                    handsPile = StagePile(snapshot.hands, staged.transform, station);
                }

                foreach (ConstructionRecord record in restoredSite.Records)
                {
                    // Each piece keeps its world pose under the staging root and is tagged with
                    // its record id. Its door state is looked up by that id, and Single throws
                    // when the snapshot has no wall entry with that id or has several.
                    GameObject piece = plot.CreatePiece(record.Definition, record.Pose);
                    piece.transform.SetParent(staged.transform, true);
                    piece.name = "Construction " + record.Id;
                    piece.GetComponent<ConstructionIdentity>().Configure(record.Id);
                    var candidateDoor = piece.GetComponent<ConstructionDoor>();
                    if (candidateDoor != null)
                    {
                        candidateDoor.RestoreOpen(snapshot.walls.Single(saved => saved.id == record.Id).doorOpen);
                    }
                    piece.SetActive(true);
                }
                // The new cart uses the station's pile prefabs and the current cart's appearance.
                // It is then given the saved lots, position and yaw, and the player transform.
                candidate = CartView.Create(
                    staged.transform,
                    station.InputPilePrefab,
                    station.OutputPilePrefab,
                    plot.WallMaterial,
                    new Vector3(snapshot.cart.x, snapshot.cart.y, snapshot.cart.z),
                    cart.Appearance);
                candidate.RestoreState(
                    snapshot.RestoreCart(
                        station.State.Recipe.Input,
                        station.State.Recipe.Output),
                    new Vector3(snapshot.cart.x, snapshot.cart.y, snapshot.cart.z),
                    snapshot.cart.yaw,
                    player.transform);
                candidate.gameObject.SetActive(true);
                // The pose check runs while the old objects still exist. It throws if the saved
                // cart spot is blocked or overlaps the saved player position.
                ValidateCartPose(candidate, staged.transform, handsPile, snapshot);
            }
            catch
            {
                // A staging failure destroys the staging root with every new object and rethrows,
                // leaving the old scene objects untouched.
                Destroy(staged);
                throw;
            }

            // From here the old scene is torn down. Each object is deactivated before Destroy so
            // it stops rendering and colliding at once, since Destroy completes only at the end of
            // the frame.
            player.GetComponent<PlayerBuilding>().CancelPreview();
            cart.gameObject.SetActive(false);
            Destroy(cart.gameObject);
            var controller = player.GetComponent<CharacterController>();
            // Piles and construction pieces outside the staging root are the old ones; staged ones
            // are kept.
            foreach (WorldResourcePile pile in SceneObjects<WorldResourcePile>())
            {
                if (!pile.transform.IsChildOf(staged.transform))
                {
                    pile.gameObject.SetActive(false);
                    Destroy(pile.gameObject);
                }
            }
            foreach (ConstructionIdentity oldPiece in SceneObjects<ConstructionIdentity>())
            {
                if (!oldPiece.transform.IsChildOf(staged.transform))
                {
                    oldPiece.gameObject.SetActive(false);
                    Destroy(oldPiece.gameObject);
                }
            }
            // Removes staging roots that earlier restorations left under the plot. The current
            // root is not parented to the plot yet, so it survives this loop.
            foreach (Transform child in plot.transform)
            {
                if (child.name == "Restauration en préparation")
                {
                    child.gameObject.SetActive(false);
                    Destroy(child.gameObject);
                }
            }

            // Each live node takes its remaining amount from the saved node with the same stable
            // id.
            foreach (ResourceNodeView node in SceneObjects<ResourceNodeView>())
            {
                node.RestoreRemaining(snapshot.nodes.Single(saved => saved.id == node.StableId).remaining);
            }
            plot.Storage.RestoreQuantity(snapshot.storedPlanks);
            plot.RestoreState(restoredSite);
            station.Restore(restoredStation);

            // The CharacterController is disabled around the teleport so it does not override the
            // directly set transform; yaw is the only rotation restored.
            controller.enabled = false;
            player.transform.SetPositionAndRotation(
                new Vector3(snapshot.playerX, snapshot.playerY, snapshot.playerZ),
                Quaternion.Euler(0f, snapshot.playerYaw, 0f));
            controller.enabled = true;
            // Moving the staging root under the plot and activating it makes all new piles, pieces
            // and the cart appear together.
            staged.transform.SetParent(plot.transform, true);
            staged.SetActive(true);

            // The player, the bootstrap and the towing link are pointed at the new cart and
            // carried pile. SyncTransforms pushes the moved transforms to physics before the next
            // query.
            player.RestoreCarry(handsPile);
            cart = candidate;
            GetComponent<SettlementBootstrap>().RestoreCartReference(cart);
            player.RestoreTowedCart(cart);
            Physics.SyncTransforms();
        }

        /// <summary>
        /// Rejects a cart pose that would start inside scene geometry or inside the player. It
        /// skips disabled and trigger colliders, anything under the new or old cart, the player or
        /// the carried pile, inactive colliders outside staging, and the old piles and pieces that
        /// Apply is about to destroy.
        /// </summary>
        private void ValidateCartPose(
            CartView candidate,
            Transform staged,
            WorldResourcePile carried,
            SettlementSnapshot snapshot)
        {
            // The cargo box comes from the current cart but is tested at the candidate's position
            // and rotation.
            var cargoBox = cart.GetComponent<BoxCollider>();
            Vector3 position = candidate.transform.position;
            Quaternion rotation = candidate.transform.rotation;
            foreach (Collider obstacle in SceneObjects<Collider>())
            {
                if (!obstacle.enabled ||
                    obstacle.isTrigger ||
                    obstacle.transform.IsChildOf(candidate.transform) ||
                    obstacle.transform.IsChildOf(cart.transform) ||
                    obstacle.transform.IsChildOf(player.transform) ||
                    (carried != null && obstacle.transform.IsChildOf(carried.transform)) ||
                    (!obstacle.gameObject.activeInHierarchy &&
                        !obstacle.transform.IsChildOf(staged)) ||
                    ((obstacle.GetComponentInParent<WorldResourcePile>() != null ||
                        obstacle.GetComponentInParent<ConstructionIdentity>() != null) &&
                        !obstacle.transform.IsChildOf(staged)))
                {
                    continue;
                }

                Vector3 normal;
                float depth;
                // Box obstacles go through BoxesOverlap. Every other collider type goes through
                // Physics.ComputePenetration with both poses given explicitly.
                bool overlaps = obstacle is BoxCollider obstacleBox
                    ? BoxesOverlap(cargoBox, position, rotation, obstacleBox,
                        out normal, out depth)
                    : Physics.ComputePenetration(
                        cargoBox,
                        position,
                        rotation,
                        obstacle,
                        obstacle.transform.position,
                        obstacle.transform.rotation,
                        out normal,
                        out depth);
                // Penetration up to 0.02 is tolerated, and an upward contact (normal.y > 0.5)
                // shallower than 0.04 counts as resting on a surface. Example: depth 0.03 with
                // normal (0, 1, 0) passes, while depth 0.03 with normal (1, 0, 0) throws.
                if (overlaps && depth > 0.02f)
                {
                    if (normal.y > 0.5f && depth < 0.04f)
                    {
                        continue;
                    }

                    // The inner exception records the obstacle's name, type, position, depth and
                    // normal for the log.
                    throw new InvalidDataException(
                        "L’emplacement sauvegardé du chariot est occupé",
                        new InvalidOperationException(
                            obstacle.name + " (" + obstacle.GetType().Name +
                            ", position " + obstacle.transform.position.ToString() +
                            ", pénétration " + depth.ToString("0.###") +
                            ", normale " + normal.ToString() + ")"));
                }
            }

            // The player capsule becomes a segment. Its radius is scaled by the larger horizontal
            // scale, and its half-length is half the scaled height minus that radius, clamped at
            // zero. Example: radius 0.5, height 2 and unit scale give a half-length of 0.5.
            var playerCharacter = player.GetComponent<CharacterController>();
            Vector3 playerScale = player.transform.lossyScale;
            float playerRadius = playerCharacter.radius * Mathf.Max(
                Mathf.Abs(playerScale.x), Mathf.Abs(playerScale.z));
            float half = Mathf.Max(
                0f,
                playerCharacter.height * Mathf.Abs(playerScale.y) * 0.5f - playerRadius);
            // The segment centre is the saved position plus the controller centre, scaled and
            // turned by the saved yaw.
            Vector3 start = new Vector3(
                snapshot.playerX,
                snapshot.playerY,
                snapshot.playerZ) + Quaternion.Euler(
                    0f,
                    snapshot.playerYaw,
                    0f) * Vector3.Scale(playerCharacter.center, playerScale);
            // The centre is moved into the cargo box frame, and per axis the gap outside the box
            // is measured. The y gap is shortened by the half-length, which treats the segment as
            // running along the box's local y axis.
            Vector3 local = Quaternion.Inverse(rotation) * (start - position) - cargoBox.center;
            Vector3 extents = cargoBox.size * 0.5f;
            Vector3 closest = new Vector3(
                Mathf.Max(0f, Mathf.Abs(local.x) - extents.x),
                Mathf.Max(0f, Mathf.Abs(local.y) - half - extents.y),
                Mathf.Max(0f, Mathf.Abs(local.z) - extents.z));
            // Example: radius 0.5, local (0.9, 0, 0) and x extent 0.5 give a gap of 0.4. That is
            // under 0.48, so the load fails.
            if (closest.sqrMagnitude < Mathf.Pow(Mathf.Max(0f, playerRadius - 0.02f), 2f))
            {
                throw new InvalidDataException("Chariot sauvegardé dans le joueur");
            }
        }

        /// <summary>
        /// Separating axis test for two oriented boxes. Box a sits at the given position and
        /// rotation with its own lossy scale, and box b sits at its transform. The test tries six
        /// face axes plus the edge cross products, returns false at the first axis without overlap,
        /// and otherwise reports the smallest overlap as depth, with a normal pointing from b
        /// towards a.
        /// </summary>
        private static bool BoxesOverlap(
            BoxCollider a,
            Vector3 position,
            Quaternion rotation,
            BoxCollider b,
            out Vector3 normal,
            out float depth)
        {
            normal = Vector3.up;
            // Depth starts at infinity so the first overlapping axis always sets it.
            depth = float.PositiveInfinity;
            Vector3 aScale = a.transform.lossyScale;
            Vector3 bScale = b.transform.lossyScale;
            Vector3 aCenter = position + rotation * Vector3.Scale(a.center, aScale);
            Vector3 bCenter = b.transform.TransformPoint(b.center);
            Vector3 aHalf = Vector3.Scale(
                a.size * 0.5f,
                new Vector3(Mathf.Abs(aScale.x), Mathf.Abs(aScale.y), Mathf.Abs(aScale.z)));
            Vector3 bHalf = Vector3.Scale(
                b.size * 0.5f,
                new Vector3(Mathf.Abs(bScale.x), Mathf.Abs(bScale.y), Mathf.Abs(bScale.z)));
            Vector3[] aAxes = { rotation * Vector3.right, rotation * Vector3.up, rotation * Vector3.forward };
            Vector3[] bAxes = { b.transform.right, b.transform.up, b.transform.forward };
            var axes = new System.Collections.Generic.List<Vector3>(aAxes);
            axes.AddRange(bAxes);
            foreach (Vector3 aAxis in aAxes)
            {
                foreach (Vector3 bAxis in bAxes)
                {
                    Vector3 cross = Vector3.Cross(aAxis, bAxis);
                    // Near-parallel edges give an almost zero cross product with no usable
                    // direction, so it is skipped.
                    if (cross.sqrMagnitude > 0.00001f)
                    {
                        axes.Add(cross.normalized);
                    }
                }
            }
            foreach (Vector3 axis in axes)
            {
                float ra = aHalf.x * Mathf.Abs(Vector3.Dot(aAxes[0], axis)) +
                    aHalf.y * Mathf.Abs(Vector3.Dot(aAxes[1], axis)) +
                    aHalf.z * Mathf.Abs(Vector3.Dot(aAxes[2], axis));
                float rb = bHalf.x * Mathf.Abs(Vector3.Dot(bAxes[0], axis)) +
                    bHalf.y * Mathf.Abs(Vector3.Dot(bAxes[1], axis)) +
                    bHalf.z * Mathf.Abs(Vector3.Dot(bAxes[2], axis));
                // ra and rb are the boxes' projected half-widths. Example: aligned unit boxes with
                // centres 0.9 apart on x give 0.5 + 0.5 - 0.9 = 0.1, with normal +x when a lies on
                // the positive side.
                float overlap = ra + rb - Mathf.Abs(Vector3.Dot(aCenter - bCenter, axis));
                if (overlap <= 0f)
                {
                    return false;
                }
                if (overlap < depth)
                {
                    depth = overlap;
                    normal = Vector3.Dot(aCenter - bCenter, axis) >= 0f ? axis : -axis;
                }
            }
            return true;
        }

        private WorldResourcePile StagePile(SavedPile saved, Transform parent, ProcessingStationView station)
        {
            // Only the recipe's input id gets the input pile prefab; every other id uses the
            // output prefab. A refused add throws, so Apply discards the staging.
            WorldResourcePile prefab = saved.resourceId == station.State.Recipe.Input.Id
                ? station.InputPilePrefab
                : station.OutputPilePrefab;
            var pile = Instantiate(
                prefab,
                new Vector3(saved.x, saved.y, saved.z),
                Quaternion.identity,
                parent);
            ResourceResult result = pile.Contents.TryAdd(pile.Resource, saved.quantity);
            if (result != ResourceResult.Success)
            {
                throw new InvalidDataException("Lot sauvegardé impossible à restaurer");
            }
            return pile;
        }

        /// <summary>
        /// Hashes the UTF-8 bytes and returns 64 uppercase hex characters. For example, bytes 0x0A,
        /// 0xFF format as "0A-FF" and become "0AFF".
        /// </summary>
        private static string Digest(string text)
        {
            using (var sha = SHA256.Create())
            {
                byte[] bytes = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text));
                return BitConverter.ToString(bytes).Replace("-", "");
            }
        }
    }
}
