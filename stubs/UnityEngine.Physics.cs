// Stand-in for the Unity engine's physics (UnityEngine): colliders, rigidbodies and the queries
// (raycasts, sphere casts, overlaps) answered over the stand-in's live colliders, with sphere, box and
// capsule shapes as their bounding shapes. No simulation steps bodies: velocity is plain data.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force, Impulse, VelocityChange, Acceleration }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    [Flags]
    public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126 }

    public class PhysicMaterial : Object
    {
        public float bounciness, dynamicFriction, staticFriction;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicMaterial material { get; set; }
        public PhysicMaterial sharedMaterial { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) => Physics.Cast(this, ray.origin, ray.direction.normalized, 0f, maxDistance, out hitInfo);
        /// <summary>
        /// Every collider is treated as a sphere of this radius for the queries and contacts below,
        /// unlike Unity, which uses the collider's real shape.
        /// </summary>
        internal virtual float Radius => 0.5f * MaxScale;
        internal float MaxScale { get { Vector3 s = transform.lossyScale; return Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))); } }
        internal virtual Vector3 Center => transform.position;
        public Bounds bounds => new Bounds(Center, Vector3.one * Radius * 2f);
        public Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 d = p - Center;
            return d.magnitude <= Radius ? p : Center + d.normalized * Radius;
        }
    }
    public class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public Vector3 center { get; set; }
        internal override float Radius => radius * MaxScale;
        internal override Vector3 Center => transform.TransformPoint(center);
    }
    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
        public Vector3 center { get; set; }
        /// <summary>
        /// The sphere takes half the largest side, so the box's corners stick out of it.
        /// </summary>
        internal override float Radius => 0.5f * Mathf.Max(size.x, Mathf.Max(size.y, size.z)) * MaxScale;
        internal override Vector3 Center => transform.TransformPoint(center);
    }
    public class CapsuleCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public Vector3 center { get; set; }
        public int direction { get; set; } = 1;
        /// <summary>
        /// Approximated by one sphere of the larger of radius and half height, so a tall capsule is
        /// as wide as it is high.
        /// </summary>
        internal override float Radius => Mathf.Max(radius, height * 0.5f) * MaxScale;
        internal override Vector3 Center => transform.TransformPoint(center);
    }
    public class MeshCollider : Collider
    {
        /// <summary>
        /// The mesh is ignored; the collider keeps the base half-unit sphere.
        /// </summary>
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
    }
    public class CharacterController : Collider
    {
        /// <summary>
        /// Plain data that stays false unless set, whereas Unity sets it from movement.
        /// </summary>
        public bool isGrounded { get; set; }
        public float height { get; set; } = 2f;
        public float radius { get; set; } = 0.5f;
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
        public RigidbodyConstraints constraints { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);
        public void AddForce(Vector3 force, ForceMode mode)
        {
            switch (mode)
            {
                case ForceMode.Force: velocity += force / mass * Time.fixedDeltaTime; break;
                case ForceMode.Acceleration: velocity += force * Time.fixedDeltaTime; break;
                case ForceMode.Impulse: velocity += force / mass; break;
                default: velocity += force; break;
            }
        }
        public void AddForce(float x, float y, float z, ForceMode mode) => AddForce(new Vector3(x, y, z), mode);
        /// <summary>
        /// Ignores the mode and divides by mass alone, unlike Unity, which applies the inertia
        /// tensor and honours the force mode.
        /// </summary>
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) => angularVelocity += torque / mass;
        public void AddExplosionForce(float force, Vector3 position, float radius, float upwards = 0f, ForceMode mode = ForceMode.Force)
        {
            Vector3 d = this.position - position;
            float falloff = radius <= 0f ? 1f : Mathf.Clamp01(1f - d.magnitude / radius);
            // The upwards term is added to the push direction, unlike Unity, which lowers the
            // explosion point by that amount.
            AddForce((d.normalized + Vector3.up * upwards).normalized * force * falloff, mode);
        }
        public void MovePosition(Vector3 p) => position = p;
        public void MoveRotation(Quaternion r) => rotation = r;
        public void Sleep() { velocity = Vector3.zero; angularVelocity = Vector3.zero; }
        public void WakeUp() { }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider?.transform;
        public Rigidbody rigidbody => collider?.attachedRigidbody;
    }

    public struct Ray
    {
        public Vector3 origin { get; set; }
        public Vector3 direction { get; set; }
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
        public Vector3 GetPoint(float d) => origin + direction * d;
    }

    public class Collision
    {
        public GameObject gameObject => collider?.gameObject;
        public Transform transform => collider?.transform;
        public Collider collider { get; set; }
        public Rigidbody rigidbody => collider?.attachedRigidbody;
        public Vector3 relativeVelocity { get; set; }
        public ContactPoint[] contacts { get; set; } = new ContactPoint[0];
        public int contactCount => contacts.Length;
        public ContactPoint GetContact(int i) => contacts[i];
    }

    public struct ContactPoint
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~4;
        public const int AllLayers = ~0;
        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);
        private static readonly HashSet<(int, int)> IgnoredLayers = new HashSet<(int, int)>();
        private static readonly HashSet<(Collider, Collider)> IgnoredPairs = new HashSet<(Collider, Collider)>();

        public static void IgnoreLayerCollision(int a, int b, bool ignore = true) { if (ignore) IgnoredLayers.Add((Math.Min(a, b), Math.Max(a, b))); else IgnoredLayers.Remove((Math.Min(a, b), Math.Max(a, b))); }
        public static bool GetIgnoreLayerCollision(int a, int b) => IgnoredLayers.Contains((Math.Min(a, b), Math.Max(a, b)));
        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true) { if (ignore) IgnoredPairs.Add((a, b)); else IgnoredPairs.Remove((a, b)); }

        private static HashSet<(Collider, Collider)> _touching = new HashSet<(Collider, Collider)>();

        /// <summary>One physics step, run by each frame: rigidbodies fall and move by their velocity (no
        /// collision response), and overlapping colliders, one of them on a rigidbody, get the trigger or
        /// collision messages.</summary>
        public static void Simulate(float step)
        {
            foreach (Rigidbody rb in EngineLoop.AllObjects<Rigidbody>().Where(r => !r.isKinematic && r.gameObject.activeInHierarchy))
            {
                if (rb.useGravity) rb.velocity += gravity * step;
                rb.position += rb.velocity * step;
            }
            var live = EngineLoop.AllObjects<Collider>().Where(c => c.enabled && c.gameObject.activeInHierarchy).Select(c => (collider: c, rb: c.attachedRigidbody)).ToList();
            var touching = new HashSet<(Collider, Collider)>();
            for (int i = 0; i < live.Count; i++)
                for (int j = i + 1; j < live.Count; j++)
                {
                    Collider a = live[i].collider, b = live[j].collider;
                    if (live[i].rb == null && live[j].rb == null || live[i].rb == live[j].rb) continue;
                    if (IgnoredPairs.Contains((a, b)) || IgnoredPairs.Contains((b, a)) || GetIgnoreLayerCollision(a.gameObject.layer, b.gameObject.layer)) continue;
                    // Contacts are a sphere-distance test, so a pair sitting still stays touching
                    // each step; a non-trigger pair gets only OnCollisionEnter, and no Exit
                    // messages are sent for any pair, unlike Unity.
                    if (Vector3.Distance(a.Center, b.Center) > a.Radius + b.Radius) continue;
                    touching.Add((a, b));
                    bool trigger = a.isTrigger || b.isTrigger, stay = _touching.Contains((a, b));
                    if (stay && !trigger) continue;
                    string message = trigger ? (stay ? "OnTriggerStay" : "OnTriggerEnter") : "OnCollisionEnter";
                    Contact(a, b, message);
                    Contact(b, a, message);
                }
            _touching = touching;
        }

        private static void Contact(Collider self, Collider other, string message)
        {
            // The contact point and normal come from the two bounding spheres' centres, not real
            // surfaces.
            object arg = message == "OnCollisionEnter"
                ? new Collision { collider = other, relativeVelocity = (other.attachedRigidbody?.velocity ?? Vector3.zero) - (self.attachedRigidbody?.velocity ?? Vector3.zero),
                    contacts = new[] { new ContactPoint { point = self.Center + (other.Center - self.Center).normalized * self.Radius, normal = (self.Center - other.Center).normalized } } }
                : (object)other;
            foreach (MonoBehaviour b in self.GetComponents<MonoBehaviour>())
                if (Object.Alive(b) && b.isActiveAndEnabled) EngineLoop.Send(b, message, arg);
        }

        private static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q) =>
            EngineLoop.AllObjects<Collider>().Where(c => c.enabled && c.gameObject.activeInHierarchy && (mask & (1 << c.gameObject.layer)) != 0 && (!c.isTrigger || q != QueryTriggerInteraction.Ignore));

        // Sphere-vs-ray: the distance along the ray where a sphere of radius r, swept, first touches c.
        internal static bool Cast(Collider c, Vector3 origin, Vector3 dir, float r, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Vector3 oc = origin - c.Center;
            float rad = c.Radius + r, b = Vector3.Dot(oc, dir), cc = oc.sqrMagnitude - rad * rad;
            if (cc > 0f && b > 0f) return false;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            float t = Mathf.Max(0f, -b - Mathf.Sqrt(disc));
            if (t > maxDistance) return false;
            Vector3 centre = origin + dir * t;
            Vector3 normal = (centre - c.Center).normalized;
            hit = new RaycastHit { point = c.Center + normal * c.Radius, normal = normal, distance = t, collider = c };
            return true;
        }

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (Collider c in Candidates(layerMask, q))
                if (Cast(c, origin, dir, radius, maxDistance, out RaycastHit h)) hits.Add(h);
            // Sorted by distance, whereas Unity's cast-all queries give no order.
            return hits.OrderBy(h => h.distance).ToArray();
        }
        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => SphereCastAll(ray.origin, radius, ray.direction, maxDistance, layerMask, q);
        /// <summary>
        /// With zero radius a collider that contains the origin is still reported, at distance 0,
        /// unlike Unity's RaycastAll, which misses colliders the ray starts inside.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => SphereCastAll(origin, 0f, direction, maxDistance, layerMask, q);
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, q);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            // As in Unity, the single casts skip a collider the cast starts inside (distance 0).
            RaycastHit[] hits = SphereCastAll(origin, radius, direction, maxDistance, layerMask, q).Where(h => h.distance > 0f).ToArray();
            hitInfo = hits.FirstOrDefault();
            return hits.Length > 0;
        }
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => SphereCast(ray.origin, radius, ray.direction, out hitInfo, maxDistance, layerMask, q);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => SphereCast(origin, 0f, direction, out hitInfo, maxDistance, layerMask, q);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(origin, direction, out _, maxDistance, layerMask, q);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, q);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Linecast(start, end, out _, layerMask, q);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(start, end - start, out hitInfo, Vector3.Distance(start, end), layerMask, q);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Candidates(layerMask, q).Where(c => Vector3.Distance(c.Center, position) <= radius + c.Radius).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            Collider[] found = OverlapSphere(position, radius, layerMask, q);
            int n = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, n);
            return n;
        }
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => OverlapSphere(position, radius, layerMask, q).Length > 0;
        /// <summary>
        /// The orientation is ignored and the box becomes the sphere through its corners.
        /// </summary>
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => OverlapSphere(center, halfExtents.magnitude, layerMask, q);
        /// <summary>
        /// The capsule becomes one sphere covering both end caps.
        /// </summary>
        public static Collider[] OverlapCapsule(Vector3 p0, Vector3 p1, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => OverlapSphere((p0 + p1) * 0.5f, radius + Vector3.Distance(p0, p1) * 0.5f, layerMask, q);
    }
}
