/*
 * Gives Virtue enemies a death burst: Harmony prefixes on the drone's Explode and Death methods
 * hand the drone to a shared check, and that check asks VirtueCoreHelper to scatter hostile
 * pellets in a sphere around the drone's position and play a shotgun sound there. The helper finds
 * its bullet prefab, shotgun and sound through fallback chains and keeps them in static caches
 * that last across calls. A static set of drones lets each drone burst at most once, even though
 * both patched methods can run for the same drone. Pellet count, damage and the on/off switch come
 * from config, with defaults when an entry is null.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltraSlop.Patches
{
    // Bullet injection / Shotgun burst generator helpers
    public static class VirtueCoreHelper
    {
        /// <summary>
        /// Static caches shared by every call; each is looked up again only while it compares equal
        /// to null, which in Unity also holds for a destroyed object.
        /// </summary>
        private static EnemyShotgun _cachedEnemyShotgun;
        private static GameObject _cachedBulletPrefab;
        private static AudioClip _cachedShotgunSound;

        /// <summary>
        /// Tries the child shotgun of the reference manager's swordsmachine first, then any loaded
        /// EnemyShotgun; returns null when both fail.
        /// </summary>
        public static EnemyShotgun GetEnemyShotgun()
        {
            if (_cachedEnemyShotgun != null)
            {
                return _cachedEnemyShotgun;
            }

            // 1. Try from DefaultReferenceManager's Swordsmachine prefab
            DefaultReferenceManager drm = MonoSingleton<DefaultReferenceManager>.Instance;
            if (drm != null && drm.swordsmachine != null)
            {
                // If the swordsmachine has no shotgun child this stores null, so the scan below
                // still runs.
                _cachedEnemyShotgun = drm.swordsmachine.GetComponentInChildren<EnemyShotgun>();
                if (_cachedEnemyShotgun != null)
                {
                    return _cachedEnemyShotgun;
                }
            }

            // 2. Scan all loaded EnemyShotgun objects (including inactive/resources)
            EnemyShotgun[] allFound = Resources.FindObjectsOfTypeAll<EnemyShotgun>();
            // FindObjectsOfTypeAll also returns inactive objects and assets, and the first element
            // is taken as is.
            if (allFound != null && allFound.Length > 0)
            {
                _cachedEnemyShotgun = allFound[0];
                return _cachedEnemyShotgun;
            }

            return null;
        }

        /// <summary>
        /// Falls back from the shotgun's bullet to the reference manager's projectile, then to the
        /// object of any loaded Projectile; null only when all three are missing.
        /// </summary>
        public static GameObject GetBulletPrefab()
        {
            if (_cachedBulletPrefab != null)
            {
                return _cachedBulletPrefab;
            }

            EnemyShotgun shotgun = GetEnemyShotgun();
            if (shotgun != null && shotgun.bullet != null)
            {
                _cachedBulletPrefab = shotgun.bullet;
                return _cachedBulletPrefab;
            }

            DefaultReferenceManager drm = MonoSingleton<DefaultReferenceManager>.Instance;
            if (drm != null && drm.projectile != null)
            {
                _cachedBulletPrefab = drm.projectile;
                return _cachedBulletPrefab;
            }

            Projectile[] allProjs = Resources.FindObjectsOfTypeAll<Projectile>();
            if (allProjs != null && allProjs.Length > 0)
            {
                _cachedBulletPrefab = allProjs[0].gameObject;
                return _cachedBulletPrefab;
            }

            return null;
        }

        /// <summary>
        /// The shotgun's shootSound is the only source, so a null result means the burst makes no
        /// sound.
        /// </summary>
        public static AudioClip GetShotgunSound()
        {
            if (_cachedShotgunSound != null)
            {
                return _cachedShotgunSound;
            }

            EnemyShotgun shotgun = GetEnemyShotgun();
            if (shotgun != null && shotgun.shootSound != null)
            {
                _cachedShotgunSound = shotgun.shootSound;
                return _cachedShotgunSound;
            }

            return null;
        }

        // Spawns massive hostile bullet burst on Drone death/explosion
        public static void SpawnShotgunBurst(Vector3 position)
        {
            GameObject bulletPrefab = GetBulletPrefab();
            if (bulletPrefab == null)
            {
                Plugin.Log?.LogWarning("[VirtueCore] Bullet prefab is null, cannot spawn burst!");
                return;
            }

            // The defaults of 100 pellets and 15 damage apply only when the config entries
            // themselves are null.
            int pelletCount = PluginConfig.VirtueCorePelletCount != null ? PluginConfig.VirtueCorePelletCount.value : 100;
            float pelletDamage = PluginConfig.VirtueCorePelletDamage != null ? PluginConfig.VirtueCorePelletDamage.value : 15f;

            // Create a container for the spread pattern
            GameObject container = new GameObject("VirtueCore_PelletSpread");
            container.AddComponent<ProjectileSpread>();
            container.transform.position = position;

            // Spawn spherical explosion of pellets
            for (int i = 0; i < pelletCount; i++)
            {
                // Spherical distribution for a burst explosion
                Vector3 randomDir = UnityEngine.Random.onUnitSphere;
                Quaternion rot = Quaternion.LookRotation(randomDir);

                // Each pellet starts 0.5 units out along its own random direction and faces
                // outward, so the burst begins as a small shell around the point.
                GameObject pellet = GameObject.Instantiate(bulletPrefab, position + randomDir * 0.5f, rot, container.transform);
                if (pellet.TryGetComponent<Projectile>(out var proj))
                {
                    proj.safeEnemyType = (EnemyType)(-1); // Hostile: hurt player and enemies!
                    proj.friendly = false;
                    proj.playerBullet = false;

                    proj.damage = pelletDamage;
                    proj.enemyDamageMultiplier = 10f;
                    proj.spreaded = true;

                    // Velocity setup
                    proj.speed = UnityEngine.Random.Range(35f, 50f);
                }
            }

            // Cleanup container object slightly after burst
            UnityEngine.Object.Destroy(container, 5f);

            // Play shotgun fire sound at drone explosion
            AudioClip shotgunSound = GetShotgunSound();
            if (shotgunSound != null)
            {
                // The sound plays on its own object at the burst point, which is destroyed half a
                // second after the clip's length.
                GameObject audioObj = new GameObject("VirtueCore_Audio")
                {
                    transform = { position = position }
                };

                AudioSource source = audioObj.AddComponent<AudioSource>();
                source.clip = shotgunSound;
                source.volume = 0.85f;
                source.spatialBlend = 1f; // 3D world sound
                // With a full 3D blend, volume falls off between 5 and 100 units from the burst.
                source.minDistance = 5f;
                source.maxDistance = 100f;
                source.pitch = UnityEngine.Random.Range(0.9f, 1.1f); // Slight variance
                source.Play();

                UnityEngine.Object.Destroy(audioObj, shotgunSound.length + 0.5f);
            }

            Plugin.Log?.LogInfo($"[VirtueCore] Spawned {pelletCount} shotgun pellets at {position}!");
        }
    }

    // Harmony prefixes for Drone Explosion / Death triggers
    [HarmonyPatch]
    public static class VirtueCorePatches
    {
        // Patch Drone.Explode and Drone.Death to spawn pellets when a Virtue drone dies/explodes
        [HarmonyPatch(typeof(Drone), "Explode")]
        [HarmonyPrefix]
        public static void OnDroneExplode(Drone __instance, EnemyIdentifier ___eid)
        {
            // A prefix runs before the game's method; ___eid is the drone's private eid field,
            // which Harmony fills in by name.
            TryTriggerVirtueBurst(__instance, ___eid);
        }

        [HarmonyPatch(typeof(Drone), "Death")]
        [HarmonyPrefix]
        public static void OnDroneDeath(Drone __instance, EnemyIdentifier ___eid)
        {
            TryTriggerVirtueBurst(__instance, ___eid);
        }

        /// <summary>
        /// A drone bursts only when it is non-null, not yet in the set, identified as a Virtue, and
        /// the drop option is on or unset.
        /// </summary>
        private static void TryTriggerVirtueBurst(Drone drone, EnemyIdentifier eid)
        {
            if (drone == null || _burstTriggeredDrones.Contains(drone))
            {
                return;
            }

            // Falls back to GetComponent when Harmony's injected field is null.
            EnemyIdentifier actualEid = eid != null ? eid : drone.GetComponent<EnemyIdentifier>();
            if (actualEid != null && actualEid.enemyType == EnemyType.Virtue)
            {
                // A null config entry counts as enabled.
                if (PluginConfig.VirtueCoreDrop == null || PluginConfig.VirtueCoreDrop.value)
                {
                    // The drone is recorded before spawning, so whichever of Explode or Death runs
                    // second for the same drone returns early.
                    _burstTriggeredDrones.Add(drone);
                    VirtueCoreHelper.SpawnShotgunBurst(drone.transform.position);
                }
            }
        }

        /// <summary>
        /// Entries are only ever added, so a drone counted once is skipped on every later call.
        /// </summary>
        private static readonly HashSet<Drone> _burstTriggeredDrones = new HashSet<Drone>();
    }
}
