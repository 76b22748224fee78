/*
 * Harmony patches that give the player's fist controller a LIDAR arm in slot 3 and bend nearby
 * game systems around it. The arm is injected on FistControl Start and ResetFists, and again from
 * the Update postfix whenever spawnedArmNums lacks 3. Its active punch frame becomes
 * LidarArmController.PerformScan, and the three parry methods patched here do nothing for it.
 * While ChallengeManager.CurrentChallenge is Lidar, arm changes are locked to slot 3 and skyboxes
 * are not rendered. Private FistControl and CameraFrustumTargeter members are read and written
 * through Traverse by name, so a renamed field there silently yields defaults.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace UltraSlop.Patches
{
    /// <summary>
    /// Runs after the game's own Start, so the arm list Start builds already exists; any exception
    /// from the injection is logged here rather than thrown out of the postfix.
    /// </summary>
    [HarmonyPatch(typeof(FistControl), "Start")]
    public static class FistControlStartLidarPatch
    {
        [HarmonyPostfix]
        public static void Postfix(FistControl __instance)
        {
            try
            {
                LidarArmController.InjectLidarArm(__instance);
            }
            catch (Exception e)
            {
                Debug.LogError($"[UltraSlop] Error injecting LIDAR arm: {e}");
            }
        }
    }

    [HarmonyPatch(typeof(FistControl), "CheckFist")]
    public static class FistControlCheckFistLidarPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(FistControl __instance, string name)
        {
            // Returning false skips the original CheckFist for the "arm3" name only; every other
            // name runs the game's code unchanged.
            if (name == "arm3")
            {
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(PrefsManager), "Initialize")]
    public static class PrefsManagerLegacyArm3CleanupPatch
    {
        [HarmonyPostfix]
        public static void Postfix(PrefsManager __instance)
        {
            // Runs once PrefsManager has initialized, so a stored "weapon.arm3" key is deleted
            // before later code reads it.
            if (__instance != null && __instance.HasKey("weapon.arm3"))
            {
                __instance.DeleteKey("weapon.arm3");
                Plugin.Log?.LogInfo("[UltraSlop] Removed legacy weapon.arm3 from PrefsManager.");
            }
        }
    }

    [HarmonyPatch(typeof(HudController), "UpdateFistIcon")]
    public static class HudControllerUpdateFistIconPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(HudController __instance, int current)
        {
            // Slot 3 is drawn entirely here and the original is skipped; any other slot falls
            // through to the game's own icon logic.
            if (current == 3)
            {
                // The sprite is built lazily from the HUD's fistIcons on first use; if it still
                // cannot be built, the sprite and colour changes are skipped, but the original is
                // still suppressed.
                if (LidarIconHelper.LidarSprite == null)
                {
                    LidarIconHelper.InitLidarSprite(__instance.fistIcons);
                }

                if (LidarIconHelper.LidarSprite != null)
                {
                    if (__instance.fistFill != null)
                    {
                        __instance.fistFill.sprite = LidarIconHelper.LidarSprite;
                        // The fill is opaque yellow (1, 0.88, 0.1), and the background below is a
                        // dark 60%-alpha tint of the same hue.
                        __instance.fistFill.color = new Color(1f, 0.88f, 0.1f, 1f);
                        __instance.fistFill.enabled = true;
                        __instance.fistFill.gameObject.SetActive(true);
                    }

                    if (__instance.fistBackground != null)
                    {
                        __instance.fistBackground.sprite = LidarIconHelper.LidarSprite;
                        __instance.fistBackground.color = new Color(0.2f, 0.18f, 0.02f, 0.6f);
                        __instance.fistBackground.enabled = true;
                        __instance.fistBackground.gameObject.SetActive(true);
                    }
                }

                // FistControl keeps its own icon colour, so it is set to the same yellow as the
                // HUD fill.
                if (FistControl.Instance != null)
                    FistControl.Instance.fistIconColor = new Color(1f, 0.88f, 0.1f, 1f);

                EnsureArmIconVisible(__instance);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Harmony runs postfixes even when a prefix skipped the original, so this runs for every
        /// slot, including 3.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(HudController __instance, int current)
        {
            EnsureArmIconVisible(__instance);
        }

        private static void EnsureArmIconVisible(HudController hud)
        {
            if (hud == null || hud.armIcon == null) return;
            hud.armIcon.SetActive(true);
            Vector3 t = hud.armIcon.transform.localPosition;
            // A z below -100 is treated as the icon having been pushed out of view. For example, a
            // local position (12, -40, -1000) becomes (12, -40, 0); x and y are kept.
            if (t.z < -100f)
                hud.armIcon.transform.localPosition = new Vector3(t.x, t.y, 0f);
        }
    }

    [HarmonyPatch(typeof(Punch), "ActiveFrame")]
    public static class PunchActiveLidarPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(Punch __instance)
        {
            if (__instance == null) return true;
            if (LidarArmController.IsLidarArm(__instance))
            {
                // The lookup tries the punch's parents (which in Unity includes its own object),
                // then its own object, then the static Instance. If none is found, no scan
                // happens, but the normal active frame is still skipped.
                LidarArmController controller = __instance.GetComponentInParent<LidarArmController>() 
                    ?? __instance.GetComponent<LidarArmController>() 
                    ?? LidarArmController.Instance;
                
                controller?.PerformScan();
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Punch), "TryParryProjectile")]
    public static class PunchTryParryProjectileLidarPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(Punch __instance, ref bool __result)
        {
            // Reporting false without running the original means the LIDAR arm never counts as
            // having parried a projectile.
            if (__instance != null && LidarArmController.IsLidarArm(__instance))
            {
                __result = false;
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Punch), "Parry")]
    public static class PunchParryLidarBlockPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(Punch __instance)
        {
            if (__instance != null && LidarArmController.IsLidarArm(__instance))
            {
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Punch), "ParryProjectile")]
    public static class PunchParryProjectileLidarBlockPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(Punch __instance)
        {
            if (__instance != null && LidarArmController.IsLidarArm(__instance))
            {
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(CameraController), "Start")]
    public static class CameraControllerStartLidarPatch
    {
        [HarmonyPostfix]
        public static void Postfix(CameraController __instance)
        {
            try
            {
                Camera cam = __instance != null ? (__instance.cam ?? __instance.GetComponent<Camera>()) : null;
                // The check keeps a repeated Start on the same camera from stacking a second
                // effect; the camera comes from the controller's cam field, or from its own object
                // when that field is null.
                if (cam != null && cam.GetComponent<LidarChallengeEffect>() == null)
                {
                    cam.gameObject.AddComponent<LidarChallengeEffect>();
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[UltraSlop] Error adding LidarChallengeEffect to camera: {e}");
            }
        }
    }

    [HarmonyPatch(typeof(FistControl), "ResetFists")]
    public static class FistControlResetFistsLidarPatch
    {
        [HarmonyPostfix]
        public static void Postfix(FistControl __instance)
        {
            try
            {
                // A reset can rebuild the arm list, so the arm is injected again before arm 3 is
                // forced and the icon is redrawn.
                LidarArmController.InjectLidarArm(__instance);
                
                if (__instance.fistPanels != null)
                {
                    // Every non-null fist panel is switched back on, whichever arm is selected.
                    for (int i = 0; i < __instance.fistPanels.Length; i++)
                    {
                        if (__instance.fistPanels[i] != null)
                        {
                            __instance.fistPanels[i].SetActive(true);
                        }
                    }
                }

                if (ChallengeManager.CurrentChallenge == ChallengeMode.Lidar)
                {
                    __instance.ForceArm(3, false);
                }
                __instance.UpdateFistIcon();
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError($"[UltraSlop] Error re-injecting LIDAR arm on reset: {e}");
            }
        }
    }

    [HarmonyPatch(typeof(FistControl), "ForceArm")]
    public static class FistControlForceArmLidarPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(FistControl __instance, int varNum)
        {
            // During the challenge, only a request for arm 3 reaches the original; every other
            // slot is refused.
            if (ChallengeManager.CurrentChallenge == ChallengeMode.Lidar)
            {
                return varNum == 3;
            }

            // -1 stands for an unreadable field, which never equals 3 and so lets the call
            // through.
            int currentVarNum = Traverse.Create(__instance).Field<int>("currentVarNum")?.Value ?? -1;
            if (currentVarNum == 3 && varNum == 0)
            {
                System.Diagnostics.StackTrace stackTrace = new System.Diagnostics.StackTrace(false);
                // Frame 0 is this prefix, so frames 1 to 3 are checked (fewer if the stack is
                // shallower). If any of them is a method named Update, the switch from arm 3 back
                // to 0 is refused; the same switch from any other caller still goes through.
                for (int i = 1; i < Mathf.Min(stackTrace.FrameCount, 4); i++)
                {
                    string methodName = stackTrace.GetFrame(i).GetMethod()?.Name;
                    if (methodName == "Update")
                    {
                        return false;
                    }
                }
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(FistControl), "ArmChange")]
    public static class FistControlArmChangeLidarPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(FistControl __instance, int orderNum)
        {
            if (ChallengeManager.CurrentChallenge == ChallengeMode.Lidar)
            {
                List<GameObject> spawnedArms = Traverse.Create(__instance).Field<List<GameObject>>("spawnedArms")?.Value;
                // The request runs only when orderNum indexes an existing spawned arm that carries
                // a LidarArmController; a null list, an out-of-range index or a null entry blocks
                // it.
                if (spawnedArms != null && orderNum >= 0 && orderNum < spawnedArms.Count)
                {
                    GameObject target = spawnedArms[orderNum];
                    return target != null && target.GetComponent<LidarArmController>() != null;
                }
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(FistControl), "ScrollArm")]
    public static class FistControlScrollArmLidarPatch
    {
        [HarmonyPrefix]
        public static bool Prefix()
        {
            if (ChallengeManager.CurrentChallenge == ChallengeMode.Lidar)
            {
                // Scrolling between arms is blocked for the whole challenge; outside it the
                // original runs.
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(FistControl), "Update")]
    public static class FistControlUpdateLidarPatch
    {
        [HarmonyPrefix]
        public static void Prefix(FistControl __instance)
        {
            // The prefix returns void, so the original Update always runs after it; this only adds
            // its own punch start for slot 3.
            if (__instance == null) return;
            InputManager input = MonoSingleton<InputManager>.Instance;
            if (input == null || input.InputSource == null) return;

            int currentVarNum = Traverse.Create(__instance).Field<int>("currentVarNum")?.Value ?? -1;
            if (currentVarNum == 3)
            {
                InputActions input2 = input.InputSource.Actions;
                // Evaluate regardless of paused state or cooldown so we never miss a frame.
                bool punchPressed = false;
                try
                {
                    // Failures from the action lookups are swallowed so that the key-based checks
                    // below still get their turn.
                    punchPressed = input2.Fist.PunchFeedbacker.WasPerformedThisFrame() || input2.Fist.Punch.WasPerformedThisFrame() || input.InputSource.Punch.WasPerformedThisFrame;
                }
                catch { }

                // Fallback order: the custom key bound to "Punch" in the input table, then a fixed
                // F key.
                if (!punchPressed && input.Inputs != null && input.Inputs.TryGetValue("Punch", out KeyCode customPunch))
                {
                    punchPressed = Input.GetKeyDown(customPunch);
                }
                if (!punchPressed)
                {
                    punchPressed = Input.GetKeyDown(KeyCode.F);
                }

                // Stamina defaults to 1 when there is no WeaponCharges instance, so a missing
                // instance never blocks the punch.
                float punchStamina = MonoSingleton<WeaponCharges>.Instance?.punchStamina ?? 1f;
                if (punchPressed && !MonoSingleton<OptionsManager>.Instance.paused && __instance.fistCooldown <= 0f && punchStamina >= 1f)
                {
                    if (__instance.currentPunch == null && __instance.currentArmObject != null)
                    {
                        // The Punch may sit on the arm object itself or on a child, which is
                        // searched even when inactive; the result is stored back so later frames
                        // skip the search.
                        __instance.currentPunch = __instance.currentArmObject.GetComponent<Punch>() ?? __instance.currentArmObject.GetComponentInChildren<Punch>(true);
                    }

                    if (__instance.currentPunch != null)
                    {
                        // heldAction is assigned before PunchStart, so the punch sees the feedback
                        // action; a failure there is ignored and the punch still starts.
                        try { __instance.currentPunch.heldAction = input2.Fist.PunchFeedbacker; } catch { }
                        __instance.currentPunch.PunchStart();
                    }
                }
            }
        }

        [HarmonyPostfix]
        public static void Postfix(FistControl __instance)
        {
            if (__instance == null) return;

            if (ChallengeManager.CurrentChallenge == ChallengeMode.Lidar || ModSaveManager.LidarArmEquipped)
            {
                // Checked every frame, so if some game path drops slot 3 from spawnedArmNums while
                // the challenge is on or the arm is equipped, it is injected again on the next
                // Update.
                List<int> spawnedArmNums = Traverse.Create(__instance).Field<List<int>>("spawnedArmNums")?.Value;
                if (spawnedArmNums != null && !spawnedArmNums.Contains(3))
                {
                    LidarArmController.InjectLidarArm(__instance);
                }
            }

            if (ChallengeManager.CurrentChallenge == ChallengeMode.Lidar)
            {
                // Any non-LIDAR punch that becomes current during the challenge is replaced by
                // forcing arm 3 at the end of the same frame.
                if (__instance.currentPunch != null && !LidarArmController.IsLidarArm(__instance.currentPunch))
                {
                    __instance.ForceArm(3, false);
                }
            }
        }
    }

    [HarmonyPatch(typeof(ShopZone), "TurnOn")]
    public static class ShopZoneTurnOnLidarPatch
    {
        [HarmonyPostfix]
        public static void Postfix(ShopZone __instance)
        {
            try
            {
                // Exceptions are logged so that a failure in the terminal logic does not propagate
                // out of the game's TurnOn postfix.
                LidarTerminalManager.OnShopOpened(__instance);
            }
            catch (Exception e)
            {
                Debug.LogError($"[UltraSlop] Error in ShopZoneTurnOnLidarPatch: {e}");
            }
        }
    }

    [HarmonyPatch(typeof(PostProcessV2_Handler), "RenderSkyboxes")]
    public static class PostProcessSkyboxLidarPatch
    {
        [HarmonyPrefix]
        public static bool Prefix()
        {
            // Returning false skips skybox rendering only during the Lidar challenge; the next two
            // patches do the same for the space and limbo skies.
            return ChallengeManager.CurrentChallenge != ChallengeMode.Lidar;
        }
    }

    [HarmonyPatch(typeof(PostProcessV2_Handler), "RenderSpaceSky")]
    public static class PostProcessSpaceSkyLidarPatch
    {
        [HarmonyPrefix]
        public static bool Prefix()
        {
            return ChallengeManager.CurrentChallenge != ChallengeMode.Lidar;
        }
    }

    [HarmonyPatch(typeof(PostProcessV2_Handler), "RenderLimboSkyboxes")]
    public static class PostProcessLimboSkyLidarPatch
    {
        [HarmonyPrefix]
        public static bool Prefix()
        {
            return ChallengeManager.CurrentChallenge != ChallengeMode.Lidar;
        }
    }

    [HarmonyPatch(typeof(CameraFrustumTargeter))]
    public static class CameraFrustumTargeterLidarPatch
    {
        /// <summary>
        /// Static, so Update and LateUpdate see the same value, and it is shared by every targeter
        /// instance. It records that the current target was set here, so it can be cleared once the
        /// LIDAR target is lost.
        /// </summary>
        private static bool _wasLidarAutoAimed;

        [HarmonyPostfix]
        [HarmonyPatch("Update")]
        public static void UpdatePostfix(CameraFrustumTargeter __instance)
        {
            if (__instance == null) return;

            Traverse traverse = Traverse.Create(__instance);
            // When the game's own targeting is enabled, its result is left alone and the flag is
            // dropped.
            if (traverse.Field("isEnabled").GetValue<bool>())
            {
                _wasLidarAutoAimed = false;
                return;
            }

            Camera camera = traverse.Field("camera").GetValue<Camera>();
            if (camera == null)
                camera = MonoSingleton<CameraController>.Instance?.cam;

            // The camera falls back to the main CameraController's camera when the targeter has
            // none.
            Collider target = LidarHighlight.GetBestAutoAimTarget(camera, 0.1f);
            if (target != null)
            {
                traverse.Property("CurrentTarget").SetValue(target);
                traverse.Property("IsAutoAimed").SetValue(true);
                // The apparent transform is set to identity, so the target is used at its real
                // world position.
                traverse.Field("currentTargetApparentTransform").SetValue(Matrix4x4.identity);
                _wasLidarAutoAimed = true;
                return;
            }

            // Only a target this patch set is cleared, and only once; after that the flag is false
            // and nothing more is written.
            if (_wasLidarAutoAimed)
            {
                traverse.Property("CurrentTarget").SetValue(null);
                traverse.Property("IsAutoAimed").SetValue(false);
                _wasLidarAutoAimed = false;
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch("LateUpdate")]
        public static void LateUpdatePostfix(CameraFrustumTargeter __instance)
        {
            if (__instance == null) return;

            Traverse traverse = Traverse.Create(__instance);
            if (traverse.Field("isEnabled").GetValue<bool>()) return;

            RectTransform crosshair = traverse.Field("crosshair").GetValue<RectTransform>();
            if (crosshair == null) return;

            // The crosshair is moved onto the target's bounds centre in viewport space. For
            // example, a viewport point (0.7, 0.4, 12) puts both anchors at (0.7, 0.4) with zero
            // offset. A z of 0.05 or less means the point is behind or at the camera, so it falls
            // through to recentring.
            if (__instance.IsAutoAimed && __instance.CurrentTarget != null)
            {
                Camera camera = traverse.Field("camera").GetValue<Camera>();
                if (camera == null)
                    camera = MonoSingleton<CameraController>.Instance?.cam;

                if (camera != null)
                {
                    Vector3 viewport = camera.WorldToViewportPoint(__instance.CurrentTarget.bounds.center);
                    if (viewport.z > 0.05f)
                    {
                        crosshair.anchorMin = new Vector2(viewport.x, viewport.y);
                        crosshair.anchorMax = new Vector2(viewport.x, viewport.y);
                        crosshair.anchoredPosition = Vector2.zero;
                        return;
                    }
                }
            }

            // The crosshair is recentred at (0.5, 0.5) after LIDAR aiming ends, or whenever its
            // anchors are off-centre while the game's targeting is disabled.
            if (_wasLidarAutoAimed || crosshair.anchorMin != new Vector2(0.5f, 0.5f))
            {
                crosshair.anchorMin = new Vector2(0.5f, 0.5f);
                crosshair.anchorMax = new Vector2(0.5f, 0.5f);
                crosshair.anchoredPosition = Vector2.zero;
            }
        }
    }
}
