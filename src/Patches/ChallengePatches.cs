/*
 * Harmony hooks that enforce the active challenge mode and reset mod state at points in the game's
 * lifecycle. Gun and fist updates run as postfixes every frame. The gun hook keeps weapon slots
 * filled when no challenge is active, and otherwise runs the challenge watchdog. The fist and
 * hook-arm hooks pin the player to arm 1 under PlanetarySystem. Checkpoint, restart, stats-awake,
 * respawn and scene-load hooks clear mod enemies and cleaner mode, reset per-life effects, restore
 * player flags, and re-enable fists and weapons. They queue challenge reapplication last, so it
 * acts on the restored state.
 */
using HarmonyLib;
using UnityEngine;

namespace UltraSlop.Patches
{
    [HarmonyPatch(typeof(GunControl), "Update")]
    public static class GunControlUpdateChallengePatch
    {
        [HarmonyPostfix]
        public static void Postfix(GunControl __instance)
        {
            // With no challenge running, only slot upkeep happens, and the watchdog and CoinDing
            // handling below are skipped entirely.
            if (!ChallengeManager.IsChallengeActive)
            {
                ChallengeManager.EnsureAllSlots(__instance);
                return;
            }

            // Runs every frame while a challenge is active. It sits outside the try block, so an
            // exception here is not caught by the logging catch below.
            ChallengeManager.UpdateChallengeWatchdog(__instance);

            try
            {
                if (ChallengeManager.CurrentChallenge == ChallengeMode.CoinDing)
                {
                    // Charges are synced only on the frame the next-variation input is performed,
                    // and only when slot 0 holds more than one weapon. A slot 0 with Count 1 never
                    // triggers a sync.
                    var inputManager = InputManager.Instance;
                    if (inputManager != null && inputManager.InputSource != null &&
                        inputManager.InputSource.NextVariation.WasPerformedThisFrame)
                    {
                        if (__instance.slots != null && __instance.slots.Count > 0 &&
                            __instance.slots[0].Count > 1)
                        {
                            ChallengeManager.SyncWeaponChargesBeforeSwitch(__instance);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // The error is logged rather than rethrown, so an exception does not escape the
                // postfix into the game's Update call.
                Debug.LogError($"[UltraSlop] Error in GunControlUpdateChallengePatch: {ex}");
            }
        }
    }

    [HarmonyPatch(typeof(FistControl), "ScrollArm")]
    public static class FistControlScrollArmPatch
    {
        [HarmonyPrefix]
        public static bool Prefix()
        {
            // Returning false makes Harmony skip the original ScrollArm, so scrolling through arms
            // is disabled for the whole PlanetarySystem challenge.
            if (ChallengeManager.CurrentChallenge == ChallengeMode.PlanetarySystem)
            {
                return false;
            }

            return true;
        }
    }

    [HarmonyPatch(typeof(FistControl), "ArmChange")]
    public static class FistControlArmChangePatch
    {
        [HarmonyPrefix]
        public static bool Prefix(int orderNum)
        {
            // During PlanetarySystem only a request for arm 1 reaches the original ArmChange, and
            // any other orderNum, such as 0 or 2, is dropped. Outside that mode every request
            // passes through.
            if (ChallengeManager.CurrentChallenge == ChallengeMode.PlanetarySystem)
            {
                return orderNum == 1;
            }

            return true;
        }
    }

    [HarmonyPatch(typeof(FistControl), "ResetFists")]
    public static class FistControlResetFistsPatch
    {
        [HarmonyPostfix]
        public static void Postfix(FistControl __instance)
        {
            // Runs after the original reset has picked its arm and re-selects arm 1, so a reset
            // cannot leave another arm equipped during PlanetarySystem.
            if (ChallengeManager.CurrentChallenge == ChallengeMode.PlanetarySystem)
            {
                __instance.ForceArm(1, false);
            }
        }
    }

    [HarmonyPatch(typeof(FistControl), "Update")]
    public static class FistControlUpdateChallengePatch
    {
        [HarmonyPostfix]
        public static void Postfix(FistControl __instance)
        {
            if (ChallengeManager.CurrentChallenge == ChallengeMode.PlanetarySystem)
            {
                // Checked every frame. While the current punch is not Heavy, arm 1 is forced
                // again, so a switch that slipped past the ArmChange and ScrollArm prefixes is
                // undone on the next update. A null currentPunch is left alone.
                if (__instance.currentPunch != null && __instance.currentPunch.type != FistType.Heavy)
                {
                    __instance.ForceArm(1, false);
                }
            }
        }
    }

    [HarmonyPatch(typeof(HookArm), "Update")]
    public static class HookArmChallengePatch
    {
        [HarmonyPrefix]
        public static bool Prefix()
        {
            // Skipping HookArm.Update disables the hook arm during PlanetarySystem. Harmony still
            // runs postfixes on the same method, such as the coin-catch postfix, even when this
            // prefix skips the original.
            if (ChallengeManager.CurrentChallenge == ChallengeMode.PlanetarySystem)
            {
                return false;
            }

            return true;
        }
    }

    [HarmonyPatch(typeof(StatsManager), "GetCheckPoint")]
    public static class CheckpointSavePatch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            // The three calls share one try, so if one throws, the later ones are skipped for this
            // checkpoint and only the error is logged.
            try
            {
                CoinTossTracker.OnCheckpointSaved();
                CleanerModeManager.ExitCleanerMode(force: true);
                ModEnemyTracker.ClearAllModEnemies();
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"[UltraSlop] CheckpointSavePatch error: {ex}");
            }
        }
    }

