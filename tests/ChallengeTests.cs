/*
 * Checks that each challenge mode, set through PluginConfig.ActiveChallenge, gives its loadout and
 * keeps its rules. Start builds a GunSetter with named revolver, shotgun and nailgun assets,
 * starts the fists with the knuckleblaster, and only then sets the mode. The tests read the
 * resulting slots by weapon name or by controller component. Setting ActiveChallenge on its own
 * switches the loadout mid-test. Stop sets the mode to None and destroys every object under the
 * GunControl, and the remaining tests cover the watchdog, coin costs and respawns.
 */
using System.Collections.Generic;
using System.Linq;
using UltraSlop.Patches;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;
using Config = UltraSlop.PluginConfig;

namespace UltraSlop.Tests
{
    /// <summary>Challenge modes: the loadout each gives, its rules, coin costs, checkpoints and respawns.</summary>
    [Collection("Started plug-in")]
    public class ChallengeTests
    {
        /// <summary>
        /// The GunSetter arrays and the fists are filled before the mode is set, because the tests
        /// read slots right after setting a mode and expect these assets there.
        /// </summary>
        private static void Start(ChallengeMode mode)
        {
            Level.Enter();
            GunSetter gs = MonoSingleton<GunSetter>.Instance;
            // Each revolver pair is a base and an alt sharing one gunVariation: 1 for the Marksman
            // pair and 2 for the Sharpshooter pair. The names are what the loadout assertions
            // compare.
            gs.revolverRicochet = new[] { Scene.Asset<Revolver>("Marksman", false, r => r.gunVariation = 1), Scene.Asset<Revolver>("MarksmanAlt", false, r => { r.gunVariation = 1; r.altVersion = true; }) };
            gs.revolverTwirl = new[] { Scene.Asset<Revolver>("Sharpshooter", false, r => r.gunVariation = 2), Scene.Asset<Revolver>("SharpshooterAlt", false, r => { r.gunVariation = 2; r.altVersion = true; }) };
            gs.shotgunGrenade = new[] { Scene.Asset<Shotgun>("Shotgun", false), Scene.Asset<ShotgunHammer>("Jackhammer", false) };
            gs.nailMagnet = new[] { Scene.Asset<Nailgun>("Nailgun", false), Scene.Asset<Nailgun>("Sawblade", false, n => n.altVersion = true) };
            Level.StartFists(knuckleblaster: true);
            Config.ActiveChallenge.value = mode;
        }

        private static void Stop()
        {
            Config.ActiveChallenge.value = ChallengeMode.None;
            // The children are copied to a list first, so destroying them does not change the
            // transform being enumerated.
            foreach (Transform child in Level.Guns.transform.Cast<Transform>().ToList()) Object.DestroyImmediate(child.gameObject);
        }

        /// <summary>
        /// Index 0 is the first weapon slot.
        /// </summary>
        private static List<GameObject> Slot(int index) => Level.Guns.slots[index];

