/*
 * Harmony patches change how several enemy types attack. Soldiers add a ring of nine projectiles
 * to each throw or shot, and a Schism swaps one shot per volley for a weaker beam. A dying
 * Streetcleaner leaves a burning ring, and a Stray turns its single throw into a timed burst with
 * a faster swing. Most features read a PluginConfig toggle inside the patch, and each picks its
 * enemy through the EnemyIdentifier on or above the ZombieProjectiles component. Per-enemy state
 * lives on components added at first use, while SoldierWhiplashTracker keeps a static map, and the
 * Schism beam and explosion patches share the IsSchismFiringBeam flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace UltraSlop
{
    /// <summary>
    /// Builds the soldier's nine-projectile ring from the projectile the original attack method has
    /// just created, so it must run after that method, as both postfixes below do.
    /// </summary>
    public static class SoldierNineSpreadHelper
    {
        /// <summary>
        /// Finds the projectile just made, switches off its own spread, and spawns nine copies of
        /// zp.projectile around it that take the source's target data. It returns without doing
        /// anything when the toggle is off, when the reflected field or current projectile is
        /// missing, or when the enemy is not a living Soldier.
        /// </summary>
        public static void SpawnSoldierNineSpread(ZombieProjectiles zp)
        {
            if (PluginConfig.SoldierNineSpread == null || !PluginConfig.SoldierNineSpread.value)
                return;

            // Without the reflected field there is no way to reach the projectile the original
            // method just created, so the ring is skipped.
            if (zp == null || EnemyBuffsHelper.CurrentProjectileField == null)
                return;

            GameObject current = EnemyBuffsHelper.CurrentProjectileField.GetValue(zp) as GameObject;
            if (current == null)
                return;

            // The component is checked first and then the parents, which covers attack scripts
            // placed on a child of the enemy root.
            EnemyIdentifier eid =
                zp.GetComponent<EnemyIdentifier>() ??
                zp.GetComponentInParent<EnemyIdentifier>();

            if (eid == null || eid.dead || eid.enemyType != EnemyType.Soldier)
                return;

            // Planned source projektil-burkolatát lekapcsoljuk.
            ProjectileSpread ps = current.GetComponentInChildren<ProjectileSpread>();
            // Without this, the source's own spread would stack with the nine copies added below.
            if (ps != null)
            {
                ps.dontSpawn = true;
                ps.projectileAmount = 0;
            }

            // May be null; the copies then keep their prefab values, because the copying block
            // further down is skipped.
            Projectile sourceProj = current.GetComponentInChildren<Projectile>();

            // The frame is captured once from the source projectile, so all nine copies share one
            // origin and one set of axes.
            Transform ct = current.transform;
            Vector3 spawnPos = ct.position;
            Vector3 baseForward = ct.forward;
            Vector3 baseUp = ct.up;

            const int count = 9;
            const float tilt = 7.5f;

            for (int i = 0; i < count; i++)
            {
                // With count 9 the step is 40°, so the copies sit at 0°, 40°, 80° … 320° around
                // the forward axis.
                Quaternion rotAround = Quaternion.AngleAxis(i * (360f / count), baseForward);
                Quaternion tiltRot = Quaternion.AngleAxis(tilt, baseUp);
                // Yawing forward by the 7.5° tilt and then spinning that about forward puts every
                // final direction on a cone 7.5° away from the source's aim.
                Quaternion dir = rotAround * tiltRot;

                Vector3 finalDir = dir * baseForward;
                // Rotating up about up changes nothing, so dir * baseUp is just up turned i*40°
                // around forward: the copies start on a 0.4-unit circle at right angles to the
                // shot.
                Vector3 finalPos = spawnPos + (dir * baseUp) * 0.4f;

                // Copies come from the prefab, not from the live source, so any values changed on
                // the source after its spawn are not carried over.
                GameObject proj = UnityEngine.Object.Instantiate(zp.projectile, finalPos, Quaternion.LookRotation(finalDir));

                // Each copy has its spread silenced too; otherwise every copy could fan out again
                // and multiply the ring.
                ProjectileSpread spawnedPs = proj.GetComponentInChildren<ProjectileSpread>();
                if (spawnedPs != null)
                {
                    spawnedPs.dontSpawn = true;
                    spawnedPs.projectileAmount = 0;
                }

                Projectile projectile = proj.GetComponentInChildren<Projectile>();
                // Target data is copied only when both the copy and the source have a Projectile.
                if (projectile != null && sourceProj != null)
                {
                    projectile.safeEnemyType = EnemyType.Soldier;
                    projectile.target = sourceProj.target;
                    projectile.targetHandle = sourceProj.targetHandle;
                    projectile.isTargetPlayer = sourceProj.isTargetPlayer;
                    // A source speed or damage of 0 or below falls back to 25 and 15.
                    projectile.speed = sourceProj.speed > 0 ? sourceProj.speed : 25f;
                    projectile.damage = sourceProj.damage > 0 ? sourceProj.damage : 15f;
                }
            }
        }
    }

    /// <summary>
    /// Postfix, so the original projectile already exists when the helper reads it; the helper does
    /// its own Soldier check, so other enemies pass through unchanged.
    /// </summary>
    [HarmonyPatch(typeof(ZombieProjectiles), nameof(ZombieProjectiles.ThrowProjectile))]
    public static class SoldierThrowProjectilePatch
    {
        [HarmonyPostfix]
        public static void Postfix(ZombieProjectiles __instance)
        {
            SoldierNineSpreadHelper.SpawnSoldierNineSpread(__instance);
        }
    }

    /// <summary>
    /// Same hook on the shooting path; ShootProjectile also has SchismMauriceBeamPatch's prefix,
    /// but the helper's type check keeps the two features apart.
    /// </summary>
    [HarmonyPatch(typeof(ZombieProjectiles), nameof(ZombieProjectiles.ShootProjectile))]
    public static class SoldierShootProjectilePatch
    {
        [HarmonyPostfix]
        public static void Postfix(ZombieProjectiles __instance)
        {
            SoldierNineSpreadHelper.SpawnSoldierNineSpread(__instance);
        }
    }

    /// <summary>
    /// Per-enemy volley counter: currentShot counts ShootProjectile calls, and targetBeamShot picks
    /// which one becomes the beam.
    /// </summary>
    public class SchismBeamTracker : MonoBehaviour
    {
        public int targetBeamShot = 2;
        public int currentShot = 0;

        public void PrepareNewVolley()
        {
            currentShot = 0;
            // Integer Random.Range excludes the upper bound, so the beam shot is 1, 2 or 3.
            targetBeamShot = UnityEngine.Random.Range(1, 4);
        }
    }

    /// <summary>
    /// Not gated by the toggle: every living Schism's swing starts a fresh volley, and the tracker
    /// is added on first use.
    /// </summary>
    [HarmonyPatch(typeof(ZombieProjectiles), nameof(ZombieProjectiles.Swing))]
    public static class SchismSwingPatch
    {
        [HarmonyPostfix]
        public static void Postfix(ZombieProjectiles __instance)
        {
            if (__instance == null) return;

            EnemyIdentifier eid =
                __instance.GetComponent<EnemyIdentifier>() ??
                __instance.GetComponentInParent<EnemyIdentifier>();

            if (eid == null || eid.dead || eid.enemyType != EnemyType.Schism)
                return;

            SchismBeamTracker tracker = __instance.GetComponent<SchismBeamTracker>();
            if (tracker == null)
            {
                tracker = __instance.gameObject.AddComponent<SchismBeamTracker>();
            }
            tracker.PrepareNewVolley();
        }
    }

    [HarmonyPatch(typeof(ZombieProjectiles), nameof(ZombieProjectiles.ShootProjectile))]
    public static class SchismMauriceBeamPatch
    {
        /// <summary>
        /// Counts each shot. On the chosen shot it fires the beam and returns false so the original
        /// ShootProjectile is skipped; every other case returns true and the normal projectile
        /// fires.
        /// </summary>
        [HarmonyPrefix]
        public static bool Prefix(ZombieProjectiles __instance)
        {
            if (PluginConfig.SchismMauriceBeam == null || !PluginConfig.SchismMauriceBeam.value)
                return true;

            if (__instance == null) return true;

            EnemyIdentifier eid =
                __instance.GetComponent<EnemyIdentifier>() ??
                __instance.GetComponentInParent<EnemyIdentifier>();

            if (eid == null || eid.dead || eid.enemyType != EnemyType.Schism)
                return true;

            SchismBeamTracker tracker = __instance.GetComponent<SchismBeamTracker>();
            // Reached when no Swing has run yet; PrepareNewVolley then replaces the default target
            // of 2 with a random one.
            if (tracker == null)
            {
                tracker = __instance.gameObject.AddComponent<SchismBeamTracker>();
                tracker.PrepareNewVolley();
            }

            // Example with target 2: the first call makes the count 1 and shoots normally, and the
            // second makes it 2 and fires the beam.
            tracker.currentShot++;

            if (tracker.currentShot == tracker.targetBeamShot)
            {
                GameObject beam = EnemyBuffsHelper.GetMauriceBeam();
                // With no beam prefab the shot falls through to a normal projectile while counting
                // goes on.
                if (beam != null)
                {
                    // Az eredetit ne parry-ozhasd el
                    GameObject currentDec = Traverse.Create(__instance).Field<GameObject>("currentDecProjectile").Value;
                    // The weak point is put back to origWP only when a pending dec projectile
                    // existed, so the enemy does not keep a weak point tied to the removed object.
                    if (currentDec != null)
                    {
                        UnityEngine.Object.Destroy(currentDec);
                        GameObject origWP = Traverse.Create(__instance).Field<GameObject>("origWP").Value;
                        eid.weakPoint = origWP;
                    }

                    // Spawn point fallback order: shootPos, then the dec projectile spawner, then
                    // the enemy's own transform.
                    Transform spawn =
                        __instance.shootPos != null ? __instance.shootPos :
                        __instance.decProjectileSpawner != null ? __instance.decProjectileSpawner.transform :
                        __instance.transform;

                    Vector3 pos = spawn.position;
                    Vector3 targetPos = EnemyBuffsHelper.GetTargetPosition(eid, spawn);
                    Vector3 dir = (targetPos - pos).normalized;

                    // Read by SchismRevolverBeamStartPatch and SchismExplosionRemoveChunksPatch;
                    // it is true only for the length of the instantiation below.
                    SchismMauriceBeamHelper.IsSchismFiringBeam = true;

                    // finally clears the flag even if Instantiate throws, so later beams and
                    // explosions from other sources are not altered.
                    try
                    {
                        GameObject spawned = UnityEngine.Object.Instantiate(beam, pos, Quaternion.LookRotation(dir));
                        // The beam's Start runs later, after the flag is cleared, so it is set up here.
                        foreach (RevolverBeam spawnedBeam in spawned.GetComponentsInChildren<RevolverBeam>(true)) SchismRevolverBeamStartPatch.Prefix(spawnedBeam);
                    }
                    finally
                    {
                        SchismMauriceBeamHelper.IsSchismFiringBeam = false;
                    }

                    // The enemy's first AudioSource is replayed at a pitch of 0.95–1.15 as the
                    // beam sound; nothing plays if none is found.
                    AudioSource src = __instance.GetComponent<AudioSource>() ?? __instance.GetComponentInChildren<AudioSource>();
                    if (src != null)
                    {
                        src.pitch = UnityEngine.Random.Range(0.95f, 1.15f);
                        src.Play();
                    }

                    // The early return skips the reset check below, so the volley keeps counting
                    // after the beam.
                    return false;
                }
            }

            // Example with target 3: shots 1 and 2 are normal, 3 is the beam, 4 is normal, and 5
            // fires normally and then starts a new volley at 0.
            if (tracker.currentShot >= 5)
            {
                tracker.PrepareNewVolley();
            }

            return true;
        }
    }

    /// <summary>
    /// Also called by hand from SchismMauriceBeamPatch, because the flag is already false when
    /// Unity runs the beam's real Start.
    /// </summary>
    [HarmonyPatch(typeof(RevolverBeam), "Start")]
    public static class SchismRevolverBeamStartPatch
    {
        [HarmonyPrefix]
        public static void Prefix(RevolverBeam __instance)
        {
            if (__instance == null) return;

            // Beams spawned while the flag is off, including these beams when their own Start runs
            // later, are left unchanged.
            if (SchismMauriceBeamHelper.IsSchismFiringBeam)
            {
                // Enyhébb maurice beam, ami a Schismet nem sebzi
                __instance.damage = 2.5f;
                __instance.ignoreEnemyType = EnemyType.Schism;
                // The explosion patch looks for this string once the flag has been cleared.
                __instance.hitterOverride = "schism_beam";

                // The hit particle is swapped only when the reference manager and its explosion
                // exist; otherwise the prefab's hit particle stays.
                if (MonoSingleton<DefaultReferenceManager>.Instance != null &&
                    MonoSingleton<DefaultReferenceManager>.Instance.explosion != null)
                {
                    __instance.hitParticle = MonoSingleton<DefaultReferenceManager>.Instance.explosion;
                }
            }
        }
    }

    [HarmonyPatch(typeof(Explosion), "Start")]
    public static class SchismExplosionRemoveChunksPatch
    {
        [HarmonyPrefix]
        public static void Prefix(Explosion __instance)
        {
            if (__instance == null) return;

            // Matches explosions made while the flag is set, or those whose hitterWeapon equals
            // the string the beam patch puts in hitterOverride.
            if (SchismMauriceBeamHelper.IsSchismFiringBeam || __instance.hitterWeapon == "schism_beam")
            {
                __instance.damage = 15;
                __instance.playerDamageOverride = 20;

                // Enemies take 35% of the damage; the player's damage is fixed at 20 through the
                // override.
                __instance.enemyDamageMultiplier = 0.35f;

                // Dupla chunk eltüntetése
                __instance.explosionChunk = null;

                __instance.maxSize = 3.5f;

                // Every child particle system is scaled down; for example, a start size of 2
                // becomes 0.7.
                ParticleSystem[] systems = __instance.GetComponentsInChildren<ParticleSystem>();
                if (systems != null)
                {
                    foreach (ParticleSystem ps in systems)
                    {
                        if (ps == null) continue;
                        var main = ps.main;
                        main.startSizeMultiplier *= 0.35f;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Set once a Streetcleaner has spawned its ring, because two death hooks call the same helper.
    /// </summary>
    public class StreetcleanerDeathTracker : MonoBehaviour
    {
        public bool ringSpawned;
    }

    /// <summary>
    /// Sits on the ring root. It deals damage every 0.35 s, stops fire emission in the last second,
    /// destroys its object when the duration ends, and hands its fires back to the pool when
    /// destroyed.
    /// </summary>
    public class StreetcleanerFireRingDamage : MonoBehaviour
    {
        public Vector3 center;
        public float radius = 4.5f;
        public float duration = 5.5f;

        private float elapsed;
        private float tickTimer;
        /// <summary>
        /// Holds only the pooled fires that were actually obtained; they are handed back in
        /// OnDestroy.
        /// </summary>
        private List<GameObject> spawnedFires = new List<GameObject>();

        public void RegisterFireObject(GameObject fo)
        {
            if (fo == null) return;
            spawnedFires.Add(fo);
        }

        private void Update()
        {
            elapsed += Time.deltaTime;
            // tickTimer starts at 0, so the first Update deals damage at once.
            tickTimer -= Time.deltaTime;

            if (tickTimer <= 0f)
            {
                tickTimer = 0.35f;
                DoDamageTick();
            }

            // With a duration of 5.5 s, emission stops from 4.5 s, so particles already in the air
            // can die out before teardown; the loop runs every frame from then on.
            if (elapsed >= duration - 1f)
            {
                foreach (GameObject fo in spawnedFires)
                {
                    if (fo == null) continue;
                    ParticleSystem ps = fo.GetComponentInChildren<ParticleSystem>();
                    if (ps != null && ps.isPlaying)
                    {
                        var emission = ps.emission;
                        emission.enabled = false;
                    }
                }
            }

            if (elapsed >= duration)
            {
                UnityEngine.Object.Destroy(gameObject);
            }
        }

        private void OnDestroy()
        {
            foreach (GameObject fo in spawnedFires)
            {
                if (fo == null) continue;

                // Fires go back to the pool when it exists; otherwise they are destroyed outright.
                if (MonoSingleton<FireObjectPool>.Instance != null)
                {
                    MonoSingleton<FireObjectPool>.Instance.ReturnFire(fo, false);
                }
                else
                {
                    UnityEngine.Object.Destroy(fo);
                }
            }
        }

        /// <summary>
        /// Hits the player inside a cylinder and enemies and burnable objects inside a sphere, all
        /// around the stored center.
        /// </summary>
        private void DoDamageTick()
        {
            NewMovement pm = MonoSingleton<NewMovement>.Instance;
            if (pm != null && !pm.dead)
            {
                Vector3 d = pm.transform.position - center;
                // Only the horizontal distance is measured; with a radius of 4.2, the player is
                // hit within 5.0 across and 3 up or down.
                float hd = Mathf.Sqrt(d.x * d.x + d.z * d.z);
                float vd = Mathf.Abs(d.y);

                if (hd <= radius + 0.8f && vd <= 3f)
                {
                    // 15 per tick; at 0.35 s spacing over 5.5 s that is about 16 ticks if the
                    // player stays inside.
                    pm.GetHurt(15, false, 0.35f, false, false, 0.35f, false);

                    Flammable playerFlam =
                        pm.GetComponent<Flammable>() ??
                        pm.GetComponentInChildren<Flammable>();

                    if (playerFlam != null)
                    {
                        playerFlam.Burn(8f, false);
                    }
                }
            }

            // The sphere radius is 0.5 wider than the ring, so with 4.2 it reaches 4.7.
            Collider[] hits = Physics.OverlapSphere(center, radius + 0.5f);
            if (hits != null)
            {
                foreach (Collider col in hits)
                {
                    if (col == null) continue;

                    EnemyIdentifierIdentifier eii;
                    if (col.TryGetComponent<EnemyIdentifierIdentifier>(out eii))
                    {
                        if (eii.eid != null && !eii.eid.dead)
                        {
                            // Streetcleaners are excluded, so the fire never damages another
                            // Streetcleaner.
                            if (eii.eid.enemyType != EnemyType.Streetcleaner)
                            {
                                // hitter is set before DeliverDamage so the damage counts as fire.
                                eii.eid.hitter = "fire";
                                eii.eid.DeliverDamage(col.gameObject, Vector3.up, col.transform.position, 10f, false, 0f, null, false, false);
                            }  
                        }
                    }

                    Flammable flam;
                    if (col.TryGetComponent<Flammable>(out flam))
                    {
                        flam.Burn(8f, false);
                    }
                }
            }
        }
    }

    public static class StreetcleanerDeathFireRingHelper
    {
        /// <summary>
        /// Builds a root at the Streetcleaner's position with the damage ticker, an orange point
        /// light, a looping copy of its audio, four pooled fires on a ring, and an immediate
        /// ignition pass. It returns at once when the toggle is off, sc is null, or a ring was
        /// already made.
        /// </summary>
        public static void TrySpawnDeathRing(Streetcleaner sc)
        {
            if (PluginConfig.StreetcleanerDeathFireRing == null || !PluginConfig.StreetcleanerDeathFireRing.value)
                return;

            if (sc == null) return;

            StreetcleanerDeathTracker tracker = sc.GetComponent<StreetcleanerDeathTracker>();
            if (tracker == null)
            {
                tracker = sc.gameObject.AddComponent<StreetcleanerDeathTracker>();
            }

            // Ne legyen duplán
            if (tracker.ringSpawned) return;
            // Set before any building, so whichever of OnGoLimp and CanisterExplosion runs second
            // returns early.
            tracker.ringSpawned = true;

            Vector3 center = sc.transform.position;
            // Passed to the ticker, which replaces its own default of 4.5.
            float ringRadius = 4.2f;
            int fireCount = 4;

            GameObject root = new GameObject("StreetcleanerDeathFireRingRoot");
            root.transform.position = center;

            StreetcleanerFireRingDamage ticker = root.AddComponent<StreetcleanerFireRingDamage>();
            ticker.center = center;
            ticker.radius = ringRadius;
            ticker.duration = 5.5f;

            // Fényforrás
            Light light = root.AddComponent<UnityEngine.Light>();
            light.type = UnityEngine.LightType.Point;
            light.color = new Color(1f, 0.45f, 0.1f);
            light.range = 8f;
            light.intensity = 2f;
            light.shadows = UnityEngine.LightShadows.None;

            AudioSource streetSound = sc.GetComponentInChildren<AudioSource>();
            if (streetSound != null && streetSound.clip != null)
            {
                // The loop lives on the root, so the sound stops when the ticker destroys the
                // root.
                AudioSource loop = root.AddComponent<AudioSource>();
                loop.clip = streetSound.clip;
                loop.loop = true;
                loop.spatialBlend = 1f;
                loop.minDistance = 4f;
                loop.maxDistance = 25f;
                loop.volume = 0.6f;
                loop.Play();
            }

            for (int i = 0; i < fireCount; i++)
            {
                // Four fires at 0°, 90°, 180° and 270° give offsets of (4.2,0,0), (0,0,4.2),
                // (-4.2,0,0) and (0,0,-4.2).
                float angle = i * (360f / fireCount) * Mathf.Deg2Rad;

                Vector3 offset = new Vector3(
                    Mathf.Cos(angle),
                    0f,
                    Mathf.Sin(angle)
                ) * ringRadius;

                Vector3 finalPos = center + offset;

                RaycastHit hit;
                // Casts down 6 units from 2 above onto the Environment layer, so ground from 2
                // above to 4 below the ring height is found; on a miss, the flat position is kept.
                if (Physics.Raycast(
                    finalPos + Vector3.up * 2f,
                    Vector3.down,
                    out hit,
                    6f,
                    LayerMaskDefaults.Get(LMD.Environment),
                    QueryTriggerInteraction.Ignore))
                {
                    finalPos = hit.point + Vector3.up * 0.05f;
                }

                GameObject fireObj = null;

                // Without a pool no fire visual appears, though the ticker still deals damage.
                if (MonoSingleton<FireObjectPool>.Instance != null)
                {
                    fireObj = MonoSingleton<FireObjectPool>.Instance.GetFire(false);
                }

                if (fireObj != null)
                {
                    fireObj.transform.position = finalPos;
                    fireObj.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);
                    // worldPositionStays keeps the placed position; the scale of 3 is set after
                    // parenting, so it is local to the root.
                    fireObj.transform.SetParent(root.transform, true);
                    fireObj.transform.localScale = Vector3.one * 3f;
                    fireObj.SetActive(true);

                    ParticleSystem ps = fireObj.GetComponentInChildren<ParticleSystem>();
                    if (ps != null)
                    {
                        // Collision, lights and sub-emitters are switched off on the pooled fire's
                        // particles; only emission remains.
                        var col = ps.collision;
                        col.enabled = false;

                        var lights = ps.lights;
                        lights.enabled = false;

                        var subs = ps.subEmitters;
                        subs.enabled = false;

                        ps.Play();
                    }

                    // Only fires actually obtained are registered, so OnDestroy returns exactly
                    // these.
                    ticker.RegisterFireObject(fireObj);
                }
            }

            // Egyből meggyujt
            Collider[] hits = Physics.OverlapSphere(center, ringRadius + 1f);
            if (hits != null)
            {
                foreach (Collider col in hits)
                {
                    if (col == null) continue;

                    Flammable flam;
                    if (col.TryGetComponent<Flammable>(out flam))
                    {
                        flam.Burn(8f, false);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Both death hooks feed the same helper; StreetcleanerDeathTracker makes sure only the first
    /// produces a ring.
    /// </summary>
    [HarmonyPatch(typeof(Streetcleaner), "OnGoLimp")]
    public static class StreetcleanerOnGoLimpPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Streetcleaner __instance)
        {
            StreetcleanerDeathFireRingHelper.TrySpawnDeathRing(__instance);
        }
    }

    [HarmonyPatch(typeof(Streetcleaner), "CanisterExplosion")]
    public static class StreetcleanerCanisterExplosionPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Streetcleaner __instance)
        {
            StreetcleanerDeathFireRingHelper.TrySpawnDeathRing(__instance);
        }
    }

    /// <summary>
    /// Static map from soldier to the last Time.time it was seen held by the hook; entries leave
    /// only through an expired lookup or Consume.
    /// </summary>
    public static class SoldierWhiplashTracker
    {
        public const float WindowDuration = 6f;

        private static readonly Dictionary<EnemyIdentifier, float> _whiplashedSoldiers = new Dictionary<EnemyIdentifier, float>();

        public static void RegisterWhiplash(EnemyIdentifier soldier)
        {
            if (soldier == null) return;
            // Overwritten on each call, so the time refreshes every physics step while the soldier
            // is held.
            _whiplashedSoldiers[soldier] = Time.time;
        }

        public static bool WasRecentlyWhiplashed(EnemyIdentifier soldier)
        {
            if (soldier == null) return false;
            float t;
            if (_whiplashedSoldiers.TryGetValue(soldier, out t))
            {
                // Example: registered at 10.0, a check at 15.9 returns true, while one at 16.1
                // returns false and removes the entry.
                if (Time.time - t <= WindowDuration)
                    return true;

                _whiplashedSoldiers.Remove(soldier);
            }
            return false;
        }

        public static void Consume(EnemyIdentifier soldier)
        {
            if (soldier != null)
                _whiplashedSoldiers.Remove(soldier);
        }
    }

    /// <summary>Marks a soldier while the whiplash holds it, for PunchSuccessSoldierPatch.</summary>
    [HarmonyPatch(typeof(HookArm), "FixedUpdate")]
    public static class SoldierWhiplashCatchPatch
    {
        /// <summary>
        /// Reads HookArm's private caughtEid field through a cached reference.
        /// </summary>
        private static readonly AccessTools.FieldRef<HookArm, EnemyIdentifier> CaughtEidRef =
            AccessTools.FieldRefAccess<HookArm, EnemyIdentifier>("caughtEid");

        [HarmonyPostfix]
        public static void Postfix(HookArm __instance)
        {
            // Only the Caught and Pulling states count; any other hook state leaves the tracker
            // untouched.
            if (__instance == null || (__instance.state != HookState.Caught && __instance.state != HookState.Pulling)) return;
            EnemyIdentifier eid = CaughtEidRef(__instance);
            if (eid != null && eid.enemyType == EnemyType.Soldier) SoldierWhiplashTracker.RegisterWhiplash(eid);
        }
    }

    /// <summary>
    /// The fields are looked up once by name; callers check them for null before use.
    /// </summary>
    public static class StrayFastAttackHelper
    {
        public static readonly FieldInfo CoolDownField = AccessTools.Field(typeof(ZombieProjectiles), "coolDown");
        public static readonly FieldInfo TargetHandleField = AccessTools.Field(typeof(ZombieProjectiles), "targetHandle");

        public static void SetAttackAnimSpeed(ZombieProjectiles zp, float speed)
        {
            if (zp == null) return;

            // Animator.speed scales the whole animator, so every state plays faster until the
            // speed is set back to 1.
            Animator anim = zp.GetComponent<Animator>() ?? zp.GetComponentInChildren<Animator>();
            if (anim != null)
            {
                anim.speed = speed;
            }
        }
    }

    /// <summary>
    /// Added to a Stray on its first throw; it fires the rest of a burst from a coroutine after the
    /// original throw.
    /// </summary>
    public class StrayBurstShooter : MonoBehaviour
    {
        private ZombieProjectiles zp;
        private EnemyIdentifier eid;
        private Coroutine burstCoroutine;

        private void Awake()
        {
            zp = GetComponent<ZombieProjectiles>();
            eid = GetComponent<EnemyIdentifier>() ?? GetComponentInParent<EnemyIdentifier>();
        }

        /// <summary>
        /// Any running burst is stopped first, so one enemy never runs two bursts at once.
        /// </summary>
        public void StartBurst(int totalShots, float interval)
        {
            if (burstCoroutine != null)
            {
                StopCoroutine(burstCoroutine);
            }
            burstCoroutine = StartCoroutine(FireBurst(totalShots, interval));
        }

        public void StopBurst()
        {
            if (burstCoroutine != null)
            {
                StopCoroutine(burstCoroutine);
                burstCoroutine = null;
            }
        }

        /// <summary>
        /// Clears the coroutine handle when the component is disabled, so StartBurst and StopBurst
        /// never act on a stale handle.
        /// </summary>
        private void OnDisable()
        {
            StopBurst();
        }

        /// <summary>
        /// With the defaults of 4 shots and 0.14 s, three extra shots fire at about 0.14, 0.28 and
        /// 0.42 s after the throw.
        /// </summary>
        private IEnumerator FireBurst(int totalShots, float interval)
        {
            // Az eredeti már lőtt egyet - a maradékot lőjük el
            for (int i = 1; i < totalShots; i++)
            {
                yield return new WaitForSeconds(interval);

                // The burst ends early if the attack component is disabled or the enemy is missing
                // or dead.
                if (zp == null || !zp.enabled || eid == null || eid.dead)
                {
                    burstCoroutine = null;
                    yield break;
                }

                // A missing prefab skips that shot but keeps the timing of the rest.
                if (zp.projectile == null) continue;

                // Without shootPos, the shot leaves 0.8 ahead of the enemy and 1.2 up.
                Vector3 shootPoint = (zp.shootPos != null) ? zp.shootPos.position : transform.position + (transform.forward * 0.8f) + (Vector3.up * 1.2f);
                Vector3 targetPos = EnemyBuffsHelper.GetTargetPosition(eid, transform);
                Vector3 dir = (targetPos - shootPoint).normalized;
                // Normalizing a zero-length difference yields zero, and this guards LookRotation
                // below against it.
                if (dir == Vector3.zero) dir = transform.forward;

                // Kicsit szétszórjuk a gépágyú jelleg miatt
                dir = (dir + UnityEngine.Random.insideUnitSphere * 0.035f).normalized;

                GameObject proj = UnityEngine.Object.Instantiate(zp.projectile, shootPoint, Quaternion.LookRotation(dir));

                ProjectileSpread ps = proj.GetComponentInChildren<ProjectileSpread>();
                if (ps != null)
                {
                    ps.dontSpawn = true;
                    ps.projectileAmount = 0;
                }

                Projectile projectile = proj.GetComponentInChildren<Projectile>();
                if (projectile != null)
                {
                    projectile.safeEnemyType = EnemyType.Stray;

                    if (StrayFastAttackHelper.TargetHandleField != null)
                    {
                        // The as-cast gives null if the private field holds something else,
                        // leaving the projectile without a handle.
                        projectile.targetHandle = StrayFastAttackHelper.TargetHandleField.GetValue(zp) as ULTRAKILL.Enemy.TargetHandle;
                    }

                    // Forced on for every burst shot, whatever the Stray is aiming at.
                    projectile.isTargetPlayer = true;

                    // Maradjon Mauriceszerű
                    projectile.speed = 25f;
                    // Damage scales with the enemy's modifier: 1.5 gives 22.5, and 0 or below
                    // falls back to 1, giving 15.
                    projectile.damage = 15f * (eid.totalDamageModifier > 0f ? eid.totalDamageModifier : 1f);
                }
            }

            burstCoroutine = null;
        }
    }

    // Stray projektil echt Maurice paraméterekkel
    [HarmonyPatch(typeof(ZombieProjectiles), nameof(ZombieProjectiles.ThrowProjectile))]
    public static class StrayThrowProjectilePatch
    {
        /// <summary>
        /// Sets the throw's speed to 25 for any living Stray, even with the toggle off; only the
        /// burst depends on StrayMauriceAttack.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(ZombieProjectiles __instance)
        {
            if (__instance == null) return;

            EnemyIdentifier eid =
                __instance.GetComponent<EnemyIdentifier>() ??
                __instance.GetComponentInParent<EnemyIdentifier>();

            if (eid == null || eid.dead || eid.enemyType != EnemyType.Stray)
                return;

            GameObject current = EnemyBuffsHelper.CurrentProjectileField != null ? EnemyBuffsHelper.CurrentProjectileField.GetValue(__instance) as GameObject : null;
            if (current != null)
            {
                Projectile proj = current.GetComponentInChildren<Projectile>();
                if (proj != null)
                {
                    proj.speed = 25f;
                }
            }

            if (PluginConfig.StrayMauriceAttack == null || !PluginConfig.StrayMauriceAttack.value)
                return;

            StrayBurstShooter shooter = __instance.GetComponent<StrayBurstShooter>();
            if (shooter == null)
            {
                shooter = __instance.gameObject.AddComponent<StrayBurstShooter>();
            }

            // Missing config entries fall back to 4 shots 0.14 s apart.
            int count = PluginConfig.StrayBurstCount != null ? PluginConfig.StrayBurstCount.value : 4;
            float interval = PluginConfig.StrayBurstInterval != null ? PluginConfig.StrayBurstInterval.value : 0.14f;

            shooter.StartBurst(count, interval);
        }
    }

    // Swing: felgyorsítjuk az animációt
    [HarmonyPatch(typeof(ZombieProjectiles), nameof(ZombieProjectiles.Swing))]
    public static class StraySwingPatch
    {
        /// <summary>
        /// A second Swing postfix beside SchismSwingPatch; this one speeds only a living Stray's
        /// animator, and SwingEnd, CancelAttack or OnGoLimp put it back.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(ZombieProjectiles __instance)
        {
            if (PluginConfig.StrayMauriceAttack == null || !PluginConfig.StrayMauriceAttack.value)
                return;

            if (__instance == null) return;

            EnemyIdentifier eid =
                __instance.GetComponent<EnemyIdentifier>() ??
                __instance.GetComponentInParent<EnemyIdentifier>();

            if (eid == null || eid.dead || eid.enemyType != EnemyType.Stray)
                return;

            StrayFastAttackHelper.SetAttackAnimSpeed(__instance, 1.25f);
        }
    }

    // SwingEnd: visszaállítjuk az animáció sebességét és csökkentjük a cooldownt
    [HarmonyPatch(typeof(ZombieProjectiles), nameof(ZombieProjectiles.SwingEnd))]
    public static class StraySwingEndPatch
    {
        [HarmonyPostfix]
        public static void Postfix(ZombieProjectiles __instance)
        {
            if (__instance == null) return;

            EnemyIdentifier eid =
                __instance.GetComponent<EnemyIdentifier>() ??
                __instance.GetComponentInParent<EnemyIdentifier>();

            // There is no dead check here, so a Stray's animator is reset even after death; the
            // reset also runs with the toggle off, so a fast speed is never left behind.
            if (eid == null || eid.enemyType != EnemyType.Stray)
                return;

            // Kivesszük a Swing speedet
            StrayFastAttackHelper.SetAttackAnimSpeed(__instance, 1f);

            if (PluginConfig.StrayMauriceAttack == null || !PluginConfig.StrayMauriceAttack.value)
                return;

            // A cooldown legfeljebb 1.2 mp legyen
            if (StrayFastAttackHelper.CoolDownField != null)
            {
                // The field is unboxed as a float; a cooldown of 2.0 becomes 1.2, while 0.8 stays
                // as it is.
                float cd = (float)StrayFastAttackHelper.CoolDownField.GetValue(__instance);
                StrayFastAttackHelper.CoolDownField.SetValue(__instance, Mathf.Min(cd, 1.2f));
            }
        }
    }

    // Megszakítjuk a sorozatot
    [HarmonyPatch(typeof(ZombieProjectiles), nameof(ZombieProjectiles.CancelAttack))]
    public static class StrayCancelAttackPatch
    {
        /// <summary>
        /// There is no enemy-type check: any enemy with this component has its burst stopped and
        /// its animator speed set to 1.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(ZombieProjectiles __instance)
        {
            if (__instance == null) return;

            StrayBurstShooter shooter = __instance.GetComponent<StrayBurstShooter>();
            if (shooter != null)
            {
                shooter.StopBurst();
            }

            StrayFastAttackHelper.SetAttackAnimSpeed(__instance, 1f);
        }
    }

    /// <summary>
    /// Same cleanup when the enemy goes limp, so a burst started before death stops firing.
    /// </summary>
    [HarmonyPatch(typeof(ZombieProjectiles), nameof(ZombieProjectiles.OnGoLimp))]
    public static class StrayOnGoLimpPatch
    {
        [HarmonyPostfix]
        public static void Postfix(ZombieProjectiles __instance)
        {
            if (__instance == null) return;

            StrayBurstShooter shooter = __instance.GetComponent<StrayBurstShooter>();
            if (shooter != null)
            {
                shooter.StopBurst();
            }

            StrayFastAttackHelper.SetAttackAnimSpeed(__instance, 1f);
        }
    }
}
