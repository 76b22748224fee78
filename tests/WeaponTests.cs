/*
 * Drives the reworked weapons by holding and releasing Fire1 across frames and by setting private
 * fields through Traverse. It then checks the beams, explosions, multipliers and damage that
 * result. Two classes in the same collection live here: WeaponTests covers the railcannon, the
 * sharpshooter and the jackhammer, and ReworkTests covers parried projectiles, the Schism beam and
 * weapon icons. Config chances are set to 0 or 100 so that random outcomes become fixed. Finally
 * blocks restore health, charges and scene objects.
 */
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
            // A chance of 0 rules out the in-hands blast while the charge cases run.
            Config.RailcannonExplodeInHandsChance.value = 0;
            var cannon = new GameObject("Railcannon").AddComponent<Railcannon>();
            try
            {
                Scene.Press(1, 1);                                      // a tap: no beam until released
                Assert.Empty(Object.FindObjectsOfType<RevolverBeam>());
                var fire1 = MonoSingleton<InputManager>.Instance.InputSource.Fire1;
                // Held for 59 frames, then release flagged for one frame: 60 frames in all, one
                // second of charge.
                fire1.IsPressed = true;
                Level.Frames(59);
                fire1.IsPressed = false;
                fire1.WasPerformedThisFrame = true;
                Level.Frames(1);
                fire1.WasPerformedThisFrame = false;
                RevolverBeam beam = Object.FindObjectsOfType<RevolverBeam>().Single();
                // The expected fraction is base + 1 s * multiplier, and the beam's damage is 8
                // times that. For example, a base of 0.5 and a multiplier of 1 give 12.
                float expected = Config.RailcannonBaseDamageFraction.value + 1f * Config.RailcannonChargeDamageMultiplier.value;
                Assert.Equal(8f * expected, beam.damage, 1);
                Assert.Equal(1f, beam.GetComponent<ChargedRailcannonBeam>().chargeTime, 1);

                cannon.variation = 2;                                   // a full charge's blast, started after Shoot, is widened
                Config.RailcannonWallExplosionChargeTime.value = 1f;
                fire1.IsPressed = true;
                Level.Frames(65);
                fire1.IsPressed = false;
                fire1.WasPerformedThisFrame = true;
                Level.Frames(1);
                fire1.WasPerformedThisFrame = false;
                // This explosion is created after the shot and checked one frame later, by which
                // time its maxSize must equal RailcannonRedExplosionSize.
                var blast = new GameObject("Beam Explosion").AddComponent<Explosion>();
                Level.Frames(1);
                Assert.Equal(Config.RailcannonRedExplosionSize.value, blast.maxSize);
                Object.Destroy(blast.gameObject);

                // A chance of 100 and a 130-frame hold, more than twice the 1 s charge time, make
                // the cannon blow up while still held, taking RailcannonExplodeInHandsDamage from
                // 100 hp.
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
            // A layer-14 Projectile sits 10 units ahead. With gunVariation 2 on the source
            // revolver, the beam's Start enables canHitProjectiles.
            var projectile = new GameObject("Projectile") { layer = 14 };
            projectile.transform.position = new Vector3(0f, 0f, 10f);
            projectile.AddComponent<SphereCollider>();
            projectile.AddComponent<Projectile>().speed = 30f;
            try
            {
                beam.Start();
                Assert.True(beam.canHitProjectiles);
                PhysicsCastResult[] hits = new PhysicsCastResult[0];
                // An empty hit array passed by ref comes back holding exactly the projectile.
                beam.PiercingShotOrder(ref hits, default);
                Assert.Equal(projectile.transform, hits.Single().transform);

                Config.RedRevolverSelfDamage.value = true;
                beam.ricochetAmount = 1;
                beam.Shoot();
                // With self damage on and one ricochet, Shoot adds layer 2, the player's layer as
                // checked in the movement test, to the enemy layer mask.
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
                // chargingSwing is held true for 60 frames, one second of charge, then set false
                // so the charge is released.
                Traverse.Create(hammer).Field("chargingSwing").SetValue(true);
                Level.Frames(60);
                Traverse.Create(hammer).Field("chargingSwing").SetValue(false);
                Level.Frames(1);
                // The multiplier is 1 + 1 s * HammerChargeDamageMultiplier, capped at
                // HammerMaxDamageMultiplier. For example, 2 and a cap of 2.5 give min(3, 2.5) =
                // 2.5.
                float multiplier = Mathf.Min(1f + 1f * Config.HammerChargeDamageMultiplier.value, Config.HammerMaxDamageMultiplier.value);
                Assert.Equal(multiplier, tracker.CurrentDamageMultiplier, 1);
                // Damage is set to 10, so after DeliverDamage it must read 10 times the
                // multiplier.
                Traverse.Create(hammer).Field("damage").SetValue(10f);
                hammer.DeliverDamage();
                Assert.Equal(10f * multiplier, Traverse.Create(hammer).Field<float>("damage").Value, 1);
                Assert.True(Level.Player.rb.velocity.z < 0f);              // the overcharged hit knocks the player back
                // After 90 more frames the multiplier has dropped back to 1.
                Level.Frames(90);
                Assert.Equal(1f, tracker.CurrentDamageMultiplier);
            }
            finally { Object.DestroyImmediate(hammer.gameObject); Level.Enter(); }
        }
    }
}

