/*
 * Changes drone behaviour when the configuration allows it. Each frame the grappling hook is in
 * flight, any live drone within 8.5 units of the hook head side-steps it. The dodge sets the
 * drone's dodge cooldown and hookIgnore. The CanBeHooked postfix reads both to refuse the hook,
 * and a coroutine clears hookIgnore after 0.8 seconds. When a non-flesh drone dies or explodes and
 * is on screen, the screen flashes more brightly the closer it is. A shared set of instance IDs
 * makes the flash happen once per drone even though both the Death and Explode prefixes call it.
 * An explosion can also release a ring of eight parryable projectiles.
 */
using HarmonyLib;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using ULTRAKILL.Enemy;

namespace UltraSlop.Patches
{
    [HarmonyPatch]
    public static class DronePatches
    {
        /// <summary>
        /// Unity instance IDs of drones that have already flashed. It is static, so it is shared by
        /// all drones and both death paths.
        /// </summary>
        private static readonly HashSet<int> flashedDroneIds = new HashSet<int>();

        [HarmonyPatch(typeof(HookArm), "Update")]
        [HarmonyPostfix]
        public static void HookArmDroneDodgeCheck(HookArm __instance)
        {
            if (__instance == null || __instance.hook == null) return;
            if (PluginConfig.DroneWhiplashDodge == null || !PluginConfig.DroneWhiplashDodge.value) return;
            // Only acts while the hook is flying out, not when it is attached or returning.
            if (__instance.state != HookState.Throwing) return;

            Vector3 hookPos = __instance.hook.position;
            // Direction from the hook arm to the hook head. The dodge side is taken at right
            // angles to it.
            Vector3 hookDir = (__instance.hook.position - __instance.transform.position).normalized;

            Drone[] drones = UnityEngine.Object.FindObjectsOfType<Drone>();
            if (drones == null) return;

            foreach (var drone in drones)
            {
                if (drone == null || drone.crashing) continue;

                // Obtain EnemyIdentifier correctly since 'eid' is not public
                EnemyIdentifier eid = drone.GetComponent<EnemyIdentifier>();
                if (eid == null)
                {
                    // Fallback to the drone's private eid field when the drone's own object has no
                    // EnemyIdentifier component.
                    eid = Traverse.Create(drone).Field<EnemyIdentifier>("eid")?.Value;
                }
                if (eid == null || eid.dead || eid.enemyType != EnemyType.Drone) continue;

                // Ignore drones on whiplash dodge cooldown
                var cooldownTraverse = Traverse.Create(drone).Field<float>("dodgeCooldown");
                if (cooldownTraverse.Value > 0f) continue;

                Vector3 dronePos = drone.transform.position;
                float distance = Vector3.Distance(hookPos, dronePos);

                if (distance < 8.5f)
                {
                    // Trigger whiplash dodge jump!
                    cooldownTraverse.Value = 2.0f; // Cooldown of 2s to avoid multiple hooks during travel
                    eid.hookIgnore = true; // Prevent immediate hook attachment during dodge

                    // Jump in a direction perpendicular to the hook line, with a random vertical offset
                    Vector3 sideDir = Vector3.Cross(hookDir, Vector3.up).normalized;
                    if (Random.value > 0.5f) sideDir = -sideDir;
                    // The side weight of 1.4 against an up/down offset of at most 0.4 keeps the
                    // jump mostly sideways. With a unit side vector the tilt is at most about 16°.
                    Vector3 jumpDir = (sideDir * 1.4f + Vector3.up * Random.Range(-0.4f, 0.4f)).normalized;

                    drone.Dodge(jumpDir * 20f);
                    drone.DodgeLaugh();

                    // Reset hookIgnore after a reasonable duration so it becomes hookable again
                    drone.StartCoroutine(ResetDroneHookIgnore(eid, 0.8f));
                }
            }
        }

        private static IEnumerator ResetDroneHookIgnore(EnemyIdentifier eid, float delay)
        {
            yield return new WaitForSeconds(delay);
            if (eid != null)
            {
                eid.hookIgnore = false;
            }
        }

        [HarmonyPatch(typeof(Drone), "CanBeHooked")]
        [HarmonyPostfix]
        public static void DroneCanBeHookedOverride(Drone __instance, ref bool __result)
        {
            if (__instance == null) return;
            if (PluginConfig.DroneWhiplashDodge == null || !PluginConfig.DroneWhiplashDodge.value) return;

            EnemyIdentifier eid = __instance.GetComponent<EnemyIdentifier>();
            if (eid == null) eid = Traverse.Create(__instance).Field<EnemyIdentifier>("eid")?.Value;
            if (eid != null && eid.enemyType == EnemyType.Drone)
            {
                // A stricter limit than the dodge check's > 0: only the early part of the cooldown
                // blocks hooking. After that, hookIgnore from the coroutine decides.
                bool onDodgeCooldown = Traverse.Create(__instance).Field<float>("dodgeCooldown").Value > 0.8f;
                if (onDodgeCooldown || eid.hookIgnore)
                {
                    __result = false;
                }
            }
        }

