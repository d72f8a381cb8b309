// Stand-in for UnityEngine's physics: box, sphere and capsule colliders with layers, triggers and IgnoreCollision; ray, sphere, box and capsule casts and overlaps; a Rigidbody that integrates gravity, forces and velocity and is kept out of static colliders; HingeJoint.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    [Flags] public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126 }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum PhysicMaterialCombine { Average, Minimum, Multiply, Maximum }

    public struct LayerMask
    {
        /// <summary>The layers of this stand-in game, by number.</summary>
        public static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "Player", "PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge", "StaticGrabObject", "RoomVolume", "Enemy", "Triggers",
            "PlayerOnlyCollision", "PlayerCollision", "HurtCollider", "CollisionCheck", "PlayerVisionTarget", "LowerCollision", "NavmeshOnly", "Tumble",
        };
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        public static int NameToLayer(string n) => Array.IndexOf(Names, n) is var i && i >= 0 && n != "" ? i : -1;
        public static string LayerToName(int l) => l >= 0 && l < Names.Length ? Names[l] : "";
        public static int GetMask(params string[] names) { int m = 0; foreach (var n in names) { var l = NameToLayer(n); if (l >= 0) m |= 1 << l; } return m; }
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public class PhysicMaterial : Object
    {
        public float dynamicFriction = 0.6f, staticFriction = 0.6f, bounciness;
        public PhysicMaterialCombine frictionCombine, bounceCombine;
        public PhysicMaterial() { }
        public PhysicMaterial(string n) { name = n; }
    }

    public abstract class Collider : Component
    {
        private bool _enabled = true;
        public bool enabled { get => _enabled; set => _enabled = value; }
        public bool isTrigger;
        public PhysicMaterial sharedMaterial, material;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        internal bool Active => _enabled && !destroyed && gameObject.activeInHierarchy;
        /// <summary>The shape in world space as an oriented box (a sphere or capsule inside its box, rounded by Radius).</summary>
        internal abstract void Shape(out Vector3 center, out Vector3 half, out Quaternion rot, out float round);
        public Bounds bounds
        {
            get
            {
                Shape(out var c, out var h, out var r, out var rd);
                var e = Vector3.zero;
                foreach (var ax in new[] { r * Vector3.right * h.x, r * Vector3.up * h.y, r * Vector3.forward * h.z })
                    e += new Vector3(Math.Abs(ax.x), Math.Abs(ax.y), Math.Abs(ax.z));
                return new Bounds(c, (e + Vector3.one * rd) * 2);
            }
        }
        public Vector3 ClosestPoint(Vector3 p)
        {
            Shape(out var c, out var h, out var r, out var rd);
            var l = Quaternion.Inverse(r) * (p - c);
            var q = new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));
            var d = l - q;
            if (rd > 0 && d.magnitude > rd) q += d.normalized * rd; else if (rd > 0) q = l;
            return c + r * q;
        }
        internal float Distance(Vector3 p) => (ClosestPoint(p) - p).magnitude;
        /// <summary>Ray against the shape grown by r; distance or -1.</summary>
        internal bool Ray(Vector3 o, Vector3 d, float max, float grow, out RaycastHit hit)
        {
            Shape(out var c, out var h, out var rot, out var rd);
            hit = default;
            var inv = Quaternion.Inverse(rot);
            var lo = inv * (o - c); var ld = inv * d;
            var ext = h + Vector3.one * (rd + grow);
            float tmin = 0, tmax = max; int axis = -1; float sign = 0;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ld[i]) < 1e-8f) { if (lo[i] < -ext[i] || lo[i] > ext[i]) return false; continue; }
                var t1 = (-ext[i] - lo[i]) / ld[i]; var t2 = (ext[i] - lo[i]) / ld[i];
                var s = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            // A ray that starts inside the shape counts as a hit at distance 0, whereas Unity's
            // Raycast skips colliders the ray starts inside.
            if (axis < 0) { hit = new RaycastHit { collider = this, point = o, normal = -d, distance = 0 }; return true; }
            var n = Vector3.zero; n[axis] = sign;
            hit = new RaycastHit { collider = this, distance = tmin, point = o + d * tmin, normal = rot * n };
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        internal override void Shape(out Vector3 c, out Vector3 h, out Quaternion r, out float round)
        { c = transform.TransformPoint(center); h = Vector3.Scale(size * 0.5f, Abs(transform.lossyScale)); r = transform.rotation; round = 0; }
        internal static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
    }

    public class SphereCollider : Collider
    {
        public Vector3 center; public float radius = 0.5f;
        internal override void Shape(out Vector3 c, out Vector3 h, out Quaternion r, out float round)
        { c = transform.TransformPoint(center); h = Vector3.zero; r = Quaternion.identity; var s = BoxCollider.Abs(transform.lossyScale); round = radius * Math.Max(s.x, Math.Max(s.y, s.z)); }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center; public float radius = 0.5f, height = 2f; public int direction = 1;
        internal override void Shape(out Vector3 c, out Vector3 h, out Quaternion r, out float round)
        {
            // The radius and height are not scaled by lossyScale, whereas Unity scales both with
            // the transform.
            c = transform.TransformPoint(center); r = transform.rotation; round = radius;
            h = Vector3.zero; h[direction] = Math.Max(0, height * 0.5f - radius);
        }
    }

    /// <summary>
    /// A mesh collider is treated as a box of size one centred on its transform, whereas Unity uses
    /// the mesh itself.
    /// </summary>
    public class MeshCollider : BoxCollider { public bool convex; }

    public class Rigidbody : Component
    {
        public Vector3 velocity, angularVelocity;
        public float mass = 1f, drag, angularDrag = 0.05f, maxAngularVelocity = 7f;
        public bool useGravity = true, isKinematic, detectCollisions = true;
        public RigidbodyConstraints constraints;
        public RigidbodyInterpolation interpolation;
        public CollisionDetectionMode collisionDetectionMode;
        private Vector3 _force;
        private float _still;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// These are fixed at the pivot, whereas Unity works the centre of mass out from the
        /// attached colliders.
        /// </summary>
        public Vector3 centerOfMass => Vector3.zero;
        public Vector3 worldCenterOfMass => transform.position;
        /// <summary>
        /// The body jumps there at once, whereas Unity applies the move during the next physics
        /// step.
        /// </summary>
        public void MovePosition(Vector3 p) => transform.position = p;
        public void MoveRotation(Quaternion r) => transform.rotation = r;
        public void AddForce(Vector3 f) => AddForce(f, ForceMode.Force);
        public void AddForce(Vector3 f, ForceMode mode)
        {
            if (isKinematic) return;
            _still = 0;
            switch (mode)
            {
                case ForceMode.Force: _force += f / Math.Max(mass, 1e-4f); break;
                case ForceMode.Acceleration: _force += f; break;
                case ForceMode.Impulse: velocity += f / Math.Max(mass, 1e-4f); break;
                case ForceMode.VelocityChange: velocity += f; break;
            }
        }
        /// <summary>
        /// The position is ignored, so no torque results, whereas Unity also turns the body.
        /// </summary>
        public void AddForceAtPosition(Vector3 f, Vector3 p) => AddForce(f, ForceMode.Force);
        public void AddForceAtPosition(Vector3 f, Vector3 p, ForceMode mode) => AddForce(f, mode);
        /// <summary>
        /// Torque is dropped, whereas Unity spins the body.
        /// </summary>
        public void AddTorque(Vector3 t) { }
        public void AddTorque(Vector3 t, ForceMode m) { }
        /// <summary>
        /// A body counts as sleeping after half a second of moving less than 0.001 per step,
        /// whereas Unity compares the body's energy with a sleep threshold.
        /// </summary>
        public bool IsSleeping() => _still > 0.5f;
        public void WakeUp() { _still = 0; }
        public void Sleep() { velocity = Vector3.zero; _still = 1; }
        public bool SweepTest(Vector3 dir, out RaycastHit hit, float dist, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var all = SweepTestAll(dir, dist, q);
            hit = all.OrderBy(h => h.distance).FirstOrDefault();
            return all.Length > 0;
        }
        public RaycastHit[] SweepTestAll(Vector3 dir, float dist, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var mine = GetComponentsInChildren<Collider>().Where(c => c.Active && !c.isTrigger).ToList();
            var res = new List<RaycastHit>();
            foreach (var c in mine)
            {
                var b = c.bounds; var r = Math.Min(b.extents.x, Math.Min(b.extents.y, b.extents.z));
                foreach (var h in Physics.Cast(b.center, dir.normalized, dist, r, ~0, q))
                    if (!mine.Contains(h.collider) && !Physics.Ignored(c, h.collider)) res.Add(h);
            }
            return res.ToArray();
        }

        /// <summary>
        /// Only position and velocity change here: constraints, angularVelocity, interpolation,
        /// collisionDetectionMode and detectCollisions are never applied, whereas Unity honours
        /// them all.
        /// </summary>
        internal void Step(float dt)
        {
            if (isKinematic || destroyed || !gameObject.activeInHierarchy) return;
            if (useGravity) velocity += Physics.gravity * dt;
            velocity += _force * dt; _force = Vector3.zero;
            velocity *= Math.Max(0, 1 - drag * dt);
            var mine = GetComponentsInChildren<Collider>().Where(c => c.Active && !c.isTrigger).ToList();
            var before = transform.position;
            transform.position += velocity * dt;
            // Kept out of static colliders (and other bodies' colliders it doesn't ignore): pushed out along the shallowest axis.
            foreach (var c in mine)
                foreach (var o in Physics.All.ToList())
                {
                    if (o.isTrigger || !o.Active || mine.Contains(o) || Physics.Ignored(c, o)) continue;
                    var ob = o.attachedRigidbody;
                    // Dynamic bodies pass through one another, whereas in Unity they collide.
                    if (ob != null && !ob.isKinematic && ob != this) continue;
                    if (!Physics.ComputePenetration(c, c.transform.position, c.transform.rotation, o, o.transform.position, o.transform.rotation, out var dir, out var depth)) continue;
                    transform.position += dir * depth;
                    var vn = Vector3.Dot(velocity, dir);
                    if (vn < 0) velocity -= dir * vn;
                    // Sliding on a floor loses a fixed share of speed whatever PhysicMaterial is
                    // set, whereas Unity combines the materials' friction.
                    if (dir.y > 0.5f) velocity = new Vector3(velocity.x * (1 - 8 * dt), velocity.y, velocity.z * (1 - 8 * dt));
                }
            _still = (transform.position - before).magnitude < 0.001f ? _still + dt : 0;
        }
    }

    public struct JointLimits { public float min, max, bounciness; }

    public class Joint : Component
    {
        public Vector3 anchor, axis = Vector3.right, connectedAnchor;
        public Rigidbody connectedBody;
    }

    /// <summary>A hinge: the angle (degrees about axis, from the rest pose) that follows the pull, within its limits.</summary>
    public class HingeJoint : Joint
    {
        public bool useLimits, useSpring, useMotor;
        public JointLimits limits;
        internal float angle_;
        internal Quaternion rest = Quaternion.identity; internal bool rested;
        public float angle => angle_;
        public float velocity;
        /// <summary>Turns the hinge toward the given angle, clamped by the limits, rotating its transform about the axis.</summary>
        public void SetAngle(float a)
        {
            if (!rested) { rest = transform.localRotation; rested = true; }
            if (useLimits) a = Mathf.Clamp(a, limits.min, limits.max);
            angle_ = a;
            // Unity's HingeJoint has no SetAngle. Here the angle changes only through this call,
            // and springs and motors are never applied.
            transform.localRotation = rest * Quaternion.AngleAxis(a, axis);
        }
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0, -9.81f, 0);
        private static readonly HashSet<(int, int)> IgnorePairs = new();
        private static readonly HashSet<(int, int)> IgnoreLayers = new();
        internal static IEnumerable<Collider> All => Object.FindObjectsOfType<Collider>();

        /// <summary>
        /// Unity steps its physics on its own, whereas here nothing moves until this is called.
        /// </summary>
        internal static void Simulate() { foreach (var rb in Object.FindObjectsOfType<Rigidbody>()) rb.Step(Time.fixedDeltaTime); }

        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            var k = Key(a.GetInstanceID(), b.GetInstanceID());
            if (ignore) IgnorePairs.Add(k); else IgnorePairs.Remove(k);
        }
        public static bool GetIgnoreCollision(Collider a, Collider b) => IgnorePairs.Contains(Key(a.GetInstanceID(), b.GetInstanceID()));
        public static void IgnoreLayerCollision(int a, int b, bool ignore = true) { if (ignore) IgnoreLayers.Add(Key(a, b)); else IgnoreLayers.Remove(Key(a, b)); }
        public static bool GetIgnoreLayerCollision(int a, int b) => IgnoreLayers.Contains(Key(a, b));
        private static (int, int) Key(int a, int b) => a < b ? (a, b) : (b, a);
        internal static bool Ignored(Collider a, Collider b) => GetIgnoreCollision(a, b) || GetIgnoreLayerCollision(a.gameObject.layer, b.gameObject.layer);

        /// <summary>
        /// UseGlobal behaves like Ignore here, whereas Unity then follows
        /// Physics.queriesHitTriggers, which is true by default, so triggers are hit.
        /// </summary>
        private static bool Counts(Collider c, int mask, QueryTriggerInteraction q) =>
            c.Active && (mask & (1 << c.gameObject.layer)) != 0 && (!c.isTrigger || q == QueryTriggerInteraction.Collide);

        /// <summary>Every collider the ray of the given thickness meets, nearest first.</summary>
        internal static List<RaycastHit> Cast(Vector3 o, Vector3 d, float max, float radius, int mask, QueryTriggerInteraction q)
        {
            d = d.normalized;
            var res = new List<RaycastHit>();
            foreach (var c in All)
                if (Counts(c, mask, q) && c.Ray(o, d, max, radius, out var h)) res.Add(h);
            res.Sort((a, b) => a.distance.CompareTo(b.distance));
            return res;
        }
        private static int Fill(List<RaycastHit> l, RaycastHit[] into) { int n = Math.Min(l.Count, into.Length); for (int i = 0; i < n; i++) into[i] = l[i]; return n; }
        private static int Fill(List<Collider> l, Collider[] into) { int n = Math.Min(l.Count, into.Length); for (int i = 0; i < n; i++) into[i] = l[i]; return n; }

        public static bool Raycast(Vector3 o, Vector3 d, float max = float.PositiveInfinity, int mask = -5, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Cast(o, d, max, 0, mask, q).Count > 0;
        public static bool Raycast(Vector3 o, Vector3 d, out RaycastHit hit, float max = float.PositiveInfinity, int mask = -5, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        { var l = Cast(o, d, max, 0, mask, q); hit = l.FirstOrDefault(); return l.Count > 0; }
        public static bool Raycast(Ray r, out RaycastHit hit, float max = float.PositiveInfinity, int mask = -5, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(r.origin, r.direction, out hit, max, mask, q);
        public static RaycastHit[] RaycastAll(Vector3 o, Vector3 d, float max = float.PositiveInfinity, int mask = -5, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Cast(o, d, max, 0, mask, q).ToArray();
        public static int RaycastNonAlloc(Vector3 o, Vector3 d, RaycastHit[] hits, float max = float.PositiveInfinity, int mask = -5, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Fill(Cast(o, d, max, 0, mask, q), hits);
        public static bool Linecast(Vector3 a, Vector3 b, int mask = -5, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Cast(a, b - a, (b - a).magnitude, 0, mask, q).Count > 0;
        public static bool Linecast(Vector3 a, Vector3 b, out RaycastHit hit, int mask = -5, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        { var l = Cast(a, b - a, (b - a).magnitude, 0, mask, q); hit = l.FirstOrDefault(); return l.Count > 0; }
        public static bool SphereCast(Vector3 o, float r, Vector3 d, out RaycastHit hit, float max = float.PositiveInfinity, int mask = -5, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        { var l = Cast(o, d, max, r, mask, q); hit = l.FirstOrDefault(); return l.Count > 0; }
        public static int SphereCastNonAlloc(Vector3 o, float r, Vector3 d, RaycastHit[] hits, float max = float.PositiveInfinity, int mask = -5, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Fill(Cast(o, d, max, r, mask, q), hits);
        /// <summary>
        /// Only three points along the capsule are cast, whereas Unity sweeps the whole capsule.
        /// </summary>
        public static int CapsuleCastNonAlloc(Vector3 p1, Vector3 p2, float r, Vector3 d, RaycastHit[] hits, float max = float.PositiveInfinity, int mask = -5, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var best = new Dictionary<Collider, RaycastHit>();
            foreach (var p in new[] { p1, (p1 + p2) * 0.5f, p2 })
                foreach (var h in Cast(p, d, max, r, mask, q))
                    if (!best.TryGetValue(h.collider, out var b) || h.distance < b.distance) best[h.collider] = h;
            return Fill(best.Values.OrderBy(h => h.distance).ToList(), hits);
        }
        /// <summary>
        /// The box is cast as a sphere with its smallest half-extent and rot is ignored, whereas
        /// Unity sweeps the oriented box.
        /// </summary>
        public static int BoxCastNonAlloc(Vector3 c, Vector3 half, Vector3 d, RaycastHit[] hits, Quaternion rot, float max = float.PositiveInfinity, int mask = -5, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Fill(Cast(c, d, max, Math.Min(half.x, Math.Min(half.y, half.z)), mask, q), hits);

        public static Collider[] OverlapSphere(Vector3 p, float r, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            All.Where(c => Counts(c, mask, q) && c.Distance(p) <= r).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 p, float r, Collider[] into, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Fill(OverlapSphere(p, r, mask, q).ToList(), into);
        private static List<Collider> Capsule(Vector3 a, Vector3 b, float r, int mask, QueryTriggerInteraction q) =>
            All.Where(c => Counts(c, mask, q) && Enumerable.Range(0, 5).Any(i => c.Distance(Vector3.Lerp(a, b, i / 4f)) <= r)).ToList();
        public static int OverlapCapsuleNonAlloc(Vector3 a, Vector3 b, float r, Collider[] into, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Fill(Capsule(a, b, r, mask, q), into);
        public static bool CheckCapsule(Vector3 a, Vector3 b, float r, int mask = -5, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Capsule(a, b, r, mask, q).Count > 0;
        public static bool CheckSphere(Vector3 p, float r, int mask = -5, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => OverlapSphere(p, r, mask, q).Length > 0;

        /// <summary>How far and which way collider a, placed at pa, must move to leave b (on their bounds).</summary>
        public static bool ComputePenetration(Collider a, Vector3 pa, Quaternion ra, Collider b, Vector3 pb, Quaternion rb, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero; distance = 0;
            var ba = a.bounds; ba.center += pa - a.transform.position;
            var bb = b.bounds; bb.center += pb - b.transform.position;
            if (!ba.Intersects(bb)) return false;
            float best = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                var up = bb.max[i] - ba.min[i]; var down = ba.max[i] - bb.min[i];
                if (up < best) { best = up; direction = Vector3.zero; direction[i] = 1; }
                if (down < best) { best = down; direction = Vector3.zero; direction[i] = -1; }
            }
            distance = best;
            return best > 0;
        }
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 o, Vector3 d) { origin = o; direction = d.normalized; }
        public Vector3 GetPoint(float d) => origin + direction * d;
    }
}
