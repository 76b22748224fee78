using HarmonyLib;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;

namespace UltraSlop.Patches
{
    /// <summary>
    /// Drone patches: whiplash dodge + death flash and projectile rings!
    /// </summary>
    [HarmonyPatch]
    public static class DronePatches
    {
        // Track drones that have already triggered the death flash to prevent double-flashing (Explode vs Death)
        private static readonly HashSet<int> flashedDroneIds = new HashSet<int>();

        /// <summary>
        /// When a HookArm's hook is being thrown and comes close to a drone,
        /// trigger a dodge in a random perpendicular direction if that drone's dodge is off cooldown.
        /// </summary>
        [HarmonyPatch(typeof(HookArm), "Update")]
        [HarmonyPostfix]
        public static void HookArmDroneDodgeCheck(HookArm __instance)
        {
            // Runs every frame for every HookArm, so the drone scan below runs every frame while
            // the hook is thrown.
            if (__instance == null || __instance.hook == null) return;

            if (PluginConfig.DroneWhiplashDodge == null || !PluginConfig.DroneWhiplashDodge.value) return;
            if (__instance.state != HookState.Throwing) return;

            Vector3 hookPos = __instance.hook.position;
            // Direction from the arm to the hook head; used only for the sideways axis of the
            // dodge.
            Vector3 dirFromPlayer = (__instance.hook.position - __instance.transform.position).normalized;

            // Find all active drones in the scene
            var drones = UnityEngine.Object.FindObjectsOfType<Drone>();
            if (drones == null) return;

            foreach (var drone in drones)
            {
                if (drone == null || drone.crashing) continue;

                // Get EnemyIdentifier
                EnemyIdentifier eid = drone.GetComponent<EnemyIdentifier>();
                // Falls back to the drone's private eid field when no EnemyIdentifier sits on the
                // same object.
                if (eid == null)
                {
                    eid = HarmonyLib.Traverse.Create(drone).Field<EnemyIdentifier>("eid")?.Value;
                }

                if (eid == null || eid.dead || eid.enemyType != EnemyType.Drone) continue;

                // Skip drones whose dodge is still on cooldown
                float dodgeCooldown = HarmonyLib.Traverse.Create(drone).Field<float>("dodgeCooldown").Value;
                // A positive cooldown means the drone dodged recently; each drone dodges at most
                // once per cooldown.
                if (dodgeCooldown > 0f) continue;

                // Check distance from the hook head to the drone body
                Vector3 dronePos = drone.transform.position;
                float dist = Vector3.Distance(hookPos, dronePos);

                if (dist < 8.5f)
                {
                    // Start cooldown
                    HarmonyLib.Traverse.Create(drone).Field<float>("dodgeCooldown").Value = 2.0f;
                    // CanBeHooked refuses the grab while this flag is set or the cooldown is above
                    // 0.8.
                    eid.hookIgnore = true;

                    // Perpendicular direction (left or right) relative to the hook's travel direction
                    Vector3 right = Vector3.Cross(dirFromPlayer, Vector3.up).normalized;
                    // Side is a coin flip. The dodge is 1.4 parts sideways to at most 0.4
                    // vertical, a tilt under 16°, normalized and scaled to 20.
                    if (UnityEngine.Random.value > 0.5f)
                    {
                        right = -right;
                    }
                    // Add slight random vertical jitter (-0.4 to +0.4)
                    Vector3 randomDir = (right * 1.4f + Vector3.up * UnityEngine.Random.Range(-0.4f, 0.4f)).normalized;

                    // Trigger active dodge
                    drone.Dodge(randomDir * 20f);
                    drone.DodgeLaugh();

                    // Reset hookIgnore flag shortly after (0.8s is more than enough cooldown to avoid double-grabs or loops)
                    drone.StartCoroutine(ResetDroneHookIgnore(eid, 0.8f));
                }
            }
        }

        /// <summary>
        /// Started on the drone, so it stops if the drone is disabled or destroyed first, and
        /// hookIgnore then stays set.
        /// </summary>
        private static IEnumerator ResetDroneHookIgnore(EnemyIdentifier eid, float delay)
        {
            yield return new WaitForSeconds(delay);
            // Unity's null check also catches an identifier destroyed during the wait.
            if (eid != null)
            {
                eid.hookIgnore = false;
            }
        }

        /// <summary>
        /// Drone.CanBeHooked override.
        /// Prevents Whiplash from grabbing/pulling a drone during its dodge cooldown period or active dash.
        /// </summary>
        [HarmonyPatch(typeof(Drone), "CanBeHooked")]
        [HarmonyPostfix]
        public static void DroneCanBeHookedOverride(Drone __instance, ref bool __result)
        {
            if (__instance == null) return;
            if (PluginConfig.DroneWhiplashDodge == null || !PluginConfig.DroneWhiplashDodge.value) return;

            EnemyIdentifier eid = __instance.GetComponent<EnemyIdentifier>();
            if (eid == null)
            {
                eid = HarmonyLib.Traverse.Create(__instance).Field<EnemyIdentifier>("eid")?.Value;
            }

            if (eid != null && eid.enemyType == EnemyType.Drone)
            {
                float dodgeCooldown = HarmonyLib.Traverse.Create(__instance).Field<float>("dodgeCooldown").Value;
                if (dodgeCooldown > 0.8f || eid.hookIgnore)
                {
                    // Only ever turns a grab off; it never makes an unhookable drone hookable.
                    __result = false; // Force prevent whiplash grab
                }
            }
        }

