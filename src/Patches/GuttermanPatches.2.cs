/*
 * Adds a ground shockwave to the Gutterman's fall-over, built from the Cerberus stomp-wave prefab.
 * The Start postfix attaches a GuttermanBellyFlopController, and the Death and FallOver hooks use
 * it: Death calls its OnDeath, and FallOver checks its IsCombatFlop flag. After FallOver runs, the
 * postfix snaps the body to the floor and spawns a shockwave if the matching config toggle is on.
 * For combat flops it also clears the fallen state and calls OnLanded so the enemy keeps fighting.
 */
using HarmonyLib;
using UnityEngine;
using System;

namespace UltraSlop.Patches
{
    [HarmonyPatch]
    public static class GuttermanPatches
    {
        /// <summary>
        /// Stays null until a lookup succeeds, so a failed lookup is tried again on the next call
        /// instead of being cached as a failure.
        /// </summary>
        private static GameObject _cachedShockwavePrefab;

        /// <summary>
        /// Tries the reference manager's Cerberus first, then any StatueBoss in the scene,
        /// including inactive ones. Returns null if neither has a valid stomp-wave key that loads;
        /// exceptions are logged and also give null.
        /// </summary>
        public static GameObject GetShockwavePrefab()
        {
            if (_cachedShockwavePrefab != null) return _cachedShockwavePrefab;
            try
            {
                DefaultReferenceManager refMgr = MonoSingleton<DefaultReferenceManager>.Instance;
                if (refMgr != null && refMgr.cerberus != null)
                {
                    StatueBoss cerberus = refMgr.cerberus.GetComponentInChildren<StatueBoss>();
                    if (cerberus != null && cerberus.stompWave != null && cerberus.stompWave.RuntimeKeyIsValid())
                    {
                        _cachedShockwavePrefab = cerberus.stompWave.ToAsset();
                        if (_cachedShockwavePrefab != null) return _cachedShockwavePrefab;
                    }
                }
                StatueBoss fallback = UnityEngine.Object.FindObjectOfType<StatueBoss>(true);
                if (fallback != null && fallback.stompWave != null && fallback.stompWave.RuntimeKeyIsValid())
                {
                    _cachedShockwavePrefab = fallback.stompWave.ToAsset();
                    if (_cachedShockwavePrefab != null) return _cachedShockwavePrefab;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[GuttermanPatches] Failed to load Cerberus shockwave prefab: {ex.Message}");
            }
            return null;
        }

        /// <summary>
        /// A null gm gives a damage modifier of 1.0. Null config entries fall back to speed 35 and
        /// damage 8. With damage 8 and totalDamageModifier 1.5, RoundToInt(12) gives 12.
        /// </summary>
        public static void SpawnGuttermanShockwave(Vector3 position, Gutterman gm)
        {
            try
            {
                GameObject prefab = GetShockwavePrefab();
                // With no prefab, the method returns here, so there is no shockwave and no camera
                // shake.
                if (prefab == null) return;

                GameObject obj = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
                PhysicalShockwave s = obj.GetComponent<PhysicalShockwave>();
                if (s != null)
                {
                    float speed = (PluginConfig.GuttermanBellyFlopSpeed != null) ? PluginConfig.GuttermanBellyFlopSpeed.value : 35.0f;
                    int baseDmg = (PluginConfig.GuttermanBellyFlopDamage != null) ? PluginConfig.GuttermanBellyFlopDamage.value : 8;

                    EnemyIdentifier eid = (gm != null) ? gm.GetComponent<EnemyIdentifier>() : null;
                    float totalModifier = (eid != null) ? eid.totalDamageModifier : 1.0f;

                    s.speed = speed;
                    s.damage = Mathf.RoundToInt(baseDmg * totalModifier);
                    s.maxSize = 100.0f;
                    s.enemy = true;
                    s.enemyType = (EnemyType)33;
                }

                // The shake still runs if the spawned object has no PhysicalShockwave component.
                MonoSingleton<CameraController>.Instance?.CameraShake(1.5f);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[GuttermanPatches] Error spawning Gutterman shockwave: {ex.Message}");
            }
        }

        [HarmonyPatch(typeof(Gutterman), "Start")]
        [HarmonyPostfix]
        public static void OnGuttermanStart(Gutterman __instance)
        {
            if (__instance == null) return;
            // The check keeps a Gutterman from getting a second controller if one is already
            // attached.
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
            var ctrl = __instance.GetComponent<GuttermanBellyFlopController>();
            if (ctrl != null)
            {
                ctrl.OnDeath();
            }
        }

        [HarmonyPatch(typeof(Gutterman), "FallOver")]
        [HarmonyPrefix]
        public static void OnGuttermanFallOverPrefix(Gutterman __instance)
        {
            if (__instance == null) return;
            var ctrl = __instance.GetComponent<GuttermanBellyFlopController>();
            // Only combat flops cancel a DoneDying that is already scheduled; normal falls are
            // left alone. The postfix cancels again after FallOver, which catches any invoke
            // scheduled during the original method.
            if (ctrl != null && ctrl.IsCombatFlop)
            {
                // Cancel any pending DoneDying invoke
                __instance.CancelInvoke("DoneDying");
            }
        }

        [HarmonyPatch(typeof(Gutterman), "FallOver")]
        [HarmonyPostfix]
        public static void OnGuttermanFallOverPostfix(Gutterman __instance)
        {
            if (__instance == null) return;

            // Raycast to snap Gutterman perfectly to floor
            if (Physics.Raycast(__instance.transform.position + Vector3.up * 2f, Vector3.down, out RaycastHit hit, 10f, LayerMaskDefaults.Get(LMD.Environment), QueryTriggerInteraction.Ignore))
            {
                // The ray starts 2 units above the body and reaches 10 down, so it finds floor
                // from 2 above to 8 below. Only Y changes. If the ray misses, the position stays
                // as it is.
                __instance.transform.position = new Vector3(__instance.transform.position.x, hit.point.y, __instance.transform.position.z);
            }

            var ctrl = __instance.GetComponent<GuttermanBellyFlopController>();
            bool isCombatFlop = (ctrl != null) && ctrl.IsCombatFlop;
            
            bool vanillaFlopActive = (PluginConfig.GuttermanBellyFlop != null && PluginConfig.GuttermanBellyFlop.value);
            bool combatFlopActive = (PluginConfig.GuttermanCombatBellyFlop != null && PluginConfig.GuttermanCombatBellyFlop.value);
            
            // Combat flops follow GuttermanCombatBellyFlop and other falls follow
            // GuttermanBellyFlop. A null config entry counts as off.
            if (isCombatFlop ? combatFlopActive : vanillaFlopActive)
            {
                Vector3 shockwavePos = __instance.transform.position;
                Enemy eComp = __instance.GetComponent<Enemy>();
                if (eComp != null && eComp.chest != null)
                {
                    // Centres the wave under the chest horizontally but keeps the body's
                    // floor-snapped height.
                    shockwavePos = new Vector3(eComp.chest.transform.position.x, __instance.transform.position.y, eComp.chest.transform.position.z);
                }
                SpawnGuttermanShockwave(shockwavePos, __instance);
            }

            // After a combat flop, clear the fallen state so the Gutterman keeps fighting
            if (isCombatFlop)
            {
                // ctrl cannot be null here, because isCombatFlop is only true when the controller
                // exists.
                __instance.CancelInvoke("DoneDying");
                Traverse.Create(__instance).Field<bool>("fallen").Value = false;
                ctrl.OnLanded();
            }
        }
    }
}
