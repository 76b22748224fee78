/*
 * Two Harmony postfixes run after the player's movement Update and FixedUpdate. For a living
 * player, the Update postfix moves the object from layer 15 to layer 2 when not boosting. It also
 * forces rigidbody constraints back to FreezeRotation and clears levelOver when an EndlessGrid
 * exists or the player is grounded. Both postfixes then stop during an ankle sprain or tumble.
 * Otherwise, with UltraLeak on and the player on a puddle, they zero friction and set the private
 * onGasoline flag; off a puddle they put a zero friction multiplier back to 1.
 */
using HarmonyLib;
using UltraSlop.Patches;
using UnityEngine;

namespace UltraSlop.Patches
{
    [HarmonyPatch(typeof(NewMovement), "Update")]
    public static class MovementUpdatePatch
    {
        [HarmonyPostfix]
        public static void Postfix(NewMovement __instance)
        {
            if (__instance == null) return;

            // 1. Общий сброс состояний
            if (!__instance.dead && __instance.hp > 0)
            {
                if (__instance.gameObject.layer == 15 && !__instance.boost)
                {
                    __instance.gameObject.layer = 2;
                }
                if (__instance.rb != null && __instance.rb.constraints != RigidbodyConstraints.FreezeRotation)
                {
                    __instance.rb.constraints = RigidbodyConstraints.FreezeRotation;
                }

                // Сброс LevelOver
                bool onGround = __instance.gc != null && __instance.gc.onGround;
                bool hasRandomMappingGenerator = MonoSingleton<EndlessGrid>.Instance != null;
                if (__instance.levelOver && (hasRandomMappingGenerator || onGround))
                {
                    __instance.levelOver = false;
                }
            }

            // Пропускаем логику растяжения и ультра-лика во время спрейна и кувырка
            if (AnkleSprainController.Instance != null && (AnkleSprainController.Instance.IsSprained || AnkleSprainController.Instance.IsTumbling))
            {
                // The sprain check comes before the friction code, so while sprained or tumbling
                // the friction multiplier is left as it is, including zero.
                return;
            }

            // 2. Ультра-лик: обработка трения
            if (PluginConfig.UltraLeak != null && PluginConfig.UltraLeak.value && UltraLeakManager.IsPlayerOnPuddle(__instance.transform.position))
            {
                __instance.modForcedFrictionMultip = 0f;
                Traverse.Create(__instance).Field<bool>("onGasoline").Value = true;
                return;
            }

            // Если трение обнулилось по другой причине (и не на луже), возвращаем его
            if (__instance.modForcedFrictionMultip == 0f)
            {
                // Off a puddle, a multiplier of exactly zero from any source is treated as stale
                // and set to 1. Nonzero values are left alone.
                __instance.modForcedFrictionMultip = 1f;
            }
        }
    }

    [HarmonyPatch(typeof(NewMovement), "FixedUpdate")]
    public static class MovementFixedUpdatePatch
    {
        [HarmonyPostfix]
        public static void Postfix(NewMovement __instance)
        {
            // Пропускаем логику растяжения и ультра-лика во время спрейна и кувырка
            if (AnkleSprainController.Instance != null && (AnkleSprainController.Instance.IsSprained || AnkleSprainController.Instance.IsTumbling))
            {
                return;
            }

            if (PluginConfig.UltraLeak != null && PluginConfig.UltraLeak.value && UltraLeakManager.IsPlayerOnPuddle(__instance.transform.position))
            {
                // This applies the same puddle and reset rule as the Update postfix, after each
                // physics step as well.
                __instance.modForcedFrictionMultip = 0f;
                Traverse.Create(__instance).Field<bool>("onGasoline").Value = true;
                return;
            }
            if (__instance.modForcedFrictionMultip == 0f)
            {
                __instance.modForcedFrictionMultip = 1f;
            }
        }
    }
}
