/*
 * Queues the active challenge's loadout whenever weapons are reset, or when the player or gun
 * controller starts, by postfixing those three methods. Each patch wraps its work in a try/catch
 * and logs errors, so a failure never escapes into the game's method.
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
            catch (Exception e)
            {
                Debug.LogError($"[UltraSlop] Error in GunSetterResetWeaponsPatch: {e}");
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
            catch (Exception e)
            {
                Debug.LogError($"[UltraSlop] Error in NewMovementStartChallengePatch: {e}");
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
                    // With no challenge active, the gun controller instead has all its slots
                    // ensured.
                    ChallengeManager.EnsureAllSlots(__instance);
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[UltraSlop] Error in GunControlStartChallengePatch: {e}");
            }
        }
    }
}
