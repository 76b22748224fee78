/*
 * Flips the sign of the Vector2 read from the player's move or look action while the Hippie
 * challenge runs and the trip manager reports that inversion. It does this with a Harmony postfix
 * on ReadValue, closed over Vector2.
 */
using HarmonyLib;
using UnityEngine;
using System;
using System.Reflection;

namespace UltraSlop
{
    // Input inversion via postfix on InputActionState.ReadValue<Vector2>().
    [HarmonyPatch]
    public static class HippieInputPatches
    {
        [HarmonyTargetMethod]
        public static MethodBase TargetMethod()
        {
            try
            {
                MethodInfo m = typeof(InputActionState).GetMethod(
                    "ReadValue",
                    BindingFlags.Public | BindingFlags.Instance);
                // A missing or throwing lookup ends with null being returned as the target method.
                if (m != null)
                {
                    // Generic method - close over Vector2 explicitly
                    return m.MakeGenericMethod(typeof(Vector2));
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[HippieInputPatches] TargetMethod failed: " + ex.Message);
            }
            return null;
        }

        [HarmonyPostfix]
        public static void Postfix(InputActionState __instance, ref Vector2 __result)
        {
            if (ChallengeManager.CurrentChallenge != ChallengeMode.Hippie) return;

            HippieTripManager trip = HippieTripManager.Instance;
            if (trip == null) return;

            InputManager im = MonoSingleton<InputManager>.Instance;
            if (im == null || im.InputSource == null) return;

            // Inputs are told apart by reference against the InputManager's Move and Look actions.
            // Negation turns (0.5, -1) into (-0.5, 1), so both axes reverse.
            if (trip.IsKeyboardInverted && ReferenceEquals(__instance, im.InputSource.Move))
            {
                __result = -__result;
            }
            else if (trip.IsMouseInverted && ReferenceEquals(__instance, im.InputSource.Look))
            {
                __result = -__result;
            }
        }
    }
}