        /// <summary>
        /// Triggers a screen flash when a visible drone dies.
        /// </summary>
        [HarmonyPatch(typeof(Drone), "Death")]
        [HarmonyPrefix]
        public static void OnDroneDeath(Drone __instance)
        {
            // Flesh drones never flash; both Death and Explode lead here, and the ID set keeps it
            // to one flash per drone.
            if (__instance == null || __instance.fleshDrone) return;
            CheckAndTriggerDroneFlash(__instance);
        }

        [HarmonyPatch(typeof(Drone), "Explode")]
        [HarmonyPrefix]
        public static void OnDroneExplode(Drone __instance)
        {
            // Only Explode releases the projectile ring; Death only flashes.
            if (__instance == null || __instance.fleshDrone) return;
            CheckAndTriggerDroneFlash(__instance);

            if (PluginConfig.DroneDeathProjectiles != null && PluginConfig.DroneDeathProjectiles.value)
            {
                SpawnParriableDeathRing(__instance, __instance.transform.position);
            }
        }

        private static void CheckAndTriggerDroneFlash(Drone drone)
        {
            if (PluginConfig.DroneFlashbangOnDeath == null || !PluginConfig.DroneFlashbangOnDeath.value) return;

            int droneId = drone.GetInstanceID();
            if (flashedDroneIds.Contains(droneId)) return;

            Vector3 dronePos = drone.transform.position;

            // Only flash if the drone is within camera view
            CameraController camController = MonoSingleton<CameraController>.Instance;
            Camera cam = (camController != null && camController.cam != null) ? camController.cam : Camera.main;
            if (cam == null) return;

            Vector3 viewportPoint = cam.WorldToViewportPoint(dronePos);
            // WorldToViewportPoint still returns x and y for points behind the camera, so those
            // are rejected on z first.
            if (viewportPoint.z <= 0f) return; // Behind player

            // Viewport boundaries (with small edge tolerance of -0.1 and 1.1)
            bool inView = viewportPoint.x >= -0.1f && viewportPoint.x <= 1.1f && viewportPoint.y >= -0.1f && viewportPoint.y <= 1.1f;
            if (!inView) return; // Not visible on screen, so no flash!

            // Drone is visible! Record its instance ID to prevent double-flash on the next frame
            flashedDroneIds.Add(droneId);

            // Distance from player to drone
            float playerDist = Vector3.Distance(cam.transform.position, dronePos);
            if (playerDist > 150f) return; // Out of range

            // Scale intensity slightly based on distance (closer drones flash slightly harder/brighter)
            float distRatio = 1f - Mathf.Clamp01(playerDist / 150f);
            // At distance 0 the intensity is 4.5, at 75 it is 3.5, and at 150 it is 2.5.
            float intensity = 2.5f + (distRatio * 2.0f);
            if (FlashbangManager.Instance != null)
            {
                FlashbangManager.Instance.StartFlash(intensity);
            }
        }

        private static void SpawnParriableDeathRing(Drone drone, Vector3 center)
        {
            try
            {
                if (drone.projectile == null || !drone.projectile.RuntimeKeyIsValid()) return;
                GameObject projPrefab = drone.projectile.ToAsset();
                if (projPrefab == null) return;

                // Eight projectiles 45° apart around the vertical axis, each pitched by a random
                // ±12° and started 0.9 from the center.
                int count = 8;
                for (int i = 0; i < count; i++)
                {
                    float angle = i * (360f / count);
                    Quaternion rot = Quaternion.Euler(UnityEngine.Random.Range(-12f, 12f), angle, 0f);
                    Vector3 spawnPos = center + (rot * Vector3.forward * 0.9f);

                    GameObject pObj = UnityEngine.Object.Instantiate(projPrefab, spawnPos, rot);
                    Projectile p = pObj.GetComponent<Projectile>();
                    if (p != null)
                    {
                        try
                        {
                            // Copies the drone's own projectile settings first; the overrides
                            // below are applied after, so they win. Failures are ignored.
                            Traverse.Create(drone).Method("SetProjectileSettings", new object[] { p }).GetValue();
                        }
                        catch { }

                        p.unparryable = false;
                        p.speed = 35f;
                        // Projectiles spare other drones but can hit every other enemy type and
                        // the player.
                        p.safeEnemyType = EnemyType.Drone;
                        p.target = null;

                        Rigidbody rb = pObj.GetComponent<Rigidbody>();
                        if (rb != null)
                        {
                            // Velocity is set directly along the spawn rotation, matching the
                            // speed field.
                            rb.velocity = (rot * Vector3.forward) * 35f;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[DronePatches] Death Projectiles error: {ex.Message}");
            }
        }
    }
}