        [Fact]
        public void EachChallenge_GivesItsLoadout_AndNoneRestoresTheGame()
        {
            try
            {
                Start(ChallengeMode.CoinDing);
                // CoinDing gives only the Marksman pair in slot 0, and every other slot must be
                // empty.
                Assert.Equal(new[] { "Marksman", "MarksmanAlt" }, Slot(0).Select(g => g.name));
                Assert.True(Level.Guns.slots.Skip(1).All(s => s.Count == 0));

                Config.ActiveChallenge.value = ChallengeMode.Ricochet;
                // Ricochet gives the Sharpshooter pair, two weapons in slot 1, and a single
                // soap-controlled weapon in slot 2.
                Assert.Equal(new[] { "Sharpshooter", "SharpshooterAlt" }, Slot(0).Select(g => g.name));
                Assert.Equal(2, Slot(1).Count);
                Assert.NotNull(Slot(2).Single().GetComponent<CleanerSoapController>());

                Config.ActiveChallenge.value = ChallengeMode.PlanetarySystem;
                // PlanetarySystem leaves the alt nailgun "Sawblade" alone in slot 2, already
                // equipped.
                Assert.Equal("Sawblade", Slot(2).Single().name);
                Assert.Equal(Slot(2)[0], Level.Guns.currentWeapon);
                Assert.Equal(FistType.Heavy, Level.Fists.currentPunch.type);   // the knuckleblaster is forced

                Config.ActiveChallenge.value = ChallengeMode.Hippie;
                // Hippie fills the first four slots with one item each, and IsLoadoutCorrect must
                // agree with that loadout.
                Assert.NotNull(Slot(0).Single().GetComponent<JointWeaponController>());
                Assert.NotNull(Slot(1).Single().GetComponent<PillWeaponController>());
                Assert.NotNull(Slot(2).Single().GetComponent<VodkaWeaponController>());
                Assert.NotNull(Slot(3).Single().GetComponent<MushroomWeaponController>());
                Assert.True(ChallengeManager.IsLoadoutCorrect(Level.Guns, ChallengeMode.Hippie));

                Config.ActiveChallenge.value = ChallengeMode.Roomba;
                // Roomba turns cleaner mode on and puts the active washer in slot 0.
                Assert.True(CleanerModeManager.IsActive);
                Assert.Contains(CleanerModeManager.ActiveWasher, Slot(0));

                Level.Guns.gameObject.layer = 13;                 // a layer of its own, kept after the blackout
                Config.ActiveChallenge.value = ChallengeMode.Lidar;
                // Switching from Roomba to Lidar must also end cleaner mode.
                Assert.True(LidarChallengeEffect.IsActive);
                Assert.False(CleanerModeManager.IsActive);
                var shop = new GameObject("Shop").AddComponent<ShopZone>();
                shop.TurnOn();                                    // an opened shop is drawn through the blackout
                Assert.Equal(LidarChallengeEffect.VIEWMODEL_LAYER, shop.gameObject.layer);
                Object.Destroy(shop.gameObject);

                Config.ActiveChallenge.value = ChallengeMode.None;
                // Going back to None ends the blackout and must leave the GunControl on the layer
                // 13 it had before.
                Assert.False(LidarChallengeEffect.IsActive);
                Assert.Equal(13, Level.Guns.gameObject.layer);
            }
            finally { Stop(); Level.Guns.gameObject.layer = 0; }
        }

        [Fact]
        public void UltraslopDifficulty_GivesEachLayerItsChallenge_AndTheMenuOtherwise()
        {
            try
            {
                Start(ChallengeMode.None);
                // With the difficulty on, the challenge comes from the scene. 2-3 gives the
                // Sharpshooter pair, 0-2 gives cleaner mode, and 1-S gives no challenge.
                ModSaveManager.UltraslopDifficultyActive = true;
                Level.Enter("Level 2-3");
                // A frame passes so the scene's challenge is applied before slots are read.
                Level.Frames(1);
                Assert.Equal(new[] { "Sharpshooter", "SharpshooterAlt" }, Slot(0).Select(g => g.name));

                Level.Enter("Level 0-2");
                Level.Frames(1);
                Assert.True(CleanerModeManager.IsActive);

                Level.Enter("Level 1-S");
                Assert.False(ChallengeManager.IsChallengeActive);

                Level.Enter("Level 1-1");
                Config.ActiveChallenge.value = ChallengeMode.Ricochet;   // the menu's Ricochet still sets its rules
                // In 1-1 the current challenge stays CoinDing even though the menu picked
                // Ricochet.
                Assert.Equal(ChallengeMode.CoinDing, ChallengeManager.CurrentChallenge);
                Assert.True(RicochetChallengeHelper.IsRicochetChallengeActive());

                // With the difficulty off, the menu's CoinDing is kept even in 2-3.
                ModSaveManager.UltraslopDifficultyActive = false;
                Config.ActiveChallenge.value = ChallengeMode.CoinDing;
                Level.Enter("Level 2-3");
                Assert.Equal(ChallengeMode.CoinDing, ChallengeManager.CurrentChallenge);
            }
            finally { ModSaveManager.UltraslopDifficultyActive = false; CleanerModeManager.ExitCleanerMode(true); Stop(); }
        }

        [Fact]
        public void AGunControlStartedInAChallenge_GetsItsLoadoutInTheFirstFrame()
        {
            try
            {
                Start(ChallengeMode.CoinDing);
                // The GunControl is destroyed and a fresh one is created under the same camera.
                // After a single frame it must already hold the CoinDing pair.
                Transform camera = Level.Guns.transform.parent;
                Object.DestroyImmediate(Level.Guns.gameObject);
                new GameObject("GunControl").AddComponent<GunControl>().transform.SetParent(camera);
                Level.Frames(1);
                Assert.Equal(new[] { "Marksman", "MarksmanAlt" }, Slot(0).Select(g => g.name));
            }
            finally { Stop(); }
        }

