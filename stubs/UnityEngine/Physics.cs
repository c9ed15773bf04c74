// Stand-in for the engine's physics (Unity 6 API): colliders, character controller, rigid bodies and
// scene queries. Written for this project from the documented behaviour and the game's calls; it is
// not the engine's code. Shapes are oriented boxes and upright capsules; queries read transforms live.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    [Flags] public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum PhysicsMaterialCombine { Average, Multiply, Minimum, Maximum }
    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8,
        FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64,
        FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126,
    }

    public class PhysicsMaterial : Object
    {
        /// <summary>
        /// bounciness, staticFriction and bounceCombine are stored but never read anywhere in this
        /// stub, so contacts never bounce and never hold a body still by static friction; Unity
        /// applies all three at contacts.
        /// </summary>
        public float dynamicFriction = 0.6f, staticFriction = 0.6f, bounciness;
        public PhysicsMaterialCombine frictionCombine, bounceCombine;
        public PhysicsMaterial() { }
        public PhysicsMaterial(string name) { this.name = name; }

        /// <summary>Combined dynamic friction of two contacts; the mode with the higher priority wins (Average &lt; Minimum &lt; Multiply &lt; Maximum).</summary>
        internal static float Friction(PhysicsMaterial a, PhysicsMaterial b)
        {
            float fa = a?.dynamicFriction ?? 0.6f, fb = b?.dynamicFriction ?? 0.6f;
            PhysicsMaterialCombine ma = a?.frictionCombine ?? 0, mb = b?.frictionCombine ?? 0;
            int[] priority = { 0, 2, 1, 3 };
            return (priority[(int)ma] >= priority[(int)mb] ? ma : mb) switch
            {
                PhysicsMaterialCombine.Minimum => Mathf.Min(fa, fb),
                PhysicsMaterialCombine.Multiply => fa * fb,
                PhysicsMaterialCombine.Maximum => Mathf.Max(fa, fb),
                _ => (fa + fb) * 0.5f,
            };
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        /// <summary>
        /// Always the hit collider's own transform, even when attachedRigidbody is found on a
        /// parent; Unity returns that Rigidbody's transform in that case.
        /// </summary>
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public abstract class Collider : Component
    {
        [SerializeField] internal bool m_Enabled = true;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger;
        public PhysicsMaterial sharedMaterial;
        public Rigidbody attachedRigidbody
        {
            get
            {
                for (var node = transform; node != null; node = node.parent)
                    if (node.GetComponent<Rigidbody>() is { } body && body != null) return body;
                return null;
            }
        }
        /// <summary>The shape where the transform is now.</summary>
        internal abstract Shape WorldShape();
        /// <summary>The shape with the transform moved to a given pose (scale kept).</summary>
        internal abstract Shape ShapeAt(Vector3 position, Quaternion rotation);
        internal static Vector3 Abs(Vector3 v) => new(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));
    }

    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public Vector3 size = Vector3.one;
        private Vector3 Half => Vector3.Scale(Abs(size) * 0.5f, Abs(transform.lossyScale));
        internal override Shape WorldShape() => Shape.Box(transform.TransformPoint(center), transform.rotation, Half);
        internal override Shape ShapeAt(Vector3 position, Quaternion rotation) =>
            Shape.Box(position + rotation * Vector3.Scale(center, transform.lossyScale), rotation, Half);
    }

    /// <summary>An upright capsule moved by Move with collide-and-slide; it pushes nothing and is pushed by nothing.</summary>
    public class CharacterController : Collider
    {
        public Vector3 center = Vector3.zero;
        public float height = 2f, radius = 0.5f, slopeLimit = 45f, stepOffset = 0.3f, skinWidth = 0.08f;
        public bool isGrounded { get; private set; }
        public Vector3 velocity { get; private set; }

        internal override Shape WorldShape() => Capsule(transform.TransformPoint(center));
        internal override Shape ShapeAt(Vector3 position, Quaternion rotation) =>
            Capsule(position + rotation * Vector3.Scale(center, transform.lossyScale));
        private Shape Capsule(Vector3 middle)
        {
            var scale = transform.lossyScale;
            float r = radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
            float half = Mathf.Max(0f, height * Mathf.Abs(scale.y) * 0.5f - r);
            return Shape.Capsule(middle - Vector3.up * half, middle + Vector3.up * half, r);
        }

        private float Walkable => Mathf.Max(Mathf.Cos(slopeLimit * Mathf.Deg2Rad), 0.05f);

        /// <summary>Pushes the capsule out of the obstacles, a few rounds; flags from the contact normals.</summary>
        private CollisionFlags Settle(Shape[] obstacles)
        {
            var flags = CollisionFlags.None;
            for (int round = 0; round < 4; round++)
            {
                bool pushed = false;
                foreach (var obstacle in obstacles)
                {
                    if (!Physics.Penetrate(WorldShape(), obstacle, out var normal, out var depth)) continue;
                    // Walkable ground lifts the capsule straight up, so it neither slides down slopes nor off ledges it rides.
                    transform.position += normal.y >= Walkable ? Vector3.up * (depth / normal.y) : normal * depth;
                    flags |= normal.y > 0.7f ? CollisionFlags.Below : normal.y < -0.7f ? CollisionFlags.Above : CollisionFlags.Sides;
                    pushed = true;
                }
                if (!pushed) break;
            }
            return flags;
        }

        private int Overlapped(Shape[] obstacles) => Array.FindIndex(obstacles, o => Physics.Penetrate(WorldShape(), o, out _, out _));

        /// <summary>Moves down until the capsule touches an obstacle (its index) or the distance runs out (-1, position restored).</summary>
        private int SweepDown(Shape[] obstacles, float distance)
        {
            var origin = transform.position;
            float increment = Mathf.Max(WorldShape().Radius * 0.25f, 1e-3f);
            for (float done = 0f; done < distance; done += increment)
            {
                float lo = done, hi = Mathf.Min(distance, done + increment);
                transform.position = origin + Vector3.down * hi;
                int touched = Overlapped(obstacles);
                if (touched < 0) continue;
                for (int i = 0; i < 20; i++)
                {
                    float mid = (lo + hi) * 0.5f;
                    transform.position = origin + Vector3.down * mid;
                    int found = Overlapped(obstacles);
                    if (found >= 0) { hi = mid; touched = found; } else lo = mid;
                }
                transform.position = origin + Vector3.down * lo;
                return touched;
            }
            transform.position = origin;
            return -1;
        }

        /// <summary>
        /// Collide-and-slide in substeps of at most radius/2. A capsule blocked sideways steps onto a ledge
        /// whose edge is at most stepOffset above its feet and whose top is walkable (within slopeLimit).
        /// </summary>
        public CollisionFlags Move(Vector3 motion)
        {
            if (!enabled || destroyed || !gameObject.activeInHierarchy) return CollisionFlags.None;
            var start = transform.position;
            var shape = WorldShape();
            var reach = Shape.Capsule(shape.Center + motion * 0.5f, shape.Center + motion * 0.5f, shape.BoundRadius + motion.magnitude * 0.5f);
            var obstacles = Physics.Solids().Where(c => c != this && !c.transform.IsChildOf(transform))
                .Select(c => c.WorldShape()).Where(s => Physics.BoundsMeet(reach, s)).ToArray();
            int steps = Mathf.Max(1, Mathf.CeilToInt(motion.magnitude / Mathf.Max(shape.Radius * 0.5f, 1e-3f)));
            var flags = CollisionFlags.None;
            var delta = motion / steps;
            var across = new Vector3(delta.x, 0f, delta.z);
            for (int step = 0; step < steps; step++)
            {
                var before = transform.position;
                float feet = WorldShape().A.y - shape.Radius;
                transform.position += delta;
                var moved = Settle(obstacles);
                if ((moved & CollisionFlags.Sides) != 0 && stepOffset > 0f && across.sqrMagnitude > 1e-10f)
                {
                    // Try climbing: up by stepOffset, across, then down until something is touched.
                    var blocked = transform.position;
                    transform.position = before + Vector3.up * stepOffset;
                    bool clear = Overlapped(obstacles) < 0;
                    transform.position += across;
                    int support = clear && Overlapped(obstacles) < 0 ? SweepDown(obstacles, stepOffset + Mathf.Max(0f, -delta.y)) : -1;
                    bool stepped = false;
                    if (support >= 0)
                    {
                        var body = WorldShape();
                        var ledge = obstacles[support];
                        var contact = ledge.Closest(Physics.NearestOnSegment(body.A, body.B, ledge.Closest));
                        var probe = contact + across * (0.02f / across.magnitude) + Vector3.up * 0.05f;
                        var surface = (probe - ledge.Closest(probe)).normalized;
                        stepped = contact.y <= feet + stepOffset + 1e-3f && surface.y >= Walkable
                            && Vector3.Dot(transform.position - blocked, across) > 1e-4f * across.magnitude;
                    }
                    if (stepped) moved = CollisionFlags.Below;
                    else transform.position = blocked;
                }
                flags |= moved;
            }
            isGrounded = (flags & CollisionFlags.Below) != 0;
            velocity = Time.deltaTime > 0 ? (transform.position - start) / Time.deltaTime : Vector3.zero;
            return flags;
        }
    }

    public class Rigidbody : Component
    {
        public float mass = 1f, linearDamping, angularDamping = 0.05f;
        public bool useGravity = true, isKinematic;
        /// <summary>
        /// interpolation, collisionDetectionMode, solverIterations and solverVelocityIterations are
        /// stored but never read, so every body steps discretely and its transform jumps once per
        /// step; Unity uses them to interpolate poses and to choose continuous collision detection
        /// and the solver's effort.
        /// </summary>
        public RigidbodyInterpolation interpolation;
        public CollisionDetectionMode collisionDetectionMode;
        public int solverIterations = 6, solverVelocityIterations = 1;
        public Vector3 linearVelocity, angularVelocity;
        public RigidbodyConstraints constraints;
        private Vector3 force, impulse;  // accumulated until the next step, both in newton units (× mass for the *Change modes)
        private Quaternion? pendingRotation;

        /// <summary>
        /// These write the transform at once; in Unity, setting Rigidbody.position or rotation
        /// teleports the body, and the transform follows only after the next physics step.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        public void AddForce(Vector3 value, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Force: force += value; break;
                case ForceMode.Acceleration: force += value * mass; break;
                case ForceMode.Impulse: impulse += value; break;
                case ForceMode.VelocityChange: impulse += value * mass; break;
            }
        }
        public void MoveRotation(Quaternion target) => pendingRotation = target;

        private Vector3 Free(Vector3 v, int firstBit) => new(
            ((int)constraints & firstBit) != 0 ? 0f : v.x,
            ((int)constraints & firstBit << 1) != 0 ? 0f : v.y,
            ((int)constraints & firstBit << 2) != 0 ? 0f : v.z);

        internal void Step(float dt)
        {
            if (pendingRotation is { } turned) transform.rotation = turned;
            pendingRotation = null;
            float m = mass > 0f ? mass : 1f;
            if (!isKinematic)
            {
                var v = linearVelocity + (force / m + (useGravity ? Physics.gravity : Vector3.zero)) * dt + impulse / m;
                var w = angularVelocity * (1f / (1f + dt * angularDamping));
                v = Free(v * (1f / (1f + dt * linearDamping)), 2);
                w = Free(w, 16);
                transform.position += v * dt;
                if (w.sqrMagnitude > 1e-12f)
                    transform.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w) * transform.rotation;
                linearVelocity = Resolve(v);
                angularVelocity = w;
            }
            force = impulse = Vector3.zero;
        }

        /// <summary>Pushes the body's own boxes out of every other solid, removing the velocity into each contact and applying sliding friction.</summary>
        private Vector3 Resolve(Vector3 v)
        {
            // Only enabled, non-trigger BoxColliders on the body's own GameObject take part, so
            // colliders on child objects and the controller capsule of the same object never
            // collide for this body; Unity counts every collider attached to the Rigidbody,
            // children included.
            var mine = GetComponents<BoxCollider>().Where(b => b.enabled && !b.isTrigger).ToArray();
            if (mine.Length == 0) return v;
            var others = Physics.Solids().Where(c => !c.transform.IsChildOf(transform)).ToArray();
            for (int round = 0; round < 4; round++)
            {
                bool pushed = false;
                foreach (var box in mine)
                    foreach (var other in others)
                    {
                        Shape own = box.WorldShape(), shape = other.WorldShape();
                        if (!Physics.BoundsMeet(own, shape) || !Physics.Penetrate(own, shape, out var normal, out var depth)) continue;
                        var push = Free(normal * depth, 2);
                        if (push.sqrMagnitude < 1e-12f) continue;
                        // Contacts are one-sided: only the stepped body moves and only its linear
                        // velocity changes, so the other solid is never pushed or sped up even
                        // when it has its own Rigidbody, and no contact ever changes
                        // angularVelocity; in Unity both dynamic bodies respond and off-centre
                        // contacts make the body spin.
                        transform.position += push;
                        pushed = true;
                        float into = Vector3.Dot(v, normal);
                        if (into >= 0f) continue;
                        v -= normal * into;
                        var tangent = v - normal * Vector3.Dot(v, normal);
                        float drop = PhysicsMaterial.Friction(box.sharedMaterial, other.sharedMaterial) * -into;
                        v -= tangent.magnitude <= drop ? tangent : tangent * (drop / tangent.magnitude);
                    }
                if (!pushed) break;
            }
            return Free(v, 2);
        }
    }

    /// <summary>A solid in world space: an oriented box, or the points within Radius of the segment A–B (a sphere when A == B).</summary>
    internal readonly struct Shape
    {
        public readonly bool IsBox;
        public readonly Vector3 Center, Half, A, B;
        public readonly Quaternion Rotation;
        public readonly float Radius;
        private Shape(bool isBox, Vector3 center, Quaternion rotation, Vector3 half, Vector3 a, Vector3 b, float radius)
        { IsBox = isBox; Center = center; Rotation = rotation; Half = half; A = a; B = b; Radius = radius; }
        public static Shape Box(Vector3 center, Quaternion rotation, Vector3 half) => new(true, center, rotation, half, center, center, 0f);
        public static Shape Capsule(Vector3 a, Vector3 b, float radius) => new(false, (a + b) * 0.5f, Quaternion.identity, Vector3.zero, a, b, radius);

        public float BoundRadius => IsBox ? Half.magnitude : (B - A).magnitude * 0.5f + Radius;
        public Vector3 Axis(int i) => Rotation * (i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward);
        /// <summary>Half the length of the box's projection on a unit axis.</summary>
        public float Extent(Vector3 n) =>
            Mathf.Abs(Half.x * Vector3.Dot(Axis(0), n)) + Mathf.Abs(Half.y * Vector3.Dot(Axis(1), n)) + Mathf.Abs(Half.z * Vector3.Dot(Axis(2), n));

        /// <summary>The point of the solid nearest to p (p itself when inside).</summary>
        public Vector3 Closest(Vector3 p)
        {
            if (IsBox)
            {
                var local = Quaternion.Inverse(Rotation) * (p - Center);
                local = new Vector3(Mathf.Clamp(local.x, -Half.x, Half.x), Mathf.Clamp(local.y, -Half.y, Half.y), Mathf.Clamp(local.z, -Half.z, Half.z));
                return Center + Rotation * local;
            }
            var axisPoint = OnSegment(A, B, p);
            var offset = p - axisPoint;
            float length = offset.magnitude;
            return length <= Radius ? p : axisPoint + offset * (Radius / length);
        }
        public float Distance(Vector3 p) => (p - Closest(p)).magnitude;

        public static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            var ab = b - a;
            float lengthSq = ab.sqrMagnitude;
            return lengthSq < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / lengthSq);
        }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 4, DefaultRaycastLayers = ~IgnoreRaycastLayer, AllLayers = ~0;
        private const float Eps = 1e-4f;  // overlaps shallower than this are touching, not overlapping
        public static Vector3 gravity { get; set; } = new(0f, -9.81f, 0f);

        /// <summary>Queries read the transforms live, so there is nothing to synchronise.</summary>
        public static void SyncTransforms() { }

        /// <summary>Advances every active rigid body by one step (called by Engine.Step after FixedUpdate).</summary>
        public static void Simulate(float step)
        {
            if (step <= 0f) return;
            foreach (var body in Engine.Active<Rigidbody>()) if (!body.destroyed) body.Step(step);
        }

        internal static IEnumerable<Collider> Solids() => Engine.Active<Collider>().Where(c => c.enabled && !c.isTrigger);
        /// <summary>
        /// UseGlobal is handled like Collide, so triggers are hit; this matches Unity only while
        /// its queriesHitTriggers setting keeps its default of true, and the stub has no such
        /// setting.
        /// </summary>
        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction query) =>
            Engine.Active<Collider>().Where(c => c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0
                && !(c.isTrigger && query == QueryTriggerInteraction.Ignore));
        internal static bool BoundsMeet(in Shape a, in Shape b) =>
            (a.Center - b.Center).magnitude < a.BoundRadius + b.BoundRadius + Eps;

        // ---- Rays ----
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool found = false;
            foreach (var hit in RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
                if (!found || hit.distance < hitInfo.distance) { hitInfo = hit; found = true; }
            return found;
        }

        /// <summary>One hit per collider the ray enters within maxDistance, in no particular order; colliders containing the origin are skipped.</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            float length = direction.magnitude;
            if (length < 1e-8f || maxDistance < 0f) return hits.ToArray();
            var dir = direction / length;
            foreach (var collider in Candidates(layerMask, queryTriggerInteraction))
            {
                var shape = collider.WorldShape();
                float t = shape.IsBox ? RayBox(shape, origin, dir, out var normal) : RayCapsule(shape, origin, dir, out normal);
                if (t >= 0f && t <= maxDistance)
                    hits.Add(new RaycastHit { point = origin + dir * t, normal = normal, distance = t, collider = collider });
            }
            return hits.ToArray();
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Linecast(start, end, out _, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        /// <summary>Slab test in the box's frame; -1 when missed or when the origin is inside.</summary>
        private static float RayBox(in Shape box, Vector3 origin, Vector3 dir, out Vector3 normal)
        {
            normal = Vector3.zero;
            var inverse = Quaternion.Inverse(box.Rotation);
            Vector3 p = inverse * (origin - box.Center), d = inverse * dir;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                float h = box.Half[i];
                if (Mathf.Abs(d[i]) < 1e-9f)
                {
                    if (p[i] <= -h || p[i] >= h) return -1f;
                    continue;
                }
                float t1 = (-h - p[i]) / d[i], t2 = (h - p[i]) / d[i];
                if (Mathf.Min(t1, t2) > enter) { enter = Mathf.Min(t1, t2); axis = i; }
                exit = Mathf.Min(exit, Mathf.Max(t1, t2));
            }
            if (axis < 0 || enter < 0f || enter >= exit) return -1f;
            var local = Vector3.zero;
            local[axis] = d[axis] > 0f ? -1f : 1f;
            normal = box.Rotation * local;
            return enter;
        }

        /// <summary>Exact ray–capsule: the side cylinder and the two end spheres; -1 when missed or when the origin is inside.</summary>
        private static float RayCapsule(in Shape capsule, Vector3 origin, Vector3 dir, out Vector3 normal)
        {
            normal = Vector3.zero;
            float r = capsule.Radius;
            if ((origin - Shape.OnSegment(capsule.A, capsule.B, origin)).magnitude < r) return -1f;
            float best = float.PositiveInfinity;
            foreach (var end in new[] { capsule.A, capsule.B })
            {
                var m = origin - end;
                float b = Vector3.Dot(m, dir), c = m.sqrMagnitude - r * r, disc = b * b - c;
                if (disc > 0f && -b - Mathf.Sqrt(disc) >= 0f) best = Mathf.Min(best, -b - Mathf.Sqrt(disc));
            }
            var axisVector = capsule.B - capsule.A;
            float length = axisVector.magnitude;
            if (length > 1e-6f)
            {
                var u = axisVector / length;
                Vector3 dp = dir - u * Vector3.Dot(dir, u), mp = (origin - capsule.A) - u * Vector3.Dot(origin - capsule.A, u);
                float qa = dp.sqrMagnitude, qb = Vector3.Dot(mp, dp), qc = mp.sqrMagnitude - r * r, disc = qb * qb - qa * qc;
                if (qa > 1e-12f && disc > 0f)
                {
                    float t = (-qb - Mathf.Sqrt(disc)) / qa, s = Vector3.Dot(origin + dir * t - capsule.A, u);
                    if (t >= 0f && s >= 0f && s <= length) best = Mathf.Min(best, t);
                }
            }
            if (float.IsPositiveInfinity(best)) return -1f;
            var point = origin + dir * best;
            normal = (point - Shape.OnSegment(capsule.A, capsule.B, point)).normalized;
            return best;
        }

        // ---- Volumes ----
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            OverlapBox(center, halfExtents, orientation, layerMask, queryTriggerInteraction).Length > 0;

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlapping(Shape.Box(center, orientation, Collider.Abs(halfExtents)), layerMask, queryTriggerInteraction);

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlapping(Shape.Capsule(position, position, radius), layerMask, queryTriggerInteraction).Length > 0;

        private static Collider[] Overlapping(Shape query, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Candidates(layerMask, queryTriggerInteraction)
                .Where(c => { var s = c.WorldShape(); return BoundsMeet(query, s) && Penetrate(query, s, out _, out _); }).ToArray();

        /// <summary>
        /// The distance from the moving sphere's centre to a convex shape is convex along the ray, so the
        /// closest approach is found by ternary search and the first contact by bisection before it.
        /// Colliders the sphere overlaps at the start are skipped, as in the engine.
        /// </summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            float length = direction.magnitude;
            if (length < 1e-8f || maxDistance < 0f) return false;
            var dir = direction / length;
            // The search never goes beyond 10000 units, even when maxDistance is larger or
            // infinite, so farther colliders are never reported; Unity does not cap the cast
            // length this way.
            float reach = Mathf.Min(maxDistance, 1e4f);
            var swept = Shape.Capsule(origin, origin + dir * reach, radius);
            bool found = false;
            foreach (var collider in Candidates(layerMask, queryTriggerInteraction))
            {
                var shape = collider.WorldShape();
                if (!BoundsMeet(swept, shape)) continue;
                float Gap(float t) => shape.Distance(origin + dir * t);
                if (Gap(0f) < radius) continue;
                float nearest = ArgMin(Gap, 0f, reach);
                if (Gap(nearest) >= radius) continue;
                float lo = 0f, hi = nearest;
                for (int i = 0; i < 32; i++) { float mid = (lo + hi) * 0.5f; if (Gap(mid) < radius) hi = mid; else lo = mid; }
                if (found && lo >= hitInfo.distance) continue;
                var centre = origin + dir * lo;
                var point = shape.Closest(centre);
                var normal = centre - point;
                hitInfo = new RaycastHit { point = point, normal = normal.sqrMagnitude > 1e-12f ? normal / normal.magnitude : -dir, distance = lo, collider = collider };
                found = true;
            }
            return found;
        }

        /// <summary>Minimum of a convex function on [lo, hi] by ternary search.</summary>
        private static float ArgMin(Func<float, float> f, float lo, float hi)
        {
            for (int i = 0; i < 60 && hi - lo > 1e-6f * (1f + hi); i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (f(m1) <= f(m2)) hi = m2; else lo = m1;
            }
            return (lo + hi) * 0.5f;
        }

        // ---- Penetration ----
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA,
            Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance) =>
            Penetrate(colliderA.ShapeAt(positionA, rotationA), colliderB.ShapeAt(positionB, rotationB), out direction, out distance);

        /// <summary>Whether a and b overlap by more than touching; direction is the way to move a out of b, depth how far.</summary>
        internal static bool Penetrate(in Shape a, in Shape b, out Vector3 direction, out float depth)
        {
            if (a.IsBox && b.IsBox) return BoxBox(a, b, out direction, out depth);
            if (!a.IsBox && b.IsBox) return CapsuleBox(a, b, out direction, out depth);
            if (a.IsBox) { bool hit = CapsuleBox(b, a, out direction, out depth); direction = -direction; return hit; }
            // Capsule against capsule: closest points of the two segments.
            var other = b;
            var p = NearestOnSegment(a.A, a.B, x => Shape.OnSegment(other.A, other.B, x));
            var q = Shape.OnSegment(b.A, b.B, p);
            float gap = (p - q).magnitude;
            depth = a.Radius + b.Radius - gap;
            direction = gap > 1e-6f ? (p - q) / gap : Vector3.up;
            return depth > Eps;
        }

        /// <summary>The point of segment a–b nearest to a convex set given by its closest-point function.</summary>
        internal static Vector3 NearestOnSegment(Vector3 a, Vector3 b, Func<Vector3, Vector3> closest)
        {
            if ((b - a).sqrMagnitude < 1e-12f) return a;
            float t = ArgMin(s => { var x = Vector3.Lerp(a, b, s); return (x - closest(x)).magnitude; }, 0f, 1f);
            return Vector3.Lerp(a, b, t);
        }

        /// <summary>Separating-axis test: the three face axes of each box and their nine cross products; the shallowest axis wins.</summary>
        private static bool BoxBox(in Shape a, in Shape b, out Vector3 direction, out float depth)
        {
            direction = Vector3.up;
            depth = float.PositiveInfinity;
            float best = float.PositiveInfinity;
            var offset = a.Center - b.Center;
            for (int i = 0; i < 15; i++)
            {
                var n = i < 3 ? a.Axis(i) : i < 6 ? b.Axis(i - 3) : Vector3.Cross(a.Axis((i - 6) / 3), b.Axis((i - 6) % 3));
                float length = n.magnitude;
                if (length < 1e-3f) continue;
                n /= length;
                float along = Vector3.Dot(offset, n), overlap = a.Extent(n) + b.Extent(n) - Mathf.Abs(along);
                if (overlap <= Eps) return false;
                float score = i < 6 ? overlap : overlap * 1.001f + Eps;  // prefer face axes on ties
                if (score < best) { best = score; depth = overlap; direction = along < 0f ? -n : n; }
            }
            return true;
        }

        private static bool CapsuleBox(in Shape capsule, in Shape box, out Vector3 direction, out float depth)
        {
            var solid = box;
            var p = NearestOnSegment(capsule.A, capsule.B, solid.Closest);
            var q = box.Closest(p);
            float gap = (p - q).magnitude;
            if (gap > 1e-5f)
            {
                direction = (p - q) / gap;
                depth = capsule.Radius - gap;
                return depth > Eps;
            }
            // The segment reaches into the box: separating axes are the box faces and the segment crossed with them.
            direction = Vector3.up;
            depth = float.PositiveInfinity;
            var axis = capsule.B - capsule.A;
            for (int i = 0; i < 6; i++)
            {
                var n = i < 3 ? box.Axis(i) : Vector3.Cross(axis, box.Axis(i - 3));
                float length = n.magnitude;
                if (length < 1e-4f) continue;
                n /= length;
                float ca = Vector3.Dot(capsule.A, n), cb = Vector3.Dot(capsule.B, n), c = Vector3.Dot(box.Center, n), e = box.Extent(n);
                float up = c + e - (Mathf.Min(ca, cb) - capsule.Radius), down = Mathf.Max(ca, cb) + capsule.Radius - (c - e);
                if (up < depth) { depth = up; direction = n; }
                if (down < depth) { depth = down; direction = -n; }
            }
            return depth > Eps;
        }
    }
}
