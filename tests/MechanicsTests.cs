/*
 * Exercises the plug-in's player mechanics. Each test builds minimal game objects, sets config
 * values, then calls game methods directly or advances frames through the Level and Scene helpers.
 * Several tests get the player's GroundCheck through Ground, so they can set onGround and
 * heavyFall by hand. Config fields and singletons such as WeaponCharges and StyleHUD persist
 * across the collection. For that reason each test restores hp, charges, position or chances it
 * changed, either at its end or in a finally block.
 */
using System.Linq;
using HarmonyLib;
using ULTRAKILL.Enemy;
using UltraSlop.Patches;
using UnityEngine;
using Xunit;
using Config = UltraSlop.PluginConfig;

namespace UltraSlop.Tests
{
    /// <summary>Player mechanics: sprains, the brown oil leak, blood overcharge, movement, coins, magnets, sawblades, rockets.</summary>
    [Collection("Started plug-in")]
    public class MechanicsTests
    {
        /// <summary>
        /// Enters the level, then reuses the player's GroundCheck, or creates one and assigns it
        /// when none is set.
        /// </summary>
        private static GroundCheck Ground()
        {
            Level.Enter();
            return Level.Player.gc ?? (Level.Player.gc = new GameObject("GroundCheck").AddComponent<GroundCheck>());
        }

        [Fact]
        public void HeavySlamLanding_SprainsTheAnkle_UntilItHeals()
        {
            GroundCheck ground = Ground();
            Config.AnkleSprainMechanic.value = true;
            // A chance of 100 forces a sprain on this landing. The chance is set back to 5 at the
            // end of the test.
            Config.AnkleSprainBaseChance.value = 100;
            Config.AnkleSprainDuration.value = 1f;
            Level.Player.hp = 100;
            // falling and heavyFall must be set before TryStartSlam, and onGround before
            // CheckLanding, for the landing to count as a heavy slam.
            Level.Player.falling = true;
            ground.heavyFall = true;
            Level.Player.TryStartSlam();
            ground.onGround = true;
            Level.Player.CheckLanding();
            var ankle = Level.Player.GetComponent<AnkleSprainController>();
            Assert.True(ankle.IsSprained || ankle.IsTumbling);
            // The heavy landing costs 5 hp, taking the player from 100 to 95.
            Assert.Equal(95, Level.Player.hp);

            // Four seconds of frames outlast the 1 s sprain duration set above.
            Level.Frames(60 * 4);
            Assert.False(ankle.IsSprained || ankle.IsTumbling);
            Level.Fists.activated = false;                      // unsprained, a fist the game turns off stays off
            Level.Frames(1);
            Assert.False(Level.Fists.activated);
            Level.Fists.activated = true;

            Level.Player.TryStartSlam();                        // dying mid-sprain leaves the player switched off
            Level.Player.CheckLanding();
            // dead and activated are changed only after the second landing, so the next frame sees
            // a sprained player who has died. Both flags are restored after the assertions.
            Level.Player.dead = true;
            Level.Player.activated = false;
            Level.Frames(1);
            Assert.False(ankle.IsSprained || ankle.IsTumbling);
            Assert.False(Level.Player.activated);
            Level.Player.dead = false;
            Level.Player.activated = true;
            Level.Player.falling = ground.heavyFall = ground.onGround = false;
            Config.AnkleSprainBaseChance.value = 5;
        }

        [Fact]
        public void OpenChainsawShotgun_LeaksOilIntoPuddles_ThatTakeAwayFriction()
        {
            Level.Enter();
            // The floor below the player gives leaked oil somewhere to land, so puddles can form
            // within the 120 frames.
            Scene.Floor(-2f);
            Config.UltraLeak.value = true;
            var shotgun = new GameObject("Shotgun").AddComponent<Shotgun>();
            // Variation 2 together with a shoSawCharge of 0 is the leaking state. The finally
            // block puts the charge back to 1.
            shotgun.variation = 2;
            MonoSingleton<WeaponCharges>.Instance.shoSawCharge = 0f;   // the saw is thrown: the shotgun leaks
            try
            {
                Level.Frames(120);
                Assert.NotEmpty(UltraLeakManager.ActivePuddles);

                BrownOilPuddle puddle = UltraLeakManager.ActivePuddles.First();
                Level.Player.transform.position = puddle.transform.position;
                // Update is called directly, so friction is re-evaluated at the new position
                // without running a frame. On the puddle the multiplier is 0 and onGasoline is
                // set; 50 units up, the multiplier is back at 1.
                Level.Player.Update();
                Assert.Equal(0f, Level.Player.modForcedFrictionMultip);
                Assert.True(Traverse.Create(Level.Player).Field<bool>("onGasoline").Value);
                Level.Player.transform.position = new Vector3(0f, 50f, 0f);
                Level.Player.Update();
                Assert.Equal(1f, Level.Player.modForcedFrictionMultip);
            }
            finally
            {
                Object.DestroyImmediate(shotgun.gameObject);
                MonoSingleton<WeaponCharges>.Instance.shoSawCharge = 1f;
                // Removes the oil projectiles and puddles, so ActivePuddles does not carry over
                // into later tests.
                Scene.Clear(typeof(BrownOilProjectile), typeof(BrownOilPuddle));
                Level.Player.transform.position = Vector3.zero;
            }
        }

