/*
 * Adds gameplay changes through Harmony postfixes and runtime-built MonoBehaviours. Strays swing
 * faster and recover from attacks sooner. Turrets sidestep a thrown whiplash hook. Oil puddles are
 * tracked for player-position checks. A thrown vodka bottle flies under gravity and bursts into a
 * field of glass shards that hurts enemies. The HookArm postfix lazily attaches a
 * TurretDodgeController to every turret; each controller joins the static ActiveTurrets list while
 * enabled, and the postfix calls Dodge on those in range. VodkaBottleProjectile.Spawn sets the
 * launch velocity, Update moves the bottle and sweeps for hits, and Explode hands off to
 * VodkaGlassShards.SpawnShards before destroying the bottle.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using HarmonyLib;
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using UnityEngine.InputSystem;
using PluginConfig.API;
using PluginConfig.API.Fields;
using PluginConfig.API.Decorators;

namespace UltraSlop
{
    /// <summary>
    /// Runs after every ZombieProjectiles.Update, but only acts on live Stray enemies and only
    /// while the StrayMauriceAttack setting exists and is on.
    /// </summary>
    [HarmonyPatch(typeof(ZombieProjectiles), "Update")]
    public static class StrayUpdatePatch
    {
        [HarmonyPostfix]
        public static void Postfix(ZombieProjectiles __instance)
        {
            if (PluginConfig.StrayMauriceAttack == null || !PluginConfig.StrayMauriceAttack.value) return;
            if (__instance == null) return;

            // The identifier may sit on the same object or on a parent, so both are tried.
            EnemyIdentifier eid = __instance.GetComponent<EnemyIdentifier>() ?? __instance.GetComponentInParent<EnemyIdentifier>();
            if (eid == null || eid.dead || eid.enemyType != EnemyType.Stray) return;

            Animator anim = __instance.GetComponent<Animator>() ?? __instance.GetComponentInChildren<Animator>();
            if (anim != null)
            {
                // While swinging, the animator is held at 1.25x; it is only written when
                // different, to avoid touching it every frame.
                if (__instance.swinging)
                {
                    if (anim.speed != 1.25f)
                        anim.speed = 1.25f;
                }
                else if (anim.speed > 1f)
                {
                    anim.speed = 1f;
                }
            }

            // The attack cooldown is read and written by reflection through the helper's field
            // handle; if that handle is null, only the animation change applies.
            if (StrayFastAttackHelper.CoolDownField != null)
            {
                float currentCooldown = (float)StrayFastAttackHelper.CoolDownField.GetValue(__instance);
                // Only cooldowns strictly between 0 and 50 are shortened, so zero and large
                // sentinel-like values pass through untouched.
                if (currentCooldown > 0f && currentCooldown < 50f)
                {
                    // A non-positive speed modifier is treated as 1 so the extra drain never stops
                    // or reverses.
                    float modifier = eid.totalSpeedModifier > 0f ? eid.totalSpeedModifier : 1f;
                    // The game already counts the cooldown down, so this adds 1.5x more on top.
                    // Example: deltaTime 0.016 and modifier 1 remove an extra 0.024 per frame, so
                    // the cooldown drains about 2.5x as fast overall. MoveTowards stops at 0 and
                    // never goes below it.
                    float timeToSubtract = Time.deltaTime * 1.5f * modifier;
                    float newCooldown = Mathf.MoveTowards(currentCooldown, 0f, timeToSubtract);
                    StrayFastAttackHelper.CoolDownField.SetValue(__instance, newCooldown);
                }
            }
        }
    }

    /// <summary>
    /// Finds and caches the Streetcleaner dodge sound prefab so turret dodges can reuse it.
    /// </summary>
    public static class TurretDodgeHelper
    {
        private static GameObject _cachedDodgeSound;

        public static GameObject GetDodgeSound()
        {
            // Once a sound is found it is returned from the cache; a failed lookup caches nothing,
            // so it is retried on the next call.
            if (_cachedDodgeSound != null) return _cachedDodgeSound;

            // First choice is the streetcleaner prefab held by DefaultReferenceManager.
            DefaultReferenceManager drm = MonoSingleton<DefaultReferenceManager>.Instance;
            if (drm != null && drm.streetcleaner != null)
            {
                Streetcleaner sc = drm.streetcleaner.GetComponent<Streetcleaner>();
                if (sc != null && sc.dodgeSound != null)
                {
                    _cachedDodgeSound = sc.dodgeSound;
                    return _cachedDodgeSound;
                }
            }

            // Fallback: FindObjectsOfTypeAll also returns inactive objects and loaded assets, so a
            // Streetcleaner can be found even when none is alive in the scene.
            Streetcleaner[] scs = Resources.FindObjectsOfTypeAll<Streetcleaner>();
            if (scs != null && scs.Length > 0)
            {
                foreach (Streetcleaner sc in scs)
                {
                    if (sc != null && sc.dodgeSound != null)
                    {
                        _cachedDodgeSound = sc.dodgeSound;
                        return _cachedDodgeSound;
                    }
                }
            }

            return null;
        }
    }

    /// <summary>Turrets near a flying whiplash hook get a dodge controller and sidestep it.</summary>
    [HarmonyPatch(typeof(HookArm), "Update")]
    public static class TurretWhiplashDodgePatch
    {
        /// <summary>
        /// Runs every frame while the hook is in the Throwing state and the TurretDodgeHook setting
        /// is on.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(HookArm __instance)
        {
            if (__instance == null || __instance.hook == null || __instance.state != HookState.Throwing) return;
            if (PluginConfig.TurretDodgeHook == null || !PluginConfig.TurretDodgeHook.value) return;
            // This scans the scene each frame and attaches a controller to any turret that lacks
            // one; the new controller registers itself through OnEnable.
            foreach (Turret turret in UnityEngine.Object.FindObjectsOfType<Turret>())
                if (turret.GetComponent<TurretDodgeController>() == null) turret.gameObject.AddComponent<TurretDodgeController>();
            // Travel direction runs from the arm to the hook head and is passed on to pick a
            // sidestep axis.
            Vector3 hookDir = (__instance.hook.position - __instance.transform.position).normalized;
            // Iterates a snapshot so that controllers added or removed from ActiveTurrets during
            // the loop cannot break enumeration. Only turrets within 8.5 units of the hook head
            // that pass CanDodge react.
            foreach (TurretDodgeController controller in TurretDodgeController.ActiveTurrets.ToArray())
                if (controller.CanDodge && Vector3.Distance(__instance.hook.position, controller.transform.position) < 8.5f) controller.Dodge(hookDir);
        }
    }

    /// <summary>
    /// Per-turret dodge state: keeps the cooldown, runs the sidestep coroutine, and undoes its
    /// temporary changes when disabled or destroyed.
    /// </summary>
    public class TurretDodgeController : MonoBehaviour
    {
        /// <summary>
        /// Shared registry of enabled controllers, maintained by OnEnable, OnDisable and OnDestroy
        /// and read by the hook patch.
        /// </summary>
        public static readonly List<TurretDodgeController> ActiveTurrets = new List<TurretDodgeController>();

        /// <summary>
        /// Seconds until the next dodge is allowed; it is set in Dodge and counted down in Update.
        /// </summary>
        private float dodgeCooldownLeft;

        public Turret turret { get; private set; }
        public EnemyIdentifier eid { get; private set; }
        public Rigidbody rb { get; private set; }
        public Animator anim { get; private set; }
        public NavMeshAgent nma { get; private set; }

        public bool IsDodging { get; private set; }

        /// <summary>
        /// A dodge needs no dodge in progress, an expired cooldown, a live turret with an
        /// identifier, and an active object.
        /// </summary>
        public bool CanDodge
        {
            get
            {
                return !IsDodging && dodgeCooldownLeft <= 0f &&
                       turret != null && eid != null && !eid.dead &&
                       gameObject.activeInHierarchy;
            }
        }

        /// <summary>
        /// Components are looked up once. The Rigidbody search widens from self to parent to
        /// children; any of these may stay null, and every later use checks for that.
        /// </summary>
        private void Awake()
        {
            turret = GetComponent<Turret>();
            eid = GetComponent<EnemyIdentifier>() ?? GetComponentInParent<EnemyIdentifier>();
            rb = GetComponent<Rigidbody>() ?? GetComponentInParent<Rigidbody>() ?? GetComponentInChildren<Rigidbody>();
            anim = GetComponentInChildren<Animator>();
            nma = GetComponent<NavMeshAgent>();
        }

        private void OnEnable()
        {
            // The Contains check prevents duplicate entries when the component is enabled again.
            if (!ActiveTurrets.Contains(this))
                ActiveTurrets.Add(this);
        }

        /// <summary>
        /// Removal and cleanup run on both disable and destroy so a turret that leaves mid-dodge
        /// does not stay hook-immune or keep a disabled agent.
        /// </summary>
        private void OnDisable()
        {
            ActiveTurrets.Remove(this);
            Cleanup();
        }

        private void OnDestroy()
        {
            ActiveTurrets.Remove(this);
            Cleanup();
        }

        /// <summary>
        /// Cooldown may go slightly negative; CanDodge only checks that it is &lt;= 0.
        /// </summary>
        private void Update()
        {
            if (dodgeCooldownLeft > 0f)
            {
                dodgeCooldownLeft -= Time.deltaTime;
            }
        }

        public void Dodge(Vector3 hookThrowDirection)
        {
            // CanDodge is checked again here because Dodge is public and may be called without the
            // caller's check.
            if (!CanDodge) return;

            // The cooldown starts now, not when the dodge ends, so the configured time includes
            // the dodge itself. Without the setting it defaults to 3 seconds.
            float cd = PluginConfig.TurretDodgeCooldown != null ? PluginConfig.TurretDodgeCooldown.value : 3.0f;
            dodgeCooldownLeft = cd;

            StartCoroutine(DodgeRoutine(hookThrowDirection));
        }

        private IEnumerator DodgeRoutine(Vector3 hookThrowDirection)
        {
            // IsDodging blocks new dodges for the whole routine, including the 0.35 second tail at
            // the end.
            IsDodging = true;
            
            if (eid != null)
            {
                // Makes the enemy ignore the hook for the duration, so the hook cannot catch the
                // turret mid-dodge.
                eid.hookIgnore = true;
            }

            if (turret != null)
            {
                // Any aim or lodge in progress is dropped so the turret is free to move.
                turret.inAction = false;
                if (turret.aiming)
                {
                    turret.CancelAim(true);
                }
                if (turret.lodged)
                {
                    turret.Unlodge();
                }
            }

            GameObject dodgeSoundObj = TurretDodgeHelper.GetDodgeSound();
            if (dodgeSoundObj != null)
            {
                Instantiate(dodgeSoundObj, transform.position, Quaternion.identity);
            }

            if (anim != null)
            {
                // The existing Kick trigger is reused as the dodge animation.
                anim.SetTrigger("Kick");
            }

            // Calculate sideways directions perpendicular to the hook projectile travel direction
            Vector3 rightDir = Vector3.Cross(Vector3.up, hookThrowDirection).normalized;
            Vector3 leftDir = -rightDir;

            // If neither named layer exists, GetMask returns 0 and a fixed two-layer mask is used
            // instead.
            int environmentMask = LayerMask.GetMask("Environment", "Outdoors");
            if (environmentMask == 0) environmentMask = (1 << 8) | (1 << 24);

            // Each side is probed with a 4.5 unit ray from half a unit up, to see whether a wall
            // would stop the sidestep.
            bool rightBlocked = Physics.Raycast(transform.position + Vector3.up * 0.5f, rightDir, 4.5f, environmentMask);
            bool leftBlocked = Physics.Raycast(transform.position + Vector3.up * 0.5f, leftDir, 4.5f, environmentMask);

            // Direction choice: the open side if exactly one side is blocked, the reverse of the
            // hook's travel direction if both are blocked, and a coin flip if neither is.
            Vector3 sidestepDir;
            if (!rightBlocked && leftBlocked) sidestepDir = rightDir;
            else if (rightBlocked && !leftBlocked) sidestepDir = leftDir;
            else if (rightBlocked && leftBlocked) sidestepDir = -hookThrowDirection.normalized;
            else sidestepDir = (UnityEngine.Random.value > 0.5f) ? rightDir : leftDir;

            // The agent is turned off so it does not override the rigidbody motion while the
            // turret slides.
            if (nma != null && nma.enabled)
            {
                nma.enabled = false;
            }

            float speed = PluginConfig.TurretDodgeSpeed != null ? PluginConfig.TurretDodgeSpeed.value : 35.0f;

            if (rb != null)
            {
                rb.isKinematic = false;
                // Launch velocity is the configured speed (35 by default) along the chosen side,
                // plus a small 2.5 upward lift.
                rb.velocity = sidestepDir * speed + Vector3.up * 2.5f;
            }

            float elapsed = 0f;
            float duration = 0.45f;
            // Each physics step damps horizontal speed by 7% and leaves vertical speed alone. With
            // a 0.02 fixed step this runs about 23 times, so 35 falls to roughly 0.93^23 ≈ 0.19 of
            // that, about 6.6, before the velocity is zeroed.
            while (elapsed < duration)
            {
                elapsed += Time.fixedDeltaTime;
                if (rb != null)
                {
                    rb.velocity = new Vector3(rb.velocity.x * 0.93f, rb.velocity.y, rb.velocity.z * 0.93f);
                }
                yield return new WaitForFixedUpdate();
            }

            if (rb != null)
            {
                rb.velocity = Vector3.zero;
            }

            if (nma != null)
            {
                // The turret is snapped to the nearest NavMesh point within 6 units before the
                // agent is turned back on; if no point is found, it is re-enabled where it stands.
                if (UnityEngine.AI.NavMesh.SamplePosition(transform.position, out UnityEngine.AI.NavMeshHit hit, 6f, UnityEngine.AI.NavMesh.AllAreas))
                {
                    transform.position = hit.position;
                }
                nma.enabled = true;
            }

            // The hook immunity lasts another 0.35 seconds after the slide stops.
            yield return new WaitForSeconds(0.35f);

            if (eid != null)
            {
                eid.hookIgnore = false;
            }
            
            IsDodging = false;
        }

        /// <summary>
        /// Undoes the routine's changes: hook immunity only if a dodge was in progress, and the
        /// agent only while the object is still active in the hierarchy.
        /// </summary>
        private void Cleanup()
        {
            if (IsDodging && eid != null)
            {
                eid.hookIgnore = false;
            }
            if (nma != null && !nma.enabled && gameObject.activeInHierarchy)
            {
                nma.enabled = true;
            }
            IsDodging = false;
        }
    }

    /// <summary>
    /// Holds the set of active oil puddles and answers position queries against it; it keeps a
    /// single surviving instance across scene loads.
    /// </summary>
    public class UltraLeakManager : MonoBehaviour
    {
        public static UltraLeakManager Instance { get; private set; }
        public static HashSet<BrownOilPuddle> ActivePuddles { get; } = new HashSet<BrownOilPuddle>();

        private void Awake()
        {
            // A second manager destroys its own GameObject, so the first instance stays the only
            // one.
            if (Instance != null)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }

        /// <summary>
        /// Uses a vertical cylinder test: the player must be within 2 units in height, and within
        /// the puddle's radius measured on the XZ plane. Destroyed puddles still in the set are
        /// skipped.
        /// </summary>
        public static bool IsPlayerOnPuddle(Vector3 playerPos)
        {
            if (ActivePuddles.Count == 0) return false;
            Vector2 pPos2D = new Vector2(playerPos.x, playerPos.z);
            foreach (var puddle in ActivePuddles)
            {
                if (puddle == null) continue;
                Vector3 center = puddle.transform.position;
                if (Mathf.Abs(playerPos.y - center.y) < 2.0f)
                {
                    float radius = puddle.radius;
                    float distSq = (pPos2D - new Vector2(center.x, center.z)).sqrMagnitude;
                    // Squared distances avoid a square root. Example: radius 1.5 gives a limit of
                    // 2.25, so a player 1.4 units away horizontally (1.96) counts as on the
                    // puddle.
                    if (distSq <= radius * radius)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Merges a new spill into a nearby puddle when there is one, otherwise creates a new
        /// puddle object at the hit point.
        /// </summary>
        public static void PlacePuddleAt(Vector3 point, Vector3 normal)
        {
            BrownOilPuddle existingPuddle = null;
            Vector2 spawnPos2D = new Vector2(point.x, point.z);

            foreach (var puddle in ActivePuddles)
            {
                if (puddle == null) continue;
                if (Mathf.Abs(puddle.transform.position.y - point.y) < 1.5f)
                {
                    Vector2 puddlePos2D = new Vector2(puddle.transform.position.x, puddle.transform.position.z);
                    float distSq = (puddlePos2D - spawnPos2D).sqrMagnitude;
                    // Near means under 1.5 units apart in height and a squared horizontal distance
                    // below 5, which is about 2.24 units; the first match wins.
                    if (distSq < 5.0f)
                    {
                        existingPuddle = puddle;
                        break;
                    }
                }
            }

            if (existingPuddle != null)
            {
                existingPuddle.Refresh(0.35f);
            }
            else
            {
                // A primitive sphere provides the mesh; its collider is removed so the puddle
                // never blocks movement or shots.
                GameObject puddleObj = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                puddleObj.name = "BrownOilPuddle";
                Collider c = puddleObj.GetComponent<Collider>();
                if (c != null) Destroy(c);

                // The 0.03 offset along the surface normal lifts the puddle off the surface, and
                // the rotation aligns its up axis with that normal.
                puddleObj.transform.position = point + normal * 0.03f;
                puddleObj.transform.rotation = Quaternion.FromToRotation(Vector3.up, normal);
                puddleObj.AddComponent<BrownOilPuddle>();
            }
        }
    }

    /// <summary>
    /// Thrown bottle that moves by its own gravity integration and sweeps for hits, rather than
    /// using a Rigidbody.
    /// </summary>
    public class VodkaBottleProjectile : MonoBehaviour
    {
        public Vector3 velocity;
        public float directDamage = 2.5f;
        public float explosionDamage = 18f;

        private Transform visualPivot;
        private AudioSource audioSource;
        private AudioClip shatterClip;
        private TrailRenderer trail;
        private float lifeTime;
        private const float MaxLife = 10.0f;
        private bool hasExploded;

        /// <summary>
        /// Builds the projectile object and sets its launch velocity. Example: a level forward
        /// throw by a standing player gives (0, 15, 20) in forward/up terms, about 25 units per
        /// second.
        /// </summary>
        public static void Spawn(Vector3 spawnPos, Vector3 forwardDir)
        {
            GameObject projObj = new GameObject("VodkaBottle_Projectile");
            projObj.transform.position = spawnPos;
            projObj.transform.rotation = Quaternion.LookRotation(forwardDir);
            projObj.layer = 14;

            VodkaBottleProjectile proj = projObj.AddComponent<VodkaBottleProjectile>();
            
            Vector3 baseThrowSpeed = forwardDir.normalized * 20.0f;
            Vector3 upwardBoost = Vector3.up * 15.0f;
            Vector3 playerVelocity = Vector3.zero;
            // Player velocity is inherited so throws on the move carry momentum. If the tracker
            // call throws, the movement rigidbody's velocity is used instead, and zero if that is
            // also unavailable.
            try
            {
                playerVelocity = MonoSingleton<PlayerTracker>.Instance?.GetPlayerVelocity(true) ?? Vector3.zero;
            }
            catch
            {
                playerVelocity = MonoSingleton<NewMovement>.Instance?.rb?.velocity ?? Vector3.zero;
            }
            
            proj.velocity = baseThrowSpeed + upwardBoost + playerVelocity;
        }

        private void Awake()
        {
            audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.playOnAwake = false;
            audioSource.spatialBlend = 0.8f;
            audioSource.minDistance = 3.0f;
            audioSource.maxDistance = 35.0f;

            shatterClip = CreateGlassShatterClip();
            BuildBottleVisual();
        }

        /// <summary>
        /// The mesh hangs under a separate pivot child, so the spin in Update turns the visual
        /// without turning the root object that is moved.
        /// </summary>
        private void BuildBottleVisual()
        {
            GameObject pivotObj = new GameObject("Pivot");
            pivotObj.transform.SetParent(transform, false);
            visualPivot = pivotObj.transform;

            GameObject meshObj = new GameObject("BottleMesh");
            meshObj.transform.SetParent(pivotObj.transform, false);
            // The mesh is lowered 0.38 and scaled 2.8x so that it turns about a point near its
            // middle.
            meshObj.transform.localPosition = new Vector3(0f, -0.38f, 0f);
            meshObj.transform.localScale = Vector3.one * 2.8f;

            MeshFilter mf = meshObj.AddComponent<MeshFilter>();
            mf.sharedMesh = HippieWeaponFactory.CreateVodkaBottleMesh();
            MeshRenderer mr = meshObj.AddComponent<MeshRenderer>();
            mr.sharedMaterials = HippieWeaponFactory.GetVodkaMaterials();

            GameObject trailObj = new GameObject("Trail");
            trailObj.transform.SetParent(pivotObj.transform, false);
            trailObj.transform.localPosition = new Vector3(0f, 0.4f, 0f);
            trail = trailObj.AddComponent<TrailRenderer>();
            trail.time = 0.22f;
            trail.startWidth = 0.08f;
            trail.endWidth = 0.01f;
            trail.startColor = new Color(0.9f, 0.98f, 1f, 0.6f);
            trail.endColor = new Color(0.85f, 0.95f, 1f, 0f);
            // If the particle shader cannot be found, Standard is used instead.
            trail.material = new Material(Shader.Find("Particles/Standard Unlit") ?? Shader.Find("Standard"));
        }

        /// <summary>
        /// Every frame it ages the bottle, applies gravity, spins the visual, and sweeps a 0.28
        /// radius sphere along this frame's step. A hit explodes the bottle; otherwise it moves the
        /// full step.
        /// </summary>
        private void Update()
        {
            if (hasExploded) return;

            float dt = Time.deltaTime;
            lifeTime += dt;
            // A bottle that hits nothing is removed after 10 seconds without exploding.
            if (lifeTime >= MaxLife)
            {
                Destroy(gameObject);
                return;
            }

            Vector3 gravity = Physics.gravity;
            // A zero global gravity is replaced with -12 on Y so the bottle still falls.
            if (gravity == Vector3.zero) gravity = new Vector3(0f, -12f, 0f);
            velocity += gravity * dt;

            if (visualPivot != null)
            {
                visualPivot.Rotate(Vector3.right, 580f * dt, Space.World);
            }

            Vector3 delta = velocity * dt;
            float distance = delta.magnitude;

            // Near-zero steps are skipped to avoid dividing by a tiny distance when normalizing.
            if (distance <= 0.0001f) return;

            Vector3 dir = delta / distance;
            Vector3 currentPos = transform.position;

            int mask = (int)LayerMaskDefaults.Get(LMD.ShotMask);

            // Trigger colliders are ignored so only solid hits set the bottle off.
            if (Physics.SphereCast(currentPos, 0.28f, dir, out RaycastHit hit, distance, mask, QueryTriggerInteraction.Ignore))
            {
                Explode(hit.point, hit.normal, hit.collider);
            }
            else
            {
                transform.position = currentPos + delta;
            }
        }

        /// <summary>
        /// The hasExploded flag makes the blast happen only once, and Update also stops running
        /// through its early return.
        /// </summary>
        private void Explode(Vector3 hitPoint, Vector3 hitNormal, Collider hitCol)
        {
            if (hasExploded) return;
            hasExploded = true;

            // Direct damage goes only to a living enemy that owns the hit collider; the push
            // direction is the bottle's heading scaled by 12, plus 4 upward.
            if (hitCol != null)
            {
                EnemyIdentifier eid = hitCol.GetComponentInParent<EnemyIdentifier>();
                if (eid != null && !eid.dead)
                {
                    GameObject target = hitCol.gameObject ?? eid.gameObject;
                    Vector3 dmgDir = velocity.normalized * 12f + Vector3.up * 4f;
                    eid.DeliverDamage(target, dmgDir, hitPoint, directDamage, false, 0f, gameObject, false, false);
                }
            }

            if (shatterClip != null)
            {
                AudioSource.PlayClipAtPoint(shatterClip, hitPoint, 1.0f);
            }

            // The game's default explosion prefab is reused with 18 damage rounded to an int, a
            // size capped at 4, and hits limited to enemies. Any failure is only logged, so shards
            // still spawn.
            try
            {
                GameObject explosionPrefab = MonoSingleton<DefaultReferenceManager>.Instance?.explosion;
                if (explosionPrefab != null)
                {
                    GameObject expObj = GameObject.Instantiate(explosionPrefab, hitPoint, Quaternion.identity);
                    Explosion[] explosions = expObj.GetComponentsInChildren<Explosion>();
                    foreach (var e in explosions)
                    {
                        e.damage = Mathf.RoundToInt(explosionDamage);
                        e.maxSize = 4.0f;
                        e.canHit = AffectedSubjects.EnemiesOnly;
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[UltraSlop] Error triggering vodka explosion: {ex.Message}");
            }

            if (MonoSingleton<StyleHUD>.Instance != null)
            {
                // The style label is chosen by the Language setting, with English when the setting
                // is missing.
                string styleText = (PluginConfig.Language != null && PluginConfig.Language.value == ModLanguage.Russian) 
                    ? "<color=#00FFCC>ОСКОЛОЧНЫЙ УДАР</color>" 
                    : "<color=#00FFCC>GLASS SHATTER</color>";
                MonoSingleton<StyleHUD>.Instance.AddPoints(25, styleText, null, null, -1, "", "");
            }

            // Shards go onto the ground: a 5 unit downward ray from the hit point is used when it
            // finds environment, otherwise the hit point and normal are kept. A zero normal
            // defaults to up.
            Vector3 groundPos = hitPoint;
            Vector3 groundNormal = hitNormal;
            if (groundNormal == Vector3.zero) groundNormal = Vector3.up;

            if (Physics.Raycast(hitPoint, Vector3.down, out RaycastHit downHit, 5f, (int)LayerMaskDefaults.Get(LMD.Environment), QueryTriggerInteraction.Ignore))
            {
                groundPos = downHit.point;
                groundNormal = downHit.normal;
            }

            VodkaGlassShards.SpawnShards(groundPos, groundNormal, 24);

            Destroy(gameObject);
        }

        /// <summary>
        /// Synthesizes a 0.32 second mono clip at 44100 Hz, which is 14112 samples of noise plus
        /// three sine tones (6.283185 is 2π).
        /// </summary>
        private static AudioClip CreateGlassShatterClip()
        {
            try
            {
                int sampleRate = 44100;
                float duration = 0.32f;
                int samples = Mathf.Max(1, (int)(sampleRate * duration));
                float[] data = new float[samples];

                for (int i = 0; i < samples; i++)
                {
                    float t = (float)i / sampleRate;
                    // The exp(-22t) decay falls to about 0.0009 by the last sample, so the clip
                    // fades out with no click at its end.
                    float envelope = Mathf.Exp(-t * 22f);
                    
                    float noise = ((float)UnityEngine.Random.value * 2f - 1f) * 0.7f;
                    float tone1 = Mathf.Sin(t * 2400f * 6.283185f) * 0.25f;
                    float tone2 = Mathf.Sin(t * 3850f * 6.283185f) * 0.2f;
                    float tone3 = Mathf.Sin(t * 5200f * 6.283185f) * 0.15f;
                    
                    data[i] = (noise + tone1 + tone2 + tone3) * envelope;
                }

                AudioClip clip = AudioClip.Create("Vodka_Shatter", samples, 1, sampleRate, false);
                clip.SetData(data, 0);
                return clip;
            }
            catch
            {
                return CleaningAudioHelper.GetOrCreateClip("splat", 0.15f, 900f, false);
            }
        }
    }

    /// <summary>
    /// Field of glass shards lasting 15 seconds that damages enemies touching it, limited per enemy
    /// by a short cooldown.
    /// </summary>
    public class VodkaGlassShards : MonoBehaviour
    {
        private float lifeTime;
        private const float MaxDuration = 15.0f;
        private float damageTickTimer;
        private const float DamageTickInterval = 0.35f;
        /// <summary>
        /// Per-enemy cooldowns in seconds; an enemy in this map cannot be hurt again until its
        /// entry expires in Update.
        /// </summary>
        private readonly Dictionary<EnemyIdentifier, float> enemyCooldowns = new Dictionary<EnemyIdentifier, float>();

        private AudioSource audioSource;
        private AudioClip crunchClip;
        private List<Renderer> shardRenderers = new List<Renderer>();
        /// <summary>
        /// Meshes and the material are created at runtime, so they are kept here and destroyed in
        /// OnDestroy.
        /// </summary>
        private readonly List<Mesh> shardMeshes = new List<Mesh>();
        private Material shardMaterial;

        public static void SpawnShards(Vector3 position, Vector3 normal, int count = 24)
        {
            GameObject shardObj = new GameObject("Vodka_Glass_Shards");
            shardObj.transform.position = position;
            // A zero normal leaves the default rotation, so the field lies flat.
            if (normal != Vector3.zero)
            {
                shardObj.transform.rotation = Quaternion.FromToRotation(Vector3.up, normal);
            }
            
            VodkaGlassShards shards = shardObj.AddComponent<VodkaGlassShards>();
            shards.BuildShards(count);
        }

        private void Awake()
        {
            audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.playOnAwake = false;
            audioSource.spatialBlend = 0.85f;
            audioSource.minDistance = 2.0f;
            audioSource.maxDistance = 25.0f;

            crunchClip = CreateGlassCrunchClip();

            // The trigger radius of 4.5 matches the OverlapSphere radius and covers the shards,
            // which are scattered up to 4.3 units out.
            SphereCollider sc = gameObject.AddComponent<SphereCollider>();
            sc.isTrigger = true;
            sc.radius = 4.5f;
        }

        private void BuildShards(int count)
        {
            // Shader lookup tries the two psx vertex-lit variants first and then falls back to
            // Standard.
            Material shardMat = new Material(Shader.Find("psx/vertexlit/vertexlit-nocull") ?? Shader.Find("psx/vertexlit/vertexlit") ?? Shader.Find("Standard"));
            shardMat.name = "M_GlassShard";
            shardMaterial = shardMat;
            shardMat.color = new Color(0.85f, 0.98f, 0.95f, 0.92f);
            shardMat.SetColor("_Color", shardMat.color);

            // Each shard gets a random polar position on the field's local plane, a random yaw
            // with slight tilt, and a flat random size, then its own mesh; all shards share one
            // material.
            for (int i = 0; i < count; i++)
            {
                GameObject s = new GameObject("Shard_" + i.ToString());
                s.transform.SetParent(transform, false);

                float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                float dist = UnityEngine.Random.Range(0.2f, 4.3f);
                s.transform.localPosition = new Vector3(Mathf.Cos(angle) * dist, 0.02f, Mathf.Sin(angle) * dist);
                s.transform.localRotation = Quaternion.Euler(UnityEngine.Random.Range(-5f, 5f), UnityEngine.Random.Range(0f, 360f), UnityEngine.Random.Range(-10f, 15f));

                float w = UnityEngine.Random.Range(0.08f, 0.22f);
                float h = UnityEngine.Random.Range(0.1f, 0.28f);
                float t = UnityEngine.Random.Range(0.02f, 0.05f);
                s.transform.localScale = new Vector3(w, t, h);

                MeshFilter mf = s.AddComponent<MeshFilter>();
                mf.sharedMesh = CreateShardMesh();
                shardMeshes.Add(mf.sharedMesh);
                MeshRenderer mr = s.AddComponent<MeshRenderer>();
                mr.sharedMaterial = shardMat;
                
                shardRenderers.Add(mr);
            }
        }

        /// <summary>
        /// Runtime meshes and materials are not freed with the GameObject, so they are destroyed
        /// explicitly here.
        /// </summary>
        private void OnDestroy()
        {
            foreach (var m in shardMeshes)
            {
                if (m != null) Destroy(m);
            }
            shardMeshes.Clear();
            if (shardMaterial != null) Destroy(shardMaterial);
        }

        /// <summary>
        /// Builds a small four-point pyramid. The base triangle is listed in both windings so it
        /// shows from either side, which gives five triangles in total.
        /// </summary>
        private Mesh CreateShardMesh()
        {
            Mesh m = new Mesh();
            m.name = "ShardMesh";
            Vector3[] verts = new Vector3[]
            {
                new Vector3(-0.5f, 0f, -0.5f),
                new Vector3(0.5f, 0f, -0.3f),
                new Vector3(0.1f, 0f, 0.7f),
                new Vector3(0f, 0.45f, 0.1f)
            };
            int[] tris = new int[] { 0, 1, 2, 0, 2, 1, 0, 1, 3, 1, 2, 3, 2, 0, 3 };
            m.vertices = verts;
            m.triangles = tris;
            m.RecalculateNormals();
            return m;
        }

        /// <summary>
        /// Trigger enter, trigger stay and the periodic overlap check all go through
        /// TryDamageCollider, whose cooldown map stops them from stacking hits.
        /// </summary>
        private void OnTriggerStay(Collider other)
        {
            if (other == null) return;
            TryDamageCollider(other);
        }

        private void OnTriggerEnter(Collider other)
        {
            if (other == null) return;
            TryDamageCollider(other);
        }

        /// <summary>
        /// Each frame it ages the field, expires cooldowns, runs the overlap check every 0.35
        /// seconds, fades during the last 3 seconds, and destroys the object at 15 seconds.
        /// </summary>
        private void Update()
        {
            float dt = Time.deltaTime;
            lifeTime += dt;
            damageTickTimer += dt;

            // Keys are copied first because the loop edits and removes entries, and changing a
            // Dictionary while enumerating it throws.
            var keys = new List<EnemyIdentifier>(enemyCooldowns.Keys);
            foreach (var key in keys)
            {
                enemyCooldowns[key] -= dt;
                if (enemyCooldowns[key] <= 0f) enemyCooldowns.Remove(key);
            }

            if (damageTickTimer >= DamageTickInterval)
            {
                damageTickTimer = 0f;
                CheckEnemiesSteppingOnGlass();
            }

            // The fade is linear. Example: at 13.5 seconds, fadeAlpha is 0.5 and alpha becomes
            // 0.44. Because every renderer shares one material, each write sets the same value
            // again.
            if (lifeTime > MaxDuration - 3f)
            {
                float fadeAlpha = Mathf.Clamp01((MaxDuration - lifeTime) / 3f);
                foreach (var r in shardRenderers)
                {
                    if (r != null && r.sharedMaterial != null)
                    {
                        Color c = r.sharedMaterial.color;
                        c.a = fadeAlpha * 0.88f;
                        r.sharedMaterial.color = c;
                    }
                }
            }

            if (lifeTime >= MaxDuration)
            {
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// The overlap query catches enemies that trigger callbacks may miss, using the Enemies
        /// layer mask and the same 4.5 radius.
        /// </summary>
        private void CheckEnemiesSteppingOnGlass()
        {
            int mask = (int)LayerMaskDefaults.Get(LMD.Enemies);
            Collider[] cols = Physics.OverlapSphere(transform.position, 4.5f, mask);
            if (cols == null || cols.Length == 0) return;

            foreach (var col in cols)
            {
                if (col == null) continue;
                TryDamageCollider(col);
            }
        }

        /// <summary>
        /// Deals 1.5 damage with a small upward push and a crunch at a random pitch, then starts a
        /// 0.4 second cooldown for that enemy.
        /// </summary>
        private void TryDamageCollider(Collider col)
        {
            EnemyIdentifier eid = col.GetComponentInParent<EnemyIdentifier>();
            if (eid == null || eid.dead) return;
            if (enemyCooldowns.ContainsKey(eid)) return;

            enemyCooldowns[eid] = 0.4f;

            GameObject target = col.gameObject ?? eid.gameObject;
            eid.DeliverDamage(target, Vector3.up * 2.5f, target.transform.position, 1.5f, false, 0f, gameObject, false, false);

            if (audioSource != null && crunchClip != null)
            {
                audioSource.pitch = UnityEngine.Random.Range(1.1f, 1.45f);
                audioSource.PlayOneShot(crunchClip, 0.85f);
            }

            if (MonoSingleton<StyleHUD>.Instance != null)
            {
                string styleText = (PluginConfig.Language != null && PluginConfig.Language.value == ModLanguage.Russian) 
                    ? "<color=#00FFFF>ОСКОЛКИ СТЕКЛА</color>" 
                    : "<color=#00FFFF>GLASS CUT</color>";
                MonoSingleton<StyleHUD>.Instance.AddPoints(10, styleText, null, null, -1, "", "");
            }
        }

        /// <summary>
        /// Synthesizes a 0.12 second clip at 44100 Hz (5292 samples) from three sine tones; the
        /// exp(-35t) decay ends near 0.015.
        /// </summary>
        private static AudioClip CreateGlassCrunchClip()
        {
            try
            {
                int sampleRate = 44100;
                float duration = 0.12f;
                int samples = Mathf.Max(1, (int)(sampleRate * duration));
                float[] data = new float[samples];

                for (int i = 0; i < samples; i++)
                {
                    float t = (float)i / sampleRate;
                    float envelope = Mathf.Exp(-t * 35f);
                    
                    float tone1 = Mathf.Sin(t * 2600f * 6.283185f) * 0.45f;
                    float tone2 = Mathf.Sin(t * 4100f * 6.283185f) * 0.35f;
                    float tone3 = Mathf.Sin(t * 5800f * 6.283185f) * 0.2f;
                    
                    data[i] = (tone1 + tone2 + tone3) * envelope;
                }

                AudioClip clip = AudioClip.Create("Glass_Crunch", samples, 1, sampleRate, false);
                clip.SetData(data, 0);
                return clip;
            }
            catch
            {
                return CleaningAudioHelper.GetOrCreateClip("click", 0.1f, 1600f, false);
            }
        }
    }
}
