/*
 * Drives a haulable resource cart as a Unity rigidbody around a CartState that holds its lots,
 * owner and hitch status. Create builds the object, body, collider and appearance and leaves the
 * cart braked. The hitch, unhitch, load and unload calls check world conditions, delegate to
 * CartState, then sync brakes, cargo visuals and mass. While hitched, FixedUpdate probes the
 * ground toward the hauler, pulls the cart with a spring-like force and turns it only when the
 * turned volume is free. FilterHaulerVelocity keeps the hauler from walking away from a held-back
 * cart.
 */
namespace PelnoZa.World.Resources
{
    using System.Collections.Generic;
    using System.Linq;
    using PelnoZa.Simulation;
    using UnityEngine;

    public sealed class CartView : ResourceTarget
    {
        /// <summary>
        /// Steepest slope in degrees the cart may roll onto; FixedUpdate compares the ground
        /// normal's y against its cosine, about 0.906.
        /// </summary>
        public const float MaximumSlope = 25f;
        private const float EmptyMass = 25f;
        public static readonly Vector3 InitialPosition = new Vector3(3.75f, 0.56f, -20f);
        private readonly List<GameObject> cargoVisuals = new List<GameObject>();
        private WorldResourcePile rawPrefab;
        private WorldResourcePile plankPrefab;
        private Rigidbody body;
        private BoxCollider bounds;
        private Transform hauler;
        private PhysicsMaterial rollingMaterial;
        public CartState State { get; private set; }
        public Rigidbody Body { get { return body; } }
        public GameObject Appearance { get; private set; }
        public bool MotionBlocked { get; private set; }
        public override bool IsAvailable { get { return isActiveAndEnabled && State != null; } }
        /// <summary>
        /// Hauling slows as cargo grows: an empty cart gives 0.75, a half-full one 0.65, and one at
        /// CartState.CapacityGrams 0.55.
        /// </summary>
        public float TowSpeedScale { get { return 0.75f - 0.2f * State.MassGrams / CartState.CapacityGrams; } }
        public string Status
        {
            get
            {
                return string.Format("Chariot : {0}/3 lots · {1:0.#}/24 kg", State.Count, State.MassGrams / 1000f) +
                    (State.IsHitched ? " · C — Dételer à l’arrêt" : " · E — Charger · R — Sortir un lot · C — Atteler");
            }
        }

        public static CartView Create(Transform parent, WorldResourcePile raw, WorldResourcePile planks,
            Material wood, Vector3 position, GameObject appearance)
        {
            GameObject root = new GameObject("Chariot interactif");
            // The root is deactivated before components are added and is returned still inactive,
            // so IsAvailable stays false until something activates it.
            root.SetActive(false);
            root.transform.SetParent(parent, true);
            root.transform.position = position;
            CartView cart = root.AddComponent<CartView>();
            cart.rawPrefab = raw;
            cart.plankPrefab = planks;
            cart.State = new CartState("local.player", new ResourceDefinition[] { raw.Resource, planks.Resource });
            cart.body = root.AddComponent<Rigidbody>();
            // RefreshCargo adds cargo kilograms on top of the empty mass.
            cart.body.mass = EmptyMass;
            cart.body.linearDamping = 0.10f;
            cart.body.angularDamping = 5f;
            cart.body.interpolation = RigidbodyInterpolation.Interpolate;
            cart.body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            cart.body.solverIterations = 8;
            cart.body.solverVelocityIterations = 8;
            cart.bounds = root.AddComponent<BoxCollider>();
            cart.bounds.center = new Vector3(0f, 0.225f, 0f);
            cart.bounds.size = new Vector3(1.8f, 1.55f, 2.1f);
            // Low friction combined by minimum lets the box slide over any ground, leaving motion
            // to the forces applied in FixedUpdate.
            cart.rollingMaterial = new PhysicsMaterial("Cart rolling contact")
            {
                dynamicFriction = 0.05f,
                staticFriction = 0.05f,
                frictionCombine = PhysicsMaterialCombine.Minimum
            };
            cart.bounds.sharedMaterial = cart.rollingMaterial;
            if (appearance == null)
            {
                throw new System.InvalidOperationException("Cart appearance prefab required.");
            }
            cart.Appearance = appearance;
            Object.Instantiate(appearance, root.transform);
            // Starts braked, with every axis frozen, until a hitch succeeds.
            cart.SetBrakes(true);
            return cart;
        }

