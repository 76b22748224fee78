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
            Config.MauriceMiniSplit.value = Config.MauriceRageOnParry.value = true;
            Config.MauriceMaxKillTime.value = 0.5f;
            GameObject prefab = Scene.Prefab<MaliciousFace>("Maurice prefab", false);
            prefab.AddComponent<EnemyIdentifier>().enemyType = EnemyType.MaliciousFace;
            Scene.References().maliciousFace = prefab;
            MaliciousFace maurice = Scene.Enemy(EnemyType.MaliciousFace, new Vector3(0f, 5f, 20f), 40f).gameObject.AddComponent<MaliciousFace>();
            var stats = new GameObject("Stats").AddComponent<StatsManager>();
            try
            {
                Level.Frames(1);
                maurice.OnParry();
                Assert.True(maurice.GetComponent<MauriceRageController>().parryEnraged);

                maurice.GetComponent<EnemyIdentifier>().DeliverDamage(maurice.gameObject, Vector3.zero, maurice.transform.position, 40f, false);
                maurice.Die(false);
                var babies = Object.FindObjectsOfType<ModSpawnedEnemy>(true);
                Assert.InRange(babies.Length, 3, 4);
                Assert.All(babies, b => Assert.Equal(1, b.GetComponent<MauriceTracker>().generation));

                stats.GetCheckPoint();                                          // mod enemies do not carry over
                Level.Frames(1);
                Assert.Empty(Object.FindObjectsOfType<ModSpawnedEnemy>(true));
            }
            finally { Scene.Clear(); Object.DestroyImmediate(prefab); Object.DestroyImmediate(stats.gameObject); }
        }

        [Fact]
        public void BrokeCoinToss_SetsOffTheBankruptBlast()
        {
            Level.Enter();
            Config.Mode.value = DeductionMode.Instant;
            Config.BankruptExplosion.value = true;
            Config.CostPerCoin.value = 100;
            GameProgressSaver.AddMoney(-GameProgressSaver.GetMoney());
            var blast = new GameObject("Super Explosion");
            blast.transform.position = new Vector3(0f, -5000f, 0f);
            blast.AddComponent<Explosion>();
            Scene.References().superExplosion = blast;
            var revolver = new GameObject("Marksman").AddComponent<Revolver>();
            revolver.gunVariation = 1;
            try
            {
                revolver.ThrowCoin();
                Explosion spawned = Object.FindObjectsOfType<Explosion>().Single(e => e.gameObject != blast);
                Assert.Equal(100, spawned.damage);
                Assert.Equal(Level.Player.transform.position, spawned.transform.position);
            }
            finally { Scene.Clear(typeof(Explosion)); Object.DestroyImmediate(revolver.gameObject); Config.Mode.value = DeductionMode.EndOfLevel; }
        }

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
                gabriel.ChooseAttack();
                var cross = Object.FindObjectsOfType<GabrielArenaBeamMarker>(true);
                Assert.Equal(2, cross.Length);
                Assert.All(cross, b => Assert.Equal(Level.Player.transform.position + Vector3.up * 1.1f, b.transform.position));
                foreach (var beam in cross) Object.DestroyImmediate(beam.gameObject);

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
            Config.Preset.value = DifficultyPreset.Custom;
            foreach (var (mode, extra) in new[] { (VirtueBeamMode.Default, 0), (VirtueBeamMode.Cross, 2), (VirtueBeamMode.Star, 8), (VirtueBeamMode.Full, 0) })
            {
                Config.VirtueBeamAttack.value = mode;
                var insignia = new GameObject("Insignia").AddComponent<VirtueInsignia>();
                insignia.explosion = new GameObject("Beam");
                insignia.explosion.transform.SetParent(insignia.transform);
                Level.Frames(1);
                insignia.Explode();
                Assert.Equal(extra, insignia.GetComponentsInChildren<Transform>(true).Count(t => t.name.StartsWith("VirtueExtraBeam_")));
                Object.DestroyImmediate(insignia.gameObject);
            }

            Config.VirtueCoreDrop.value = true;
            Config.VirtueCorePelletCount.value = 12;
            var swordsmachine = new GameObject("Swordsmachine prefab");
            swordsmachine.AddComponent<EnemyShotgun>().bullet = Scene.Prefab<Projectile>("Bullet");
            Scene.References().swordsmachine = swordsmachine;
            Drone virtue = Scene.Enemy(EnemyType.Virtue, new Vector3(0f, 5f, 20f)).gameObject.AddComponent<Drone>();
            try
            {
                virtue.Death();
                Level.Frames(30);
                Assert.Equal(12, Object.FindObjectsOfType<Projectile>().Count(p => p.transform.position.y > -1000f));
            }
            finally { Scene.Clear(typeof(Projectile)); }
        }

        [Fact]
        public void V2_SlidingCloseFiresAShotgunBurst()
        {
            Level.Enter();
            var swordsmachine = new GameObject("Swordsmachine prefab");
            swordsmachine.AddComponent<EnemyShotgun>().bullet = Scene.Prefab<Projectile>("Bullet");
            Scene.References().swordsmachine = swordsmachine;
            V2 v2 = Scene.Enemy(EnemyType.V2, new Vector3(0f, 0f, 8f), 100f).gameObject.AddComponent<V2>();
            try
            {
                Level.Frames(1);
                Assert.NotNull(v2.GetComponent<V2BossController>());
                v2.Slide();
                Assert.Equal(6, Object.FindObjectsOfType<Projectile>().Count(p => p.safeEnemyType == EnemyType.V2));
                v2.transform.position = new Vector3(0f, 0f, 40f);
                v2.Slide();
                Assert.Equal(6, Object.FindObjectsOfType<Projectile>().Count(p => p.safeEnemyType == EnemyType.V2));
            }
            finally { Scene.Clear(typeof(Projectile)); }
        }

        [Fact]
        public void Primes_MinosPullsThePlayerIn_SisyphusRaisesARingAndAWave()
        {
            Level.Enter();
            MinosPrime minos = Scene.Enemy(EnemyType.MinosPrime, new Vector3(0f, 0f, 10f)).gameObject.AddComponent<MinosPrime>();
            SisyphusPrime sisyphus = Scene.Enemy(EnemyType.SisyphusPrime, new Vector3(0f, 0f, -10f)).gameObject.AddComponent<SisyphusPrime>();
            try
            {
                minos.DropAttackActivate();
                Assert.True(Level.Player.rb.velocity.z > 0f);

                sisyphus.ClapStart();
                Assert.Equal(8, Object.FindObjectsOfType<GameObject>().Count(g => g.name == "SisyphusEarthShard"));
                sisyphus.PickAnyAttack();
                Assert.NotEmpty(Object.FindObjectsOfType<SisyphusMegaKnockbackWave>());
            }
            finally
            {
                Scene.Clear(typeof(SisyphusMegaKnockbackWave));
                foreach (var g in Object.FindObjectsOfType<GameObject>().Where(g => g.name == "SisyphusEarthShard")) Object.DestroyImmediate(g);
                Level.Enter();
            }
        }
    }
}
