using System.Linq;
using HarmonyLib;
using UltraSlop.Patches;
using UnityEngine;
using Xunit;
using Config = UltraSlop.PluginConfig;

namespace UltraSlop.Tests
{
    /// <summary>Weapon reworks: the charged railcannon, the sharpshooter's beam, the jackhammer's charge.</summary>
    [Collection("Started plug-in")]
    public class WeaponTests
    {
        [Fact]
        public void Railcannon_HeldChargeScalesTheBeam_AndOverheldExplodesInTheHands()
        {
            Level.Enter();
            Config.RailcannonCharge.value = true;
            Config.RailcannonExplodeInHandsChance.value = 0;
            var cannon = new GameObject("Railcannon").AddComponent<Railcannon>();
            try
            {
                Scene.Press(1, 1);                                      // a tap: no beam until released
                Assert.Empty(Object.FindObjectsOfType<RevolverBeam>());
                var fire1 = MonoSingleton<InputManager>.Instance.InputSource.Fire1;
                fire1.IsPressed = true;
                Level.Frames(59);
                fire1.IsPressed = false;
                fire1.WasPerformedThisFrame = true;
                Level.Frames(1);
                fire1.WasPerformedThisFrame = false;
                RevolverBeam beam = Object.FindObjectsOfType<RevolverBeam>().Single();
                float expected = Config.RailcannonBaseDamageFraction.value + 1f * Config.RailcannonChargeDamageMultiplier.value;
                Assert.Equal(8f * expected, beam.damage, 1);
                Assert.Equal(1f, beam.GetComponent<ChargedRailcannonBeam>().chargeTime, 1);

                Config.RailcannonExplodeInHandsChance.value = 100;
                Config.RailcannonWallExplosionChargeTime.value = 1f;
                Level.Player.hp = 100;
                fire1.IsPressed = true;
                Level.Frames(130);
                fire1.IsPressed = false;
                Assert.Equal(100 - Config.RailcannonExplodeInHandsDamage.value, Level.Player.hp);
            }
            finally { Scene.Clear(typeof(RevolverBeam), typeof(Railcannon)); Level.Player.hp = 100; Level.Player.dead = false; MonoSingleton<WeaponCharges>.Instance.raicharge = 5f; }
        }

        [Fact]
        public void SharpshooterBeam_HitsProjectiles_AndItsRicochetsCanHitThePlayer()
        {
            Level.Enter();
            var revolver = new GameObject("Sharpshooter").AddComponent<Revolver>();
            revolver.gunVariation = 2;
            var beam = new GameObject("Beam").AddComponent<RevolverBeam>();
            beam.sourceWeapon = revolver.gameObject;
            var projectile = new GameObject("Projectile") { layer = 14 };
            projectile.transform.position = new Vector3(0f, 0f, 10f);
            projectile.AddComponent<SphereCollider>();
            projectile.AddComponent<Projectile>().speed = 30f;
            try
            {
                beam.Start();
                Assert.True(beam.canHitProjectiles);
                PhysicsCastResult[] hits = new PhysicsCastResult[0];
                beam.PiercingShotOrder(ref hits, default);
                Assert.Equal(projectile.transform, hits.Single().transform);

                Config.RedRevolverSelfDamage.value = true;
                beam.ricochetAmount = 1;
                beam.Shoot();
                Assert.NotEqual(0, Traverse.Create(beam).Field<LayerMask>("enemyLayerMask").Value & (1 << 2));
            }
            finally { Object.DestroyImmediate(revolver.gameObject); Object.DestroyImmediate(beam.gameObject); Object.DestroyImmediate(projectile); }
        }

        [Fact]
        public void Jackhammer_HeldChargeMultipliesTheHit_ThenWearsOff()
        {
            Level.Enter();
            Config.HammerExplodeOnCharge.value = true;
            Config.HammerExplodeChance.value = 0f;
            Config.HammerExplodeGrowthPerSec.value = 0f;
            var hammer = new GameObject("Jackhammer").AddComponent<ShotgunHammer>();
            try
            {
                Level.Frames(1);                                         // the hammer gets its tracker
                var tracker = hammer.GetComponent<JackhammerBackfireTracker>();
                Traverse.Create(hammer).Field("chargingSwing").SetValue(true);
                Level.Frames(60);
                Traverse.Create(hammer).Field("chargingSwing").SetValue(false);
                Level.Frames(1);
                float multiplier = Mathf.Min(1f + 1f * Config.HammerChargeDamageMultiplier.value, Config.HammerMaxDamageMultiplier.value);
                Assert.Equal(multiplier, tracker.CurrentDamageMultiplier, 1);
                Traverse.Create(hammer).Field("damage").SetValue(10f);
                hammer.DeliverDamage();
                Assert.Equal(10f * multiplier, Traverse.Create(hammer).Field<float>("damage").Value, 1);
                Assert.True(Level.Player.rb.velocity.z < 0f);              // the overcharged hit knocks the player back
                Level.Frames(90);
                Assert.Equal(1f, tracker.CurrentDamageMultiplier);
            }
            finally { Object.DestroyImmediate(hammer.gameObject); Level.Enter(); }
        }
    }
}
