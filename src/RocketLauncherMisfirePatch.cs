/*
 * Harmony prefixes on RocketLauncher that make rocket and cannonball shots fail at random. Each
 * roll uses the configured chance, or 30 when no setting exists. On a misfire the prefix writes
 * the launcher's private cooldown, plays a clunk and returns false, which skips the original shot
 * method. Returning true lets the shot run as normal.
 */
using HarmonyLib;
using UnityEngine;

namespace UltraSlop
{
    [HarmonyPatch(typeof(RocketLauncher))]
    public static class RocketLauncherMisfirePatch
    {
        [HarmonyPatch("Shoot")]
        [HarmonyPrefix]
        public static bool Prefix_Shoot(RocketLauncher __instance)
        {
            if (PluginConfig.RocketMisfire == null || PluginConfig.RocketMisfire.value == false) return true;

            int chance = PluginConfig.RocketMisfireChance != null ? PluginConfig.RocketMisfireChance.value : 30;

            // Range with int arguments excludes 100, giving 0 to 99, so a chance of 30 misfires
            // 30% of the time, 0 never, and 100 or more always.
            if (UnityEngine.Random.Range(0, 100) < chance)
            {
                // cooldown is private, so it is written by name through Traverse; a misfire costs
                // one full fire interval.
                Traverse.Create(__instance).Field("cooldown").SetValue(__instance.rateOfFire);
                __instance.Clunk(0.55f);

                // The launcher's own audio source is re-pitched lower and quieter to mark the dud.
                AudioSource audioSource = Traverse.Create(__instance).Field<AudioSource>("aud").Value;
                if (audioSource != null)
                {
                    audioSource.pitch = UnityEngine.Random.Range(0.6f, 0.75f);
                    audioSource.volume = 0.5f;
                    audioSource.Play();
                }

                return false;
            }

            return true;
        }

        [HarmonyPatch("ShootCannonball")]
        [HarmonyPrefix]
        public static bool Prefix_ShootCannonball(RocketLauncher __instance)
        {
            if (PluginConfig.RocketMisfire == null || PluginConfig.RocketMisfire.value == false) return true;

            int chance = PluginConfig.RocketMisfireChance != null ? PluginConfig.RocketMisfireChance.value : 30;

            if (UnityEngine.Random.Range(0, 100) < chance)
            {
                // A cannonball misfire costs 1.5 times the fire interval and throws away the
                // built-up charge, and the charging sound is stopped to match.
                Traverse.Create(__instance).Field("cooldown").SetValue(__instance.rateOfFire * 1.5f);
                Traverse.Create(__instance).Field("cbCharge").SetValue(0f);

                AudioSource chargeSound = Traverse.Create(__instance).Field<AudioSource>("chargeSound").Value;
                if (chargeSound != null) chargeSound.Stop();

                __instance.Clunk(0.4f);

                return false;
            }

            return true;
        }
    }
}
