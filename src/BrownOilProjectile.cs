/*
 * Short-lived trigger projectile that becomes a puddle through UltraLeakManager.PlacePuddleAt on
 * its first solid, non-player contact, or destroys itself after 3.5 seconds. On an enemy hit, the
 * puddle goes on the ground below. Any other hit finds the impact point with up to three raycasts
 * and falls back to the projectile's own position on certain layers.
 */
using System;
using UnityEngine;

namespace UltraSlop;

public class BrownOilProjectile : MonoBehaviour
{
    private float _lifetime = 3.5f;
    /// <summary>
    /// Only the first qualifying contact counts, since Destroy takes effect at the end of the frame
    /// and further trigger events may still arrive.
    /// </summary>
    private bool _hit = false;

    private void Update()
    {
        _lifetime -= Time.deltaTime;
        if (_lifetime <= 0f)
        {
            UnityEngine.Object.Destroy(gameObject);
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        if (_hit) return;
        if (other == null || other.isTrigger) return;
        if (other.CompareTag("Player") || other.GetComponentInParent<NewMovement>() != null) return;

        _hit = true;

        // On a direct enemy hit, place the puddle on the ground below
        if (other.GetComponentInParent<EnemyIdentifier>() != null)
        {
            RaycastHit hit0;
            // Searches 6 units straight down on the environment mask; if nothing is found, no
            // puddle is placed, but the projectile is still destroyed.
            if (Physics.Raycast(transform.position, Vector3.down, out hit0, 6f, (int)LayerMaskDefaults.Get(LMD.Environment), QueryTriggerInteraction.Ignore))
            {
                UltraLeakManager.PlacePuddleAt(hit0.point, hit0.normal);
            }
            Destroy(gameObject);
            return;
        }

        Vector3 spawnPos = transform.position;
        Vector3 normal = Vector3.up;
        bool foundSurface = false;

        Rigidbody rb = GetComponent<Rigidbody>();
        Vector3 velocity = rb != null ? rb.velocity : Vector3.down;
        // Falls back to straight down when there is no Rigidbody or the speed is below 0.01.
        Vector3 moveDir = velocity.magnitude > 0.01f ? velocity.normalized : Vector3.down;

        // 1. Cast trajectory ray backwards from current position to hit surface accurately
        RaycastHit hitInfo;
        // Starts 2.5 units back along the path and reaches 6 units, covering up to 3.5 past the
        // projectile, since it may already be inside the surface.
        if (Physics.Raycast(transform.position - moveDir * 2.5f, moveDir, out hitInfo, 6f, (int)LayerMaskDefaults.Get(LMD.Environment), QueryTriggerInteraction.Ignore))
        {
            spawnPos = hitInfo.point;
            normal = hitInfo.normal;
            foundSurface = true;
        }
        else
        {
            // 2. Fallback: cast straight down from above the projectile to find the ground
            RaycastHit downHit;
            // Starts 1.5 units above and casts 4 units down, reaching 2.5 below the projectile.
            if (Physics.Raycast(transform.position + Vector3.up * 1.5f, Vector3.down, out downHit, 4f, (int)LayerMaskDefaults.Get(LMD.Environment), QueryTriggerInteraction.Ignore))
            {
                spawnPos = downHit.point;
                normal = downHit.normal;
                foundSurface = true;
            }
            else
            {
                // 3. Fallback: simple direct raycast on the exact hit object
                RaycastHit directHit;
                // Collider.Raycast tests only the touched collider, from 2 units back and up to 5
                // units long.
                if (other.Raycast(new Ray(transform.position - moveDir * 2f, moveDir), out directHit, 5f))
                {
                    spawnPos = directHit.point;
                    normal = directHit.normal;
                    foundSurface = true;
                }
            }
        }

        // Always spawn exactly flush on target surface (especially on ground/floor)
        if (foundSurface || LayerMaskDefaults.IsMatchingLayer(other.gameObject.layer, LMD.Environment) || 
            other.gameObject.layer == 0 || other.gameObject.layer == 8)
        {
            // Even with no surface found, a puddle is placed at the projectile's position facing
            // up when the collider is on the environment mask or on layer 0 or 8.
            UltraLeakManager.PlacePuddleAt(spawnPos, normal);
        }

        Destroy(gameObject);
    }
}
