using HarmonyLib;
using UnityEngine;

namespace UltraSlop.Patches
{
    /// <summary>
    /// The sprain controller is added to the player object on the first qualifying slam and reused
    /// after that.
    /// </summary>
    [HarmonyPatch]
    public static class AnkleSprainPatches
    {
        // 1. Detect slam jump activation in NewMovement.TryStartSlam
        [HarmonyPatch(typeof(NewMovement), "TryStartSlam")]
        [HarmonyPostfix]
        public static void OnTryStartSlam(NewMovement __instance)
        {
            if (__instance == null) return;
            if (PluginConfig.AnkleSprainMechanic == null || !PluginConfig.AnkleSprainMechanic.value) return;

            // fallSpeed stays 0 if the private field can't be read, and then only heavyFall can
            // qualify.
            bool hasHeavyFall = __instance.gc != null && __instance.gc.heavyFall;
            float fallSpeed = 0f;
            try
            {
                fallSpeed = Traverse.Create(__instance).Field<float>("fallSpeed").Value;
            }
            catch { }

            if (__instance.falling)
            {
                // A slam counts only while falling, and only with heavyFall or a fall speed of -50
                // or faster.
                if (hasHeavyFall || fallSpeed <= -50f)
                {
                    var controller = __instance.GetComponent<AnkleSprainController>() ?? __instance.gameObject.AddComponent<AnkleSprainController>();
                    controller.OnSlamStarted();
                }
            }
        }

        // 2. Detect landing start early (CheckLanding fires before LandingImpact delay)
        [HarmonyPatch(typeof(NewMovement), "CheckLanding")]
        [HarmonyPrefix]
        public static void OnCheckLanding(NewMovement __instance)
        {
            // Both CheckLanding and LandingImpact can reach CheckSlamLanding on the same landing.
            // IsSlamming gates both calls.
            if (__instance == null || __instance.gc == null || !__instance.gc.onGround) return;
            var controller = __instance.GetComponent<AnkleSprainController>();
            if (controller != null && controller.IsSlamming)
            {
                controller.CheckSlamLanding(__instance);
            }
        }

        // 3. Detect landing touchdown in NewMovement.LandingImpact
        [HarmonyPatch(typeof(NewMovement), "LandingImpact")]
        [HarmonyPrefix]
        public static void OnLandingImpact(NewMovement __instance)
        {
            if (__instance == null) return;
            var controller = __instance.GetComponent<AnkleSprainController>();
            if (controller != null && controller.IsSlamming)
            {
                controller.CheckSlamLanding(__instance);
            }
        }

        // 4. Disable jumping while sprained
        [HarmonyPatch(typeof(NewMovement), "Jump")]
        [HarmonyPrefix]
        public static bool OnJump()
        {
            // Returning false skips the original Jump. The check uses the static Instance, not the
            // jumping object.
            if (AnkleSprainController.Instance != null)
            {
                if (AnkleSprainController.Instance.IsSprained || AnkleSprainController.Instance.IsTumbling)
                {
                    return false; // Block jumping while sprained!
                }
            }
            return true; // Original jump permitted otherwise
        }

        // 5. Disable dodging while sprained
        [HarmonyPatch(typeof(NewMovement), "Dodge")]
        [HarmonyPrefix]
        public static bool OnDodge()
        {
            if (AnkleSprainController.Instance != null)
            {
                if (AnkleSprainController.Instance.IsSprained || AnkleSprainController.Instance.IsTumbling)
                {
                    return false; // Block dodging while sprained!
                }
            }
            return true; // Original dodge permitted otherwise
        }

        // 6. Disable sliding while sprained
        [HarmonyPatch(typeof(NewMovement), "StartSlide")]
        [HarmonyPrefix]
        public static bool OnStartSlide()
        {
            if (AnkleSprainController.Instance != null)
            {
                if (AnkleSprainController.Instance.IsSprained || AnkleSprainController.Instance.IsTumbling)
                {
                    return false; // Block sliding while sprained!
                }
            }
            return true; // Original sliding permitted otherwise
        }

        // 7. Reactivate the fist while sprained when it is inactive and the hook arm is idle
        [HarmonyPatch(typeof(FistControl), "Update")]
        [HarmonyPrefix]
        public static void OnFistControlUpdate(FistControl __instance)
        {
            // This runs before every FistControl.Update and, only with the sprain mechanic enabled
            // while sprained or tumbling, re-enables the fist when the hook arm is Ready or absent.
            if (PluginConfig.AnkleSprainMechanic == null || !PluginConfig.AnkleSprainMechanic.value) return;
            if (AnkleSprainController.Instance == null || !(AnkleSprainController.Instance.IsSprained || AnkleSprainController.Instance.IsTumbling)) return;
            if (__instance != null && !__instance.activated)
            {
                HookArm hook = MonoSingleton<HookArm>.Instance;
                if (hook == null || hook.state == HookState.Ready)
                {
                    __instance.YesFist();
                }
            }
        }
    }
}
