/*
 * Adds shockwaves when a Gutterman falls over. Every Gutterman gets a GuttermanBellyFlopController
 * at Start, and the Death and FallOver patches hand control to it. After FallOver, the enemy is
 * snapped to the ground below it. Depending on whether the controller marks the fall as a combat
 * flop, one of two config switches decides whether a shockwave spawns under the chest. The
 * shockwave is a clone of a Cerberus stomp-wave prefab, found once and cached, with speed and
 * damage taken from config. For a combat flop, the fall is not treated as dying: the scheduled
 * DoneDying is cancelled, fallen is reset and the controller is told it has landed.
 */
using HarmonyLib;
using ULTRAKILL.Enemy;
using UnityEngine;

namespace UltraSlop.Patches
{
    [HarmonyPatch]
    public static class GuttermanPatches
    {
        /// <summary>
        /// Only a non-null result is cached, so a failed lookup is tried again on the next call.
        /// </summary>
        private static GameObject _cachedShockwavePrefab = null;

        public static GameObject GetShockwavePrefab()
        {
            if (_cachedShockwavePrefab != null) return _cachedShockwavePrefab;

            try
            {
                var refManager = MonoSingleton<DefaultReferenceManager>.Instance;
                if (refManager != null)
                {
                    if (refManager.cerberus != null)
                    {
                        // First source: the Cerberus reference from the reference manager. Its
                        // StatueBoss child holds the stomp-wave asset reference.
                        StatueBoss statue = refManager.cerberus.GetComponentInChildren<StatueBoss>();
                        if (statue != null && statue.stompWave != null && statue.stompWave.RuntimeKeyIsValid())
                        {
                            _cachedShockwavePrefab = statue.stompWave.ToAsset();
                            if (_cachedShockwavePrefab != null) return _cachedShockwavePrefab;
                        }
                    }
                }

                // Second source: any StatueBoss in the scene, including inactive ones because of
                // the true argument.
                StatueBoss scene = UnityEngine.Object.FindObjectOfType<StatueBoss>(true);
                if (scene != null && scene.stompWave != null && scene.stompWave.RuntimeKeyIsValid())
                {
                    _cachedShockwavePrefab = scene.stompWave.ToAsset();
                    if (_cachedShockwavePrefab != null) return _cachedShockwavePrefab;
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log?.LogError($"[GuttermanPatches] Failed to load Cerberus shockwave prefab: {e.Message}");
            }

            return null;
        }

        public static void SpawnGuttermanShockwave(Vector3 position, Gutterman gm)
        {
            try
            {
                GameObject prefab = GetShockwavePrefab();
                if (prefab == null) return;

                GameObject obj = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
                var ws = obj.GetComponent<PhysicalShockwave>();
                if (ws != null)
                {
                    // Defaults of speed 35 and damage 8 apply when the config entries are missing.
                    float sp = PluginConfig.GuttermanBellyFlopSpeed != null ? PluginConfig.GuttermanBellyFlopSpeed.value : 35f;
                    int dmg = PluginConfig.GuttermanBellyFlopDamage != null ? PluginConfig.GuttermanBellyFlopDamage.value : 8;

                    // Factor in the global damage modifier mutation
                    EnemyIdentifier eid = gm != null ? gm.GetComponent<EnemyIdentifier>() : null;
                    float modifier = eid != null ? eid.totalDamageModifier : 1f;

                    ws.speed = sp;
                    // Damage is scaled by the Gutterman's total damage modifier, so 8 with a
                    // modifier of 1.5 rounds to 12.
                    ws.damage = Mathf.RoundToInt(dmg * modifier);
                    ws.maxSize = 100f;
                    ws.enemy = true;
                    // Makes the wave count as coming from an enemy, of the Cerberus type.
                    ws.enemyType = EnemyType.Cerberus;
                }

                // Minor camera shake to feel the impact
                CameraController.Instance?.CameraShake(1.5f);
            }
            catch (System.Exception e)
            {
                Plugin.Log?.LogError($"[GuttermanPatches] Error spawning Gutterman shockwave: {e.Message}");
            }
        }

        [HarmonyPatch(typeof(Gutterman), "Start")]
        [HarmonyPostfix]
        public static void OnGuttermanStart(Gutterman __instance)
        {
            if (__instance == null) return;
            // The check stops a second controller from being added if Start runs more than once on
            // the same object.
            if (__instance.GetComponent<GuttermanBellyFlopController>() == null)
            {
                __instance.gameObject.AddComponent<GuttermanBellyFlopController>();
            }
        }

        [HarmonyPatch(typeof(Gutterman), "Death")]
        [HarmonyPrefix]
        public static void OnGuttermanDeath(Gutterman __instance)
        {
            if (__instance == null) return;
            var controller = __instance.GetComponent<GuttermanBellyFlopController>();
            if (controller != null)
            {
                controller.OnDeath();
            }
        }

        [HarmonyPatch(typeof(Gutterman), "FallOver")]
        [HarmonyPrefix]
        public static void OnGuttermanFallOverPrefix(Gutterman __instance)
        {
            if (__instance == null) return;
            var controller = __instance.GetComponent<GuttermanBellyFlopController>();
            if (controller != null && controller.IsCombatFlop)
            {
                // Cancels before the original runs, and the postfix cancels again. Together they
                // clear a DoneDying that was scheduled before or during FallOver.
                __instance.CancelInvoke("DoneDying");
            }
        }

        [HarmonyPatch(typeof(Gutterman), "FallOver")]
        [HarmonyPostfix]
        public static void OnGuttermanFallOverPostfix(Gutterman __instance)
        {
            if (__instance == null) return;

            // Casts down from 2 units above the body for 10 units, against environment only, so
            // ground up to 8 units below the feet is found. With no hit the height is left
            // unchanged.
            Ray ray = new Ray(__instance.transform.position + Vector3.up * 2f, Vector3.down);
            if (Physics.Raycast(ray, out var hit, 10f, LayerMaskDefaults.Get(LMD.Environment), QueryTriggerInteraction.Ignore))
            {
                __instance.transform.position = new Vector3(__instance.transform.position.x, hit.point.y, __instance.transform.position.z);
            }

            var controller = __instance.GetComponent<GuttermanBellyFlopController>();
            bool isCombat = controller != null && controller.IsCombatFlop;
            bool shouldSpawn = isCombat ? (PluginConfig.GuttermanCombatBellyFlop != null && PluginConfig.GuttermanCombatBellyFlop.value)
                                        : (PluginConfig.GuttermanBellyFlop != null && PluginConfig.GuttermanBellyFlop.value);

            if (shouldSpawn)
            {
                Vector3 spawnPos = __instance.transform.position;
                Enemy en = __instance.GetComponent<Enemy>();
                if (en != null && en.chest != null)
                {
                    // Uses the chest's horizontal position with the body's height, which has just
                    // been snapped to the ground.
                    spawnPos = new Vector3(en.chest.transform.position.x, __instance.transform.position.y, en.chest.transform.position.z);
                }
                SpawnGuttermanShockwave(spawnPos, __instance);
            }

            if (isCombat)
            {
                __instance.CancelInvoke("DoneDying");
                // Clearing the private fallen flag and calling OnLanded lets the controller treat
                // a combat flop as a landing rather than a death.
                Traverse.Create(__instance).Field<bool>("fallen").Value = false;
                controller.OnLanded();
            }
        }
    }
}