        public CartResult TryHitch(string actorId, Transform actor, bool handsFree)
        {
            // Range runs from 0.7 m above the actor's feet to the hitch point, with a 2.2 m limit.
            if (actor == null || Vector3.Distance(actor.position + Vector3.up * 0.7f,
                InteractionPosition) > 2.2f)
            {
                return CartResult.OutOfRange;
            }
            // Solid scene geometry between the actor and the hitch blocks hitching; the cart's own colliders are exempt.
            Vector3 eye = actor.position + Vector3.up * 1.1f;
            if (Physics.Linecast(eye, InteractionPosition,
                out RaycastHit blocker, 1, QueryTriggerInteraction.Ignore)
                && !blocker.transform.IsChildOf(transform))
            {
                return CartResult.OutOfRange;
            }
            CartResult result = State.TryHitch(actorId, handsFree);
            // On success the brakes release, leaving only pitch and roll frozen, and FixedUpdate
            // starts following the actor.
            if (result == CartResult.Success)
            {
                hauler = actor;
                MotionBlocked = false;
                SetBrakes(false);
            }
            return result;
        }

        public CartResult TryUnhitch(string actorId)
        {
            if (actorId != State.OwnerId) return CartResult.AccessDenied;
            // Unhitching above 0.3 m/s is refused, so braking never zeroes the velocity of a cart
            // that is still rolling.
            if (body.linearVelocity.magnitude > 0.3f) return CartResult.OutOfRange;
            CartResult result = State.TryUnhitch(actorId);
            if (result == CartResult.Success)
            {
                hauler = null;
                MotionBlocked = false;
                SetBrakes(true);
            }
            return result;
        }

        public CartResult TryLoad(string actorId, CarryState hands)
        {
            CartResult result = State.TryLoad(actorId, hands);
            if (result == CartResult.Success) RefreshCargo();
            return result;
        }

        public CartResult TryUnload(string actorId)
        {
            if (actorId != State.OwnerId) return CartResult.AccessDenied;
            if (State.IsHitched) return CartResult.OutOfRange;
            if (State.Count == 0) return CartResult.Empty;
            // The drop prefab is chosen by resource id; any lot not matching the raw prefab's
            // resource drops as planks.
            WorldResourcePile prefab = State.GetLot(0).Resource.Id == rawPrefab.Resource.Id ? rawPrefab : plankPrefab;
            // The drop spot is 1.65 m to the cart's local right and 0.55 m down, level with the
            // collider's bottom (0.225 − 1.55 / 2 = −0.55).
            Vector3 side = transform.TransformPoint(new Vector3(1.65f, -0.55f, 0f));
            // Finding no free spot, or any collider in the pile-sized box above the spot, returns
            // DestinationFull before anything spawns.
            if (!ResourceDropPlacement.TryFind(side, side, prefab.PlacementRadius,
                prefab.PlacementHeight, 1, out Vector3 position) ||
                Physics.CheckBox(position + Vector3.up * prefab.PlacementHeight * 0.5f,
                    new Vector3(prefab.PlacementRadius, prefab.PlacementHeight * 0.5f, prefab.PlacementRadius),
                    Quaternion.identity, Physics.IgnoreRaycastLayer, QueryTriggerInteraction.Ignore))
            {
                return CartResult.DestinationFull;
            }
            // The pile is spawned first so CartState can move the lot into its Contents; if that
            // fails, the pile is destroyed and the visuals are not refreshed.
            WorldResourcePile drop = Object.Instantiate(prefab, position, Quaternion.identity, transform.parent);
            CartResult result = State.TryUnload(actorId, 0, drop.Contents);
            if (result != CartResult.Success)
            {
                Object.Destroy(drop.gameObject);
                return result;
            }
            RefreshCargo();
            return result;
        }

