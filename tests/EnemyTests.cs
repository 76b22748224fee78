/*
 * Checks the plug-in's enemy reworks one enemy at a time. Each test enters the level, switches on
 * that rework's config toggles, builds a bare enemy through Scene.Enemy with the behaviour
 * component added on top, and then either calls the patched method directly or steps frames with
 * Level.Frames. Results are read from private fields through Harmony's Traverse or by counting
 * live objects before and after. Each finally block removes spawned projectiles or shockwaves with
 * Scene.Clear, so the next test in the shared "Started plug-in" collection counts from a clean
 * scene; config values set here stay set.
 */
using System.Linq;
using HarmonyLib;
using UltraSlop.Patches;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;
using Config = UltraSlop.PluginConfig;

namespace UltraSlop.Tests
{
    /// <summary>Enemy reworks: drones, Cerberus, Guttermen, turrets and strays.</summary>
    [Collection("Started plug-in")]
    public class EnemyTests
    {
        /// <summary>
        /// Scene.Enemy registers the identifier with the EnemyTracker, and AddComponent then puts a
        /// fresh T on the same object. Its fields start at defaults, so callers fill in prefabs
        /// such as projectile or orbProjectile themselves.
        /// </summary>
        private static T Enemy<T>(EnemyType type, Vector3 at, float health = 10f) where T : Component
        {
            EnemyIdentifier eid = Scene.Enemy(type, at, health);
            return eid.gameObject.AddComponent<T>();
        }

        [Fact]
        public void Drone_DodgesTheHook_FlashesWhenKilledInView_AndExplodesIntoARing()
        {
            Level.Enter();
            // The chained assignment switches all three drone options on at once. The drone sits
            // 12 units ahead of the player, who stands at the origin.
            Config.DroneWhiplashDodge.value = Config.DroneFlashbangOnDeath.value = Config.DroneDeathProjectiles.value = true;
            Drone drone = Enemy<Drone>(EnemyType.Drone, new Vector3(0f, 0f, 12f));
            // Scene.Asset registers an active prefab under this name in the test Addressables
            // table and returns a reference to it. Because the prefab is active, it is part of
            // every later projectile count.
            drone.projectile = Scene.Asset<Projectile>("Drone Projectile");
            var hook = new GameObject("Whiplash").AddComponent<HookArm>();
            hook.hook = new GameObject("Hook").transform;
            // At z = 8 the hook is between the player and the drone at z = 12, 4 units short of
            // the drone.
            hook.hook.position = new Vector3(0f, 0f, 8f);
            try
            {
                // One Update in the Throwing state is enough: hookIgnore and CanBeHooked are
                // checked straight after it, before any frame is stepped.
                hook.state = HookState.Throwing;
                hook.Update();
                Assert.True(drone.GetComponent<EnemyIdentifier>().hookIgnore);
                Assert.False(drone.CanBeHooked());
                hook.state = HookState.Ready;

                // Death is called with no frames stepped, so the flash from a drone killed in view
                // must already push the intensity past 2.5.
                drone.Death();
                Assert.True(FlashbangManager.Instance.Intensity > 2.5f);
                // Counting before Explode turns the ring into a difference. The prefab and
                // anything Death spawned are in both counts, so the difference must be exactly 8.
                int projectiles = Object.FindObjectsOfType<Projectile>().Length;
                drone.Explode();
                Assert.Equal(projectiles + 8, Object.FindObjectsOfType<Projectile>().Length);
            }
            finally { Scene.Clear(typeof(Projectile)); Object.DestroyImmediate(hook.gameObject); Object.DestroyImmediate(hook.hook.gameObject); }
        }

        [Fact]
        public void Cerberus_TacklesThriceDashesHarder_AndThrowsTwoMoreOrbs()
        {
            Level.Enter();
            Config.CerberusTripleDash.value = true;
            // The Cerberus stands 15 units ahead; the Orb prefab is what Throw is counted against
            // below.
            StatueBoss cerberus = Enemy<StatueBoss>(EnemyType.Cerberus, new Vector3(0f, 0f, 15f));
            cerberus.orbProjectile = Scene.Asset<Projectile>("Orb");
            try
            {
                // A triple tackle is the first plus two more, so Tackle leaves the private
                // extraTackles counter at 2.
                cerberus.Tackle();
                Assert.Equal(2, Traverse.Create(cerberus).Field<int>("extraTackles").Value);
                cerberus.Dash();
                Assert.Equal(200f, Traverse.Create(cerberus).Field<float>("dashPower").Value);
                // After StopDash, 30 frames let the chained tackle begin and spend one of the two,
                // which leaves 1.
                cerberus.StopDash();
                Level.Frames(30);                                           // the next tackle follows
                Assert.Equal(1, Traverse.Create(cerberus).Field<int>("extraTackles").Value);
                // Orbs are counted before Throw, and the active orb prefab is in both counts, so
                // the difference of 2 is what Throw adds.
                int orbs = Object.FindObjectsOfType<Projectile>().Length;
                cerberus.Throw();
                Assert.Equal(orbs + 2, Object.FindObjectsOfType<Projectile>().Length);
            }
            finally { Scene.Clear(typeof(Projectile)); }
        }

