/*
 * Tracks each Maurice enemy's spawn time, first damage and place in a split chain, and spawns
 * smaller copies when one dies fast enough. GetOrAddTracker attaches a tracker at the enemy root;
 * RecordDamage stamps the first hit and TrySplit decides at death. Radiance is checked at Start,
 * at first damage and at death, and raises a generation-0 enemy's splits from 1 to 2, so a radiant
 * one yields radiant children that split once more into plain grandchildren.
 * SpawnSingleMiniMaurice makes one non-splitting child that MauriceBabyLauncher slides forward,
 * able to hurt the player once.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace UltraSlop
{
    public class MauriceTracker : MonoBehaviour
    {
        /// <summary>
        /// Fallback prefab, read only when DefaultReferenceManager is absent or has no
        /// maliciousFace.
        /// </summary>
        public static GameObject CachedMauricePrefab { get; set; }
        public float spawnTime;
        public float firstDamageTime = -1f;
        public int generation;
        /// <summary>
        /// Split levels left in this enemy's chain; at 0, TrySplit never spawns from it.
        /// </summary>
        public int splitsRemaining = 1;
        public bool isRadiant;
        public bool hasSplit;

        public static MauriceTracker GetTracker(Component comp)
        {
            if (comp == null) return null;
            // Looks up the parent chain, then down into the children.
            // Returns null if none holds a tracker.
            return comp.GetComponentInParent<MauriceTracker>() ?? comp.GetComponentInChildren<MauriceTracker>();
        }

        /// <summary>
        /// Climbs until the next parent is null or carries a GoreZone, returning the object
        /// directly below the gore zone, or the topmost ancestor when there is none.
        /// </summary>
        private static Transform EnemyRoot(Component comp)
        {
            Transform t = comp.transform;
            while (t.parent != null && t.parent.GetComponent<GoreZone>() == null) t = t.parent;
            return t;
        }

        public static MauriceTracker GetOrAddTracker(Component comp)
        {
            if (comp == null) return null;
            MauriceTracker tracker = GetTracker(comp);
            if (tracker == null)
            {
                // A new tracker goes on the enemy's top object below its gore zone, which GetTracker
                // reaches through the parent chain.
                tracker = EnemyRoot(comp).gameObject.AddComponent<MauriceTracker>();
            }
            return tracker;
        }

        private void Awake()
        {
            spawnTime = Time.time;
        }

        private void Start()
        {
            // Only generation-0 enemies decide radiance here; spawned children get generation,
            // isRadiant and splitsRemaining assigned right after AddComponent, before Start runs,
            // and keep them.
            if (generation == 0)
            {
                isRadiant = CheckIfRadiant();
                splitsRemaining = isRadiant ? 2 : 1;
            }
        }

        public bool CheckIfRadiant()
        {
            // Looks in children first, then parents; radiant means a positive radiance tier, all
            // three buffs at once, or blessed.
            EnemyIdentifier eid = GetComponentInChildren<EnemyIdentifier>() ?? GetComponentInParent<EnemyIdentifier>();
            if (eid != null)
            {
                if (eid.radianceTier > 0) return true;
                if (eid.speedBuff && eid.damageBuff && eid.healthBuff) return true;
                if (eid.blessed) return true;
            }
            return false;
        }

        public void RecordDamage()
        {
            // Only the first call counts, and it rechecks radiance for a generation-0 enemy whose
            // buffs may have come after Start.
            if (firstDamageTime < 0f)
            {
                firstDamageTime = Time.time;
                if (generation == 0 && !isRadiant)
                {
                    isRadiant = CheckIfRadiant();
                    if (isRadiant)
                    {
                        splitsRemaining = 2;
                    }
                }
                Plugin.Log.LogInfo($"[MauriceTracker] Maurice (Gen {generation}, Radiant: {isRadiant}) first damage recorded at {firstDamageTime:F2}s");
            }
        }

        public void TrySplit(Vector3 deathPos)
        {
            // hasSplit stops a second spawn from the same enemy, and the config toggle has to
            // exist and be on.
            if (hasSplit || splitsRemaining <= 0) return;
            if (PluginConfig.MauriceMiniSplit == null || !PluginConfig.MauriceMiniSplit.value) return;

            if (generation == 0 && !isRadiant && CheckIfRadiant())
            {
                isRadiant = true;
                splitsRemaining = 2;
            }

            float maxThreshold = PluginConfig.MauriceMaxKillTime != null ? PluginConfig.MauriceMaxKillTime.value : 0.5f;
            float timeSinceSpawn = Time.time - spawnTime;
            // With no damage recorded, timeSinceDamage stays 0, which always passes the check
            // below.
            float timeSinceDamage = firstDamageTime > 0f ? Time.time - firstDamageTime : 0f;

            Plugin.Log.LogInfo($"[MauriceTracker] Maurice (Gen {generation}, Radiant: {isRadiant}, SplitsLeft: {splitsRemaining}) died at {deathPos}. SinceSpawn: {timeSinceSpawn:F2}s, SinceDamage: {timeSinceDamage:F2}s, Allowed: {maxThreshold:F2}s");

            // Either window is enough. With a threshold of 0.5, a first hit at 10.0 and death at
            // 10.3 gives 0.3 and splits; a spawn at 2.0, first hit at 10.0 and death at 11.0 gives
            // 9.0 and 1.0 and does not.
            if (timeSinceDamage <= maxThreshold || timeSinceSpawn <= maxThreshold)
            {
                // Set before spawning, so the flag holds even if spawning stops on a missing
                // prefab.
                hasSplit = true;
                SpawnMiniMaurices(deathPos);
            }
        }

        public void SpawnMiniMaurices(Vector3 origin)
        {
            GameObject maliciousFacePrefab = null;
            if (MonoSingleton<DefaultReferenceManager>.Instance != null)
            {
                maliciousFacePrefab = MonoSingleton<DefaultReferenceManager>.Instance.maliciousFace;
            }
            if (maliciousFacePrefab == null)
            {
                maliciousFacePrefab = CachedMauricePrefab;
            }

            if (maliciousFacePrefab == null)
            {
                Plugin.Log.LogError("[MauriceTracker] Malicious Face prefab could not be resolved from DefaultReferenceManager or cache!");
                return;
            }

            // Random.Range with ints excludes the upper bound, so generation 0 yields 3 or 4
            // children and later generations exactly 3.
            int count = generation == 0 ? UnityEngine.Random.Range(3, 5) : 3;
            int nextSplitsRemaining = splitsRemaining - 1;
            // Children stay radiant only while they can still split: a radiant generation 0 with 2
            // splits gives radiant children with 1, whose own children get 0 and are plain.
            bool nextIsRadiant = (nextSplitsRemaining > 0 && isRadiant);
            // Scale is set absolutely, not multiplied, so grandchildren are 0.30 of prefab size
            // whatever their parent's scale.
            float nextScale = generation == 0 ? 0.5f : 0.30f;
            float nextHealth = generation == 0 ? 7.50f : 3.75f;
            float nextDamageModifier = generation == 0 ? 0.50f : 0.25f;
            float nextPitchMin = generation == 0 ? 1.35f : 1.75f;
            float nextPitchMax = generation == 0 ? 1.55f : 1.95f;

            GoreZone gz = GoreZone.ResolveGoreZone(MonoSingleton<NewMovement>.Instance?.transform);
            Plugin.Log.LogInfo($"[MauriceTracker] Spawning {count} mini Maurices (Gen {generation + 1}, SplitsLeft: {nextSplitsRemaining}) at {origin}!");

            for (int i = 0; i < count; i++)
            {
                // Bearings are evenly spaced with up to 25 degrees of jitter; with 4 children the
                // bases are 0, 90, 180 and 270. Radius is 2 to 4 units and height 1.2 to 3 above
                // the death point.
                float angle = (i * 360f / count) + UnityEngine.Random.Range(-25f, 25f);
                Vector3 offset = Quaternion.Euler(0f, angle, 0f) * Vector3.forward * UnityEngine.Random.Range(2f, 4f);
                offset.y = UnityEngine.Random.Range(1.2f, 3.0f);
                Vector3 spawnOrigin = origin + offset;

                GameObject baby = UnityEngine.Object.Instantiate(maliciousFacePrefab, spawnOrigin, UnityEngine.Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                ModEnemyTracker.RegisterEnemy(baby);
                if (gz != null) baby.transform.SetParent(gz.transform, true);

                baby.transform.localScale = Vector3.one * nextScale;

                // The prefab may already carry a tracker, so one is reused when present and every
                // field is reset either way.
                MauriceTracker babyTracker = baby.GetComponent<MauriceTracker>() ?? baby.AddComponent<MauriceTracker>();
                babyTracker.generation = this.generation + 1;
                babyTracker.splitsRemaining = nextSplitsRemaining;
                babyTracker.isRadiant = nextIsRadiant;
                babyTracker.hasSplit = false;
                babyTracker.spawnTime = Time.time;
                babyTracker.firstDamageTime = -1f;

                EnemyIdentifier babyEid = baby.GetComponentInChildren<EnemyIdentifier>();
                if (babyEid != null)
                {
                    babyEid.dead = false;
                    // Health is written to each component that holds one: the EnemyIdentifier, the
                    // face's private maxHealth, its spider and the SpiderBody.
                    babyEid.health = nextHealth;
                    babyEid.totalDamageModifier = nextDamageModifier;

                    if (nextIsRadiant)
                    {
                        babyEid.BuffAll();
                        babyEid.radianceTier = 1f;
                    }
                }
                MaliciousFace babyFace = baby.GetComponentInChildren<MaliciousFace>();
                if (babyFace != null)
                {
                    try
                    {
                        // maxHealth is private and reached through Traverse; the empty catch lets
                        // the spawn continue if the field cannot be set.
                        Traverse.Create(babyFace).Field<float>("maxHealth").Value = nextHealth;
                    }
                    catch { }

                    if (babyFace.spider != null)
                    {
                        babyFace.spider.health = nextHealth;
                        babyFace.spider.originalHealth = nextHealth;
                    }
                }

                SpiderBody babyBody = baby.GetComponentInChildren<SpiderBody>();
                if (babyBody != null)
                {
                    babyBody.health = nextHealth;
                }

                // Passing true includes inactive sources, and each source gets its own random
                // pitch in the generation's range.
                AudioSource[] audios = baby.GetComponentsInChildren<AudioSource>(true);
                foreach (var a in audios)
                {
                    if (a != null)
                    {
                        a.pitch = UnityEngine.Random.Range(nextPitchMin, nextPitchMax);
                    }
                }

                baby.SetActive(true);
            }
        }

        /// <summary>
        /// Spawns one generation-1 child 1.5 units ahead along shootDir, facing it, with
        /// splitsRemaining 0 and hasSplit true so TrySplit never acts on it, and hands it to a
        /// launcher; returns null when no prefab is found.
        /// </summary>
        public static GameObject SpawnSingleMiniMaurice(Vector3 origin, Vector3 shootDir, float speed = 55f)
        {
            GameObject maliciousFacePrefab = null;
            if (MonoSingleton<DefaultReferenceManager>.Instance != null)
            {
                maliciousFacePrefab = MonoSingleton<DefaultReferenceManager>.Instance.maliciousFace;
            }
            if (maliciousFacePrefab == null)
            {
                maliciousFacePrefab = CachedMauricePrefab;
            }

            if (maliciousFacePrefab == null)
            {
                Plugin.Log.LogError("[MauriceTracker] Malicious Face prefab could not be resolved from DefaultReferenceManager or cache!");
                return null;
            }

            Vector3 spawnOrigin = origin + shootDir * 1.5f;
            GameObject baby = UnityEngine.Object.Instantiate(maliciousFacePrefab, spawnOrigin, Quaternion.LookRotation(shootDir));
            ModEnemyTracker.RegisterEnemy(baby);

            GoreZone gz = GoreZone.ResolveGoreZone(MonoSingleton<NewMovement>.Instance?.transform);
            if (gz != null) baby.transform.SetParent(gz.transform, true);

            float nextScale = 0.5f;
            float nextHealth = 7.5f;
            float nextDamageModifier = 0.5f;

            baby.transform.localScale = Vector3.one * nextScale;

            MauriceTracker babyTracker = baby.GetComponent<MauriceTracker>() ?? baby.AddComponent<MauriceTracker>();
            babyTracker.generation = 1;
            babyTracker.splitsRemaining = 0;
            babyTracker.isRadiant = false;
            babyTracker.hasSplit = true;
            babyTracker.spawnTime = Time.time;
            babyTracker.firstDamageTime = -1f;

            EnemyIdentifier babyEid = baby.GetComponentInChildren<EnemyIdentifier>();
            if (babyEid != null)
            {
                babyEid.dead = false;
                babyEid.health = nextHealth;
                babyEid.totalDamageModifier = nextDamageModifier;
            }

            MaliciousFace babyFace = baby.GetComponentInChildren<MaliciousFace>();
            if (babyFace != null)
            {
                try
                {
                    Traverse.Create(babyFace).Field<float>("maxHealth").Value = nextHealth;
                }
                catch { }

                if (babyFace.spider != null)
                {
                    babyFace.spider.health = nextHealth;
                    babyFace.spider.originalHealth = nextHealth;
                }
            }

            SpiderBody babyBody = baby.GetComponentInChildren<SpiderBody>();
            if (babyBody != null)
            {
                babyBody.health = nextHealth;
            }

            AudioSource[] audios = baby.GetComponentsInChildren<AudioSource>(true);
            foreach (var a in audios)
            {
                if (a != null)
                {
                    a.pitch = UnityEngine.Random.Range(1.4f, 1.6f);
                }
            }

            baby.SetActive(true);

            MauriceBabyLauncher launcher = baby.AddComponent<MauriceBabyLauncher>();
            launcher.Launch(shootDir, speed);

            return baby;
        }
    }

    /// <summary>
    /// Moves its object by setting the transform directly for duration seconds, then removes itself
    /// while the object stays.
    /// </summary>
    public class MauriceBabyLauncher : MonoBehaviour
    {
        public Vector3 velocity;
        public float duration = 1.0f;
        private bool hasHitPlayer = false;

        public void Launch(Vector3 dir, float speed)
        {
            velocity = dir * speed;
        }

        private void Update()
        {
            if (duration > 0f)
            {
                duration -= Time.deltaTime;
                transform.position += velocity * Time.deltaTime;

                // Lerp toward zero each frame: at 60 fps the factor is about 0.042, so after the
                // full second roughly 8% of the start speed remains, about 4 of the default 55.
                velocity = Vector3.Lerp(velocity, Vector3.zero, Time.deltaTime * 2.5f);

                // The hit is tested within 2 units of a point 1 unit above the player's origin,
                // and lands at most once per launch.
                if (!hasHitPlayer && MonoSingleton<NewMovement>.Instance != null && !MonoSingleton<NewMovement>.Instance.dead)
                {
                    if (Vector3.Distance(transform.position, MonoSingleton<NewMovement>.Instance.transform.position + Vector3.up) < 2.0f)
                    {
                        hasHitPlayer = true;
                        MonoSingleton<NewMovement>.Instance.GetHurt(15, true, 1f, false, false, 0.35f, false);
                        MonoSingleton<CameraController>.Instance?.CameraShake(0.4f);
                    }
                }
            }
            else
            {
                // Destroy(this) removes only this component, leaving the child enemy in play.
                Destroy(this);
            }
        }
    }
}