        public Vector3 FilterHaulerVelocity(Vector3 desired)
        {
            if (!State.IsHitched || hauler == null) return desired;
            Vector3 anchor = Vector3.ProjectOnPlane(hauler.position - body.position, Vector3.up);
            // Hitching is an ownership/range contact; route obstacles should not cancel it.
            if (anchor.magnitude < 2.65f && !MotionBlocked) return desired;
            // anchor points from cart to hauler, so a positive dot product means motion away from
            // the cart, and only that part is removed. For example, anchor (3, 0, 0) and desired
            // (2, 0, 1) give fromCart 2 and a result of (0, 0, 1).
            float fromCart = Vector3.Dot(desired, anchor.normalized);
            return fromCart <= 0f ? desired : desired - anchor.normalized * fromCart;
        }

        private void FixedUpdate()
        {
            if (State == null || !State.IsHitched || hauler == null) return;
            Vector3 anchor = Vector3.ProjectOnPlane(hauler.position - body.position, Vector3.up);
            // Ground is probed 0.8 m ahead toward the hauler, so blocking starts before the cart
            // reaches a bad spot.
            RaycastHit ground = GroundAt(body.position + anchor.normalized * 0.8f);
            // The cart is blocked by no ground, ground steeper than MaximumSlope, ground belonging
            // to a ResourceTarget, or a height change from the collider bottom (body y − 0.55) of
            // more than 0.4 m up or 0.5 m down.
            MotionBlocked = ground.collider == null || ground.normal.y < Mathf.Cos(MaximumSlope * Mathf.Deg2Rad) ||
                ground.collider.GetComponentInParent<ResourceTarget>() != null ||
                ground.point.y - (body.position.y - 0.55f) > 0.4f ||
                ground.point.y - (body.position.y - 0.55f) < -0.5f;
            // A blocked cart is fully braked, which zeroes its velocity each step, while
            // FilterHaulerVelocity stops the hauler pulling further away.
            SetBrakes(MotionBlocked);
            if (MotionBlocked) return;

            Vector3 velocity = Vector3.ProjectOnPlane(body.linearVelocity, Vector3.up);
            // The pull is a spring with 2 m of slack: a hauler 3 m away gives a target of 1 m/s,
            // so a resting cart gets 240 N. The velocity × 60 term damps this and the total is
            // capped at 260 N; inside 2 m only damping acts.
            Vector3 targetVelocity = anchor.normalized * Mathf.Max(0f, anchor.magnitude - 2f);
            body.AddForce(Vector3.ClampMagnitude(targetVelocity * 240f - velocity * 60f, 260f),
                ForceMode.Force);

            if (anchor.sqrMagnitude < 0.01f) return;
            // The hitch bar follows the hauler; turning is bounded and checks the cart volume for obstacles.
            Quaternion target = Quaternion.LookRotation(anchor.normalized, Vector3.up);
            // Yaw changes by at most 60° per second, for example 1.2° per step with a 0.02 s fixed
            // step.
            Quaternion turned = Quaternion.RotateTowards(body.rotation, target, 60f * Time.fixedDeltaTime);
            bool clear = true;
            Collider[] obstacles = Physics.OverlapBox(body.position + turned * bounds.center,
                bounds.size * 0.5f, turned, 5, QueryTriggerInteraction.Ignore);
            foreach (Collider obstacle in obstacles)
            {
                // Skips the cart's own children, and a shallow contact under 0.04 m pushing mostly
                // upward (y > 0.7), such as resting ground. Any other penetration keeps the
                // current rotation.
                if (!obstacle.transform.IsChildOf(transform) && Physics.ComputePenetration(bounds, body.position,
                    turned, obstacle, obstacle.transform.position, obstacle.transform.rotation,
                    out Vector3 direction, out float distance) && (direction.y <= 0.7f || distance >= 0.04f))
                { clear = false; break; }
            }
            if (clear) body.MoveRotation(turned);
        }