    [HarmonyPatch(typeof(StatsManager), "Restart")]
    public static class CheckpointRestartPatch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            try
            {
                // Challenge application is queued only at the end, after coin tracking, cleaner
                // mode, enemies, per-life effects, player flags and arms are reset, so it sees the
                // restored state.
                CoinTossTracker.OnCheckpointRespawn();
                CleanerModeManager.ExitCleanerMode(force: true);
                ModEnemyTracker.ClearAllModEnemies();
                ModEnemyTracker.ClearAllModEnemies();

                if (AnkleSprainController.Instance != null)
                {
                    AnkleSprainController.Instance.ResetSprain();
                }

                HippieTripManager.Instance?.ResetTrip();

                // Highlights are cleared in every case. The Lidar effect is then re-activated only
                // if Lidar is the current challenge and turned off otherwise, so a change of
                // challenge between lives does not leave it running.
                LidarHighlight.ClearAll();
                if (ChallengeManager.CurrentChallenge != ChallengeMode.Lidar)
                {
                    LidarChallengeEffect.Deactivate();
                }
                else
                {
                    LidarChallengeEffect.Activate();
                }

                NewMovement playerMovement = MonoSingleton<NewMovement>.Instance;
                if (playerMovement != null)
                {
                    // Clears the death and level-end flags and re-activates movement. Assigning
                    // constraints replaces the whole mask, so the position axes become free while
                    // all three rotation axes stay frozen.
                    playerMovement.dead = false;
                    playerMovement.activated = true;
                    playerMovement.levelOver = false;
                    playerMovement.gameObject.layer = 2;
                    if (playerMovement.rb != null)
                    {
                        playerMovement.rb.constraints =
                            RigidbodyConstraints.FreezeRotationX |
                            RigidbodyConstraints.FreezeRotationY |
                            RigidbodyConstraints.FreezeRotationZ;
                    }
                }

                // Each re-enable sits in its own empty catch, so a failure in one does not stop
                // the other or the queued challenge application.
                try
                {
                    FistControl fistControl = MonoSingleton<FistControl>.Instance;
                    if (fistControl != null)
                    {
                        fistControl.YesFist();
                    }
                }
                catch { }

                try
                {
                    GunControl gunControl = MonoSingleton<GunControl>.Instance;
                    if (gunControl != null)
                    {
                        gunControl.YesWeapon();
                    }
                }
                catch { }