        [Fact]
        public void Watchdog_PutsABrokenLoadoutBack_AndTheRulesHoldEachFrame()
        {
            try
            {
                Start(ChallengeMode.CoinDing);
                // A stray weapon put into slot 4 breaks the CoinDing loadout. After a frame it
                // must be out of the slot and inactive, while slot 0 keeps its 2 weapons.
                var stray = new GameObject("Rocket launcher");
                stray.transform.SetParent(Level.Guns.transform);
                Slot(4).Add(stray);
                Level.Frames(1);                                  // GunControl.Update runs the watchdog
                Assert.Empty(Slot(4));
                Assert.False(stray.activeSelf);
                Assert.Equal(2, Slot(0).Count);

                Config.ActiveChallenge.value = ChallengeMode.PlanetarySystem;
                // IsLoadoutCorrect is checked per mode: the PlanetarySystem loadout fails the
                // CoinDing check and passes its own.
                Assert.False(ChallengeManager.IsLoadoutCorrect(Level.Guns, ChallengeMode.CoinDing));
                Assert.True(ChallengeManager.IsLoadoutCorrect(Level.Guns, ChallengeMode.PlanetarySystem));
            }
            finally { Stop(); }
        }

        [Fact]
        public void CoinCosts_FollowTheDeductionMode_AndRollBackAtACheckpoint()
        {
            Level.Enter();
            var revolver = new GameObject("Marksman").AddComponent<Revolver>();
            revolver.gunVariation = 1;
            var stats = new GameObject("Stats").AddComponent<StatsManager>();   // a new level: nothing tossed yet
            Config.CostPerCoin.value = 100;
            Config.PreventThrowIfBroke.value = true;
            // Adding minus the balance plus 250 leaves the wallet at exactly 250.
            GameProgressSaver.AddMoney(-GameProgressSaver.GetMoney() + 250);

            Config.Mode.value = DeductionMode.Instant;                     // the menu's "Instant (Wallet P)"
            // Two instant tosses at 100 each leave 250 - 200 = 50, and both are counted.
            revolver.ThrowCoin();
            revolver.ThrowCoin();
            Assert.Equal(50, GameProgressSaver.GetMoney());
            Assert.Equal(2, CoinTossTracker.CoinsTossedThisLevel);
            revolver.ThrowCoin();                                           // broke: refused, not counted
            Assert.Equal(50, GameProgressSaver.GetMoney());
            Assert.Equal(2, CoinTossTracker.CoinsTossedThisLevel);

            // The checkpoint stores the count of 2. An EndOfLevel toss leaves the wallet alone but
            // counts 3, and Restart rolls the count back to 2.
            stats.GetCheckPoint();
            Config.Mode.value = DeductionMode.EndOfLevel;
            revolver.ThrowCoin();
            Assert.Equal(50, GameProgressSaver.GetMoney());
            Assert.Equal(3, CoinTossTracker.CoinsTossedThisLevel);
            stats.Restart();
            Assert.Equal(2, CoinTossTracker.CoinsTossedThisLevel);

            // The rank's 500 points must become 300: 500 - 2 × 100 for the two tosses kept after
            // the rollback.
            var rank = new GameObject("Rank").AddComponent<FinalRank>();
            rank.totalPoints = 500;
            rank.SetInfo();
            Assert.Equal(300, rank.totalPoints);
            Config.Mode.value = DeductionMode.EndOfLevel;
            Object.Destroy(stats.gameObject);
        }

        [Fact]
        public void RespawnAndRestart_ResetThePlayerAndQueueTheChallenge()
        {
            try
            {
                Start(ChallengeMode.CoinDing);
                // Slot 0 is emptied, the player is marked dead, and one puff is registered.
                Slot(0).Clear();
                Level.Player.dead = true;
                HippieTripManager.Instance.RegisterPuff();
                // Respawn must revive the player, zero the puffs and queue the challenge. The next
                // frame applies it, which refills slot 0 with its 2.
                Level.Player.Respawn();
                Assert.False(Level.Player.dead);
                Assert.Equal(0, HippieTripManager.Instance.PuffCount);
                Assert.True(ChallengeManager.NeedsChallengeApplied);
                Level.Frames(1);
                Assert.False(ChallengeManager.NeedsChallengeApplied);
                Assert.Equal(2, Slot(0).Count);
            }
            finally { Stop(); }
        }
    }
}
