/*
 * Harmony hooks that tie ChallengeManager into the weapon and movement lifecycle. While a
 * challenge is active, GunSetter.ResetWeapons, GunControl.Start and NewMovement.Start each queue a
 * challenge application instead of applying it inline. While none is active, GunControl.Start and
 * SwitchWeapon call EnsureAllSlots instead. Around SwitchWeapon, the prefix syncs weapon charges
 * before the switch and the postfix deactivates every weapon except the one now current. Each hook
 * catches and logs its own exceptions, so a failure here does not stop the patched game method.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace UltraSlop.Patches
{
    [HarmonyPatch(typeof(GunSetter), "ResetWeapons")]
    public static class GunSetterResetWeaponsPatch
    {
        [HarmonyPostfix]
        public static void Postfix(GunSetter __instance)
        {
            try
            {
                if (ChallengeManager.IsChallengeActive)
                {
                    ChallengeManager.QueueChallengeApplication();
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[UltraSlop] Error in GunSetterResetWeaponsPatch: {ex}");
            }
        }
    }

    [HarmonyPatch(typeof(GunControl), "Start")]
    public static class GunControlStartChallengePatch
    {
        [HarmonyPostfix]
        public static void Postfix(GunControl __instance)
        {
            try
            {
                if (ChallengeManager.IsChallengeActive)
                {
                    ChallengeManager.QueueChallengeApplication();
                }
                else
                {
                    ChallengeManager.EnsureAllSlots(__instance);
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[UltraSlop] Error in GunControlStartChallengePatch: {ex}");
            }
        }
    }

    [HarmonyPatch(typeof(NewMovement), "Start")]
    public static class NewMovementStartChallengePatch
    {
        [HarmonyPostfix]
        public static void Postfix(NewMovement __instance)
        {
            try
            {
                if (ChallengeManager.IsChallengeActive)
                {
                    ChallengeManager.QueueChallengeApplication();
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[UltraSlop] Error in NewMovementStartChallengePatch: {ex}");
            }
        }
    }

    [HarmonyPatch(typeof(GunControl), "SwitchWeapon")]
    public static class GunControlSwitchWeaponPatch
    {
        [HarmonyPrefix]
        public static void Prefix(GunControl __instance)
        {
            try
            {
                // With no challenge active, the prefix only ensures the slots and returns early,
                // skipping the charge sync.
                if (!ChallengeManager.IsChallengeActive)
                {
                    ChallengeManager.EnsureAllSlots(__instance);
                    return;
                }

                // This runs in the prefix, so charges are synced while the outgoing weapon is
                // still current.
                ChallengeManager.SyncWeaponChargesBeforeSwitch(__instance);
            }
            catch (Exception ex)
            {
                Debug.LogError($"[UltraSlop] Error in GunControlSwitchWeaponPatch: {ex}");
            }
        }

        [HarmonyPostfix]
        public static void Postfix(GunControl __instance)
        {
            try
            {
                // Nothing is deactivated unless a current weapon exists after the switch.
                if (ChallengeManager.IsChallengeActive && __instance != null && __instance.currentWeapon != null)
                {
                    ChallengeManager.DeactivateAllExcept(__instance, __instance.currentWeapon);
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[UltraSlop] Error in GunControlSwitchWeaponPatch Postfix: {ex}");
            }
        }
    }
}