                ChallengeManager.QueueChallengeApplication();
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"[UltraSlop] CheckpointRestartPatch error: {ex}");
            }
        }
    }

    [HarmonyPatch(typeof(StatsManager), "Awake")]
    public static class StatsManagerAwakePatch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            try
            {
                // Runs when a StatsManager wakes. It resets coin tracking fully rather than to a
                // checkpoint, and drops any cleaner mode and mod enemies left from before.
                CoinTossTracker.Reset();
                CleanerModeManager.ExitCleanerMode(force: true);
                ModEnemyTracker.ClearAllModEnemies();
                ModEnemyTracker.ClearAllModEnemies();
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"[UltraSlop] StatsManagerAwakePatch error: {ex}");
            }
        }
    }

    [HarmonyPatch(typeof(NewMovement), "Respawn")]
    public static class NewMovementRespawnPatch
    {
        [HarmonyPostfix]
        public static void Postfix(NewMovement __instance)
        {
            try
            {
                // Same recovery sequence as the checkpoint restart, plus a mushroom boost reset.
                // The flags are reset on the respawned instance passed in rather than on the
                // singleton.
                if (__instance != null)
                {
                    __instance.dead = false;
                    __instance.activated = true;
                    __instance.levelOver = false;
                    __instance.gameObject.layer = 2;
                    if (__instance.rb != null)
                    {
                        __instance.rb.constraints =
                            RigidbodyConstraints.FreezeRotationX |
                            RigidbodyConstraints.FreezeRotationY |
                            RigidbodyConstraints.FreezeRotationZ;
                    }
                }

                if (AnkleSprainController.Instance != null)
                {
                    AnkleSprainController.Instance.ResetSprain();
                }

                HippieTripManager.Instance?.ResetTrip();

                LidarHighlight.ClearAll();
                if (ChallengeManager.CurrentChallenge != ChallengeMode.Lidar)
                {
                    LidarChallengeEffect.Deactivate();
                }
                else
                {
                    LidarChallengeEffect.Activate();
                }

                MushroomSpeedManager.Instance?.ResetBoost();
                CleanerModeManager.ExitCleanerMode(force: true);
                ModEnemyTracker.ClearAllModEnemies();

                try
                {
                    FistControl fistControl = MonoSingleton<FistControl>.Instance;
                    if (fistControl != null)
                    {
                        fistControl.YesFist();
                    }
                }
                catch { }

                try
                {
                    GunControl gunControl = MonoSingleton<GunControl>.Instance;
                    if (gunControl != null)
                    {
                        gunControl.YesWeapon();
                    }
                }
                catch { }

                ChallengeManager.QueueChallengeApplication();
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"[UltraSlop] NewMovementRespawnPatch error: {ex}");
            }
        }
    }

    [HarmonyPatch(typeof(SceneHelper), "OnSceneLoaded")]
    public static class SceneHelperOnSceneLoadedPatch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            try
            {
                // Unlike the restart and respawn hooks, activated is left unchanged here. Only
                // dead, levelOver, the layer and the constraints are reset.
                NewMovement playerMovement = MonoSingleton<NewMovement>.Instance;
                if (playerMovement != null)
                {
                    playerMovement.dead = false;
                    playerMovement.levelOver = false;
                    playerMovement.gameObject.layer = 2;
                    if (playerMovement.rb != null)
                    {
                        playerMovement.rb.constraints =
                            RigidbodyConstraints.FreezeRotationX |
                            RigidbodyConstraints.FreezeRotationY |
                            RigidbodyConstraints.FreezeRotationZ;
                    }
                }

                if (AnkleSprainController.Instance != null)
                {
                    AnkleSprainController.Instance.ResetSprain();
                }

                HippieTripManager.Instance?.ResetTrip();

                LidarHighlight.ClearAll();
                if (ChallengeManager.CurrentChallenge != ChallengeMode.Lidar)
                {
                    LidarChallengeEffect.Deactivate();
                }
                else
                {
                    LidarChallengeEffect.Activate();
                }

                MushroomSpeedManager.Instance?.ResetBoost();
                CleanerModeManager.ExitCleanerMode(force: true);
                ModEnemyTracker.ClearAllModEnemies();

                try
                {
                    FistControl fistControl = MonoSingleton<FistControl>.Instance;
                    if (fistControl != null)
                    {
                        fistControl.YesFist();
                    }
                }
                catch { }

                try
                {
                    GunControl gunControl = MonoSingleton<GunControl>.Instance;
                    if (gunControl != null)
                    {
                        gunControl.YesWeapon();
                    }
                }
                catch { }

                ChallengeManager.QueueChallengeApplication();
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"[UltraSlop] SceneHelperOnSceneLoadedPatch error: {ex}");
            }
        }
    }

    // ============================================================
    // PLAYER DEATH CLEANUP
    // Force clear all mod-spawned enemies when player dies
    // ============================================================

    [HarmonyPatch(typeof(NewMovement), "GetHurt")]
    public static class PlayerDeathEnemyCleanupPatch
    {
        [HarmonyPostfix]
        public static void Postfix(NewMovement __instance)
        {
            try
            {
                // Runs after every hit, but enemies are cleared only when that hit left the player
                // dead, so non-lethal damage changes nothing.
                if (__instance != null && __instance.dead)
                {
                    ModEnemyTracker.ClearAllModEnemies();
                }
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"[UltraSlop] PlayerDeathEnemyCleanupPatch error: {ex}");
            }
        }
    }
}
