/*
 * Harmony patches that change how RevolverBeam behaves for beams of gun variation 2. The Start
 * prefix marks such beams and lets them hit projectiles. The Shoot prefix may widen the enemy
 * layer mask on beams that have already bounced or hit something. PiercingShotOrder then rebuilds
 * the hit list: it drops near-shooter player hits and adds projectiles found by a sphere cast.
 * ExecuteHits turns those projectile hits into explosions and player hits into self-damage,
 * skipping the original method for both. A RicochetAimAssist postfix can re-aim ricochets at the
 * player, and a Coin prefix records the coin as previouslyHitTransform.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltraSlop.Patches
{
    [HarmonyPatch]
    public static class SharpshooterPatches
    {
        /// <summary>
        /// Each accessor reaches a private RevolverBeam field by name and returns it by reference,
        /// so assigning through the call writes the beam's own field.
        /// </summary>
        private static readonly AccessTools.FieldRef<RevolverBeam, LayerMask> EnemyLayerMaskRef = AccessTools.FieldRefAccess<RevolverBeam, LayerMask>("enemyLayerMask");
        private static readonly AccessTools.FieldRef<RevolverBeam, bool> HasHitProjectileRef = AccessTools.FieldRefAccess<RevolverBeam, bool>("hasHitProjectile");

        [HarmonyPatch(typeof(RevolverBeam), "Start")]
        [HarmonyPrefix]
        public static void StartPrefix(RevolverBeam __instance)
        {
            if (__instance == null) return;
            // A beam counts as variation 2 if it is flagged itself or if its source weapon has a
            // Revolver of variation 2. Copying that onto gunVariation lets the later patches test
            // only the beam.
            if (__instance.gunVariation == 2 || (__instance.sourceWeapon != null && __instance.sourceWeapon.TryGetComponent<Revolver>(out var rev) && rev.gunVariation == 2))
            {
                __instance.gunVariation = 2;
                __instance.canHitProjectiles = true;
            }
        }

        [HarmonyPatch(typeof(RevolverBeam), "Shoot")]
        [HarmonyPrefix]
        public static void ShootPrefix(RevolverBeam __instance)
        {
            if (__instance == null) return;
            if (__instance.gunVariation != 2) return;

            if (PluginConfig.RedRevolverSelfDamage != null && PluginConfig.RedRevolverSelfDamage.value)
            {
                // Only beams that have already hit or ricocheted get the extra layer: hitAmount
                // above 1, a ricochet flag or count, or a previously hit transform.
                if (__instance.hitAmount > 1 || __instance.hasBeenRicocheter || __instance.ricochetAmount > 0 || __instance.previouslyHitTransform != null)
                {
                    LayerMask currentMask = EnemyLayerMaskRef(__instance);
                    // LayerMask converts to and from int here, so bit 2 is ORed in. For example, a
                    // mask of 8 becomes 12.
                    EnemyLayerMaskRef(__instance) = currentMask | (1 << 2);
                }
            }

            if (__instance.ricochetSound != null)
            {
                // The beam's ricochet sound is handed to ProjectileBoostRicochetHelper to keep.
                ProjectileBoostRicochetHelper.CacheRicochetSound(__instance.ricochetSound);
            }
        }

        [HarmonyPatch(typeof(RevolverBeam), "PiercingShotOrder")]
        [HarmonyPrefix]
        public static void PiercingShotOrderPrefix(RevolverBeam __instance, ref PhysicsCastResult[] allHits, PhysicsCastResult rayHit)
        {
            if (__instance == null) return;
            // Start sets both flags together for variation 2 beams, so this guard passes for them
            // and for any beam that already had canHitProjectiles.
            if (__instance.gunVariation != 2 && !__instance.canHitProjectiles) return;

            // The rebuilt list replaces allHits through the ref parameter. hitTransforms stops the
            // same transform from being listed twice.
            List<PhysicsCastResult> filteredHits = new List<PhysicsCastResult>();
            HashSet<Transform> hitTransforms = new HashSet<Transform>();

            if (allHits != null)
            {
                foreach (var hit in allHits)
                {
                    if (hit.transform != null)
                    {
                        // With self-damage on, a player hit closer than 1 unit on a beam that has
                        // not been reflected yet is dropped. ExecuteHits applies the same rule
                        // again.
                        if (PluginConfig.RedRevolverSelfDamage != null && PluginConfig.RedRevolverSelfDamage.value && __instance.previouslyHitTransform == null && hit.transform.CompareTag("Player") && hit.distance < 1f)
                        {
                            continue;
                        }
                        filteredHits.Add(hit);
                        hitTransforms.Add(hit.transform);
                    }
                }
            }

            if (__instance.canHitProjectiles)
            {
                Vector3 origin = __instance.transform.position;
                Vector3 fwd = __instance.transform.forward;
                // The scan reaches 1 unit past the ray's own hit when that hit is farther than 0.1
                // (12 becomes 13). Otherwise it reaches 250.
                float distanceLimit = rayHit.distance > 0.1f ? rayHit.distance + 1.0f : 250f;
                float thickness = 2.0f;

                // The sphere cast has radius 2, checks layer 14 only, and includes trigger
                // colliders.
                RaycastHit[] allProjectileHits = Physics.SphereCastAll(origin, thickness, fwd, distanceLimit, 1 << 14, QueryTriggerInteraction.Collide);
                if (allProjectileHits != null && allProjectileHits.Length > 0)
                {
                    foreach (var h in allProjectileHits)
                    {
                        // Transforms already in the list and the one the beam last bounced from
                        // are skipped.
                        if (h.transform != null && !hitTransforms.Contains(h.transform) && h.transform != __instance.previouslyHitTransform)
                        {
                            if (h.transform.TryGetComponent(out Projectile proj))
                            {
                                // A projectile with zero speed, zero turnSpeed and no decorative
                                // flag is ignored. ExecuteHits uses the same test.
                                if (proj.speed != 0f || proj.turnSpeed != 0f || proj.decorative)
                                {
                                    PhysicsCastResult hitResult = PhysicsCastResult.FromRaycastHit(h);
                                    filteredHits.Add(hitResult);
                                    hitTransforms.Add(h.transform);
                                }
                            }
                        }
                    }
                }
            }

            // Projectile hits are appended after the original hits, not merged by distance.
            allHits = filteredHits.ToArray();
        }

        [HarmonyPatch(typeof(RevolverBeam), "ExecuteHits")]
        [HarmonyPrefix]
        public static bool ExecuteHitsPrefix(RevolverBeam __instance, PhysicsCastResult currentHit)
        {
            if (__instance == null) return true;

            Transform hitTransform = currentHit.transform;
            if (hitTransform == null) return true;

            GameObject hitObj = hitTransform.gameObject;
            if (hitObj == null) return true;

            if (__instance.canHitProjectiles && hitObj.layer == 14 && hitObj.TryGetComponent(out Projectile proj))
            {
                 if (proj.speed != 0f || proj.turnSpeed != 0f || proj.decorative)
                 {
                     // A superExplosion is spawned at the projectile and parented to the beam's
                     // parent, keeping its world position. Its explosions hit enemies only and
                     // keep their sourceWeapon when the beam has none.
                     GameObject expPrefab = MonoSingleton<DefaultReferenceManager>.Instance?.superExplosion;
                     if (expPrefab != null)
                     {
                         GameObject exp = UnityEngine.Object.Instantiate(expPrefab, proj.transform.position, Quaternion.identity);
                         if (!exp.activeSelf) exp.SetActive(true);
                         exp.transform.SetParent(__instance.transform.parent, true);

                         foreach (Explosion e in exp.GetComponentsInChildren<Explosion>())
                         {
                             e.sourceWeapon = __instance.sourceWeapon ?? e.sourceWeapon;
                             e.canHit = AffectedSubjects.EnemiesOnly;
                         }
                     }

                     Object.Destroy(proj.gameObject);

                     // The flag is still false on the first projectile a beam destroys, so only
                     // that one triggers ParryFlash.
                     if (!HasHitProjectileRef(__instance))
                     {
                         MonoSingleton<TimeController>.Instance?.ParryFlash();
                     }
                     HasHitProjectileRef(__instance) = true;
                     return false;
                 }
            }

            if (__instance.gunVariation == 2 && PluginConfig.RedRevolverSelfDamage != null && PluginConfig.RedRevolverSelfDamage.value)
            {
                // Only non-trigger colliders tagged Player reach the self-damage path.
                if (!currentHit.collider.isTrigger && hitObj.CompareTag("Player"))
                {
                    // A near-shooter hit before any reflection is swallowed without damage.
                    if (__instance.previouslyHitTransform == null && currentHit.distance < 1f)
                    {
                        return false;
                    }

                    if (__instance.enemyHitSound != null)
                    {
                        Object.Instantiate(__instance.enemyHitSound, currentHit.point, Quaternion.identity);
                    }

                    // The starting 30 is always replaced. A configured amount above 0 wins;
                    // otherwise it is beam damage times 10, rounded, with a minimum of 10. For
                    // example, 2.5 gives 25 and 0.4 gives 10.
                    int damage = 30;
                    if (PluginConfig.RedRevolverSelfDamageAmount != null && PluginConfig.RedRevolverSelfDamageAmount.value > 0)
                    {
                        damage = PluginConfig.RedRevolverSelfDamageAmount.value;
                    }
                    else
                    {
                        damage = Mathf.Max(10, Mathf.RoundToInt(__instance.damage * 10f));
                    }

                    // In FPS mode the player takes the damage; otherwise the platformer character
                    // is exploded instead, and the computed damage goes unused.
                    if (MonoSingleton<PlayerTracker>.Instance != null && MonoSingleton<PlayerTracker>.Instance.playerType == PlayerType.FPS)
                    {
                        MonoSingleton<NewMovement>.Instance?.GetHurt(damage, true, 1.0f, false, false, 0.35f, false);
                    }
                    else if (MonoSingleton<PlatformerMovement>.Instance != null)
                    {
                        MonoSingleton<PlatformerMovement>.Instance.Explode(false);
                    }
                    
                    MonoSingleton<CameraController>.Instance?.CameraShake(1.0f);
                    return false;
                }
            }

            return true;
        }

        [HarmonyPatch(typeof(RevolverBeam), "RicochetAimAssist")]
        [HarmonyPostfix]
        public static void RicochetAimAssistPostfix(RevolverBeam __instance, GameObject beam, bool aimAtHead)
        {
            if (__instance == null || beam == null) return;
            if (__instance.gunVariation != 2) return;

            if (PluginConfig.RedRevolverAimAssistAtPlayer == null || !PluginConfig.RedRevolverAimAssistAtPlayer.value) return;

            NewMovement nm = MonoSingleton<NewMovement>.Instance;
            if (nm == null || nm.dead || nm.hp <= 0) return;

            Vector3 origin = beam.transform.position;
            Vector3 forward = beam.transform.forward;

            // The target is a point 1.2 units above the player's origin.
            Vector3 playerHeadPos = nm.transform.position + Vector3.up * 1.2f;
            Vector3 toPlayer = playerHeadPos - origin;
            float projLengthOnForward = Vector3.Dot(toPlayer, forward);

            // Distance along the beam's forward axis must be between 0.5 and 150. For example, a
            // head 20 ahead and 3 sideways passes both this check and the 5-unit line-distance
            // check below.
            if (projLengthOnForward < 0.5f || projLengthOnForward > 150f) return;

            Vector3 projPoint = origin + forward * projLengthOnForward;
            float distToForward = Vector3.Distance(playerHeadPos, projPoint);

            if (distToForward > 5.0f) return;

            Vector3 dirToPlayer = toPlayer.normalized;
            PhysicsCastResult envHit = default;
            PortalTraversalV2[] traversals = default;
            Vector3 endPoint = default;
            // A true result from the portal-aware environment raycast along the direct line
            // cancels the re-aim.
            if (PortalPhysicsV2.Raycast(origin, dirToPlayer, toPlayer.magnitude, LayerMaskDefaults.Get(LMD.Environment), ref envHit, ref traversals, ref endPoint, QueryTriggerInteraction.Ignore)) return;

            // Enemy-layer hits between 0.1 and the projected distance block the re-aim if they are
            // a living enemy or a coin that is unshot or was shot by an enemy.
            RaycastHit[] allObstacles = Physics.SphereCastAll(origin, 5f, forward, projLengthOnForward, LayerMaskDefaults.Get(LMD.Enemies));
            bool obstructed = false;
            if (allObstacles != null && allObstacles.Length > 0)
            {
                foreach (var hit in allObstacles)
                {
                    if (hit.distance < projLengthOnForward && hit.distance > 0.1f)
                    {
                        if (hit.transform.TryGetComponent(out EnemyIdentifierIdentifier eid) && eid.eid != null && !eid.eid.dead)
                        {
                            obstructed = true;
                            break;
                        }
                        
                        if (hit.transform.TryGetComponent(out Coin coin))
                        {
                            if (!coin.shot || coin.shotByEnemy)
                            {
                                obstructed = true;
                                break;
                            }
                        }
                    }
                }
            }
            if (obstructed) return;

            // LookAt turns the beam to face the head point directly.
            beam.transform.LookAt(playerHeadPos);
        }

        [HarmonyPatch(typeof(Coin), "DelayedReflectRevolver")]
        [HarmonyPrefix]
        public static void CoinDelayedReflectRevolverPrefix(Coin __instance, GameObject beam)
        {
            if (beam != null && beam.TryGetComponent(out RevolverBeam revBeam) && revBeam.gunVariation == 2 && __instance != null)
            {
                // The coin becomes previouslyHitTransform, so the near-shooter self-damage
                // exemptions no longer apply after the reflection.
                revBeam.previouslyHitTransform = __instance.transform;
            }
        }
    }
}