        [HarmonyPatch(typeof(Drone), "Death")]
        [HarmonyPrefix]
        public static void OnDroneDeath(Drone __instance)
        {
            if (__instance == null) return;
            if (__instance.fleshDrone) return; // Ignore drone flesh
            CheckAndTriggerDroneFlash(__instance);
        }

        [HarmonyPatch(typeof(Drone), "Explode")]
        [HarmonyPrefix]
        public static void OnDroneExplode(Drone __instance)
        {
            if (__instance == null) return;
            if (__instance.fleshDrone) return; // Ignore drone flesh
            CheckAndTriggerDroneFlash(__instance);

            // Spawn parriable projectile ring
            if (PluginConfig.DroneDeathProjectiles != null && PluginConfig.DroneDeathProjectiles.value)
            {
                SpawnParriableDeathRing(__instance, __instance.transform.position);
            }
        }

        private static void CheckAndTriggerDroneFlash(Drone drone)
        {
            if (PluginConfig.DroneFlashbangOnDeath == null || !PluginConfig.DroneFlashbangOnDeath.value) return;

            // Both Death and Explode can call this for the same drone, and the ID set lets only
            // the first call flash.
            int id = drone.GetInstanceID();
            if (flashedDroneIds.Contains(id)) return; // Prevent double flash if both Death and Explode patches run

            Vector3 dronePos = drone.transform.position;
            CameraController camCtrl = MonoSingleton<CameraController>.Instance;
            Camera cam = camCtrl != null && camCtrl.cam != null ? camCtrl.cam : Camera.main;
            if (cam == null) return;

            // 1. Viewport check (Viewport.z > 0 and within 0.1 padding of viewport boundaries)
            Vector3 viewportPos = cam.WorldToViewportPoint(dronePos);
            if (viewportPos.z <= 0f) return;
            const float viewportTolerance = 0.1f;
            // Allows 10% outside each screen edge, so x and y may run from -0.1 to 1.1. A drone
            // behind the camera (z ≤ 0) was already rejected above.
            if (viewportPos.x < -viewportTolerance || viewportPos.x > (1f + viewportTolerance)) return;
            if (viewportPos.y < -viewportTolerance || viewportPos.y > (1f + viewportTolerance)) return;

            // Register death to prevent double flash triggers
            flashedDroneIds.Add(id);

            // 2. Compute distance-scaled flash intensity
            float dist = Vector3.Distance(cam.transform.position, dronePos);
            if (dist > 150f) return; // Too far away

            float t = Mathf.Clamp01(1f - (dist / 150f));
            // Linear in distance: 0 gives 4.5, 75 gives 3.5, 150 gives 2.5, and anything beyond
            // 150 gives no flash.
            float dynamicIntensity = 2.5f + (t * 2.0f);

            if (FlashbangManager.Instance != null)
            {
                FlashbangManager.Instance.StartFlash(dynamicIntensity);
            }
        }

        private static void SpawnParriableDeathRing(Drone drone, Vector3 center)
        {
            try
            {
                // Resolve projectile prefab directly from drone's assigned projectile reference
                GameObject basePrefab = null;
                if (drone.projectile != null && drone.projectile.RuntimeKeyIsValid())
                {
                    basePrefab = drone.projectile.ToAsset();
                }

                // With no valid projectile reference on the drone the ring is skipped.
                if (basePrefab == null) return;

                // Spawn 8 projectiles in an omnidirectional ring:
                int count = 8;
                for (int i = 0; i < count; i++)
                {
                    float angle = i * (360f / count);
                    // Yaw steps of 360/8 = 45° with a random pitch of ±12°, so the ring is
                    // slightly uneven up and down.
                    Quaternion dir = Quaternion.Euler(Random.Range(-12f, 12f), angle, 0f);
                    Vector3 pos = center + (dir * Vector3.forward * 0.9f); // 0.9m outward radius

                    GameObject obj = UnityEngine.Object.Instantiate(basePrefab, pos, dir);
                    var proj = obj.GetComponent<Projectile>();
                    if (proj != null)
                    {
                        // Apply projectile configuration
                        try
                        {
                            // The drone's own private projectile setup runs first. The fields set
                            // after it override whatever it set, and if it fails the ring still
                            // spawns with those values.
                            Traverse.Create(drone).Method("SetProjectileSettings", new object[] { proj }).GetValue();
                        }
                        catch { } // Fallback if Traverse fails, acceptable behavior

                        // Make it parriable/punchable
                        proj.unparryable = false;
                        proj.speed = 35f;
                        // Presumably exempts other drones from the burst, and the target is
                        // cleared so each shot flies straight along its spawn direction.
                        proj.safeEnemyType = EnemyType.Drone;
                        proj.target = null;

                        // Initialize velocity along the spawn direction
                        Rigidbody rb = obj.GetComponent<Rigidbody>();
                        if (rb != null)
                        {
                            rb.velocity = dir * Vector3.forward * 35f;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogWarning($"[DronePatches] Death Projectiles error: {ex.Message}");
            }
        }
    }
}
