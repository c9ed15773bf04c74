/*
 * Each frame this picks the closest available target within reach of a point 0.7 m above the
 * player's feet. It writes a prompt and context text for that target, then maps the command
 * source's interact, withdraw, drop and cart-toggle presses to operations on it, storing each
 * outcome in Feedback. State records what the hands hold, and carriedPile is the scene object
 * shown at the carry anchor. Pickup, deposit, restore and drop change both together, so the visual
 * follows the load. The restore methods let a saved load or a hitched cart be taken back after the
 * component exists.
 */
using System.Linq;
using PelnoZa.Core;
using PelnoZa.Simulation;
using PelnoZa.World.Processing;
using PelnoZa.World.Resources;
using UnityEngine;

namespace PelnoZa.Gameplay.Resources
{
    /// <summary>
    /// The local player's hands and interactions: targets the nearest available resource target in
    /// reach and turns E, R, F and C into the simulation's operations, telling every result in
    /// French. As the locomotion constraint it slows the player while carrying or towing.
    /// </summary>
    public sealed class PlayerResourceInteraction : LocomotionConstraint
    {
        /// <summary>
        /// Actor id used in owner checks on the chest, cart and plot; SettlementBootstrap passes it
        /// as their owner.
        /// </summary>
        public const string LocalActorId = "local.player";
        /// <summary>
        /// Reach in metres for choosing a target. Near uses twice this, so at 2.2 a station up to
        /// 4.4 m away still reports progress and the workshop activity.
        /// </summary>
        [SerializeField, Min(.5f)] private float reach = 2.2f;
        /// <summary>
        /// Capacity handed to every CarryState made here, in Awake and in RestoreCarry.
        /// </summary>
        [SerializeField, Min(1)] private int handsCapacityGrams = 12000;
        private PlayerCommandSource commands;
        private Transform carryAnchor;
        /// <summary>
        /// Scene object standing for the carried stack. It is null when the hands are empty.
        /// </summary>
        private WorldResourcePile carriedPile;
        /// <summary>
        /// Parent the carried pile had on the ground, given back to it when it is dropped.
        /// </summary>
        private Transform groundParent;
        /// <summary>
        /// Cart hitched by this player. It is cleared only by a successful unhitch or by
        /// RestoreTowedCart.
        /// </summary>
        private CartView towed;
        /// <summary>
        /// Last station described. It stays set after the player turns away, so progress and the
        /// workshop activity still show while the player is within Near.
        /// </summary>
        private ProcessingStationView lastStation;
        /// <summary>
        /// Time.time until which Activity reports Build.
        /// </summary>
        private float gestureUntil;

        public CarryState State { get; private set; }
        public string ActorId => LocalActorId;
        /// <summary>
        /// The cart's own state is checked as well, so a cart unhitched elsewhere stops counting
        /// even while towed still refers to it.
        /// </summary>
        public bool IsTowing => towed != null && towed.State.IsHitched;
        /// <summary>
        /// While set, Update clears harvest progress and prompts and handles no input.
        /// </summary>
        public bool InteractionsSuppressed { get; set; }
        public string Prompt { get; private set; } = "";
        public string ContextDetails { get; private set; } = "";
        public string Feedback { get; private set; } = "";
        public float HarvestProgress { get; private set; }
        public float StationProgress { get; private set; }

