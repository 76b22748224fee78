/*
 * Exercises cleaner mode, which swaps the player's weapons for cleaning tools and gives them back
 * on exit. Revolver enters a level with a lone revolver in slot1, equipped, so tests can tell the
 * original loadout from the tools. Hold equips a tool and runs two frames. Done forces an exit
 * from cleaner mode, clears soap and hook projectiles, and removes the revolver. Scene.Press fires
 * the held tool, and the tests check enemy health, enemy velocity and player health.
 */
using System.Linq;
using HarmonyLib;
using UltraSlop.Patches;
using UnityEngine;
using Xunit;
using Config = UltraSlop.PluginConfig;

namespace UltraSlop.Tests
{
    /// <summary>Cleaner mode: entering and leaving it, and each cleaning tool's effect.</summary>
    [Collection("Started plug-in")]
    public class CleanerTests
    {
        private static GameObject Revolver()
        {
            // Every slot is cleared before the revolver goes into slot1, so the revolver is the
            // only weapon. The list is rebuilt after that change, before ForceWeapon equips it.
            Level.Enter();
            var revolver = new GameObject("Piercer");
            revolver.transform.SetParent(Level.Guns.transform);
            revolver.AddComponent<Revolver>();
            foreach (var slot in Level.Guns.slots) slot.Clear();
            Level.Guns.slot1.Add(revolver);
            Level.Guns.UpdateWeaponList();
            Level.Guns.ForceWeapon(revolver);
            return revolver;
        }

        private static GameObject Hold(GameObject tool)
        {
            Level.Guns.ForceWeapon(tool);
            // Two frames pass so the tool's controller is running before any press.
            Level.Frames(2);
            return tool;
        }

        private static void Done(GameObject revolver)
        {
            CleanerModeManager.ExitCleanerMode(force: true);
            Scene.Clear(typeof(FlyingSoapProjectile), typeof(CleanerFishingHook));
            Object.DestroyImmediate(revolver);
            Level.Guns.slot1.Clear();
            // A frame lets the exit and the destroyed objects settle before the next test.
            Level.Frames(1);
        }

        [Fact]
        public void CleanerMode_SwapsInTheToolsWithTheirArt_AndGivesTheWeaponsBack()
        {
            GameObject revolver = Revolver();
            try
            {
                CleanerModeManager.EnterCleanerMode();
                // Cleaner mode fills the first four slots with 1, 2, 1 and 1 tools, equips the
                // washer and hides the revolver. The washer must also have its controller, icon
                // and mesh.
                Assert.Equal(new[] { 1, 2, 1, 1 }, Level.Guns.slots.Take(4).Select(s => s.Count));
                Assert.Same(CleanerModeManager.ActiveWasher, Level.Guns.currentWeapon);
                Assert.False(revolver.activeSelf);
                Assert.NotNull(CleanerModeManager.ActiveWasher.GetComponentInChildren<CleanerWasherController>(true));
                Assert.NotNull(CleanerWeaponIconHelper.GetWasherIcon());
                Assert.NotEmpty(CleaningModelHelper.GetWasherMesh().vertices);
                var washer = CleanerModeManager.ActiveWasher.GetComponentInChildren<CleanerWasherController>(true);
                Assert.NotNull(washer.GetComponent<AudioSource>().clip);                 // its saw sound

                // After exiting and one frame, slot 0 must hold only the revolver again, equipped
                // and active.
                CleanerModeManager.ExitCleanerMode();
                Level.Frames(1);
                Assert.False(CleanerModeManager.IsActive);
                Assert.Equal(new[] { revolver }, Level.Guns.slots[0]);
                Assert.Same(revolver, Level.Guns.currentWeapon);
                Assert.True(revolver.activeSelf);
            }
            finally { Done(revolver); }
        }

        [Fact]
        public void Washer_SawsTheEnemyAhead_AndHealsUpClose()
        {
            GameObject revolver = Revolver();
            try
            {
                CleanerModeManager.EnterCleanerMode();
                Hold(CleanerModeManager.ActiveWasher);
                // A Stray 5 units ahead with 100 health must lose health to the washer, while the
                // player, set to 50 hp, must heal above 50.
                EnemyIdentifier enemy = Scene.Enemy(EnemyType.Stray, new Vector3(0f, 0f, 5f), 100f);
                Level.Player.hp = 50;
                Scene.Press(1, 60);
                Assert.True(enemy.health < 100f);
                Assert.True(Level.Player.hp > 50);
            }
            finally { Done(revolver); }
        }

