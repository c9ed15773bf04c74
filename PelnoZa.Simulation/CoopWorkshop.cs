/*
 * Runs a small two-player building session on the server. Peers connect as actors and issue
 * numbered commands. They carry plank stock from ground piles to a chest and spend chest stock on
 * build pieces at a fixed plot. Each connect, disconnect and successful command bumps Revision,
 * and Capture turns the state into a snapshot whose mass total covers piles, hands, chest and
 * placed pieces. CaptureCheckpoint saves actors together with their command receipts. Restore
 * rebuilds a workshop from such a save and throws unless the mass total equals the six units a
 * fresh workshop starts with.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelnoZa.Simulation
{
    public sealed class CoopWorkshop
    {
        /// <summary>
        /// Owner id for the site, the chest and every deposit in this class, so chest access never
        /// depends on which peer is acting.
        /// </summary>
        public const string PlotOwner = "coop.plot";
        /// <summary>
        /// World coordinates of the chest and the plot origin; Place adds command.x and command.z
        /// to PlotX and PlotZ, and its range checks measure from these points.
        /// </summary>
        public const double ChestX = 12, ChestZ = -29, PlotX = 12, PlotZ = -25;
        private readonly ResourceDefinition planks;
        private readonly BuildPieceDefinition[] catalog;
        /// <summary>
        /// Every peer ever seen, connected or not, so a returning peer gets its old actor, hands
        /// and receipts back; Connect caps it at 64 entries.
        /// </summary>
        private readonly Dictionary<ulong, Actor> actors = new Dictionary<ulong, Actor>();
        /// <summary>
        /// Ground piles, including ones emptied by Take; only non-empty piles count toward the Drop
        /// limit and appear in snapshots.
        /// </summary>
        private readonly List<Pile> piles = new List<Pile>();
        /// <summary>
        /// Release pre-increments this before naming a pile, so the first drop is named drop.3.
        /// </summary>
        private int nextPile = 2;
        /// <summary>
        /// Set by the first new peer in Connect; once true, Owner never changes, even after that
        /// peer disconnects.
        /// </summary>
        private bool ownerAssigned;
        public ulong Owner { get; private set; }
        /// <summary>
        /// Increased on connect, reconnect, disconnect and each command that returns OK; Restore
        /// copies it from the save.
        /// </summary>
        public int Revision { get; private set; }
        public ConstructionSite Site { get; private set; }
        public LocalStorage Storage { get; }
        /// <summary>
        /// Only connected actors; the dictionary also keeps disconnected ones.
        /// </summary>
        public IEnumerable<Actor> Actors => actors.Values.Where(actor => actor.Connected);

        /// <summary>
        /// Starts with an empty site owned by PlotOwner, a chest that can hold six units' mass of
        /// the resource, and two piles of three units each. That makes six units in all, the total
        /// Restore later checks.
        /// </summary>
        public CoopWorkshop(ResourceDefinition resource, BuildPieceDefinition[] definitions)
        {
            planks = resource ?? throw new ArgumentNullException(nameof(resource));
            catalog = definitions ?? throw new ArgumentNullException(nameof(definitions));
            Site = new ConstructionSite(PlotOwner, 5, 5);
            Storage = new LocalStorage(PlotOwner, resource, 6L * resource.UnitMassGrams);
            AddPile("stock.a", 10, -27, 3);
            AddPile("stock.b", 14, -27, 3);
        }

        /// <summary>
        /// Each pile is a one-slot, 12000-gram inventory. A quantity of zero makes an empty pile
        /// for Release to fill, and a quantity the pile cannot hold throws. Y is fixed at .03 here,
        /// and Restore overwrites it.
        /// </summary>
        private void AddPile(string id, double x, double z, int quantity)
        {
            var stack = new Inventory(12000, 1);
            if (quantity > 0 && stack.TryAdd(planks, quantity) != ResourceResult.Success)
                throw new ArgumentException("Invalid initial cooperative stock.");
            piles.Add(new Pile { Id = id, X = x, Y = .03, Z = z, Contents = stack });
        }

        /// <summary>
        /// At most two actors can be connected at once. A known but disconnected peer gets its old
        /// actor back as it was. A new peer gets a fresh actor, and the first new peer ever becomes
        /// Owner. Throws on a third connection, on a peer already connected, or once 64 profiles
        /// exist.
        /// </summary>
        public Actor Connect(ulong peer)
        {
            // If the left test is false, TryGetValue still runs, so existing is filled in before
            // the reconnect check below.
            if (actors.Values.Count(candidate => candidate.Connected) >= 2 ||
                actors.TryGetValue(peer, out Actor existing) && existing.Connected)
                throw new InvalidOperationException("Two distinct peers maximum.");
            if (existing != null)
            {
                existing.Connected = true;
                Revision++;
                return existing;
            }
            if (actors.Count >= 64)
                throw new InvalidOperationException("Prototype profile limit reached.");
            if (!ownerAssigned)
            {
                Owner = peer;
                ownerAssigned = true;
            }
            // Picks the spawn spot. If no connected actor stands within .7 of (10, -28), the actor
            // spawns there; otherwise it spawns at (14, -28). Example: the owner spawns at x 10,
            // and a second peer joining while the owner is still there spawns at x 14.
            bool first = !Actors.Any(candidate => Math.Abs(candidate.X - 10) < .7 && Math.Abs(candidate.Z + 28) < .7);
            // Only the owner starts with build rights; other peers need a GrantBuild from the
            // owner.
            var actor = new Actor(peer, peer == Owner, first ? 10 : 14, -28);
            actors.Add(peer, actor);
            Revision++;
            return actor;
        }

        /// <summary>
        /// Returns null for unknown and for disconnected peers, so commands, poses and disconnects
        /// treat an offline actor as absent.
        /// </summary>
        public Actor Find(ulong peer) => actors.TryGetValue(peer, out Actor actor) && actor.Connected ? actor : null;

        /// <summary>
        /// Accepts only finite values with x and z within 47 of the origin and y from -1 to 20.
        /// Otherwise it throws and leaves the pose unchanged.
        /// </summary>
        public void SetServerPose(ulong peer, double x, double y, double z, float yaw)
        {
            Actor actor = Find(peer) ?? throw new ArgumentException("Unknown peer.");
            if (!Finite(x) || !Finite(y) || !Finite(z) || !Finite(yaw) ||
                Math.Abs(x) > 47 || Math.Abs(z) > 47 || y < -1 || y > 20)
                throw new ArgumentException("Invalid server pose.");
            actor.X = x; actor.Y = y; actor.Z = z; actor.Yaw = yaw;
        }

        /// <summary>
        /// Drops anything still carried into a new pile at the actor's position, then marks the
        /// actor offline. Rights and receipts are kept for a reconnect.
        /// </summary>
        public void Disconnect(ulong peer)
        {
            Actor actor = Find(peer);
            if (actor == null) return;
            if (actor.Hands.IsCarrying) Release(actor, actor.X, actor.Z);
            actor.Connected = false;
            Revision++;
        }

        /// <summary>
        /// Creates an empty drop pile and moves the whole carried stack into it. Throws if the pile
        /// cannot take the stack, e.g. when the carried mass exceeds the pile's 12000 grams.
        /// </summary>
        private void Release(Actor actor, double x, double z)
        {
            AddPile("drop." + ++nextPile, x, z, 0);
            if (actor.Hands.TryDropInto(piles[piles.Count - 1].Contents) != ResourceResult.Success)
                throw new InvalidOperationException("Unable to release carried stock.");
        }

        /// <summary>
        /// Validates the command, then keeps each actor's commands idempotent by sequence number. A
        /// known sequence returns its stored result if the command is the same, or an error if it
        /// differs, and the command does not run again. A new sequence runs once, and its result is
        /// stored even on failure, so retrying a failed sequence repeats the old failure and needs
        /// a new number.
        /// </summary>
        public string Execute(ulong peer, CoopCommand command, bool serverGeometryClear)
        {
            Actor actor = Find(peer);
            if (actor == null || command == null || command.sequence <= 0 || command.sequence > 1000000 ||
                !Enum.IsDefined(typeof(CoopAction), command.action) || command.target?.Length > 64 ||
                !Finite(command.x) || !Finite(command.z))
                return "Commande invalide";
            if (actor.Receipts.TryGetValue(command.sequence, out Receipt previous))
                return previous.Command.SameAs(command) ? previous.Result : "Identifiant de commande réutilisé";
            // At 512 receipts no new sequence can run, but known sequences still replay above.
            if (actor.Receipts.Count >= 512) return "Limite du prototype atteinte";
            string result = ExecuteOnce(actor, command, serverGeometryClear);
            actor.Receipts.Add(command.sequence, new Receipt { Command = command.Copy(), Result = result });
            // Only OK advances Revision, although failed results are stored as receipts too.
            if (result == "OK") Revision++;
            return result;
        }

        /// <summary>
        /// GrantBuild is handled first, so the owner can grant rights without build rights checks
        /// or geometry clearance. Every other action needs both.
        /// </summary>
        private string ExecuteOnce(Actor actor, CoopCommand command, bool clear)
        {
            if (command.action == CoopAction.GrantBuild)
            {
                if (actor.Peer != Owner) return "Seul le propriétaire peut inviter";
                // The target carries the invited peer id as decimal text, and that peer must be
                // connected.
                if (!ulong.TryParse(command.target, out ulong peer) || Find(peer) == null) return "Visiteur absent";
                Find(peer).CanBuild = true;
                return "OK";
            }
            if (!actor.CanBuild) return "Visiteur : autorisation du propriétaire requise";
            if (!clear) return "Obstacle ou emplacement invalide";
            switch (command.action)
            {
                case CoopAction.Take:
                    // Piles are matched by Id and must be within 2.2 of the actor. An emptied pile
                    // stays in the list and gives the already-taken message.
                    Pile pile = piles.Find(p => p.Id == command.target);
                    if (pile == null || !Near(actor, pile.X, pile.Z, 2.2)) return "Lot hors de portée";
                    int quantity = pile.Contents.GetQuantity(planks.Id);
                    if (quantity == 0) return "Lot déjà pris";
                    // Take always lifts the entire pile, never part of it.
                    return actor.Hands.TryPickUp(pile.Contents, planks, quantity) == ResourceResult.Success ? "OK" : "Mains occupées";
                case CoopAction.Deposit:
                    if (!Near(actor, ChestX, ChestZ, 2.2)) return "Coffre hors de portée";
                    // The chest is opened under PlotOwner, so any actor with build rights near it
                    // can deposit. The whole carried stack goes in, or nothing does.
                    return Storage.TryDeposit(PlotOwner, actor.Hands) == StorageResult.Success ? "OK" : "Dépôt impossible";
                case CoopAction.Drop:
                    if (!actor.Hands.IsCarrying) return "Mains libres";
                    // Counts only non-empty piles, so piles emptied by Take do not block drops.
                    if (piles.Count(p => !p.Contents.IsEmpty) >= 64) return "Trop de lots dans le prototype";
                    // The pile lands one unit ahead of the actor along z.
                    Release(actor, actor.X, actor.Z + 1);
                    return "OK";
                case CoopAction.Place:
                    BuildPieceDefinition definition = Array.Find(catalog, item => item.Id == command.target);
                    if (definition == null) return "Pièce inconnue";
                    // Placement needs empty hands and three distances. The target must be within 5
                    // of the actor, the actor within 6 of the chest, and the target within 7 of
                    // the chest (49 is 7 squared). Example: x 0, z 0 puts the target at (12, -25),
                    // 4 from the chest at (12, -29), which passes the last test.
                    if (actor.Hands.IsCarrying || !Near(actor, PlotX + command.x, PlotZ + command.z, 5) ||
                        !Near(actor, ChestX, ChestZ, 6) ||
                        Squared(PlotX + command.x - ChestX, PlotZ + command.z - ChestZ) > 49)
                        return "Chantier inaccessible";
                    // The record id joins peer and sequence, e.g. peer 7 with sequence 3 gives
                    // 7:3. The chest Storage is handed to the site, and Capture counts each placed
                    // piece's Cost as stock.
                    BuildResult result = Site.TryPlace(actor.Peer + ":" + command.sequence, PlotOwner,
                        definition, new BuildPose(command.x, command.z, command.rotation, 0), Storage,
                        true, out ConstructionRecord _);
                    return result == BuildResult.Success ? "OK" : "Construction refusée : " + result;
                default: return "Action inconnue";
            }
        }

        /// <summary>
        /// Compares squared distances, so no square root is needed.
        /// </summary>
        private static bool Near(Actor actor, double x, double z, double range) =>
            Squared(actor.X - x, actor.Z - z) <= range * range;
        private static double Squared(double x, double z) => x * x + z * z;
        private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

        /// <summary>
        /// The mass total adds grams in piles and in every actor's hands, disconnected ones
        /// included. It then adds the chest quantity plus each placed piece's Cost, converted at
        /// the unit mass. With nothing built and all stock in the chest, it comes to 6 times the
        /// unit mass.
        /// </summary>
        public CoopSnapshot Capture() => new CoopSnapshot
        {
            revision = Revision,
            owner = Owner,
            stored = Storage.Quantity,
            actors = Actors.OrderBy(a => a.Peer).Select(ActorSnapshot).ToArray(),
            piles = piles.Where(p => !p.Contents.IsEmpty).Select(p => new CoopPileSnapshot
            { id = p.Id, x = p.X, y = p.Y, z = p.Z, quantity = p.Contents.GetQuantity(planks.Id) }).ToArray(),
            pieces = Site.Records.Select(r => new SavedConstruction
            { id = r.Id, definitionId = r.Definition.Id, x = r.Pose.X, y = r.Pose.Y, z = r.Pose.Z, rotation = r.Pose.QuarterTurns }).ToArray(),
            mass = piles.Sum(p => p.Contents.MassGrams) + actors.Values.Sum(a => a.Hands.MassGrams) +
                   (long)(Storage.Quantity + Site.Records.Sum(r => r.Definition.Cost)) * planks.UnitMassGrams
        };

        /// <summary>
        /// lastSequence is the highest receipt key (0 when there are none), which may not be the
        /// most recently run command.
        /// </summary>
        private static CoopActorSnapshot ActorSnapshot(Actor actor) => new CoopActorSnapshot
        {
            peer = actor.Peer, x = actor.X, y = actor.Y, z = actor.Z, yaw = actor.Yaw,
            carried = actor.Hands.CarriedStack?.Quantity ?? 0, canBuild = actor.CanBuild,
            lastSequence = actor.Receipts.Count == 0 ? 0 : actor.Receipts.Keys.Max()
        };

        /// <summary>
        /// Unlike Capture, this includes disconnected actors and each actor's receipts in sequence
        /// order. It also adds the site history and a catalog signature that Restore compares with
        /// its own catalog.
        /// </summary>
        public CoopCheckpoint CaptureCheckpoint() => new CoopCheckpoint
        {
            catalogSignature = ConstructionCatalog.Signature(catalog),
            ownerAssigned = ownerAssigned,
            world = Capture(),
            history = Site.CaptureHistory(),
            actors = actors.Values.Select(actor => new CoopSavedActor
            {
                actor = ActorSnapshot(actor),
                receipts = actor.Receipts.OrderBy(pair => pair.Key).Select(pair => new CoopSavedReceipt
                { command = pair.Value.Command.Copy(), result = pair.Value.Result }).ToArray()
            }).ToArray()
        };

        /// <summary>
        /// Rebuilds a workshop from a checkpoint. Throws ArgumentException on bad counts, bad
        /// piles, actors or receipts, a missing owner, or stock that does not total six units.
        /// Every restored actor starts disconnected.
        /// </summary>
        public static CoopWorkshop Restore(CoopCheckpoint saved, ResourceDefinition resource,
            BuildPieceDefinition[] definitions)
        {
            // The chest may hold at most 6 units, which is its full capacity.
            if (saved == null || saved.version != 1 ||
                saved.catalogSignature != ConstructionCatalog.Signature(definitions) ||
                saved.world == null || saved.actors == null || saved.actors.Length > 64 ||
                saved.world.piles == null || saved.world.piles.Length > 64 ||
                saved.world.pieces == null || saved.world.pieces.Length > 10 ||
                saved.world.pieces.Any(piece => piece == null) || saved.history == null ||
                saved.history.Length > 1024 || saved.world.stored < 0 || saved.world.stored > 6)
                throw new ArgumentException("Invalid cooperative checkpoint or catalog mismatch.");
            // A fresh workshop provides the chest and catalog. Its two starting piles are cleared
            // and replaced by the saved ones.
            var restored = new CoopWorkshop(resource, definitions);
            restored.piles.Clear();
            restored.Owner = saved.world.owner;
            restored.ownerAssigned = saved.ownerAssigned;
            restored.Revision = saved.world.revision;
            var pileIds = new HashSet<string>();
            foreach (CoopPileSnapshot pile in saved.world.piles)
            {
                // Saved piles must be non-empty and uniquely named, with finite positions inside
                // the same bounds as poses, except that y may not go below 0.
                if (pile == null || string.IsNullOrWhiteSpace(pile.id) || pile.id.Length > 64 ||
                    !pileIds.Add(pile.id) || !Finite(pile.x) || !Finite(pile.y) || !Finite(pile.z) ||
                    Math.Abs(pile.x) > 47 || Math.Abs(pile.z) > 47 || pile.y < 0 || pile.y > 20 ||
                    pile.quantity <= 0)
                    throw new ArgumentException("Invalid saved pile.");
                restored.AddPile(pile.id, pile.x, pile.z, pile.quantity);
                restored.piles.Last().Y = pile.y;
                // Keeps nextPile at or above the largest saved drop number, so the next Release
                // picks an unused name. Example: a saved drop.7 makes the next drop drop.8.
                if (pile.id.StartsWith("drop.") && int.TryParse(pile.id.Substring(5), out int number))
                    restored.nextPile = Math.Max(restored.nextPile, number);
            }
            foreach (CoopSavedActor savedActor in saved.actors)
            {
                CoopActorSnapshot actor = savedActor?.actor;
                if (actor == null || restored.actors.ContainsKey(actor.peer) || savedActor.receipts == null ||
                    savedActor.receipts.Length > 512)
                    throw new ArgumentException("Invalid saved actor.");
                // A new Actor is connected by default. SetServerPose needs that, because it looks
                // actors up through Find, and it also re-validates the saved pose. The actor is
                // marked offline only at the end of this loop body.
                var created = new Actor(actor.peer, actor.canBuild, actor.x, actor.z);
                restored.actors.Add(actor.peer, created);
                restored.SetServerPose(actor.peer, actor.x, actor.y, actor.z, actor.yaw);
                if (actor.carried > 0)
                {
                    // Hands are filled through a temporary one-slot inventory, so the usual
                    // pick-up checks also validate the saved count.
                    var held = new Inventory(12000, 1);
                    if (held.TryAdd(resource, actor.carried) != ResourceResult.Success ||
                        created.Hands.TryPickUp(held, resource, actor.carried) != ResourceResult.Success)
                        throw new ArgumentException("Invalid saved hands.");
                }
                else if (actor.carried < 0)
                    throw new ArgumentException("Invalid saved hands.");
                foreach (CoopSavedReceipt savedReceipt in savedActor.receipts)
                {
                    CoopCommand command = savedReceipt?.command;
                    // Applies the same checks as Execute, plus a result of 1 to 256 characters and
                    // no repeated sequence within one actor.
                    if (command == null || command.sequence <= 0 || command.sequence > 1000000 ||
                        !Enum.IsDefined(typeof(CoopAction), command.action) || command.target?.Length > 64 ||
                        !Finite(command.x) || !Finite(command.z) || string.IsNullOrEmpty(savedReceipt.result) ||
                        savedReceipt.result.Length > 256 || created.Receipts.ContainsKey(command.sequence))
                        throw new ArgumentException("Invalid saved receipt.");
                    created.Receipts.Add(command.sequence, new Receipt
                    { Command = command.Copy(), Result = savedReceipt.result });
                }
                created.Connected = false;
            }
            // A save that has assigned an owner must include that owner's actor.
            if (restored.ownerAssigned && !restored.actors.ContainsKey(restored.Owner))
                throw new ArgumentException("Missing saved owner.");
            SavedConstruction[] pieces = saved.world.pieces;
            // The site is rebuilt from the saved pieces and history, and each piece's definition
            // is resolved by id against the current catalog.
            restored.Site = ConstructionSite.Restore(PlotOwner, 5, 5,
                pieces.Select(piece => ConstructionCatalog.Resolve(definitions, piece.definitionId)).ToArray(),
                pieces.Select(piece => piece.id).ToArray(),
                pieces.Select(piece => new BuildPose(piece.x, piece.z, piece.rotation, piece.y)).ToArray(),
                saved.history, 0L, definitions);
            // The chest has no direct add, so saved units pass through a temporary inventory and
            // carry state and are deposited the way an actor would.
            if (saved.world.stored > 0)
            {
                var stored = new Inventory(6000, 1);
                stored.TryAdd(resource, saved.world.stored);
                var carried = new CarryState(6000);
                carried.TryPickUp(stored, resource, saved.world.stored);
                if (restored.Storage.TryDeposit(PlotOwner, carried) != StorageResult.Success)
                    throw new ArgumentException("Invalid saved chest.");
            }
            // Final conservation check: piles, hands, chest and placed piece costs must total the
            // six units a new workshop starts with.
            if (restored.Capture().mass != 6L * resource.UnitMassGrams)
                throw new ArgumentException("Checkpoint does not conserve stock.");
            return restored;
        }
        /// <summary>
        /// An actor holds up to 12000 grams in its hands, starts connected at height .06, and maps
        /// each command sequence to its stored command and result.
        /// </summary>
        public sealed class Actor
        {
            public readonly ulong Peer;
            public double X { get; internal set; }
            public double Y { get; internal set; }
            public double Z { get; internal set; }
            public float Yaw { get; internal set; }
            public bool CanBuild { get; internal set; }
            public readonly CarryState Hands = new CarryState(12000);
            public bool Connected { get; internal set; } = true;
            internal readonly Dictionary<int, Receipt> Receipts = new Dictionary<int, Receipt>();
            internal Actor(ulong peer, bool canBuild, double x, double z)
            { Peer = peer; CanBuild = canBuild; X = x; Y = .06; Z = z; }
        }

        internal sealed class Receipt { public CoopCommand Command; public string Result; }
        /// <summary>
        /// Position plus a one-slot inventory; piles stay in the list after they are emptied.
        /// </summary>
        private sealed class Pile { public string Id; public double X, Y, Z; public Inventory Contents; }
    }
}