        /// <summary>
        /// Towing wins over carrying and takes the cart's own scale. Carrying alone multiplies
        /// speed by 0.7; otherwise speed is left unchanged.
        /// </summary>
        public override float SpeedScale => IsTowing ? towed.TowSpeedScale : State != null && State.IsCarrying ? .7f : 1f;
        public override bool AllowsRunning => !IsTowing && (State == null || !State.IsCarrying);
        public override bool UsesCarryPose => State != null && State.IsCarrying;
        /// <summary>
        /// Checked in priority order: a running harvest, then a build gesture still inside its
        /// window, then a processing station within Near of the player.
        /// </summary>
        public override CharacterActivity Activity =>
            HarvestProgress > 0 ? CharacterActivity.Harvest
            : Time.time < gestureUntil ? CharacterActivity.Build
            : lastStation != null && lastStation.State.IsProcessing && Near(lastStation) ? CharacterActivity.Workshop
            : CharacterActivity.None;
        /// <summary>
        /// Velocity goes through the cart only while towing; otherwise it passes unchanged.
        /// </summary>
        public override Vector3 FilterVelocity(Vector3 velocity) => IsTowing ? towed.FilterHaulerVelocity(velocity) : velocity;

        private void Awake()
        {
            // ??= keeps a State that RestoreCarry may already have set.
            State ??= new CarryState(handsCapacityGrams);
            commands = GetComponent<PlayerCommandSource>();
            // Found by name; SettlementBootstrap creates this child before the player is
            // activated.
            carryAnchor = transform.Find("CarryAnchor");
        }

        /// <summary>
        /// The Build activity lasts 0.8 s from the call.
        /// </summary>
        public void ShowBuildGesture() => gestureUntil = Time.time + .8f;

        /// <summary>Fresh hands holding the given pile's whole stack, or nothing.</summary>
        public void RestoreCarry(WorldResourcePile pile)
        {
            // Whatever the hands held before is replaced, whether or not a pile is given.
            State = new CarryState(handsCapacityGrams);
            carriedPile = null;
            if (pile == null) return;
            groundParent = pile.transform.parent;
            // Throwing before AttachTo leaves the pile where it lay and carriedPile null.
            if (State.TryPickUp(pile.Contents, pile.Resource, pile.Quantity) != ResourceResult.Success)
                throw new System.InvalidOperationException("Saved load does not fit in the hands.");
            pile.AttachTo(carryAnchor);
            carriedPile = pile;
        }

        /// <summary>
        /// Only a cart that is already hitched is adopted; anything else clears the towed
        /// reference.
        /// </summary>
        public void RestoreTowedCart(CartView cart) => towed = cart != null && cart.State.IsHitched ? cart : null;

        private void Update()
        {
            // Without a PlayerCommandSource on the same object, or before a State exists, nothing
            // is processed.
            if (commands == null || State == null) return;
            if (InteractionsSuppressed)
            {
                HarvestProgress = 0;
                Prompt = ContextDetails = "";
                return;
            }
            // The target is chosen once, before the prompt and all inputs, so every action in one
            // frame applies to the same target.
            ResourceTarget target = FindTarget();
            Describe(target);
            // Holding E on a tree with empty hands advances the harvest. Any other case resets
            // progress to zero, so letting go or looking away restarts the count.
            if (target is ResourceNodeView node && commands.InteractHeld && !State.IsCarrying) Harvest(node);
            else HarvestProgress = 0;
            // Several presses in one frame are handled in this order: interact, withdraw, drop,
            // cart.
            if (commands.InteractPressed) Interact(target);
            if (commands.WithdrawPressed) Withdraw(target);
            if (commands.DropPressed) Drop();
            if (commands.CartTogglePressed) ToggleCart(target);
            // Progress is reported only while the last station is within Near; otherwise it reads
            // 0.
            StationProgress = lastStation != null && Near(lastStation) ? (float)lastStation.State.Progress : 0f;
        }

        /// <summary>
        /// Uses the same chest-height origin as FindTarget but twice the reach.
        /// </summary>
        private bool Near(ResourceTarget target) =>
            Vector3.Distance(transform.position + Vector3.up * .7f, target.InteractionPosition) <= reach * 2f;

