/*
 * Holds bounce state for one projectile and reflects it off a collider it touched. Bounce
 * estimates the surface normal and moves the projectile just outside the surface. It then
 * redirects the projectile and spawns a harmless explosion effect and a ricochet sound. It can
 * also break weak breakables and sets the projectile active again. Bounce decrements
 * bouncesRemaining and records the collider and time without checking them itself; they are left
 * for callers to read.
 */
using HarmonyLib;
using UnityEngine;

namespace UltraSlop.Patches
{
    public class SwordsMachinePelletBouncer : MonoBehaviour
    {
        public Projectile projectile;
        public int bouncesRemaining = 4;
        public Collider lastBouncedCollider;
        public float lastBounceTime = -1f;

        /// <summary>
        /// Reference to Projectile's private active field.
        /// </summary>
        private static readonly AccessTools.FieldRef<Projectile, bool> ActiveRef = AccessTools.FieldRefAccess<Projectile, bool>("active");

        public bool Bounce(Collider other)
        {
            if (projectile == null) return false;

            Rigidbody rb = projectile.GetComponent<Rigidbody>();
            
            // Velocity gives the direction when speed exceeds 0.1 (sqrMagnitude 0.01); otherwise
            // the transform's forward is used.
            Vector3 fwd = projectile.transform.forward;
            if (rb != null)
            {
                if (rb.velocity.sqrMagnitude > 0.01f)
                {
                    fwd = rb.velocity.normalized;
                }
            }

            // Start ray slightly behind the bullet to make sure it catches the impact surface!
            Vector3 rayStart = projectile.transform.position - (fwd * 0.5f);
            Ray ray = new Ray(rayStart, fwd);
            Vector3 normal = -fwd;
            Vector3 hitPoint = projectile.transform.position;

            // The raycast spans 3 units on environment layers only.
            if (Physics.Raycast(ray, out RaycastHit hit, 3.0f, LayerMaskDefaults.Get(LMD.Environment)))
            {
                normal = hit.normal;
                hitPoint = hit.point;
            }
            else
            {
                // Fallback: closest point on collider
                Vector3 closest = other.ClosestPoint(projectile.transform.position);
                Vector3 toClosest = projectile.transform.position - closest;
                // When the projectile sits on the closest point, the normal stays opposite to the
                // travel direction.
                if (toClosest.sqrMagnitude > 0.0001f)
                {
                    normal = toClosest.normalized;
                }
                hitPoint = closest;
            }

            Vector3 reflectDir = Vector3.Reflect(fwd, normal).normalized;
            // A degenerate reflection falls back to reversing straight back.
            if (reflectDir.sqrMagnitude < 0.001f)
            {
                reflectDir = -fwd;
            }

            bouncesRemaining--;
            lastBouncedCollider = other;
            lastBounceTime = Time.time;

            // Get bullet radius for padding so it spawns completely outside the floor/wall geometry
            float radius = 0.25f;
            SphereCollider sphereCol = projectile.GetComponent<SphereCollider>();
            if (sphereCol != null)
            {
                radius = sphereCol.radius;
            }

            // For example, a radius of 0.5 places the projectile 0.75 out along the normal from
            // the hit point.
            projectile.transform.position = hitPoint + (normal * (radius + 0.25f));
            projectile.transform.forward = reflectDir;

            if (rb != null)
            {
                // The projectile's speed is used with a floor of 35, so slow projectiles leave the
                // bounce faster.
                float speed = Mathf.Max(projectile.speed, 35.0f);
                rb.velocity = reflectDir * speed;
                rb.rotation = Quaternion.LookRotation(reflectDir);
            }

            if (projectile.explosionEffect != null)
            {
                var expl = Object.Instantiate(projectile.explosionEffect, hitPoint, Quaternion.LookRotation(normal));
                var explosions = expl.GetComponentsInChildren<Explosion>();
                foreach (var e in explosions)
                {
                    // Explosion damage is zeroed, so the effect is visual only.
                    e.damage = 0;
                }
            }

            ProjectileBoostRicochetHelper.PlayRicochetSound(hitPoint);

            if (other.gameObject.TryGetComponent(out Breakable breakable))
            {
                // Only breakables that are neither precisionOnly nor specialCaseOnly, and are weak
                // or interrupt, get broken.
                if (!breakable.precisionOnly && !breakable.specialCaseOnly)
                {
                    if (breakable.weak || breakable.interrupt)
                    {
                        breakable.Break(10f);
                    }
                }
            }

            // Setting active marks the projectile active again. Every path that passes the
            // projectile check returns true.
            ActiveRef(projectile) = true;
            return true;
        }
    }
}