        [Fact]
        public void Gutterman_FallingOverSendsAShockwave_AndLeapsAtThePlayerToFlop()
        {
            Level.Enter();
            Config.GuttermanBellyFlop.value = Config.GuttermanCombatBellyFlop.value = true;
            Config.GuttermanBellyFlopDamage.value = 8;
            // Deactivating the object before AddComponent keeps its StatueBoss from receiving
            // Unity's Awake and Update in the stepped frames. It only carries the stomp wave,
            // reached through DefaultReferenceManager's cerberus.
            var cerberus = new GameObject("Cerberus prefab");
            cerberus.SetActive(false);
            cerberus.AddComponent<StatueBoss>().stompWave = Scene.Asset<PhysicalShockwave>("Stomp Wave");
            Scene.References().cerberus = cerberus;
            Gutterman gutterman = Enemy<Gutterman>(EnemyType.Gutterman, new Vector3(0f, 0f, 30f));
            try
            {
                // The test never adds GuttermanBellyFlopController itself; it is looked up only
                // after one frame has run on the new Gutterman.
                Level.Frames(1);
                var flop = gutterman.GetComponent<GuttermanBellyFlopController>();
                gutterman.FallOver();
                // The Stomp Wave prefab sits at y = -5000, so the filter y > -1000 excludes it.
                // Single then requires exactly one spawned wave, carrying the configured damage of
                // 8.
                Assert.Equal(8, Object.FindObjectsOfType<PhysicalShockwave>().Single(w => w.transform.position.y > -1000f).damage);

                gutterman.transform.position = new Vector3(0f, 0f, 10f);  // close to the player, once its cooldown is over
                // At 60 steps a second this is ten seconds plus two frames, after which the leap
                // must be under way.
                Level.Frames(60 * 10 + 2);
                Assert.True(flop.IsCombatFlop);
                Level.Frames(40);                                          // lands: a second wave, and it gets up again
                Assert.False(flop.IsCombatFlop);
                // Two waves above the prefab line are expected: one from falling over and one from
                // the landing.
                Assert.Equal(2, Object.FindObjectsOfType<PhysicalShockwave>().Count(w => w.transform.position.y > -1000f));
                // The private fallen flag reads false again, so the flop ends with the Gutterman
                // standing.
                Assert.False(Traverse.Create(gutterman).Field<bool>("fallen").Value);
            }
            finally { Scene.Clear(typeof(PhysicalShockwave)); Object.DestroyImmediate(cerberus); }
        }

        [Fact]
        public void Turret_SidestepsTheWhiplash()
        {
            Level.Enter();
            Config.TurretDodgeHook.value = true;
            Turret turret = Enemy<Turret>(EnemyType.Stray, new Vector3(0f, 0f, 10f));
            var hook = new GameObject("Whiplash").AddComponent<HookArm>();
            hook.hook = new GameObject("Hook").transform;
            // The hook at z = 6 is 4 units short of the turret at z = 10, the same gap as in the
            // drone test.
            hook.hook.position = new Vector3(0f, 0f, 6f);
            try
            {
                // A single Update while Throwing must both start the dodge and set hookIgnore,
                // before any frame runs.
                hook.state = HookState.Throwing;
                hook.Update();
                var dodge = turret.GetComponent<TurretDodgeController>();
                Assert.True(dodge.IsDodging);
                Assert.True(turret.GetComponent<EnemyIdentifier>().hookIgnore);
                hook.state = HookState.Ready;
                // 120 frames, two seconds, give the sidestep time to carry the turret off x = 0
                // and to finish, which clears IsDodging.
                Level.Frames(120);
                Assert.NotEqual(0f, turret.transform.position.x);              // stepped aside
                Assert.False(dodge.IsDodging);
            }
            finally { Scene.Clear(); Object.DestroyImmediate(hook.gameObject); Object.DestroyImmediate(hook.hook.gameObject); }
        }