        private ResourceTarget FindTarget()
        {
            Vector3 from = transform.position + Vector3.up * .7f;
            // Scans every ResourceTarget in the scene each frame. Sort mode None is enough because
            // OrderBy then ranks by distance, and FirstOrDefault yields null when nothing lies
            // within reach.
            return FindObjectsByType<ResourceTarget>(FindObjectsSortMode.None)
                // Full hands can neither pick up nor harvest, so piles and trees are passed over then, and piles while towing.
                .Where(target => target.IsAvailable && !((target is CartView || target is WorldResourcePile) && IsTowing) &&
                    !(State.IsCarrying && (target is WorldResourcePile || target is ResourceNodeView)))
                .Select(target => (target, distance: Vector3.Distance(from, target.InteractionPosition)))
                .Where(pair => pair.distance <= reach)
                .OrderBy(pair => pair.distance)
                .Select(pair => pair.target).FirstOrDefault();
        }

        private void Describe(ResourceTarget target)
        {
            // Cleared first so targets without details show none.
            ContextDetails = "";
            bool carrying = State.IsCarrying;
            switch (target)
            {
                case ResourceNodeView node:
                    Prompt = carrying ? "Pose ta charge avant de récolter" : $"E (maintenir) — Récolter le bois ({node.Remaining} unités)";
                    break;
                case WorldResourcePile pile:
                    Prompt = carrying ? "Mains occupées · F — Poser la charge" : $"E — Ramasser {pile.Resource.DisplayName} ({pile.Quantity})";
                    break;
                case ProcessingStationView station:
                    // Remembering the station here is what keeps StationProgress and the workshop
                    // activity alive afterwards.
                    lastStation = station;
                    // The R hint appears only with empty hands and raw wood waiting in the
                    // station.
                    Prompt = station.PromptFor(State) + (!carrying && station.State.InputQuantity > 0 ? " · R — Reprendre le bois" : "");
                    ContextDetails = station.Status;
                    break;
                case LocalStorageView storage:
                    Prompt = carrying ? "E — Ranger dans le coffre" : storage.State.Quantity > 0 ? "R — Sortir les planches du coffre" : "Coffre vide";
                    ContextDetails = $"Coffre : {storage.State.Quantity}/6 planches";
                    break;
                case CartView cart:
                    Prompt = carrying ? "E — Charger le chariot" : "C — Atteler · R — Sortir un lot";
                    ContextDetails = cart.Status;
                    break;
                case ConstructionDoor door:
                    Prompt = door.IsOpen ? "E — Fermer la porte" : "E — Ouvrir la porte";
                    break;
                default:
                    // Also covers a null target, when nothing is in reach.
                    Prompt = IsTowing ? "C — Dételer le chariot à l’arrêt" : carrying ? "F — Poser la charge" : "Approche-toi d’un arbre, d’un tas, de la scierie ou du coffre";
                    if (IsTowing) ContextDetails = towed.Status;
                    break;
            }
        }

        private void Harvest(ResourceNodeView node)
        {
            // Adds this frame's share of the harvest time, capped at 1. With HarvestSeconds 2 at
            // 60 frames per second, each frame adds about 0.0083, so the harvest completes after
            // 120 frames.
            HarvestProgress = Mathf.Min(1f, HarvestProgress + Time.deltaTime / node.HarvestSeconds);
            if (HarvestProgress < 1f) return;
            // Reset before trying, so a failed harvest also starts timing again from zero.
            HarvestProgress = 0;
            // pile is read only when TryHarvest returns true.
            Feedback = node.TryHarvest(out WorldResourcePile pile)
                ? $"Bois récolté : {pile.Quantity} unités au sol"
                : "Pas de place libre au pied de l’arbre";
        }