        [Fact]
        public void HealingAtFullHealth_OverchargesWeapons_ForAShortTime()
        {
            Level.Enter();
            WeaponCharges charges = MonoSingleton<WeaponCharges>.Instance;
            Level.Player.hp = 100;
            // Both hp and rev1charge start at 100, so the heal of 10 lands on a player already at
            // full health.
            charges.rev1charge = 100f;
            Level.Player.GetHealth(10);
            Assert.True(BloodOverchargeManager.IsBoostActive);
            Assert.True(charges.rev1charge > 100f);                     // the instant refund
            float refunded = charges.rev1charge;
            Level.Frames(10);
            // Ten frames at 25 a second times 1.5 add 10 * 25 / 60 * 1.5 = 6.25 on top of the
            // refund. The 0.01 absorbs float rounding.
            Assert.True(charges.rev1charge > refunded + 10 * 25f / 60f * 1.5f - 0.01f);
            Level.Frames(60 * 3);
            Assert.False(BloodOverchargeManager.IsBoostActive);          // it runs out
            charges.rev1charge = 400f;
        }

        [Fact]
        public void MovementFix_PutsThePlayerBackOnItsLayer_AndEndsALevelOverOnTheGround()
        {
            GroundCheck ground = Ground();
            // Layer 15 and levelOver, with the player on the ground, is the state a single Update
            // is expected to correct: layer 2, levelOver cleared and rotation frozen.
            Level.Player.gameObject.layer = 15;
            Level.Player.boost = false;
            Level.Player.levelOver = true;
            ground.onGround = true;
            Level.Player.Update();
            Assert.Equal(2, Level.Player.gameObject.layer);
            Assert.False(Level.Player.levelOver);
            Assert.Equal(RigidbodyConstraints.FreezeRotation, Level.Player.rb.constraints);
            ground.onGround = false;
        }

        /// <summary>
        /// Builds a coin with a collider, a rigidbody and a starting velocity. It then adds the
        /// coin to CoinTracker.revolverCoinsList, creating a tracker if the singleton has none.
        /// </summary>
        private static Coin FlyingCoin(Vector3 at, Vector3 velocity)
        {
            var go = new GameObject("Coin");
            go.transform.position = at;
            go.AddComponent<SphereCollider>().radius = 0.3f;
            Coin coin = go.AddComponent<Coin>();
            coin.rb = go.AddComponent<Rigidbody>();
            coin.rb.velocity = velocity;
            (MonoSingleton<CoinTracker>.Instance ?? new GameObject("CoinTracker").AddComponent<CoinTracker>()).revolverCoinsList.Add(coin);
            return coin;
        }

        [Fact]
        public void PunchingARiddenCoin_ExplodesAtTheEnemyItSees_AndDropsTheRank()
        {
            Level.Enter();
            Scene.ExplosionPrefab();
            EnemyIdentifier enemy = Scene.Enemy(EnemyType.Stray, new Vector3(0f, 0f, 12f));
            Coin coin = FlyingCoin(new Vector3(0f, 2f, 3f), Vector3.zero);
            // RiddenCoinMarker marks the coin as ridden. vision and punchEnemyQuery get fresh
            // instances through Traverse before the punch.
            coin.gameObject.AddComponent<RiddenCoinMarker>();
            Traverse.Create(coin).Field("vision").SetValue(new Vision());
            Traverse.Create(coin).Field("punchEnemyQuery").SetValue(new VisionQuery());
            StyleHUD hud = MonoSingleton<StyleHUD>.Instance;
            // With a combo active at rank 3, the punch puts its blast on the enemy and drops the
            // rank to 2. At rank 0 the second punch makes no blast.
            Traverse.Create(hud).Field("comboActive").SetValue(true);
            hud.rankIndex = 3;
            try
            {
                coin.Punchflection();
                var blast = Object.FindObjectsOfType<RiddenCoinParryExplosionMarker>().Single();
                Assert.Equal(enemy.transform.position, blast.transform.position);
                Assert.Equal(2, hud.rankIndex);
                Object.DestroyImmediate(blast.gameObject);

                hud.rankIndex = 0;                                        // no combo running: the punch does nothing
                coin.Punchflection();
                Assert.Empty(Object.FindObjectsOfType<RiddenCoinParryExplosionMarker>());
            }
            finally { Scene.Clear(typeof(Coin), typeof(Explosion)); hud.rankIndex = 0; }
        }

