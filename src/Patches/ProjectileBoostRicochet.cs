/*
 * Lets parried or player projectiles bounce off environment surfaces instead of ending on impact.
 * When ProjBoostRicochet is on, a parry postfix attaches or resets a ProjectileBoostRicochet state
 * component on boosted projectiles and player bullets. A Projectile.Start postfix does the same
 * for player bullets in the Ricochet challenge. The Collided prefix then intercepts hits. On
 * environment colliders it spends one ricochet, reflects off the surface normal and may bend the
 * new direction toward an enemy, coin or the player. It then moves the projectile off the wall,
 * raises its speed and plays a cached ricochet sound. Enemy, coin and non-environment hits go to
 * the game's own handling.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace UltraSlop.Patches
{
    /// <summary>
    /// Per-projectile bounce state. Having this component is what makes a projectile eligible in
    /// the Collided prefix.
    /// </summary>
    public class ProjectileBoostRicochet : MonoBehaviour
    {
        public Projectile proj;
        public Rigidbody rb;
        public bool hasBounced = false;
        public int ricochetsRemaining = 3; // max 3 ricochets before decaying normally
        /// <summary>
        /// Together with lastBounceTime, this lets the prefix ignore a second contact with the same
        /// collider within 0.05 seconds of a bounce.
        /// </summary>
        public Collider lastBounceCollider;
        public float lastBounceTime;
    }

    public static class ProjectileBoostRicochetHelper
    {
        /// <summary>
        /// Cache shared by all projectiles; once set, neither CacheRicochetSound nor
        /// GetRicochetSound replaces it.
        /// </summary>
        private static GameObject _cachedRicochetSound;

        /// <summary>
        /// Stores the sound only if nothing is cached yet; null input is ignored.
        /// </summary>
        public static void CacheRicochetSound(GameObject sound)
        {
            if (sound != null && _cachedRicochetSound == null)
            {
                _cachedRicochetSound = sound;
            }
        }

        /// <summary>
        /// Returns the cached sound, or else searches in two stages and caches the first match.
        /// First it checks GunControl's weapons for a Revolver with gunVariation 2 whose
        /// revolverBeamSuper has a RevolverBeam with a ricochetSound. Then it checks every loaded
        /// RevolverBeam through Resources.FindObjectsOfTypeAll. On a miss it returns null and
        /// searches again on the next call.
        /// </summary>
        public static GameObject GetRicochetSound()
        {
            if (_cachedRicochetSound != null) return _cachedRicochetSound;

            // Try to find it through active revolvers
            GunControl gc = GunControl.Instance;
            if (gc != null && gc.allWeapons != null)
            {
                foreach (GameObject go in gc.allWeapons)
                {
                    if (go != null && go.TryGetComponent(out Revolver rev) && rev.gunVariation == 2 && rev.revolverBeamSuper != null)
                    {
                        RevolverBeam rb = rev.revolverBeamSuper.GetComponent<RevolverBeam>();
                        if (rb != null && rb.ricochetSound != null)
                        {
                            _cachedRicochetSound = rb.ricochetSound;
                            return _cachedRicochetSound;
                        }
                    }
                }
            }

            // Brute force search in resources
            RevolverBeam[] allBeams = UnityEngine.Resources.FindObjectsOfTypeAll<RevolverBeam>();
            if (allBeams != null)
            {
                foreach (RevolverBeam beam in allBeams)
                {
                    if (beam.ricochetSound != null)
                    {
                        _cachedRicochetSound = beam.ricochetSound;
                        return _cachedRicochetSound;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Spawns a new instance of the sound prefab at the bounce point; nothing happens when no
        /// sound is found.
        /// </summary>
        public static void PlayRicochetSound(Vector3 position)
        {
            GameObject sound = GetRicochetSound();
            if (sound != null)
            {
                UnityEngine.Object.Instantiate(sound, position, Quaternion.identity);
            }
        }
    }

    [HarmonyPatch]
    public static class ProjectileBoostRicochetPatches
    {
        /// <summary>
        /// Bound once to the private CreateExplosionEffect as an open delegate, so calling it
        /// passes the projectile as the instance.
        /// </summary>
        private static readonly Action<Projectile> CreateExplosionEffectAction = 
            (Action<Projectile>)Delegate.CreateDelegate(typeof(Action<Projectile>), AccessTools.Method(typeof(Projectile), "CreateExplosionEffect"));
        
        /// <summary>
        /// Reference to the private active flag. It is read so inactive projectiles are skipped,
        /// and written false on a self-hit and true after a bounce.
        /// </summary>
        private static readonly AccessTools.FieldRef<Projectile, bool> ActiveRef = 
            AccessTools.FieldRefAccess<Projectile, bool>("active");

        [HarmonyPatch(typeof(Punch), "ParryProjectile")]
        [HarmonyPostfix]
        public static void OnParryProjectile(Punch __instance, Projectile proj)
        {
            if (proj == null) return;

            bool isEnabled = PluginConfig.ProjBoostRicochet != null && PluginConfig.ProjBoostRicochet.value;

            if (!isEnabled)
            {
                return;
            }

            if (proj.boosted || proj.playerBullet)
            {
                ProjectileBoostRicochet ricochet = proj.gameObject.GetComponent<ProjectileBoostRicochet>();
                if (ricochet == null)
                {
                    ricochet = proj.gameObject.AddComponent<ProjectileBoostRicochet>();
                }
                ricochet.proj = proj;
                ricochet.rb = proj.GetComponent<Rigidbody>();
                ricochet.ricochetsRemaining = PluginConfig.ProjBoostRicochetCount != null ? PluginConfig.ProjBoostRicochetCount.value : 3;
                ricochet.hasBounced = false;
                ricochet.lastBounceCollider = null;
                ricochet.lastBounceTime = 0f;
            }
        }

        [HarmonyPatch(typeof(Projectile), "Collided")]
        [HarmonyPrefix]
        public static bool CollidedPrefix(Projectile __instance, Collider other)
        {
            if (__instance == null || other == null) return true;

            bool isRicochetChallenge = ChallengeManager.CurrentChallenge == ChallengeMode.Ricochet;
            bool isBoostRicochetEnabled = PluginConfig.ProjBoostRicochet != null && PluginConfig.ProjBoostRicochet.value;

            // With neither the Ricochet challenge nor the option active, even projectiles that
            // carry a state component behave normally.
            if (!isRicochetChallenge && !isBoostRicochetEnabled) return true;

            if (!__instance.TryGetComponent(out ProjectileBoostRicochet ricochetState)) return true;

            if (other.CompareTag("PlayerTrigger") || !ActiveRef(__instance)) return true;

            // After at least one bounce, a hit on the player is always swallowed. Only a boosted
            // projectile with ProjBoostSelfDamageOnHit on explodes and is destroyed. Before the
            // first bounce, player contact continues through the checks below.
            if (ricochetState.hasBounced && other.gameObject.CompareTag("Player"))
            {
                if (__instance.boosted && PluginConfig.ProjBoostSelfDamageOnHit != null && PluginConfig.ProjBoostSelfDamageOnHit.value)
                {
                    CreateExplosionEffectAction(__instance);
                    UnityEngine.Object.Destroy(__instance.gameObject);
                    // Clearing active makes further contacts this frame return early at the active
                    // check, since Destroy only takes effect at the end of the frame.
                    ActiveRef(__instance) = false;
                    return false;
                }
                return false;
            }

            // Layers 10 and 11, anything with an enemy identifier among its parents, and coins are
            // left to the game, so the projectile hits them instead of bouncing.
            if (other.gameObject.layer == 10 || other.gameObject.layer == 11 || other.GetComponentInParent<EnemyIdentifierIdentifier>() != null || other.GetComponentInParent<EnemyIdentifier>() != null || other.CompareTag("Coin"))
            {
                return true;
            }

            // Bounces happen only off environment-layer colliders, or layer 0 colliders with no
            // Rigidbody in their parents.
            if (!LayerMaskDefaults.IsMatchingLayer(other.gameObject.layer, LMD.Environment) && !(other.gameObject.layer == 0 && other.GetComponentInParent<Rigidbody>() == null))
            {
                return true;
            }

            // Anti-double-bounce check for exact same collider in a short window
            if (ricochetState.lastBounceCollider == other && Time.time - ricochetState.lastBounceTime < 0.05f)
            {
                // The repeat contact is dropped without spending a ricochet.
                return false;
            }

            // When no ricochets remain, control falls through to return true and the projectile
            // ends as usual.
            if (ricochetState.ricochetsRemaining > 0)
            {
                ricochetState.ricochetsRemaining--;

                // The fallback normal points straight back along the flight path, so reflecting
                // with it reverses the projectile.
                Vector3 surfaceNormal = -__instance.transform.forward;
                Vector3 hitPoint = __instance.transform.position;

                RaycastHit hit;
                // The ray starts half a unit behind the projectile and reaches 3 units forward, so
                // it can still find the surface after the projectile has entered it. Only
                // environment layers are tested.
                if (Physics.Raycast(new Ray(__instance.transform.position - __instance.transform.forward * 0.5f, __instance.transform.forward), out hit, 3f, LayerMaskDefaults.Get(LMD.Environment)))
                {
                    surfaceNormal = hit.normal;
                    hitPoint = hit.point;

                    // Spawn wall gibs / damage the wall as revolver bounses
                    if (SceneHelper.IsStaticEnvironment(other))
                    {
                        SceneHelper.Instance?.CreateEnviroGibs(hit, 4, 1f);
                    }
                }
                else
                {
                    // Without a raycast hit, the normal is estimated from the closest point on the
                    // collider. If that point nearly coincides with the projectile (squared
                    // distance up to 0.0001), the fallback normal is kept.
                    Vector3 closestPoint = other.ClosestPoint(__instance.transform.position);
                    Vector3 toSurface = __instance.transform.position - closestPoint;
                    if (toSurface.sqrMagnitude > 0.0001f)
                    {
                        surfaceNormal = toSurface.normalized;
                    }
                    hitPoint = closestPoint;
                }

                Vector3 ricochetDir = Vector3.Reflect(__instance.transform.forward, surfaceNormal).normalized;

                // Aim assist toggle - default is ON for the mod, but allows for vanilla mechanics
                if (PluginConfig.ProjBoostAimAssist == null || PluginConfig.ProjBoostAimAssist.value)
                {
                    // Sweeps a sphere of radius 5 for 150 units along the reflected direction,
                    // starting just off the wall. It picks the nearest live enemy hitbox or unshot
                    // coin with no environment in the straight line from the hit point. For
                    // enemies it aims at the weakPoint when there is one. Assist counts as on when
                    // the option is unset.
                    RaycastHit[] hits = Physics.SphereCastAll(hitPoint + surfaceNormal * 0.3f, 5f, ricochetDir, 150f, LayerMaskDefaults.Get(LMD.Enemies));
                    if (hits != null && hits.Length > 0)
                    {
                        float closestDist = float.PositiveInfinity;
                        Vector3 bestTarget = Vector3.zero;
                        bool foundEnemy = false;

                        foreach (RaycastHit h in hits)
                        {
                            // SphereCastAll reports colliders that overlap the sphere at its start
                            // with distance 0, so this skip also drops those.
                            if (h.distance < 0.1f) continue;

                            if (h.transform.TryGetComponent(out EnemyIdentifierIdentifier eidIdentifier) && eidIdentifier.eid != null && !eidIdentifier.eid.dead)
                            {
                                Vector3 toTarget = h.point - hitPoint;
                                bool blocked = Physics.Raycast(hitPoint + surfaceNormal * 0.3f, toTarget.normalized, toTarget.magnitude, LayerMaskDefaults.Get(LMD.Environment));

                                if (!blocked && h.distance < closestDist)
                                {
                                    closestDist = h.distance;
                                    bestTarget = eidIdentifier.eid.weakPoint != null ? eidIdentifier.eid.weakPoint.transform.position : h.point;
                                    foundEnemy = true;
                                }
                            }
                            else if (h.transform.TryGetComponent(out Coin coin) && !coin.shot)
                            {
                                Vector3 toTarget = h.point - hitPoint;
                                bool blocked = Physics.Raycast(hitPoint + surfaceNormal * 0.3f, toTarget.normalized, toTarget.magnitude, LayerMaskDefaults.Get(LMD.Environment));

                                if (!blocked && h.distance < closestDist)
                                {
                                    closestDist = h.distance;
                                    bestTarget = h.transform.position;
                                    foundEnemy = true;
                                }
                            }
                        }

                        if (foundEnemy)
                        {
                            ricochetDir = (bestTarget - hitPoint).normalized;
                        }
                    }
                }

                // Runs after enemy aim assist and can override it. It redirects toward a point 1.2
                // units above the player when that point is 0.5 to 100 units away, within 60
                // degrees of the current direction (dot above 0.5) and unobstructed. For example,
                // 45 degrees gives a dot of about 0.71 and redirects.
                if (PluginConfig.RedRevolverAimAssistAtPlayer != null && PluginConfig.RedRevolverAimAssistAtPlayer.value)
                {
                    NewMovement player = MonoSingleton<NewMovement>.Instance;
                    if (player != null && !player.dead && player.hp > 0)
                    {
                        Vector3 playerPos = player.transform.position + Vector3.up * 1.2f;
                        Vector3 toPlayer = playerPos - hitPoint;
                        float distToPlayer = toPlayer.magnitude;

                        if (distToPlayer > 0.5f && distToPlayer < 100f)
                        {
                            Vector3 playerDir = toPlayer.normalized;
                            if (Vector3.Dot(ricochetDir, playerDir) > 0.5f)
                            {
                                bool blocked = Physics.Raycast(hitPoint + surfaceNormal * 0.3f, playerDir, distToPlayer, LayerMaskDefaults.Get(LMD.Environment));
                                if (!blocked)
                                {
                                    ricochetDir = playerDir;
                                }
                            }
                        }
                    }
                }

                // Position and orient
                float radius = 0.5f;
                SphereCollider sc = __instance.GetComponent<SphereCollider>();
                if (sc != null) radius = sc.radius;

                // The projectile is placed its collider radius plus 0.3 off the surface along the
                // normal, using 0.5 when there is no SphereCollider.
                __instance.transform.position = hitPoint + surfaceNormal * (radius + 0.3f);
                __instance.transform.forward = ricochetDir;

                // Speed boost
                float boostedSpeed = Mathf.Max(120f, __instance.speed);
                // With a Rigidbody, velocity and rotation are set directly; otherwise only the
                // speed field changes, and the forward set above gives the direction.
                if (ricochetState.rb != null)
                {
                    ricochetState.rb.velocity = ricochetDir * boostedSpeed;
                    ricochetState.rb.rotation = Quaternion.LookRotation(ricochetDir);
                }
                else
                {
                    __instance.speed = boostedSpeed;
                }

                ricochetState.hasBounced = true;
                ricochetState.lastBounceCollider = other;
                ricochetState.lastBounceTime = Time.time;

                ProjectileBoostRicochetHelper.PlayRicochetSound(hitPoint);

                if (MonoSingleton<CameraController>.Instance != null)
                {
                    MonoSingleton<CameraController>.Instance.CameraShake(0.35f);
                }

                // Break breakables
                if (other.gameObject.TryGetComponent(out Breakable breakable))
                {
                    if (!breakable.precisionOnly && !breakable.specialCaseOnly)
                    {
                        if (breakable.weak || breakable.interrupt)
                        {
                            breakable.Break(10f);
                        }
                    }
                }

                // The projectile stays active, so later contacts still pass the active check and
                // can bounce again.
                ActiveRef(__instance) = true;
                return false;
            }

            return true;
        }

        [HarmonyPatch(typeof(Projectile), "Start")]
        public static class ProjectileStartRicochetChallengePatch
        {
            [HarmonyPostfix]
            public static void Postfix(Projectile __instance)
            {
                if (__instance == null) return;

                if (ChallengeManager.CurrentChallenge == ChallengeMode.Ricochet)
                {
                    if (__instance.playerBullet)
                    {
                        ProjectileBoostRicochet boostRicochet = __instance.gameObject.GetComponent<ProjectileBoostRicochet>() ?? __instance.gameObject.AddComponent<ProjectileBoostRicochet>();
                        boostRicochet.proj = __instance;
                        boostRicochet.rb = __instance.GetComponent<Rigidbody>();
                        boostRicochet.ricochetsRemaining = 3;
                        boostRicochet.hasBounced = false;
                        boostRicochet.lastBounceCollider = null;
                        boostRicochet.lastBounceTime = 0f;
                    }
                }
            }
        }
    }
}