        private void Interact(ResourceTarget target)
        {
            switch (target)
            {
                // Picking up needs empty hands. On success the pile object moves to the carry
                // anchor and its ground parent is kept for Drop.
                case WorldResourcePile pile when !State.IsCarrying:
                    ResourceResult taken = State.TryPickUp(pile.Contents, pile.Resource, pile.Quantity);
                    if (taken == ResourceResult.Success)
                    {
                        groundParent = pile.transform.parent;
                        pile.AttachTo(carryAnchor);
                        carriedPile = pile;
                    }
                    // CarriedStack is read only on success, once State holds the load.
                    Feedback = taken == ResourceResult.Success ? $"Tu portes {State.CarriedStack.Resource.DisplayName} × {State.CarriedStack.Quantity}" : "Trop lourd à porter";
                    break;
                case LocalStorageView storage when State.IsCarrying:
                    StorageResult stored = storage.State.TryDeposit(ActorId, State);
                    Feedback = stored switch
                    {
                        StorageResult.Success => "Planches rangées dans le coffre",
                        StorageResult.WrongResource => "Le coffre n’accepte que des planches",
                        StorageResult.AccessDenied => "Ce coffre ne t’appartient pas",
                        _ => "Coffre plein : 6 planches au plus"
                    };
                    // The pile object is destroyed only after a successful deposit; on any other
                    // result it stays in the hands.
                    if (stored == StorageResult.Success) ReleaseCarriedPile();
                    break;
                // Case order matters here. A carried load is deposited first; with empty hands,
                // ready planks are collected before a new run is tried.
                case ProcessingStationView station when State.IsCarrying:
                    StationResult deposited = station.State.TryDeposit(State);
                    Feedback = deposited == StationResult.Success ? "Bois déposé dans la scierie"
                        : deposited == StationResult.WrongResource ? "La scierie accepte du bois brut" : "La scierie est pleine";
                    if (deposited == StationResult.Success) { ReleaseCarriedPile(); station.RefreshPresentation(); }
                    break;
                // Collecting places the planks on the ground through the station; a full spot
                // there reports DestinationFull.
                case ProcessingStationView station when station.State.OutputQuantity > 0:
                    Feedback = station.TryCollectOutput(out _, out StationResult collected) ? "Planches sorties au sol"
                        : collected == StationResult.DestinationFull ? "Pas de place au sol près de la scierie" : "Aucune planche prête";
                    break;
                case ProcessingStationView station:
                    // Reached only with empty hands and no output ready.
                    StationResult started = station.State.TryStart();
                    Feedback = started switch
                    {
                        StationResult.Success => "Sciage lancé",
                        StationResult.Busy => "Sciage déjà en cours",
                        StationResult.OutputFull => "Sors d’abord les planches prêtes",
                        _ => $"Il faut {station.State.Recipe.InputQuantity} bois brut pour scier"
                    };
                    break;
                case CartView cart when State.IsCarrying:
                    CartResult loaded = cart.TryLoad(ActorId, State);
                    Feedback = loaded switch
                    {
                        CartResult.Success => "Charge posée sur le chariot",
                        CartResult.Busy => "Dételle le chariot avant de le charger",
                        CartResult.WrongResource => "Le chariot ne prend pas cette ressource",
                        CartResult.AccessDenied => "Ce chariot ne t’appartient pas",
                        _ => "Chariot plein : 3 lots et 24 kg au plus"
                    };
                    // As with the chest, the pile object goes only after a successful load.
                    if (loaded == CartResult.Success) ReleaseCarriedPile();
                    break;
                case ConstructionDoor door:
                    Feedback = door.TryToggle() ? (door.IsOpen ? "Porte ouverte" : "Porte fermée") : "Le battant est bloqué";
                    break;
                // No target: E does nothing and the last feedback stays.
                case null:
                    break;
                default:
                    // Any other target while carrying only reminds the player to drop the load
                    // first.
                    if (State.IsCarrying) Feedback = "Mains occupées · F — Poser la charge";
                    break;
            }
        }

