/*
 * Hooks the player's movement to drive the sprain mechanic. When a slam starts during a fast fall,
 * the player gets an AnkleSprainController (added on first need, then reused) and is told the slam
 * began. Both landing routines forward to that controller while it reports a slam in progress.
 * While the controller's shared Instance reports a sprain or tumble, the jump, dodge and slide
 * prefixes return false so the original methods are skipped. A separate FistControl prefix
 * re-enables the fist.
 */
using HarmonyLib;
using UnityEngine;

namespace UltraSlop.Patches
{
    [HarmonyPatch]
    public static class AnkleSprainPatches
    {
        // 1. TryStartSlam Hook (start slam tracking when the slam begins during a fast fall)
        [HarmonyPatch(typeof(NewMovement), "TryStartSlam")]
        [HarmonyPostfix]
        public static void OnTryStartSlam(NewMovement __instance)
        {
            if (__instance == null) return;
            // The config switch is checked only here, at slam start. The landing checks and
            // movement locks run whenever a controller exists.
            if (PluginConfig.AnkleSprainMechanic == null || !PluginConfig.AnkleSprainMechanic.value) return;

            // Check whether the player is in a heavy fall or has enough fall speed
            bool isHeavyFall = __instance.gc != null && __instance.gc.heavyFall;
            float currentFallSpeed = 0f;
            // If the private fallSpeed field cannot be read, the value stays 0, so only the
            // heavy-fall flag can qualify the fall.
            try { currentFallSpeed = Traverse.Create(__instance).Field<float>("fallSpeed").Value; } catch { }

            // 👇 ЖОРСТКИЙ ФІЗИЧНИЙ ТРИГЕР: Слам-контроллер запускається ТІЛЬКИ якщо падіння було на повній швидкості (Heavy Fall / швидкість <= -50)
            // Повільне падіння не тригерить виворот!
            bool isFallingFast = __instance.falling && (isHeavyFall || currentFallSpeed <= -50f);

            // Example: falling at fallSpeed −60 qualifies, −30 qualifies only with a heavy fall,
            // and not falling never qualifies. This postfix runs whether or not the original
            // method actually started a slam.
            if (isFallingFast)
            {
                // The component is added the first time, and later qualifying slams reuse it.
                AnkleSprainController ctrl = __instance.GetComponent<AnkleSprainController>() ?? __instance.gameObject.AddComponent<AnkleSprainController>();
                ctrl.OnSlamStarted();
            }
        }

        // 2. CheckLanding / LandingImpact Hook (Verify landing speed!)
        [HarmonyPatch(typeof(NewMovement), "CheckLanding")]
        [HarmonyPrefix]
        public static void OnCheckLanding(NewMovement __instance)
        {
            // Forwards only when the ground check reports onGround. The LandingImpact prefix below
            // has no such check, so either path can report the landing.
            if (__instance == null || __instance.gc == null || !__instance.gc.onGround) return;
            AnkleSprainController ctrl = __instance.GetComponent<AnkleSprainController>();
            if (ctrl != null && ctrl.IsSlamming)
            {
                ctrl.CheckSlamLanding(__instance);
            }
        }

        [HarmonyPatch(typeof(NewMovement), "LandingImpact")]
        [HarmonyPrefix]
        public static void OnLandingImpact(NewMovement __instance)
        {
            if (__instance == null) return;
            AnkleSprainController ctrl = __instance.GetComponent<AnkleSprainController>();
            if (ctrl != null && ctrl.IsSlamming)
            {
                ctrl.CheckSlamLanding(__instance);
            }
        }

        // 3. Movement Locking (Jump, Dodge, Slide)
        [HarmonyPatch(typeof(NewMovement), "Jump")]
        [HarmonyPrefix]
        public static bool OnJump()
        {
            // Reads the static Instance, not the patched NewMovement. With no controller yet,
            // movement is never blocked, and returning false from a Harmony prefix skips the
            // original method.
            if (AnkleSprainController.Instance != null && (AnkleSprainController.Instance.IsSprained || AnkleSprainController.Instance.IsTumbling))
            {
                return false;
            }
            return true;
        }

        [HarmonyPatch(typeof(NewMovement), "Dodge")]
        [HarmonyPrefix]
        public static bool OnDodge()
        {
            if (AnkleSprainController.Instance != null && (AnkleSprainController.Instance.IsSprained || AnkleSprainController.Instance.IsTumbling))
            {
                return false;
            }
            return true;
        }

        [HarmonyPatch(typeof(NewMovement), "StartSlide")]
        [HarmonyPrefix]
        public static bool OnStartSlide()
        {
            if (AnkleSprainController.Instance != null && (AnkleSprainController.Instance.IsSprained || AnkleSprainController.Instance.IsTumbling))
            {
                return false;
            }
            return true;
        }

        // 4. Fist control: re-enable the fist while sprained and the hook arm is absent or ready
        [HarmonyPatch(typeof(FistControl), "Update")]
        [HarmonyPrefix]
        public static void OnFistControlUpdate(FistControl __instance)
        {
            // Runs before every FistControl.Update. While sprained or tumbling, whenever the fist
            // is deactivated and the hook arm is missing or Ready, YesFist is called, so the fist
            // is re-enabled by the next frame.
            if (AnkleSprainController.Instance == null || !(AnkleSprainController.Instance.IsSprained || AnkleSprainController.Instance.IsTumbling)) return;
            if (__instance != null && !__instance.activated)
            {
                var hook = MonoSingleton<HookArm>.Instance;
                if (hook == null || hook.state == HookState.Ready)
                {
                    __instance.YesFist();
                }
            }
        }
    }
}
