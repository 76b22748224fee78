/*
 * Tests for the LIDAR arm, run inside the shared started plug-in collection. They drive game
 * singletons directly and advance time through the Level helpers. Each test sets the equip flag or
 * the challenge mode around the call to Level.StartFists, so the arms that get spawned reflect
 * that setting. Finally blocks clear the scene, any highlights and the config, so later tests in
 * the collection start from the same state.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;
using Xunit;
using Config = UltraSlop.PluginConfig;

namespace UltraSlop.Tests
{
    /// <summary>The LIDAR arm: given when equipped, its scans, highlights, aim and point cloud.</summary>
    [Collection("Started plug-in")]
    public class LidarTests
    {
        /// <summary>
        /// Presses punch for the given number of frames, then releases it and runs one more frame,
        /// so the release has been processed before the caller asserts anything.
        /// </summary>
        private static void HoldPunch(int frames)
        {
            InputActionButton punch = MonoSingleton<InputManager>.Instance.InputSource.Actions.Fist.Punch;
            punch.Pressed = true;
            Level.Frames(frames);
            punch.Pressed = false;
            Level.Frames(1);
        }

        [Fact]
        public void EquippedArm_IsGiven_ScansHighlightAndAimAtEnemies()
        {
            try
            {
                // Must be set before StartFists, because the spawned arm list is read straight
                // after starting.
                ModSaveManager.LidarArmEquipped = true;
                FistControl fc = Level.StartFists();
                // spawnedArmNums is read through Harmony's Traverse. Arm number 3 must appear
                // there before ForceArm(3) can switch to it.
                Assert.Contains(3, Traverse.Create(fc).Field<List<int>>("spawnedArmNums").Value);
                Assert.True(fc.ForceArm(3));
                Assert.True(LidarArmController.IsLidarArm(fc.currentPunch));

                EnemyIdentifier enemy = Scene.Enemy(EnemyType.Stray, new Vector3(0f, 0f, 20f));
                // The charge is sampled before the held punch, so the later comparison shows that
                // the scan spent some raicharge.
                float charge = MonoSingleton<WeaponCharges>.Instance.raicharge;
                HoldPunch(3);
                Assert.NotNull(enemy.GetComponent<LidarHighlight>());
                Assert.True(MonoSingleton<WeaponCharges>.Instance.raicharge < charge);

                // The targeter is added after the scan, so its first frame can pick the
                // highlighted enemy's collider as its auto-aim target.
                var targeter = Level.Player.cc.gameObject.AddComponent<CameraFrustumTargeter>();
                Level.Frames(1);
                Assert.True(targeter.IsAutoAimed);
                Assert.Same(enemy.GetComponent<Collider>(), targeter.CurrentTarget);
                Object.Destroy(targeter);

                var hud = new GameObject("HUD").AddComponent<HudController>();
                hud.fistFill = new GameObject("Fill").AddComponent<Image>();
                hud.UpdateFistIcon(3);
                Assert.Same(LidarIconHelper.LidarSprite, hud.fistFill.sprite);
                Assert.NotNull(hud.fistFill.sprite);
                Object.Destroy(hud.gameObject);

                // Waits the configured duration at 60 frames a second, plus 10 frames of margin;
                // for example, a 5 s duration gives 310 frames.
                Level.Frames((int)(60 * Config.LidarHighlightDuration.value) + 10);
                Assert.Null(enemy.GetComponent<LidarHighlight>());     // the highlight wears off
            }
            finally { Scene.Clear(); LidarHighlight.ClearAll(); }
        }

        [Fact]
        public void UnequippedArm_IsNotGiven()
        {
            try
            {
                // Set to false before the fists start. The finally block puts back true, the state
                // the other tests in the collection rely on.
                ModSaveManager.LidarArmEquipped = false;
                FistControl fc = Level.StartFists();
                Assert.DoesNotContain(3, Traverse.Create(fc).Field<List<int>>("spawnedArmNums").Value);
                Assert.False(fc.ForceArm(3));
            }
            finally { ModSaveManager.LidarArmEquipped = true; }
        }

        [Fact]
        public void LidarChallenge_ScansTheWallsIntoThePointCloud()
        {
            try
            {
                FistControl fc = Level.StartFists();
                // Set only after StartFists, yet the current punch already counts as the LIDAR
                // arm, so the challenge takes effect without restarting the fists.
                Config.ActiveChallenge.value = ChallengeMode.Lidar;
                Assert.True(LidarArmController.IsLidarArm(fc.currentPunch));
                // A layer-8 sphere of radius 30, centred 40 units ahead, puts a surface 10 units
                // away. Clear first makes any positive Count the result of this scan alone.
                var wall = new GameObject("Floor") { layer = 8 };
                wall.transform.position = new Vector3(0f, 0f, 40f);
                wall.AddComponent<SphereCollider>().radius = 30f;
                LidarPointCloud.Instance.Clear();
                HoldPunch(2);
                Assert.True(LidarPointCloud.Instance.Count > 0);
            }
            finally { Config.ActiveChallenge.value = ChallengeMode.None; Scene.Clear(); }
        }
    }
}
