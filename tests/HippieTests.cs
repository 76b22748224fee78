/*
 * Checks the hippie challenge's four weapons: vodka, joint, mushroom and pill. Hold turns the
 * challenge on, resets the trip, forces the weapon already under GunControl into the hand and
 * waits out the draw lockout. Each test then presses fire 1 to throw or fire 2 to use through
 * Scene.Press, steps frames, and checks health, trip counters, time scale or what the thrown
 * object left behind. Done, run from the finally of every test that holds a weapon, clears thrown
 * objects, turns the challenge off and resets the trip, so later tests start with no puffs
 * counted.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using Config = UltraSlop.PluginConfig;

namespace UltraSlop.Tests
{
    /// <summary>The hippie challenge's weapons: given to the player, used, and their effects.</summary>
    [Collection("Started plug-in")]
    public class HippieTests
    {
        /// <summary>
        /// GetComponentInChildren(true) also searches inactive children, so the weapon is found
        /// even while it is not drawn. The challenge is set and the trip reset before the weapon is
        /// forced into the hand.
        /// </summary>
        private static T Hold<T>() where T : Component
        {
            Level.Enter();
            Config.ActiveChallenge.value = ChallengeMode.Hippie;
            HippieTripManager.Instance.ResetTrip();
            T weapon = Level.Guns.GetComponentInChildren<T>(true);
            Level.Guns.ForceWeapon(weapon.gameObject);
            Level.Frames(15);                                   // the short lockout after it is drawn
            return weapon;
        }

        /// <summary>
        /// Besides enemies and floors, only the listed thrown-object types are removed. The
        /// mushroom boost and the pill state are reset separately by the tests that use them.
        /// </summary>
        private static void Done()
        {
            Scene.Clear(typeof(VodkaBottleProjectile), typeof(VodkaGlassShards), typeof(MushroomProjectile), typeof(MushroomSporeZone), typeof(RollingPillProjectile));
            Config.ActiveChallenge.value = ChallengeMode.None;
            HippieTripManager.Instance.ResetTrip();
        }

        [Fact]
        public void Factory_GivesTheFourWeaponsOnce_WithTheirViewmodelSettings()
        {
            Level.Enter();
            // A second call must return the same object, so the joint already under GunControl is
            // reused rather than duplicated.
            GameObject joint = HippieWeaponFactory.GetOrInstantiateJoint(Level.Guns);
            Assert.Same(joint, HippieWeaponFactory.GetOrInstantiateJoint(Level.Guns));
            Assert.NotNull(HippieWeaponFactory.GetOrInstantiatePill(Level.Guns).GetComponent<PillWeaponController>());
            Assert.NotNull(HippieWeaponFactory.GetOrInstantiateVodka(Level.Guns).GetComponent<VodkaWeaponController>());
            Assert.NotNull(HippieWeaponFactory.GetOrInstantiateMushroom(Level.Guns).GetComponent<MushroomWeaponController>());
            Assert.Same(Level.Guns.transform, joint.transform.parent);
            // VodkaScale is changed after the vodka already exists, and the bottle's local scale
            // must then read 2 to three decimals. The value is not put back afterwards.
            Config.VodkaScale.value = 2f;
            var bottle = Level.Guns.GetComponentInChildren<VodkaWeaponController>(true).bottleVisual;
            Assert.Equal(2f, bottle.transform.localScale.x, 3);
        }

        [Fact]
        public void Vodka_DrinkHeals_AndTheThrownBottleHitsAndLeavesGlass()
        {
            try
            {
                Hold<VodkaWeaponController>();
                Assert.Same(VodkaIconHelper.GetVodkaIcon(), Level.WeaponIcon);
                // From 50 health a drink gives 80, a heal of 30.
                Level.Player.hp = 50;
                Scene.Press(2);
                Assert.Equal(80, Level.Player.hp);

                // 60 frames pass between the drink and the throw.
                Level.Frames(60);
                Scene.Floor(-3f);
                EnemyIdentifier enemy = Scene.Enemy(EnemyType.Stray, new Vector3(0f, 0f, 60f), 100f);   // where the lobbed bottle comes down
                // Scaling by 4 enlarges the enemy's capsule, giving the arcing bottle a bigger
                // target at 60 units.
                enemy.transform.localScale = Vector3.one * 4f;
                Scene.Press(1);
                // 240 frames, four seconds, cover the bottle's flight, the hit and the glass it
                // leaves.
                Level.Frames(240);
                Assert.True(enemy.health < 100f);
                Assert.NotEmpty(Object.FindObjectsOfType<VodkaGlassShards>());
            }
            finally { Done(); }
        }

        [Fact]
        public void Vodka_IsRefusedOnceTheAlcoholIsFull_UntilItHasWornOff()
        {
            try
            {
                Hold<VodkaWeaponController>();
                // Six drinks, each from 50 health and half a second apart, fill the alcohol. The
                // seventh is refused, so health stays at 50 and the HUD's last message carries the
                // refusal text.
                for (int drink = 0; drink < 6; drink++) { Level.Player.hp = 50; Scene.Press(2); Level.Frames(30); }
                Level.Player.hp = 50;
                Scene.Press(2);
                Assert.Equal(50, Level.Player.hp);
                Assert.Contains("ТОШНОТА", MonoSingleton<HudMessageReceiver>.Instance.lastMessage);

                Level.Frames(60 * 50);                             // 5 units at 0.1 a second
                // After fifty seconds the alcohol has worn off and a drink heals the usual 30
                // again.
                Scene.Press(2);
                Assert.Equal(80, Level.Player.hp);
                Level.Frames(30);                                  // the drink's cooldown runs out
            }
            finally { Done(); }
        }

        [Fact]
        public void Joint_PuffsHurtNearbyEnemies_InvertInputAndRollTheCamera()
        {
            try
            {
                Hold<JointWeaponController>();
                Assert.Same(JointIconHelper.GetJointIcon(), Level.WeaponIcon);
                EnemyIdentifier enemy = Scene.Enemy(EnemyType.Stray, new Vector3(0f, 0f, 5f), 100f);
                // Each puff holds fire 2 for 45 frames and then rests 50. Three puffs at 7.5 each
                // leave the enemy 5 units away at 77.5.
                for (int puff = 0; puff < 3; puff++) { Scene.Press(2, 45); Level.Frames(50); }
                Assert.Equal(3, HippieTripManager.Instance.PuffCount);
                Assert.Equal(100f - 3 * 7.5f, enemy.health, 2);

                InputManager im = MonoSingleton<InputManager>.Instance;
                // Writing +1 on x and reading −1 back shows that movement input is mirrored while
                // tripping.
                im.InputSource.Move.Value = new Vector2(1f, 0f);
                Assert.Equal(new Vector2(-1f, 0f), im.InputSource.Move.ReadValue<Vector2>());

                // The rotation is set to identity just before ApplyRotations, so any rotation left
                // afterwards comes from that call and the camera roll.
                Level.Frames(120);
                Level.Player.cc.transform.rotation = Quaternion.identity;
                Level.Player.cc.ApplyRotations();
                Assert.NotEqual(0f, HippieTripManager.Instance.CurrentCameraRoll);
                Assert.NotEqual(Quaternion.identity, Level.Player.cc.transform.rotation);
            }
            finally { Done(); }
        }

        [Fact]
        public void Mushroom_ThrownBurstsIntoSpores_EatenSpeedsUpTheGameAndTrips()
        {
            try
            {
                Hold<MushroomWeaponController>();
                Assert.Same(MushroomIconHelper.GetMushroomIcon(), Level.WeaponIcon);
                Scene.Floor(-3f);
                // The enemy stands 8 units along the camera's forward, in the path of the thrown
                // mushroom.
                EnemyIdentifier enemy = Scene.Enemy(EnemyType.Stray, Level.Player.cc.transform.position + Level.Player.cc.transform.forward * 8f, 100f);
                Scene.Press(1);
                Level.Frames(120);
                Assert.True(enemy.health < 100f);
                Assert.NotEmpty(Object.FindObjectsOfType<MushroomSporeZone>());

                // 60 more frames pass before the mushroom is eaten with fire 2, which counts as
                // one puff.
                Level.Frames(60);
                Scene.Press(2);
                Assert.Equal(1, HippieTripManager.Instance.PuffCount);
                Assert.True(MushroomSpeedManager.IsSpeedBoostActive);
                Assert.Equal(2f, Time.timeScale);                                  // the whole game runs twice as fast
                // timeScale is held at 0 while paused for 13 seconds and must still read 0, so the
                // boost does not restore speed during a pause. After unpausing, another 13 seconds
                // bring it back to 1.
                MonoSingleton<OptionsManager>.Instance.paused = true;
                Time.timeScale = 0f;
                Level.Frames(60 * 13);
                Assert.Equal(0f, Time.timeScale);                                  // a pause holds the boost and the game stopped
                MonoSingleton<OptionsManager>.Instance.paused = false;
                Level.Frames(60 * 13);
                Assert.Equal(1f, Time.timeScale);
            }
            finally { Done(); MonoSingleton<OptionsManager>.Instance.paused = false; MushroomSpeedManager.Instance.ResetBoost(); }
        }

        [Fact]
        public void Pill_SwallowedSpeedsThePlayer_ThrownRollsIntoEnemies()
        {
            try
            {
                Hold<PillWeaponController>();
                // The static pill state is reset before walkSpeed is read, so a boost from an
                // earlier test is not part of the base.
                PillWeaponController.ResetPillState();
                float walk = Level.Player.walkSpeed;
                Scene.Press(2);
                // One pill multiplies walk speed by 1.35, so 10 becomes 13.5, and it counts as one
                // puff of the trip.
                Assert.Equal(walk * 1.35f, Level.Player.walkSpeed, 2);
                Assert.Equal(1, HippieTripManager.Instance.PuffCount);

                // A floor one unit below gives the thrown pill ground to roll on toward the enemy
                // 10 units ahead.
                Scene.Floor(-1f);
                EnemyIdentifier enemy = Scene.Enemy(EnemyType.Stray, Level.Player.cc.transform.position + Level.Player.cc.transform.forward * 10f, 100f);
                Scene.Press(1);
                // 90 frames, a second and a half, let the pill roll into the enemy.
                Level.Frames(90);
                Assert.True(enemy.health < 100f);
            }
            finally { Done(); PillWeaponController.ResetPillState(); }
        }
    }
}