        private void Withdraw(ResourceTarget target)
        {
            // Nothing targeted: no message is written.
            if (target == null) return;
            // Every withdrawal puts something on the ground, and the hands must be free first.
            if (State.IsCarrying) { Feedback = "Mains occupées : pose ta charge d’abord"; return; }
            switch (target)
            {
                case LocalStorageView storage:
                    // Only the out result is used; the returned value is ignored.
                    storage.TryWithdraw(ActorId, out StorageResult result);
                    Feedback = result switch
                    {
                        StorageResult.Success => "Planches sorties du coffre",
                        StorageResult.Empty => "Le coffre est vide",
                        StorageResult.AccessDenied => "Ce coffre ne t’appartient pas",
                        _ => "Pas de place au sol près du coffre"
                    };
                    break;
                case ProcessingStationView station:
                    Feedback = station.TryWithdrawInput(out _, out StationResult taken) ? "Bois non scié repris"
                        : taken == StationResult.EmptyInput ? "Aucun bois à reprendre" : "Pas de place au sol près de la scierie";
                    break;
                case CartView cart:
                    Feedback = cart.TryUnload(ActorId) switch
                    {
                        CartResult.Success => "Lot déchargé à côté du chariot",
                        CartResult.OutOfRange => "Dételle le chariot avant de décharger",
                        CartResult.Empty => "Le chariot est vide",
                        CartResult.AccessDenied => "Ce chariot ne t’appartient pas",
                        _ => "Pas de place à côté du chariot"
                    };
                    break;
            }
        }

        private void Drop()
        {
            if (!State.IsCarrying) { Feedback = "Rien à poser"; return; }
            // The drop spot is sought 1.1 m in front of the player.
            Vector3 ahead = transform.position + transform.forward * 1.1f;
            // Searches near that point for a flat spot fitting the pile's radius and height; on
            // failure the load stays in the hands.
            if (!ResourceDropPlacement.TryFind(transform.position, ahead, carriedPile.PlacementRadius, carriedPile.PlacementHeight, 1, out Vector3 position))
            {
                Feedback = "Pas de place libre et plate devant toi";
                return;
            }
            // State is emptied into the pile's contents before the pile is moved, so a refused
            // drop leaves both state and visual in the hands.
            if (State.TryDropInto(carriedPile.Contents) != ResourceResult.Success) { Feedback = "Impossible de poser cette charge"; return; }
            carriedPile.PlaceOnGround(groundParent, position);
            carriedPile = null;
            // Moves colliders to the new transforms at once, so physics queries made before the
            // next physics step already see the pile on the ground.
            Physics.SyncTransforms();
            Feedback = "Charge posée au sol";
        }

        private void ToggleCart(ResourceTarget target)
        {
            // C unhitches while towing and tries to hitch otherwise.
            if (IsTowing)
            {
                CartResult released = towed.TryUnhitch(ActorId);
                if (released == CartResult.Success) towed = null;
                Feedback = released == CartResult.Success ? "Chariot dételé" : "Arrête-toi pour dételer";
                return;
            }
            // When the target is not a cart, the first cart found anywhere in the scene is tried.
            // TryHitch's own result then decides, and a failure shows the prompt to come closer to
            // the shaft.
            CartView cart = target as CartView ?? FindAnyObjectByType<CartView>();
            if (cart == null) return;
            // The last argument tells the cart whether the hands are free.
            CartResult hitched = cart.TryHitch(ActorId, transform, !State.IsCarrying);
            if (hitched == CartResult.Success) towed = cart;
            Feedback = hitched switch
            {
                CartResult.Success => "Chariot attelé : il te suit",
                CartResult.HandsOccupied => "Mains occupées : pose ta charge pour atteler",
                CartResult.AccessDenied => "Ce chariot ne t’appartient pas",
                _ => "Approche-toi du timon du chariot"
            };
        }

        /// <summary>The carried stack went into a container; its pile visual goes.</summary>
        private void ReleaseCarriedPile()
        {
            if (carriedPile == null) return;
            // Deactivated first because Destroy takes effect only at the end of the frame, and the
            // visual should vanish at once.
            carriedPile.gameObject.SetActive(false);
            Destroy(carriedPile.gameObject);
            carriedPile = null;
        }
    }
}