        [Fact]
        public void CoinRiding_MountsAFlyingCoin_AndTheRiddenCoinExplodesWhereItLands()
        {
            Level.Enter();
            Config.CoinRiding.value = true;
            Config.CoinExplosionOnLand.value = true;
            Level.Player.Start();                                         // the player gets its rider
            var rider = Level.Player.GetComponent<CoinRider>();
            // The coin starts 1.1 units up and 3 units back, moving forward at 6 units a second.
            // Within the next 45 frames the rider must be mounted on it.
            Coin coin = FlyingCoin(new Vector3(0f, 1.1f, -3f), new Vector3(0f, 0f, 6f));
            coin.Start();
            Explosion prefab = Scene.ExplosionPrefab();
            try
            {
                Level.Frames(45);
                Assert.True(rider.IsRiding);
                // While riding, the player sits exactly 1.15 units above the coin.
                Assert.Equal(coin.transform.position + Vector3.up * 1.15f, Level.Player.transform.position);
                Assert.NotNull(coin.GetComponent<RiddenCoinExplosion>());

                // The floor is added only after mounting, so the coin lands on it during the
                // following 120 frames.
                Scene.Floor(-3f);
                Level.Frames(120);
                Assert.False(rider.IsRiding);
                // The Single filter skips the prefab and leaves the one explosion the landing
                // made, which has damage 25. The ridden coin itself has been destroyed.
                Assert.Equal(25, Object.FindObjectsOfType<Explosion>().Single(e => e != prefab).damage);
                Assert.False(coin);
            }
            finally { Scene.Clear(typeof(Coin), typeof(Explosion)); Level.Player.transform.position = Vector3.zero; Level.Player.rb.velocity = Vector3.zero; }
        }

        [Fact]
        public void KnuckleblasterPunch_StuckMagnetNearby_IsCarriedByThePlayer()
        {
            Level.Enter();
            Level.Frames(30);                                              // the magnet grab has a short cooldown from the start
            Config.SelfMagnet.value = true;
            var magnet = new GameObject("Magnet");
            magnet.transform.position = new Vector3(0f, 0f, 3f);
            magnet.AddComponent<SphereCollider>();
            magnet.AddComponent<Magnet>();
            // The magnet is registered in WeaponCharges.magnets and sits 3 units ahead. A Heavy
            // punch's ActiveFrame must then parent it under the player.
            MonoSingleton<WeaponCharges>.Instance.magnets.Add(magnet.GetComponent<Magnet>());
            var punch = new GameObject("Knuckleblaster").AddComponent<Punch>();
            punch.type = FistType.Heavy;
            punch.ActiveFrame(true);
            Assert.True(magnet.transform.IsChildOf(Level.Player.transform));
            Object.DestroyImmediate(magnet);
            Object.DestroyImmediate(punch.gameObject);
        }

        [Fact]
        public void OwnSawblade_HurtsThePlayerItPassesThrough()
        {
            Level.Enter();
            Config.SawbladeSelfDamage.value = true;
            Config.SawbladeSelfDamageAmount.value = 3;
            Level.Player.hp = 100;
            // A sawblade Nail 5 units away does nothing for 15 frames. Moved onto the player, it
            // takes the configured 3 hp in one frame, from 100 to 97.
            var saw = new GameObject("Sawblade");
            saw.transform.position = new Vector3(0f, 0f, 5f);
            saw.AddComponent<Nail>().sawblade = true;
            Level.Frames(15);
            Assert.Equal(100, Level.Player.hp);                          // far away
            saw.transform.position = Level.Player.transform.position;
            Level.Frames(1);
            Assert.Equal(97, Level.Player.hp);
            Object.DestroyImmediate(saw);
        }

        [Fact]
        public void RocketCannonballMisfire_SpendsTheChargeAndAlongerCooldown()
        {
            var launcher = new GameObject("Rocket").AddComponent<RocketLauncher>();
            Config.RocketMisfire.value = true;
            Config.RocketMisfireChance.value = 100;
            // With a charge of 0.8 and a 100 chance, the misfire empties cbCharge and sets the
            // cooldown to rateOfFire * 1.5. With misfire off, the same shot leaves the 0.8
            // untouched.
            Traverse.Create(launcher).Field("cbCharge").SetValue(0.8f);
            launcher.ShootCannonball();
            Assert.Equal(0f, Traverse.Create(launcher).Field<float>("cbCharge").Value);
            Assert.Equal(launcher.rateOfFire * 1.5f, Traverse.Create(launcher).Field<float>("cooldown").Value);
            Config.RocketMisfire.value = false;
            Traverse.Create(launcher).Field("cbCharge").SetValue(0.8f);
            launcher.ShootCannonball();
            Assert.Equal(0.8f, Traverse.Create(launcher).Field<float>("cbCharge").Value);
            Object.DestroyImmediate(launcher.gameObject);
        }
    }
}
