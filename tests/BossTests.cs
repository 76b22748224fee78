/*
 * Runs the boss and enemy reworks in a started plug-in and checks what they leave in the scene.
 * Each test enters a level with Level.Enter and sets the PluginConfig switches it needs. It builds
 * prefabs and enemies with the Scene helpers and registers them on Scene.References(), then calls
 * the game's methods directly. Level.Frames advances frames between calls so per-frame controllers
 * and timers get to run. Config values are plain static settings, so some tests reset the ones
 * they change in finally blocks, and most remove what they spawned with Scene.Clear.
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
    /// <summary>Maurice's split and rage, mod-spawned enemies, the bankrupt blast, and the boss reworks.</summary>
    [Collection("Started plug-in")]
    public class BossTests
    {
        [Fact]
        public void Maurice_KilledFast_SplitsIntoModEnemies_ThatACheckpointClears_AndAParryEnragesIt()
        {
            Level.Enter();
            // Both the quick-kill split and the parry rage are switched on. The 0.5 s limit is
            // meant to be beaten, since both kills below come one frame after spawning.
            Config.MauriceMiniSplit.value = Config.MauriceRageOnParry.value = true;
            Config.MauriceMaxKillTime.value = 0.5f;
            // A face prefab whose identifier is typed MaliciousFace is put on the shared
            // references, as the expected source for the babies counted below.
            GameObject prefab = Scene.Prefab<MaliciousFace>("Maurice prefab", false);
            prefab.AddComponent<EnemyIdentifier>().enemyType = EnemyType.MaliciousFace;
            Scene.References().maliciousFace = prefab;
            var zone = new GameObject("Gore Zone").AddComponent<GoreZone>();
            // Each face gets 40 health from Scene.Enemy, and a MaliciousFace component is added to
            // the returned identifier's object.
            MaliciousFace maurice = Scene.Enemy(EnemyType.MaliciousFace, new Vector3(0f, 5f, 20f), 40f).gameObject.AddComponent<MaliciousFace>();
            MaliciousFace other = Scene.Enemy(EnemyType.MaliciousFace, new Vector3(10f, 5f, 20f), 40f).gameObject.AddComponent<MaliciousFace>();
            maurice.transform.SetParent(zone.transform, true);      // two faces in one gore zone split each on its own
            other.transform.SetParent(zone.transform, true);
            var stats = new GameObject("Stats").AddComponent<StatsManager>();
            try
            {
                // One frame passes so the rage controller read right after the parry is in place.
                Level.Frames(1);
                maurice.OnParry();
                Assert.True(maurice.GetComponent<MauriceRageController>().parryEnraged);

                // Each face takes 40 damage, all of its health, and then Die is called, so both
                // kills fall well inside the 0.5 s limit.
                maurice.GetComponent<EnemyIdentifier>().DeliverDamage(maurice.gameObject, Vector3.zero, maurice.transform.position, 40f, false);
                maurice.Die(false);
                other.GetComponent<EnemyIdentifier>().DeliverDamage(other.gameObject, Vector3.zero, other.transform.position, 40f, false);
                other.Die(false);
                // Two splits together must give 6 to 8 mod-spawned babies, each with a tracker at
                // generation 1, a first-split child. The search includes inactive objects.
                var babies = Object.FindObjectsOfType<ModSpawnedEnemy>(true);
                Assert.InRange(babies.Length, 6, 8);
                Assert.All(babies, b => Assert.Equal(1, b.GetComponent<MauriceTracker>().generation));

                // The identifiers are collected before the checkpoint because the babies' objects
                // are gone afterwards, and their dead flags are read through these references.
                var eids = babies.Select(b => b.GetComponent<EnemyIdentifier>()).ToList();
                stats.GetCheckPoint();                                          // mod enemies do not carry over
                // A frame passes so destruction finishes before the scene is searched again.
                Level.Frames(1);
                Assert.Empty(Object.FindObjectsOfType<ModSpawnedEnemy>(true));
                Assert.All(eids, e => Assert.True(e.dead));
            }
            finally { Scene.Clear(typeof(GoreZone)); Object.DestroyImmediate(prefab); Object.DestroyImmediate(stats.gameObject); }
        }

        [Fact]
        public void BrokeCoinToss_SetsOffTheBankruptBlast()
        {
            Level.Enter();
            // Instant mode charges each toss at once. The wallet is emptied by adding minus its
            // balance, so a 100-coin toss cannot be paid, and that is the case the blast is tied
            // to.
            Config.Mode.value = DeductionMode.Instant;
            Config.BankruptExplosion.value = true;
            Config.CostPerCoin.value = 100;
            GameProgressSaver.AddMoney(-GameProgressSaver.GetMoney());
            // The template explosion is parked at y = -5000 and put on the references. The copy
            // that spawns is told apart from it as the only Explosion whose object is not this
            // template.
            var blast = new GameObject("Super Explosion");
            blast.transform.position = new Vector3(0f, -5000f, 0f);
            blast.AddComponent<Explosion>();
            Scene.References().superExplosion = blast;
            var revolver = new GameObject("Marksman").AddComponent<Revolver>();
            revolver.gunVariation = 1;
            try
            {
                revolver.ThrowCoin();
                // Single fails if no copy spawned or more than one did. The expected damage of 100
                // matches the cost per coin set above, and the copy must sit on the player.
                Explosion spawned = Object.FindObjectsOfType<Explosion>().Single(e => e.gameObject != blast);
                Assert.Equal(100, spawned.damage);
                Assert.Equal(Level.Player.transform.position, spawned.transform.position);
            }
            finally { Scene.Clear(typeof(Explosion)); Object.DestroyImmediate(revolver.gameObject); Config.Mode.value = DeductionMode.EndOfLevel; }
        }

        /// <summary>
        /// Builds a Virtue Insignia prefab whose explosion is a plain beam object, and a Virtue
        /// drone prefab whose projectile is an AssetReference keyed with the same "Virtue Insignia"
        /// name. The Virtue is put on the shared references, and the insignia prefab is returned.
        /// </summary>
        private static GameObject VirtueInsigniaPrefab()
        {
            GameObject insignia = Scene.Prefab<VirtueInsignia>("Virtue Insignia", false);
            insignia.GetComponent<VirtueInsignia>().explosion = new GameObject("Insignia Beam");
            GameObject virtue = Scene.Prefab<Drone>("Virtue prefab", false);
            virtue.GetComponent<Drone>().projectile = new AssetReference("Virtue Insignia");
            Scene.References().virtue = virtue;
            return insignia;
        }

        [Fact]
        public void Gabriels_CallAnArenaCross_AndTheSecondASwordSalvo()
        {
            Level.Enter();
            VirtueInsigniaPrefab();
            Gabriel gabriel = Scene.Enemy(EnemyType.Gabriel, new Vector3(0f, 0f, 20f)).gameObject.AddComponent<Gabriel>();
            GabrielSecond second = Scene.Enemy(EnemyType.GabrielSecond, new Vector3(0f, 0f, -20f)).gameObject.AddComponent<GabrielSecond>();
            try
            {
                // The first Gabriel's ChooseAttack must place exactly two arena beam markers, both
                // at the player's position raised by 1.1 units.
                gabriel.ChooseAttack();
                var cross = Object.FindObjectsOfType<GabrielArenaBeamMarker>(true);
                Assert.Equal(2, cross.Length);
                Assert.All(cross, b => Assert.Equal(Level.Player.transform.position + Vector3.up * 1.1f, b.transform.position));
                // Insanity is set only after the cross exists. The assertions below then check
                // that its extra beams stay off Gabriel's beams.
                Config.Preset.value = DifficultyPreset.Insanity;                 // a Virtue's own insignia would get 8 extra beams
                // The markers were found with inactive objects included, so they are switched on
                // and given a frame before they explode.
                foreach (var beam in cross) beam.gameObject.SetActive(true);
                Level.Frames(1);
                foreach (var beam in cross) beam.GetComponent<VirtueInsignia>().Explode();
                // After exploding, each beam carries the star attack controller but has no
                // VirtueExtraBeam_ child.
                Assert.All(cross, b => Assert.NotNull(b.GetComponent<VirtueStarAttackController>()));
                Assert.All(cross, b => Assert.DoesNotContain(b.GetComponentsInChildren<Transform>(true), t => t.name.StartsWith("VirtueExtraBeam_")));
                // The first cross is removed so the second Gabriel's count starts from zero.
                foreach (var beam in cross) Object.DestroyImmediate(beam.gameObject);

                // The second Gabriel also calls two beams, and its five-swords controller must be
                // active.
                second.ChooseAttack();
                Assert.Equal(2, Object.FindObjectsOfType<GabrielArenaBeamMarker>(true).Length);
                Assert.True(second.GetComponent<GabrielFiveSwordsController>().IsActive);
            }
            finally { Scene.Clear(); foreach (var b in Object.FindObjectsOfType<GabrielArenaBeamMarker>(true)) Object.DestroyImmediate(b.gameObject); }
        }

        [Fact]
        public void Virtue_BeamsFollowTheMode_AndItsDroneBurstsIntoPellets()
        {
            Level.Enter();
            // The Custom preset is chosen so the beam mode set in the loop is the one in effect.
            Config.Preset.value = DifficultyPreset.Custom;
            // Each pair is a mode and its expected count of VirtueExtraBeam_ children: Default 0,
            // Cross 2, Star 8, Full 0.
            foreach (var (mode, extra) in new[] { (VirtueBeamMode.Default, 0), (VirtueBeamMode.Cross, 2), (VirtueBeamMode.Star, 8), (VirtueBeamMode.Full, 0) })
            {
                Config.VirtueBeamAttack.value = mode;
                var insignia = new GameObject("Insignia").AddComponent<VirtueInsignia>();
                // The insignia is rebuilt each pass and destroyed at the end of it, so counts
                // never carry over.
                insignia.hadParent = true;                                    // a Virtue's own insignia
                insignia.explosion = new GameObject("Beam");
                // The beam is parented under the insignia, and the extras are counted among the
                // insignia's child transforms, inactive ones included.
                insignia.explosion.transform.SetParent(insignia.transform);
                Level.Frames(1);
                insignia.Explode();
                Assert.Equal(extra, insignia.GetComponentsInChildren<Transform>(true).Count(t => t.name.StartsWith("VirtueExtraBeam_")));
                Object.DestroyImmediate(insignia.gameObject);
            }

            // With the core drop on and a count of 12, the Virtue's death is expected to release
            // 12 projectiles. The swordsmachine shotgun registered next supplies a Bullet prefab.
            Config.VirtueCoreDrop.value = true;
            Config.VirtueCorePelletCount.value = 12;
            var swordsmachine = new GameObject("Swordsmachine prefab");
            swordsmachine.AddComponent<EnemyShotgun>().bullet = Scene.Prefab<Projectile>("Bullet");
            Scene.References().swordsmachine = swordsmachine;
            Drone virtue = Scene.Enemy(EnemyType.Virtue, new Vector3(0f, 5f, 20f)).gameObject.AddComponent<Drone>();
            try
            {
                virtue.Death();
                // Thirty frames give the burst time to appear. Only projectiles above y = -1000
                // are counted toward the 12.
                Level.Frames(30);
                Assert.Equal(12, Object.FindObjectsOfType<Projectile>().Count(p => p.transform.position.y > -1000f));
            }
            finally { Scene.Clear(typeof(Projectile)); }
        }

        [Fact]
        public void V2_SlidingCloseFiresAShotgunBurst()
        {
            Level.Enter();
            // V2's shotgun burst is checked against projectiles, so the swordsmachine's shotgun
            // and its Bullet prefab are registered first.
            var swordsmachine = new GameObject("Swordsmachine prefab");
            swordsmachine.AddComponent<EnemyShotgun>().bullet = Scene.Prefab<Projectile>("Bullet");
            Scene.References().swordsmachine = swordsmachine;
            V2 v2 = Scene.Enemy(EnemyType.V2, new Vector3(0f, 0f, 8f), 100f).gameObject.AddComponent<V2>();
            try
            {
                // After one frame the V2 must carry its boss controller.
                Level.Frames(1);
                Assert.NotNull(v2.GetComponent<V2BossController>());
                // At z = 8 the slide counts as close and adds six projectiles marked safe for V2.
                // After moving it to z = 40, a second slide adds none, so the count stays at 6.
                v2.Slide();
                Assert.Equal(6, Object.FindObjectsOfType<Projectile>().Count(p => p.safeEnemyType == EnemyType.V2));
                v2.transform.position = new Vector3(0f, 0f, 40f);
                v2.Slide();
                Assert.Equal(6, Object.FindObjectsOfType<Projectile>().Count(p => p.safeEnemyType == EnemyType.V2));
            }
            finally { Scene.Clear(typeof(Projectile)); }
        }

        [Fact]
        public void V2_APunchedMineCoinHitsItsOwner()
        {
            Level.Enter();
            EnemyIdentifier v2 = Scene.Enemy(EnemyType.V2, new Vector3(0f, 0f, 15f), 100f);
            var coin = new GameObject("V2MineCoin");
            // The coin is put 2.2 units along the camera's forward direction, in front of the
            // punch.
            coin.transform.position = Level.Player.cc.cam.transform.position + Level.Player.cc.cam.transform.forward * 2.2f;
            coin.AddComponent<SphereCollider>().isTrigger = true;                 // a trigger, found by the punch's overlap query
            // The coin's owner is the V2, so a punched coin should turn back on it.
            coin.AddComponent<V2MineCoin>().ownerEid = v2;
            var punch = new GameObject("Arm Blue").AddComponent<Punch>();
            punch.type = FistType.Standard;
            try
            {
                punch.PunchStart();
                // V2 started at 100 health, so 65 means the coin dealt 35.
                Assert.Equal(65f, v2.health);
            }
            finally { Scene.Clear(); Object.DestroyImmediate(coin); Object.DestroyImmediate(punch.gameObject); }
        }

        [Fact]
        public void BossTimers_TheMinosRootSlowMotionAndGabrielsDrain_RunOut()
        {
            Level.Enter();
            MinosPrime minos = Scene.Enemy(EnemyType.MinosPrime, new Vector3(0f, 0f, 10f), 100f).gameObject.AddComponent<MinosPrime>();
            Gabriel gabriel = Scene.Enemy(EnemyType.Gabriel, new Vector3(0f, 0f, -20f), 100f).gameObject.AddComponent<Gabriel>();
            try
            {
                // DamageStart opens Minos's attack so the hurt that follows counts as a combo hit.
                minos.DamageStart();
                Level.Player.GetHurt(10, false);                                  // a combo hit roots the player
                // Velocity set after the hit must have x zeroed by the next frame while the player
                // is rooted. After 120 more frames the root has run out, and the same velocity
                // survives.
                Level.Player.rb.velocity = Vector3.right;
                Level.Frames(1);
                Assert.Equal(0f, Level.Player.rb.velocity.x);
                Level.Frames(120);
                Level.Player.rb.velocity = Vector3.right;
                Level.Frames(1);
                Assert.Equal(1f, Level.Player.rb.velocity.x);

                EnemyIdentifier minosEid = minos.GetComponent<EnemyIdentifier>();
                // Setting the hitter to "parry" makes this 1-point hit a parry, which must drop
                // timeScale to 0.45. 75 frames later it must be back at 1.
                minosEid.hitter = "parry";
                minosEid.DeliverDamage(minos.gameObject, Vector3.zero, minos.transform.position, 1f, false);
                Assert.Equal(0.45f, Time.timeScale);
                Level.Frames(75);
                Assert.Equal(1f, Time.timeScale);

                // Boost charge starts at 150 and must be 50 ninety frames after Gabriel's throw, a
                // drain of 100.
                Level.Player.boostCharge = 150f;
                gabriel.ThrowWeapon(null);
                Level.Frames(90);
                Assert.Equal(50f, Level.Player.boostCharge);
            }
            finally { Scene.Clear(); BossReworkRuntime.Reset(); Time.timeScale = 1f; Level.Enter(); }
        }

        [Fact]
        public void Primes_MinosPullsThePlayerIn_SisyphusRaisesARingAndAWave()
        {
            Level.Enter();
            MinosPrime minos = Scene.Enemy(EnemyType.MinosPrime, new Vector3(0f, 0f, 10f)).gameObject.AddComponent<MinosPrime>();
            SisyphusPrime sisyphus = Scene.Enemy(EnemyType.SisyphusPrime, new Vector3(0f, 0f, -10f)).gameObject.AddComponent<SisyphusPrime>();
            try
            {
                // Minos sits at z = 10, so the drop attack's pull on the player shows as positive
                // z velocity.
                minos.DropAttackActivate();
                Assert.True(Level.Player.rb.velocity.z > 0f);

                // The clap raises a ring of exactly 8 objects named SisyphusEarthShard, and
                // PickAnyAttack must leave at least one mega knockback wave.
                sisyphus.ClapStart();
                Assert.Equal(8, Object.FindObjectsOfType<GameObject>().Count(g => g.name == "SisyphusEarthShard"));
                sisyphus.PickAnyAttack();
                Assert.NotEmpty(Object.FindObjectsOfType<SisyphusMegaKnockbackWave>());
            }
            finally
            {
                Scene.Clear(typeof(SisyphusMegaKnockbackWave));
                // The shards are plain named objects, so they are found by name and destroyed, not
                // cleared by type.
                foreach (var g in Object.FindObjectsOfType<GameObject>().Where(g => g.name == "SisyphusEarthShard")) Object.DestroyImmediate(g);
                Level.Enter();
            }
        }
    }
}