namespace UltraSlop.Tests
{
    /// <summary>Projectile boosts that ricochet, the Schism's beam, the custom weapon icons.</summary>
    [Collection("Started plug-in")]
    public class ReworkTests
    {
        [Fact]
        public void ParriedProjectile_RicochetsOffWalls_ThenFliesOn()
        {
            Level.Enter();
            // With one ricochet allowed, the parry sets ricochetsRemaining to 1. The wall hit then
            // takes it to 0 and turns the projectile back along negative z.
            Config.ProjBoostRicochet.value = true;
            Config.ProjBoostRicochetCount.value = 1;
            var projectile = new GameObject("Projectile").AddComponent<Projectile>();
            projectile.boosted = true;
            // active is private and set through Traverse before the parry.
            Traverse.Create(projectile).Field("active").SetValue(true);
            var wall = new GameObject("Wall") { layer = 8 };
            wall.transform.position = new Vector3(0f, 0f, 3f);
            var wallCollider = wall.AddComponent<BoxCollider>();
            var punch = new GameObject("Feedbacker").AddComponent<Punch>();
            try
            {
                punch.ParryProjectile(projectile);
                Assert.Equal(1, projectile.GetComponent<ProjectileBoostRicochet>().ricochetsRemaining);
                projectile.Collided(wallCollider);
                Assert.Equal(0, projectile.GetComponent<ProjectileBoostRicochet>().ricochetsRemaining);
                Assert.True(projectile.transform.forward.z < 0f);              // turned back off the wall
            }
            finally { Object.DestroyImmediate(projectile.gameObject); Object.DestroyImmediate(wall); Object.DestroyImmediate(punch.gameObject); }
        }

        [Fact]
        public void SchismVolley_FiresOneWeakBeamThatSparesSchisms()
        {
            Level.Enter();
            // The spider beam template stays inactive on a MaliciousFace registered in
            // DefaultReferenceManager. Any RevolverBeam other than that template counts as fired.
            Config.SchismMauriceBeam.value = true;
            Scene.ExplosionPrefab();
            var face = new GameObject("Malicious Face");
            var beam = new GameObject("Spider Beam");
            beam.AddComponent<RevolverBeam>().damage = 40f;
            beam.SetActive(false);
            face.AddComponent<MaliciousFace>().spiderBeam = beam;
            MonoSingleton<DefaultReferenceManager>.Instance.maliciousFace = face;
            EnemyIdentifier schism = Scene.Enemy(EnemyType.Schism, new Vector3(0f, 0f, 10f));
            var attacks = schism.gameObject.AddComponent<ZombieProjectiles>();
            try
            {
                // Swing gives the Schism its SchismBeamTracker. With targetBeamShot at 2, the
                // first ShootProjectile fires no beam and the second fires exactly one.
                attacks.Swing();
                var tracker = schism.GetComponent<SchismBeamTracker>();
                tracker.targetBeamShot = 2;
                attacks.ShootProjectile();
                Assert.DoesNotContain(Object.FindObjectsOfType<RevolverBeam>(true), b => b.gameObject != beam);
                attacks.ShootProjectile();
                RevolverBeam fired = Object.FindObjectsOfType<RevolverBeam>(true).Single(b => b.gameObject != beam);
                // The fired beam deals 2.5, against the template's 40, and ignores Schism enemies.
                Assert.Equal(2.5f, fired.damage);
                Assert.Equal(EnemyType.Schism, fired.ignoreEnemyType);
            }
            finally { Scene.Clear(typeof(RevolverBeam)); Object.DestroyImmediate(face); }
        }

        [Fact]
        public void ModWeapons_ShowTheirOwnIcons()
        {
            Level.Enter();
            WeaponHUD hud = MonoSingleton<WeaponHUD>.Instance;
            // With this object as currentWeapon, both UpdateIcon and the game's own UpdateImage,
            // called with null arguments, must leave the soap icon showing.
            var soap = new GameObject("Soap Weapon");
            soap.AddComponent<WeaponIcon>();
            try
            {
                Level.Guns.currentWeapon = soap;
                soap.GetComponent<WeaponIcon>().UpdateIcon();
                Assert.Same(CleanerWeaponIconHelper.GetSoapIcon(), Level.WeaponIcon);
                hud.UpdateImage(null, null, 0);                                    // the game's own call is redirected too
                Assert.Same(CleanerWeaponIconHelper.GetSoapIcon(), Level.WeaponIcon);
                Assert.NotNull(Level.WeaponIcon);
            }
            finally { Object.DestroyImmediate(soap); Level.Guns.currentWeapon = null; }
        }
    }
}
