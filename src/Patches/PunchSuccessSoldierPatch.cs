/*
 * Runs before a standard-fist punch lands, never for the lidar arm and only with
 * SoldierWhiplashDualWield on. It checks whether the target is a Soldier that
 * SoldierWhiplashTracker reports as recently whiplashed. If so, it consumes that entry so the
 * effect fires once per whiplash and deals extra damage equal to half the soldier's current
 * health. It then plays a parry flash and camera shake and rolls against SoldierCrippleChance. A
 * low roll enters cleaner mode; otherwise dual wield is granted for SoldierDualWieldDuration
 * seconds along with 100 style points.
 */
using HarmonyLib;
using UnityEngine;
using UltraSlop;

namespace UltraSlop.Patches
{
    [HarmonyPatch(typeof(Punch), "PunchSuccess")]
    public static class PunchSuccessSoldierPatch
    {
        [HarmonyPrefix]
        public static void Prefix(Punch __instance, Vector3 point, Transform target)
        {
            if (__instance == null || target == null) return;
            if (__instance.type != FistType.Standard) return;
            if (LidarArmController.IsLidarArm(__instance)) return;
            if (PluginConfig.SoldierWhiplashDualWield == null || !PluginConfig.SoldierWhiplashDualWield.value) return;

            // The enemy is looked up through the target's parents first, then through an
            // EnemyIdentifierIdentifier on the target itself.
            EnemyIdentifier eid = target.GetComponentInParent<EnemyIdentifier>();
            if (eid == null)
            {
                eid = target.GetComponent<EnemyIdentifierIdentifier>()?.eid;
            }

            if (eid == null || eid.enemyType != EnemyType.Soldier) return;

            // Check if this soldier was recently parried with whiplash
            if (!SoldierWhiplashTracker.WasRecentlyWhiplashed(eid)) return;

            // Delivered punch - remove from tracker to prevent multi-trigger
            SoldierWhiplashTracker.Consume(eid);

            // Additional 50% of remaining HP damage and stronger knockback
            float targetHealth = eid.health;
            if (targetHealth > 0)
            {
                // This is half of current health, not maximum: a soldier at 4 health takes 2
                // extra. It is delivered before the punch's own hit, since this is a prefix.
                float extraDamage = targetHealth * 0.5f;
                Vector3 hitDirection = (target.position - __instance.transform.position).normalized;
                eid.DeliverDamage(eid.gameObject, hitDirection * 5f, point, extraDamage, false, 0f, __instance.gameObject, false, false);
            }

            // Backlash / whiplash FX
            if (TimeController.Instance != null)
            {
                TimeController.Instance.ParryFlash();
            }
            if (MonoSingleton<CameraController>.Instance != null)
            {
                MonoSingleton<CameraController>.Instance.CameraShake(0.35f);
            }

            // Config: chance for whiplash which cripples left hand or not
            int crippleChance = PluginConfig.SoldierCrippleChance != null ? PluginConfig.SoldierCrippleChance.value : 50;
            // The integer Range excludes 100, so rolls run from 0 to 99. A chance of 50 cripples
            // on 0 to 49, 0 never cripples, and 100 always does.
            int roll = Random.Range(0, 100);

            if (roll < crippleChance)
            {
                // Bad whiplash: cripple left hand -> activate cleaner mode
                CleanerModeManager.EnterCleanerMode(__instance);
            }
            else
            {
                // Good whiplash: dual wield action!
                float duration = PluginConfig.SoldierDualWieldDuration != null ? PluginConfig.SoldierDualWieldDuration.value : 10f;
                DualWieldHelper.GrantDualWield(duration);

                // Notify StyleHUD on success
                if (MonoSingleton<StyleHUD>.Instance != null)
                {
                    // The message follows the Language option and uses English when the option is
                    // unset.
                    string msg = PluginConfig.Language != null && PluginConfig.Language.value == ModLanguage.Russian ? 
                        "<color=#00ff00>ВТОРАЯ РУКА ПОЛУЧЕНА!</color>" : 
                        "<color=#00ff00>DUAL WIELD ACQUIRED!</color>";
                    
                    MonoSingleton<StyleHUD>.Instance.AddPoints(100, msg);
                }
            }
        }
    }
}