        [Fact]
        public void Stray_AttacksFaster()
        {
            Level.Enter();
            Config.StrayMauriceAttack.value = true;
            ZombieProjectiles stray = Enemy<ZombieProjectiles>(EnemyType.Stray, new Vector3(0f, 0f, 10f));
            // The private coolDown is set to a known 2 so that its drop over the following frames
            // can be measured.
            Traverse.Create(stray).Field("coolDown").SetValue(2f);
            try
            {
                // 60 frames are one second. A drop of 1.5 rather than 1 leaves 0.5, compared to
                // two decimal places.
                Level.Frames(60);
                Assert.Equal(2f - 1.5f, Traverse.Create(stray).Field<float>("coolDown").Value, 2);   // half again faster than time
            }
            finally { Scene.Clear(); }
        }
    }
}

namespace UltraSlop.Tests
{
    /// <summary>More enemy reworks: soldiers, Swordsmachines, Mindflayers, Maurice's dash, mannequins, streetcleaners.</summary>
    [Collection("Started plug-in")]
    public class EnemyAttackTests
    {
        /// <summary>
        /// The prefab is active and has a Projectile, so it is excluded by reference; otherwise
        /// every count would be one higher.
        /// </summary>
        private static int Shots(GameObject prefab) => Object.FindObjectsOfType<Projectile>().Count(p => p.gameObject != prefab);

        [Fact]
        public void Soldier_ShotBecomesARingOfNine()
        {
            Level.Enter();
            Config.SoldierNineSpread.value = true;
            ZombieProjectiles soldier = Scene.Enemy(EnemyType.Soldier, new Vector3(0f, 0f, 10f)).gameObject.AddComponent<ZombieProjectiles>();
            soldier.projectile = Scene.Prefab<Projectile>("Soldier Shot");
            try
            {
                // One call must give ten shots besides the prefab, the usual shot plus the ring of
                // nine. Across the whole scene, exactly nine projectiles must be tagged safe for
                // Soldier.
                soldier.ShootProjectile();
                Assert.Equal(1 + 9, Shots(soldier.projectile));
                Assert.Equal(9, Object.FindObjectsOfType<Projectile>().Count(p => p.safeEnemyType == EnemyType.Soldier));
            }
            finally { Scene.Clear(typeof(Projectile)); }
        }

        [Fact]
        public void Swordsmachine_PelletsBounceOffWalls_AndRageSpeedsItUp()
        {
            Level.Enter();
            Config.SwordsMachinePelletRicochet.value = Config.SwordsMachineRageOverdrive.value = true;
            Config.SwordsMachinePelletBounces.value = 2;
            SwordsMachine machine = Scene.Enemy(EnemyType.Swordsmachine, new Vector3(0f, 0f, 10f)).gameObject.AddComponent<SwordsMachine>();
            var shotgun = machine.gameObject.AddComponent<EnemyShotgun>();
            shotgun.bullet = Scene.Prefab<Projectile>("Pellet");
            // The wall uses layer 8, the same layer Scene.Floor gives its ground, and stands at z
            // = 5 between the machine and the player.
            var wall = new GameObject("Wall") { layer = 8 };
            wall.transform.position = new Vector3(0f, 0f, 5f);
            var wallCollider = wall.AddComponent<BoxCollider>();
            var anim = machine.gameObject.AddComponent<Animator>();
            // anim and normalAnimSpeed are private fields set through Traverse. With a base speed
            // of 1, the enraged Animator speed expected below is 2.3.
            Traverse.Create(machine).Field("anim").SetValue(anim);
            Traverse.Create(machine).Field("normalAnimSpeed").SetValue(1f);
            try
            {
                shotgun.Fire();
                // Single fails unless Fire produced exactly one pellet apart from the prefab.
                Projectile pellet = Object.FindObjectsOfType<Projectile>().Single(p => p.gameObject != shotgun.bullet);
                var bouncer = pellet.GetComponent<SwordsMachinePelletBouncer>();
                Assert.Equal(2, bouncer.bouncesRemaining);
                // Collided is called with the wall's collider directly instead of flying the
                // pellet into it. One bounce is spent, taking the count from 2 to 1.
                pellet.Collided(wallCollider);
                Assert.Equal(1, bouncer.bouncesRemaining);

                // isEnraged is set by hand before Enrage is called. Afterwards the Animator speed
                // and the added SwordsMachineRageController are checked.
                machine.isEnraged = true;
                machine.Enrage();
                Assert.Equal(2.3f, anim.speed, 2);
                Assert.NotNull(machine.GetComponent<SwordsMachineRageController>());
            }
            finally { Scene.Clear(typeof(Projectile)); Object.DestroyImmediate(wall); }
        }