        private RaycastHit GroundAt(Vector3 point)
        {
            // Finds ground from 1.3 m above to 1.7 m below the point, ignoring the cart itself.
            // With no hit, the default RaycastHit has a null collider, which FixedUpdate treats as
            // blocked.
            return Physics.RaycastAll(point + Vector3.up * 1.3f, Vector3.down, 3f, 1, QueryTriggerInteraction.Ignore)
                .Where(hit => !hit.transform.IsChildOf(transform))
                .OrderBy(hit => hit.distance)
                .FirstOrDefault();
        }

        private void SetBrakes(bool brakes)
        {
            if (brakes)
            {
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
                body.constraints = RigidbodyConstraints.FreezeAll;
            }
            else
            {
                body.constraints = RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ;
            }
        }

        private void RefreshCargo()
        {
            foreach (GameObject cargo in cargoVisuals)
            {
                // Deactivating first hides old cargo at once, since Destroy only takes effect at
                // the end of the frame.
                cargo.SetActive(false);
                Object.Destroy(cargo);
            }
            cargoVisuals.Clear();
            for (int index = 0; index < State.Count; index++)
            {
                WorldResourcePile prefab = State.GetLot(index).Resource.Id == rawPrefab.Resource.Id ? rawPrefab : plankPrefab;
                WorldResourcePile visual = Object.Instantiate(prefab, transform);
                // Lots sit along the cart's length at z = (index − 1) × 0.6, so three lots land at
                // −0.6, 0 and 0.6 m.
                visual.transform.localPosition = new Vector3(0f, 0.15f, (index - 1) * 0.6f);
                visual.transform.localRotation = Quaternion.identity;
                visual.transform.localScale *= 0.7f;
                // Colliders and the pile component are stripped so each copy is only a visual
                // riding with the cart.
                foreach (Collider c in visual.GetComponentsInChildren<Collider>())
                {
                    c.enabled = false; // cargo is transported volume, not an independent physics actor
                    Object.Destroy(c);
                }
                visual.enabled = false;
                Object.Destroy(visual);
                cargoVisuals.Add(visual.gameObject);
            }
            // Mass follows cargo: 12000 g of lots gives 25 + 12 = 37 kg.
            body.mass = EmptyMass + State.MassGrams / 1000f;
        }

        public void RestoreState(CartState restored, Vector3 position, float yaw, Transform actor)
        {
            State = restored;
            // The state is replaced, not merged, and the hauler is kept only if the restored state
            // is hitched.
            hauler = State.IsHitched ? actor : null;
            Quaternion rotation = Quaternion.Euler(0f, yaw, 0f);
            // Setting both body and transform moves the cart at once instead of on the next
            // physics step.
            body.position = position; body.rotation = rotation; transform.SetPositionAndRotation(position, rotation);
            MotionBlocked = false; SetBrakes(!State.IsHitched); RefreshCargo();
        }

        private void OnDisable()
        {
            // Disabling asks the state to unhitch through the owner's id, drops the hauler and
            // brakes the cart.
            if (State != null) State.TryUnhitch(State.OwnerId);
            hauler = null;
            if (body != null) SetBrakes(true);
        }

        private void OnDestroy()
        {
            // The rolling PhysicsMaterial is created at runtime in Create, so it is destroyed
            // along with the cart.
            if (rollingMaterial != null) Object.Destroy(rollingMaterial);
        }
    }
}