        [Fact]
        public void Vacuum_PullsLightEnemies_AndTheRepulsionPushesThem()
        {
            GameObject revolver = Revolver();
            try
            {
                CleanerModeManager.EnterCleanerMode();
                Hold(CleanerModeManager.ActiveVacuum);
                EnemyIdentifier enemy = Scene.Enemy(EnemyType.Drone, new Vector3(0f, 0f, 10f));   // a light enemy
                // The Drone sits at positive z, so press 1 pulling it in shows as negative z
                // velocity, and press 2 pushing it away shows as positive z velocity.
                Scene.Press(1, 5);
                Assert.True(enemy.GetComponent<Rigidbody>().velocity.z < 0f);
                Scene.Press(2, 5);
                Assert.True(enemy.GetComponent<Rigidbody>().velocity.z > 0f);
            }
            finally { Done(revolver); }
        }

        [Fact]
        public void FishingRod_HooksTheEnemyAndDrillsIt()
        {
            GameObject revolver = Revolver();
            try
            {
                CleanerModeManager.EnterCleanerMode();
                // Slot 2 holds a single tool, the rod. The 120 frames give the hook time to reach
                // the Stray 8 units ahead, latch on and drill.
                Hold(Level.Guns.slots[2].Single());
                EnemyIdentifier enemy = Scene.Enemy(EnemyType.Stray, new Vector3(0f, 0f, 8f), 100f);
                Scene.Press(1);
                Level.Frames(120);
                Assert.True(enemy.harpooned);
                Assert.True(enemy.health < 100f);
            }
            finally { Done(revolver); }
        }

        [Fact]
        public void Soap_HitsAndComesBack_AndAPunchParriesIt()
        {
            GameObject revolver = Revolver();
            try
            {
                CleanerModeManager.EnterCleanerMode();
                Hold(Level.Guns.slots[3].Single());
                Config.SoapDamage.value = 4.5f;
                EnemyIdentifier enemy = Scene.Enemy(EnemyType.Stray, new Vector3(0f, 1f, 12f), 100f);
                Scene.Press(1);
                Assert.NotNull(FlyingSoapProjectile.ActiveSoap);
                // The 400 frames cover the throw and the return. Health between 91 and 95.5 allows
                // one or two hits of 4.5.
                Level.Frames(400);
                Assert.InRange(enemy.health, 100f - 2 * 4.5f, 95.5f);   // the cast and the trigger: not a hit a frame
                Assert.Null(FlyingSoapProjectile.ActiveSoap);      // back in the hand

                // A second throw puts the soap back in flight, so the punch's active frame has
                // something to parry.
                Scene.Press(1);
                var punch = new GameObject("Feedbacker").AddComponent<Punch>();
                punch.ActiveFrame(true);
                Assert.True(FlyingSoapProjectile.ActiveSoap.isParried);
                Assert.True(punch.parriedSomething);
                Object.Destroy(punch.gameObject);
            }
            finally { Done(revolver); }
        }

        [Fact]
        public void SoldierCaughtByTheWhiplash_PunchedGivesDualWieldOrCripplesTheHand()
        {
            GameObject revolver = Revolver();
            try
            {
                Config.SoldierWhiplashDualWield.value = true;
                EnemyIdentifier soldier = Scene.Enemy(EnemyType.Soldier, new Vector3(0f, 0f, 2f), 100f);
                var hook = new GameObject("Whiplash").AddComponent<HookArm>();
                // The hook is set to Caught with the soldier written into its private caughtEid,
                // and one FixedUpdate lets it mark the soldier before the hook goes back to Ready.
                hook.state = HookState.Caught;
                Traverse.Create(hook).Field("caughtEid").SetValue(soldier);
                hook.FixedUpdate();
                hook.state = HookState.Ready;
                var punch = new GameObject("Feedbacker").AddComponent<Punch>();

                // With a cripple chance of 0, the punch must take the soldier from 100 to 50 and
                // add the dual-wield copy under the GunControl.
                Config.SoldierCrippleChance.value = 0;
                punch.PunchSuccess(soldier.transform.position, soldier.transform);
                Assert.Equal(50f, soldier.health);
                Assert.NotNull(Level.Guns.transform.Find(DualWieldHelper.CopyName));
                punch.PunchSuccess(soldier.transform.position, soldier.transform);   // the mark is used up
                Assert.Equal(50f, soldier.health);

                // The soldier is caught again. With a cripple chance of 100, the punch must
                // instead turn cleaner mode on.
                hook.state = HookState.Caught;
                hook.FixedUpdate();
                Config.SoldierCrippleChance.value = 100;
                punch.PunchSuccess(soldier.transform.position, soldier.transform);
                Assert.True(CleanerModeManager.IsActive);
                Object.Destroy(hook.gameObject);
                Object.Destroy(punch.gameObject);
            }
            finally { Done(revolver); }
        }
    }
}