        [Fact]
        public void Mindflayer_ProjectilesComeWithASwarmOfThirty()
        {
            Level.Enter();
            // No toggle is set in this test, and the damage is compared with whatever
            // MindflayerSwarmDamage currently holds.
            Mindflayer flayer = Scene.Enemy(EnemyType.Mindflayer, new Vector3(0f, 0f, 20f)).gameObject.AddComponent<Mindflayer>();
            flayer.homingProjectile = Scene.Prefab<Projectile>("Homing");
            try
            {
                flayer.ShootProjectiles();
                // The swarm is counted only after 120 frames, by which point all 30 must exist.
                Level.Frames(120);
                Assert.Equal(30, Object.FindObjectsOfType<MindflayerSwarmProjectile>().Length);
                Assert.All(Object.FindObjectsOfType<MindflayerSwarmProjectile>(), s => Assert.Equal(Config.MindflayerSwarmDamage.value, s.GetComponent<Projectile>().damage));
            }
            finally { Scene.Clear(typeof(Projectile)); }
        }

        [Fact]
        public void MaliciousFace_DashesAsideOncePerBeamCharge()
        {
            Level.Enter();
            Config.MauriceLaserDash.value = true;
            MaliciousFace face = Scene.Enemy(EnemyType.MaliciousFace, new Vector3(0f, 5f, 30f)).gameObject.AddComponent<MaliciousFace>();
            try
            {
                // After ChargeBeam, beamCharge is forced to 0.8 just before the update that must
                // dash.
                face.ChargeBeam();
                Traverse.Create(face).Field("beamCharge").SetValue(0.8f);
                Vector3 before = face.transform.position;
                face.BeamChargeUpdate();
                Vector3 dashed = face.transform.position;
                Assert.True(Vector3.Distance(before, dashed) > 5f);
                // A second update at the same charge must leave the position exactly where the
                // first dash put it.
                face.BeamChargeUpdate();
                Assert.Equal(dashed, face.transform.position);         // once per charge
            }
            finally { Scene.Clear(); }
        }

        [Fact]
        public void Mannequin_ShotIsFollowedByAVolleyOfFour()
        {
            Level.Enter();
            Config.MannequinMindflayerBurst.value = true;
            Mannequin mannequin = Scene.Enemy(EnemyType.Mannequin, new Vector3(0f, 0f, 15f)).gameObject.AddComponent<Mannequin>();
            // Scene.Prefab returns the GameObject, while the field takes the Projectile component
            // on it.
            mannequin.projectile = Scene.Prefab<Projectile>("Mannequin Shot").GetComponent<Projectile>();
            mannequin.shootTarget = new EnemyTarget(Level.Player.transform);
            try
            {
                // 120 frames let the shot and its volley play out before the four are counted.
                mannequin.ShootProjectile();
                Level.Frames(120);
                Assert.Equal(4, Shots(mannequin.projectile.gameObject));
                mannequin.shootTarget = null;                   // with no target the volley still comes whole
                // Shots from the first round are not cleared, so the targetless round must bring
                // the total to 8.
                mannequin.ShootProjectile();
                Level.Frames(120);
                Assert.Equal(8, Shots(mannequin.projectile.gameObject));
            }
            finally { Scene.Clear(typeof(Projectile)); }
        }

        [Fact]
        public void Streetcleaner_LeavesARingOfFire_ThatBurnsThePlayerOnce()
        {
            Level.Enter();
            Config.StreetcleanerDeathFireRing.value = true;
            // At z = 3 the streetcleaner is close enough that its fire ring covers the player at
            // the origin.
            Streetcleaner cleaner = Scene.Enemy(EnemyType.Streetcleaner, new Vector3(0f, 0f, 3f)).gameObject.AddComponent<Streetcleaner>();
            Level.Player.hp = 100;
            try
            {
                // OnGoLimp and CanisterExplosion are both death paths; calling both must still
                // leave a single StreetcleanerFireRingDamage.
                cleaner.OnGoLimp();
                cleaner.CanisterExplosion();                               // dying twice makes one ring
                Assert.Single(Object.FindObjectsOfType<StreetcleanerFireRingDamage>());
                // Two frames inside the ring take 15 health, from 100 to 85.
                Level.Frames(2);
                Assert.Equal(85, Level.Player.hp);
                Level.Player.transform.position = new Vector3(30f, 0f, 0f);   // out of the fire
                // Six seconds at x = 30 leave health at 85, so the burn was not repeated, and by
                // then the ring object is gone.
                Level.Frames(60 * 6);
                Assert.Equal(85, Level.Player.hp);
                Assert.Empty(Object.FindObjectsOfType<StreetcleanerFireRingDamage>());
            }
            finally { Scene.Clear(); Level.Enter(); }
        }
    }
}
