/*
 * Adds harder behaviour to several bosses through Harmony patches on their attack, teleport, throw
 * and hook methods, backed by helper classes that hold cached prefabs and timers. BossReworkHelper
 * finds and caches the insignia, spear and bullet prefabs, and the Gabriel patches use it to spawn
 * beam crosses around the player. GabrielFiveSwordsController runs a per-boss spear salvo across
 * several frames in its Update. PrimeTeleportHelper rewrites the teleport destination before Minos
 * Prime or Sisyphus Prime moves, and PrimeHookBreakPatch counts hook time in FixedUpdate.
 * Cooldowns, counters and the stamina-drain and slow-motion timers are static fields, so they are
 * not tied to any one boss object, and every patch runs when its PluginConfig toggle is missing.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace UltraSlop.Patches
{
    public static class BossReworkHelper
    {
        /// <summary>
        /// These caches are filled on the first successful lookup and never cleared. While a lookup
        /// keeps failing the field stays null, so the next call searches again.
        /// </summary>
        private static GameObject _cachedInsigniaPrefab;
        private static GameObject _cachedBulletPrefab;
        private static GameObject _cachedGabrielSpearPrefab;

        /// <summary>Cached spear prefab from Gabriel (Gabe's spear).</summary>
        public static GameObject GetGabrielSpearPrefab()
        {
            if (_cachedGabrielSpearPrefab != null) return _cachedGabrielSpearPrefab;

            // The first source is the private spear field, read by reflection from the Gabriel
            // component on the reference manager's gabriel object. Any exception here is logged
            // and the scan below still runs.
            try
            {
                var drm = MonoSingleton<DefaultReferenceManager>.Instance;
                if (drm != null && drm.gabriel != null)
                {
                    var gabriel = drm.gabriel.GetComponent<Gabriel>();
                    if (gabriel != null)
                    {
                        var spear = Traverse.Create(gabriel).Field("spear").GetValue<GameObject>();
                        if (spear != null)
                        {
                            _cachedGabrielSpearPrefab = spear;
                            return _cachedGabrielSpearPrefab;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[UltraSlop] Could not get Gabriel spear from DefaultReferenceManager: " + e.Message);
            }

            // The fallback scans every loaded Gabriel, inactive ones included, and takes the first
            // with a non-null spear. Null means neither source had one.
            var all = Resources.FindObjectsOfTypeAll<Gabriel>();
            if (all != null)
            {
                foreach (var g in all)
                {
                    if (g == null) continue;
                    var spearObj = Traverse.Create(g).Field("spear").GetValue<GameObject>();
                    if (spearObj != null)
                    {
                        _cachedGabrielSpearPrefab = spearObj;
                        return _cachedGabrielSpearPrefab;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// This follows the same cache-then-lookup pattern as the spear getter, with the Virtue
        /// drone's projectile reference as the first source.
        /// </summary>
        public static GameObject GetVirtueInsigniaPrefab()
        {
            if (_cachedInsigniaPrefab != null) return _cachedInsigniaPrefab;

            // Load from DefaultReferenceManager
            try
            {
                var drm = MonoSingleton<DefaultReferenceManager>.Instance;
                if (drm != null && drm.virtue != null)
                {
                    var drone = drm.virtue.GetComponent<Drone>();
                    if (drone != null && drone.projectile != null)
                    {
                        // ToAsset turns the drone's projectile reference into a GameObject. A null
                        // result does not return here but falls through to the scan below.
                        _cachedInsigniaPrefab = drone.projectile.ToAsset();
                        if (_cachedInsigniaPrefab != null) return _cachedInsigniaPrefab;
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[UltraSlop] Could not load VirtueInsignia via Addressables: " + e.Message);
            }

            // Fallback: any loaded VirtueInsignia object
            var all = Resources.FindObjectsOfTypeAll<VirtueInsignia>();
            // Takes the first VirtueInsignia found. An empty result leaves the cache null, so the
            // next call retries.
            if (all != null && all.Length > 0)
                _cachedInsigniaPrefab = all[0].gameObject;

            return _cachedInsigniaPrefab;
        }

        /// <summary>
        /// Caches whatever VirtueCoreHelper returns. A null result is not kept, so the next call
        /// asks again.
        /// </summary>
        public static GameObject GetProjectilePrefab()
        {
            if (_cachedBulletPrefab != null) return _cachedBulletPrefab;
            _cachedBulletPrefab = VirtueCoreHelper.GetBulletPrefab();
            return _cachedBulletPrefab;
        }

        /// <summary>Spawn two perpendicular beams centered on the player (no damage tracking).</summary>
        public static void SpawnGabrielArenaCross(EnemyIdentifier sourceEid, bool isFirstGabriel = false)
        {
            var player = MonoSingleton<NewMovement>.Instance;
            if (player == null || player.dead) return;

            var insigniaPrefab = GetVirtueInsigniaPrefab();
            if (insigniaPrefab == null) return;

            // The crossing point is raised 1.10 units above the player's transform position.
            Vector3 playerPos = player.transform.position + Vector3.up * 1.10f;
            // A cross looks the same after a 90 degree turn, so a yaw drawn from 0 to 90 already
            // covers every orientation. For example, baseYaw 30 gives beams at 30 and 120 degrees.
            float baseYaw = UnityEngine.Random.Range(0f, 90f);
            
            // Both rotations share the same 90 degree roll on Z and differ only by 90 degrees of
            // yaw, so the two beams are perpendicular to each other.
            Quaternion[] rotations = new[]
            {
                Quaternion.Euler(0f, baseYaw, 90f),
                Quaternion.Euler(0f, baseYaw + 90f, 90f),
            };

            for (int crossNum = 0; crossNum < rotations.Length; crossNum++)
            {
                var beamGo = UnityEngine.Object.Instantiate(insigniaPrefab, playerPos, rotations[crossNum]);
                beamGo.name = $"GabrielArenaBeam_{crossNum}";
                
                // The marker stores the isFirstGabriel flag on the beam object itself.
                var marker = beamGo.AddComponent<GabrielArenaBeamMarker>();
                marker.isFirstGabriel = isFirstGabriel;

                var ins = beamGo.GetComponent<VirtueInsignia>();
                if (ins != null)
                {
                    // The beam is aimed at the player's transform when it spawns. noTracking and
                    // predictive set to false keep it from following or leading the player
                    // afterwards.
                    ins.target = new EnemyTarget(player.transform);
                    ins.damage = 25;
                    ins.noTracking = true;
                    ins.predictive = false;
                    // The first Gabriel's cross winds up faster (1.35 against 0.85) but gets a
                    // shorter explosion length (22 against 35) than the second's.
                    ins.windUpSpeedMultiplier = isFirstGabriel ? 1.35f : 0.85f;
                    ins.charges = 0;
                    
                    ins.explosionLength = isFirstGabriel ? 22f : 35f;
                }
            }
        }
    }

    /// <summary>
    /// Spawns 5 spears hovering above the boss, then launches them one by one as projectiles at the player.
    /// </summary>
    public class GabrielFiveSwordsController : MonoBehaviour
    {
        /// <summary>
        /// Holds the five spear objects in launch order. Entries before _launchedCount have already
        /// been handed to projectiles and must not be moved or destroyed by this class.
        /// </summary>
        private readonly System.Collections.Generic.List<GameObject> _hoveringSwords = new System.Collections.Generic.List<GameObject>();
        /// <summary>
        /// _chargeTimer is the hover time before the first launch, and _launchIntervalTimer spaces
        /// the launches. _launchedCount is both how many spears have gone and the index of the next
        /// one.
        /// </summary>
        private float _chargeTimer;
        private float _launchIntervalTimer;
        private int _launchedCount;
        private bool _active;
        private EnemyIdentifier _eid;

        private const int SwordCount = 5;
        private const float ChargeDelay = 0.75f;
        /// <summary>
        /// Timing example: 0.75 s of charge, then one launch per 0.25 s, so the fifth spear leaves
        /// about 0.75 + 4 × 0.25 = 1.75 s after TriggerSalvo, give or take a frame.
        /// </summary>
        private const float LaunchInterval = 0.25f;

        private void Awake() => _eid = GetComponent<EnemyIdentifier>();

        public bool IsActive => _active;

        public void TriggerSalvo()
        {
            // Calls are ignored while a salvo is running or the boss is dead, so callers need no
            // check of their own. Leftover unlaunched spears are cleared before the new set is
            // built.
            if (_active || (_eid != null && _eid.dead)) return;

            ClearSwords();
            _active = true;
            _chargeTimer = ChargeDelay;
            _launchIntervalTimer = 0f;
            _launchedCount = 0;

            for (int i = 0; i < SwordCount; i++)
            {
                var sword = CreateSwordVisual(i);
                _hoveringSwords.Add(sword);
            }
        }

        /// <summary>
        /// Builds one spear-shaped object that does nothing by itself. Update positions it each
        /// frame until LaunchSword takes it.
        /// </summary>
        private GameObject CreateSwordVisual(int index)
        {
            var spearPrefab = BossReworkHelper.GetGabrielSpearPrefab();
            
            if (spearPrefab != null)
            {
                var swordRoot = new GameObject($"GabrielHaloSpear_{index}");
                // The copy sits under an empty root, so Update and LaunchSword move and reparent
                // the root rather than the copied prefab.
                var visual = UnityEngine.Object.Instantiate(spearPrefab, swordRoot.transform, false);
                visual.name = "SpearVisual";

                // Keep only the model: remove colliders, rigidbodies and behaviours, mute audio
                foreach (var col in visual.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(col);
                foreach (var rb in visual.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.Destroy(rb);
                foreach (var aud in visual.GetComponentsInChildren<AudioSource>(true)) aud.enabled = false;
                // Removing every MonoBehaviour stops the copied spear from running its own
                // behaviour while it hovers. Destroy takes effect at the end of the frame, so the
                // loops can keep iterating.
                foreach (var mb in visual.GetComponentsInChildren<MonoBehaviour>(true)) if (mb != null) UnityEngine.Object.Destroy(mb);

                visual.transform.localPosition = Vector3.zero;
                visual.transform.localRotation = Quaternion.identity;
                visual.SetActive(true);

                return swordRoot;
            }

            // The fallback, used when no spear prefab exists, builds a long thin cube as the blade
            // and a short wide cube as the crossguard. Both lie along the root's Z axis, so
            // LookRotation points the blade at the player.
            var root = new GameObject($"GabrielHaloSword_{index}");

            var cyl = GameObject.CreatePrimitive(PrimitiveType.Cube);
            UnityEngine.Object.Destroy(cyl.GetComponent<Collider>());
            cyl.transform.SetParent(root.transform, false);
            cyl.transform.localScale = new Vector3(0.14f, 0.08f, 1.85f);
            cyl.transform.localPosition = new Vector3(0f, 0f, 0.30f);

            var bar = GameObject.CreatePrimitive(PrimitiveType.Cube);
            UnityEngine.Object.Destroy(bar.GetComponent<Collider>());
            bar.transform.SetParent(root.transform, false);
            bar.transform.localScale = new Vector3(0.55f, 0.12f, 0.12f);
            bar.transform.localPosition = new Vector3(0f, 0f, -0.55f);

            // Shader.Find returns null when a shader isn't available, so the ?? chain tries three
            // shaders in turn.
            var mat = new Material(Shader.Find("Unlit/Color") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Standard"))
            {
                color = new Color(1f, 0.78f, 0.12f, 1f)
            };
            var cylRend = cyl.GetComponent<Renderer>();
            var barRend = bar.GetComponent<Renderer>();
            if (cylRend != null) cylRend.material = mat;
            if (barRend != null) barRend.material = mat;

            return root;
        }

        private void Update()
        {
            if (!_active) return;
            if (_eid != null && _eid.dead)
            {
                // If the boss dies mid-salvo, the unlaunched spears are removed and the salvo
                // ends. Launched ones stay with their projectiles.
                ClearSwords();
                _active = false;
                return;
            }

            var player = MonoSingleton<NewMovement>.Instance;
            // The aim point is 0.9 units above the player. With no player, the spears aim 10 units
            // ahead of the boss.
            Vector3 playerPos = player != null ? player.transform.position + Vector3.up * 0.9f : transform.position + transform.forward * 10f;

            // Only unlaunched spears are repositioned, so each frame they follow the boss and
            // re-aim at the player.
            for (int i = _launchedCount; i < _hoveringSwords.Count; i++)
            {
                var sword = _hoveringSwords[i];
                if (sword == null) continue;

                // offsetRatio runs from -0.5 to 0.5 across the five indices, because i is divided
                // by 4, which is SwordCount minus one. Index 0 tilts the 2.6-unit up vector by -55
                // degrees about the boss's forward and shifts it 1.1 units toward the boss's left.
                // Index 2 sits straight up, 4.0 units above the boss origin, and index 4 mirrors
                // index 0 on the right.
                float offsetRatio = (i / 4f) - 0.5f;
                Vector3 offset = Quaternion.AngleAxis(offsetRatio * 110f, transform.forward) * (Vector3.up * 2.6f);
                offset += transform.right * (offsetRatio * 2.2f);
                
                sword.transform.position = transform.position + Vector3.up * 1.4f + offset;

                Vector3 lookDir = (playerPos - sword.transform.position).normalized;
                if (lookDir != Vector3.zero)
                    sword.transform.rotation = Quaternion.LookRotation(lookDir);
            }

            // The spears hover and track until the charge delay runs out. Because the launch timer
            // starts at zero, the first spear leaves on the frame after that.
            if (_chargeTimer > 0f)
            {
                _chargeTimer -= Time.deltaTime;
                return;
            }

            _launchIntervalTimer -= Time.deltaTime;
            if (_launchIntervalTimer <= 0f && _launchedCount < _hoveringSwords.Count)
            {
                LaunchSword(_launchedCount, playerPos);
                _launchedCount++;
                _launchIntervalTimer = LaunchInterval;
                
                // After the last launch the list is cleared without destroying anything, because
                // every spear now belongs to its projectile.
                if (_launchedCount >= _hoveringSwords.Count)
                {
                    _active = false;
                    _hoveringSwords.Clear();
                }
            }
        }

        private void LaunchSword(int index, Vector3 targetPos)
        {
            var sword = _hoveringSwords[index];
            if (sword == null) return;

            Vector3 spawnPos = sword.transform.position;
            // A zero direction, which happens when the spear sits exactly on the target, falls
            // back to the boss's forward so LookRotation gets a usable vector.
            Vector3 dir = (targetPos - spawnPos).normalized;
            if (dir == Vector3.zero) dir = transform.forward;

            GameObject bulletPrefab = BossReworkHelper.GetProjectilePrefab();
            if (bulletPrefab != null)
            {
                var bulletObj = UnityEngine.Object.Instantiate(bulletPrefab, spawnPos, Quaternion.LookRotation(dir));
                bulletObj.name = $"GabrielLaunchedSword_{index}";

                // The Projectile gets 20 damage and speed 55, is non-friendly and parryable, and
                // turningSpeedMultiplier 0.35 scales its turning speed.
                if (bulletObj.TryGetComponent<Projectile>(out var proj))
                {
                    proj.safeEnemyType = EnemyType.GabrielSecond;
                    proj.friendly = false;
                    proj.playerBullet = false;
                    proj.damage = 20f;
                    proj.speed = 55f;
                    proj.unparryable = false;
                    proj.turningSpeedMultiplier = 0.35f;
                }

                // The spear visual is reparented onto the projectile with a zeroed local pose. It
                // flies with the projectile and is destroyed with it when the 6-second timer below
                // ends.
                sword.transform.SetParent(bulletObj.transform, false);
                sword.transform.localPosition = Vector3.zero;
                sword.transform.localRotation = Quaternion.identity;

                UnityEngine.Object.Destroy(bulletObj, 6f);
            }
            else
            {
                // Without a projectile prefab the spear is removed, and the salvo still moves on
                // to the next index.
                UnityEngine.Object.Destroy(sword);
            }
        }

        /// <summary>
        /// Destroys only the spears from _launchedCount onward, because earlier ones are children
        /// of live projectiles. It also runs from OnDestroy, so hovering spears don't outlive the
        /// boss object.
        /// </summary>
        private void ClearSwords()
        {
            for (int i = _launchedCount; i < _hoveringSwords.Count; i++)
            {
                if (_hoveringSwords[i] != null) UnityEngine.Object.Destroy(_hoveringSwords[i]);
            }
            _hoveringSwords.Clear();
        }

        private void OnDestroy() => ClearSwords();
    }

    [HarmonyPatch(typeof(Gabriel), nameof(Gabriel.ChooseAttack))]
    public static class GabrielArenaCrossPatch
    {
        /// <summary>
        /// This field is static, so the 8.5 s cooldown is shared by every Gabriel. Starting at -99
        /// lets the first call spawn a cross.
        /// </summary>
        private static float _lastCrossTime = -99f;

        [HarmonyPostfix]
        public static void Postfix(Gabriel __instance)
        {
            if (__instance == null) return;
            if (PluginConfig.GabrielArenaCross != null && !PluginConfig.GabrielArenaCross.value) return;

            var eid = __instance.GetComponent<EnemyIdentifier>();
            if (eid != null && eid.dead) return;

            // The postfix runs after every ChooseAttack but spawns at most one cross per 8.5 s. A
            // call inside that window does nothing and does not extend it.
            if (Time.time - _lastCrossTime < 8.5f) return;

            _lastCrossTime = Time.time;
            BossReworkHelper.SpawnGabrielArenaCross(eid, isFirstGabriel: true);
        }
    }

    [HarmonyPatch(typeof(GabrielSecond), nameof(GabrielSecond.ChooseAttack))]
    public static class GabrielSecondReworkPatch
    {
        /// <summary>
        /// These are separate static cooldowns, 9 s for the cross and 10 s for the spear salvo,
        /// both shared by all GabrielSecond instances.
        /// </summary>
        private static float _lastCrossTime = -99f;
        private static float _lastSwordsTime = -99f;
        [HarmonyPostfix]
        public static void Postfix(GabrielSecond __instance)
        {
            if (__instance == null) return;
            var eid = __instance.GetComponent<EnemyIdentifier>();
            if (eid != null && eid.dead) return;
            
            // 1. Cross beams centered on the player
            if (PluginConfig.GabrielArenaCross == null || PluginConfig.GabrielArenaCross.value)
            {
                if (Time.time - _lastCrossTime >= 9.0f)
                {
                    _lastCrossTime = Time.time;
                    BossReworkHelper.SpawnGabrielArenaCross(eid, isFirstGabriel: false);
                }
            }

            if (PluginConfig.GabrielSecondFiveSwords == null || PluginConfig.GabrielSecondFiveSwords.value)
            {
                if (Time.time - _lastSwordsTime >= 10.0f) // 10 seconds
                {
                    // The controller is added to the boss on first use and reused after that.
                    var ctrl = __instance.GetComponent<GabrielFiveSwordsController>() ?? __instance.gameObject.AddComponent<GabrielFiveSwordsController>();
                    // The cooldown is only consumed when a salvo actually starts. A call while
                    // spears are still out leaves the timer alone, so the next ChooseAttack can
                    // try again.
                    if (!ctrl.IsActive)
                    {
                        _lastSwordsTime = Time.time;
                        ctrl.TriggerSalvo();
                    }
                }
            }
        }
    }

    /// <summary>
    /// With a 70% chance, moves a teleport target to the side opposite the player's camera direction,
    /// trying a fan of candidates and avoiding walls via raycast.
    /// Applied to MinosPrime and SisyphusPrime.
    /// </summary>
    public static class PrimeTeleportHelper
    {
        public static void TryBiasOppositeSide(ref Vector3 teleportTarget)
        {
            if (PluginConfig.PrimeOppositeTeleport != null && !PluginConfig.PrimeOppositeTeleport.value) return;
            // Random.value above 0.70 returns early, so the target is considered for rewriting on
            // about 70% of calls. The checks below can still leave it unchanged.
            if (UnityEngine.Random.value > 0.70f) return;

            var cc = MonoSingleton<CameraController>.Instance;
            var nm = MonoSingleton<NewMovement>.Instance;
            if (cc == null || cc.cam == null || nm == null) return;

            Vector3 camPos = cc.cam.transform.position;
            Vector3 camFwd = cc.cam.transform.forward;
            Vector3 playerPos = nm.transform.position;

            Vector3 delta = teleportTarget - camPos;
            // A target almost on the camera has no usable direction. Past that check, a dot
            // product above 0.15 means the target lies within about 81 degrees of the view
            // direction, and targets further to the side or behind are kept as they are.
            if (delta.sqrMagnitude < 0.01f) return;

            // Only reinterpret when the boss's current teleport line is pointed near-forward
            if (Vector3.Dot(camFwd, delta.normalized) <= 0.15f) return;

            // Opposite of player's viewing direction
            Vector3 opposite = new Vector3(-camFwd.x, 0f, -camFwd.z);
            // Looking straight up or down makes the flattened vector nearly zero, so the reversed
            // player facing is used instead.
            if (opposite.sqrMagnitude < 0.01f) opposite = -nm.transform.forward;
            // Example of the distance clamp below: a target 25 units from the player gives
            // candidates 18 units out, and one 4 units away gives 8.
            opposite.Normalize();

            // Keep roughly the same travel distance but within the 8-18 unit band
            float distCenter = Mathf.Clamp(Vector3.Distance(playerPos, teleportTarget), 8f, 18f);

            // Movement / blocking mask
            int blockMask = (int)LayerMaskDefaults.Get(LMD.Environment);

            // 5 candidates: straight opposite + fan around it (around opposite direction, not around 180° from travel)
            float[] lateralDeg = { 0f, 35f, -35f, 65f, -65f };
            // Candidates are tried in order: straight opposite first, then 35 and 65 degrees to
            // either side, each with its own ±15 degree jitter. The first candidate that passes
            // both checks wins, and if none passes the original target is kept.
            for (int i = 0; i < lateralDeg.Length; i++)
            {
                float deg = lateralDeg[i];
                // Small angular randomization so attempts aren't deterministic every single teleport
                float jitter = UnityEngine.Random.Range(-15f, 15f);
                Vector3 cand = Quaternion.Euler(0f, deg + jitter, 0f) * opposite;
                Vector3 dest = playerPos + cand * distCenter;
                // Height is taken from the original target, so only the horizontal position
                // changes.
                dest.y = teleportTarget.y;

                Vector3 rayStart = playerPos + Vector3.up * 1.2f;
                Vector3 toCand = (dest + Vector3.up * 1.2f) - rayStart;
                float rayLen = toCand.magnitude;
                // The ray runs from 1.2 units above the player toward the candidate. It tests
                // environment layers only and ignores triggers.
                if (Physics.Raycast(rayStart, toCand.normalized, out var hit, rayLen, blockMask, QueryTriggerInteraction.Ignore))
                {
                    if (hit.distance < 5f) continue; // adjacent wall, reject
                    // A wall farther than 5 units shortens the jump to 1.8 units before the hit.
                    // For example, a hit at 10 units puts the destination 8.2 units out along the
                    // ray, and the destination then drops back to the target height.
                    dest = rayStart + toCand.normalized * (hit.distance - 1.8f);
                    dest.y = teleportTarget.y;
                }

                // Skip if the final candidate point is buried in a solid (sphere overlap ~ boss torso height)
                if (!Physics.CheckSphere(dest + Vector3.up * 1.5f, 0.9f, blockMask, QueryTriggerInteraction.Ignore))
                {
                    // A candidate is accepted only if a sphere of radius 0.9, centred 1.5 units
                    // up, touches no environment collider.
                    teleportTarget = dest;
                    return;
                }
            }
        }
    }

    [HarmonyPatch(typeof(MinosPrime), nameof(MinosPrime.Teleport))]
    public static class MinosPrimeOppositeTeleportPatch
    {
        [HarmonyPrefix]
        public static void Prefix(ref Vector3 teleportTarget)
        {
            // As a prefix, this runs before MinosPrime.Teleport, so the original method uses the
            // rewritten target.
            PrimeTeleportHelper.TryBiasOppositeSide(ref teleportTarget);
        }
    }

    [HarmonyPatch(typeof(SisyphusPrime), nameof(SisyphusPrime.Teleport))]
    public static class SisyphusPrimeOppositeTeleportPatch
    {
        [HarmonyPrefix]
        public static void Prefix(SisyphusPrime __instance, ref Vector3 teleportTarget, Vector3 startPos)
        {
            // This applies the same destination rewrite as Minos Prime, done first. startPos is
            // the pre-teleport position and is not changed by it.
            PrimeTeleportHelper.TryBiasOppositeSide(ref teleportTarget);

            if (__instance == null) return;

            // Leave an afterimage at the start position before the teleport runs.
            if (PluginConfig.PrimeReworkExtra == null || PluginConfig.PrimeReworkExtra.value)
            {
                SisyphusAfterimageBomb.Spawn(startPos);
            }
        }
    }

    /// <summary>
    /// Prime hook break:
    /// - if Minos Prime or Sisyphus Prime stays caught or pulled by the hook for more than 0.5s,
    ///   the hook is released and the player is knocked back away from the boss.
    /// </summary>
    [HarmonyPatch(typeof(HookArm), "FixedUpdate")]
    public static class PrimeHookBreakPatch
    {
        /// <summary>
        /// These are reflection accessors for HookArm's state and caughtEid fields, built once and
        /// reused every physics step.
        /// </summary>
        private static readonly AccessTools.FieldRef<HookArm, HookState> StateRef =
            AccessTools.FieldRefAccess<HookArm, HookState>("state");
        private static readonly AccessTools.FieldRef<HookArm, EnemyIdentifier> CaughtEidRef =
            AccessTools.FieldRefAccess<HookArm, EnemyIdentifier>("caughtEid");

        /// <summary>
        /// Static count of seconds the hook has held a Prime. Any step where the hook does not hold
        /// a live Prime in Caught or Pulling resets it to zero, so only continuous holding counts.
        /// </summary>
        private static float _primeHookTimer = 0f;

        [HarmonyPostfix]
        public static void Postfix(HookArm __instance)
        {
            if (__instance == null) return;
            if (PluginConfig.PrimeHookBreak != null && !PluginConfig.PrimeHookBreak.value)
            {
                _primeHookTimer = 0f;
                return;
            }
            var state = StateRef.Invoke(__instance);
            if (state != HookState.Caught && state != HookState.Pulling)
            {
                _primeHookTimer = 0f;
                return;
            }

            var eid = CaughtEidRef.Invoke(__instance);
            if (eid == null || eid.dead) 
            {
                _primeHookTimer = 0f;
                return;
            }

            if (eid.enemyType != EnemyType.MinosPrime && eid.enemyType != EnemyType.SisyphusPrime) 
            {
                _primeHookTimer = 0f;
                return;
            }

            // Time is counted in fixed steps. At a 0.02 s step, the break comes after about 26
            // consecutive steps, just over 0.5 s.
            _primeHookTimer += Time.fixedDeltaTime;
            if (_primeHookTimer <= 0.5f) return;

            _primeHookTimer = 0f;
            // The timer is reset before the release so the next catch starts counting from zero.
            __instance.StopThrow(1f, true);

            // Release directed away
            var nm = MonoSingleton<NewMovement>.Instance;
            if (nm != null && nm.rb != null)
            {
                // The push direction is horizontal from boss to player. If the two overlap, the
                // reversed player facing is used.
                Vector3 dir = (nm.transform.position - eid.transform.position);
                dir.y = 0f;
                if (dir.sqrMagnitude < 0.01f)
                    dir = -nm.transform.forward;

                // The velocity is replaced, not added to: 14 units per second away from the boss
                // plus 6 upward.
                nm.rb.velocity = dir.normalized * 14f + Vector3.up * 6f;
            }
        }
    }

    /// <summary>Shared runtime timers for the boss reworks: stamina drain, root and slow motion.</summary>
    public static class BossReworkRuntime
    {
        /// <summary>
        /// All timers count down in seconds. Within this class, lastMinosAttackTime changes only in
        /// Reset, which restores it to -99.
        /// </summary>
        public static float divineSilenceTimer = 0f;
        public static float slowMoTimer = 0f;
        public static float minosRootTimer = 0f;
        public static float lastMinosAttackTime = -99f;

        /// <summary>
        /// Reset restores timeScale to 1 only when a slow motion was running, so it leaves any
        /// other time scale in place.
        /// </summary>
        public static void Reset()
        {
            divineSilenceTimer = 0f;
            minosRootTimer = 0f;
            lastMinosAttackTime = -99f;
            if (slowMoTimer > 0f)
            {
                slowMoTimer = 0f;
                Time.timeScale = 1f;
            }
        }

        /// <summary>
        /// The timers only advance when this Update is called, because the static class has no
        /// per-frame hook of its own.
        /// </summary>
        public static void Update()
        {
            if (minosRootTimer > 0f)
                minosRootTimer = Mathf.Max(0f, minosRootTimer - Time.deltaTime);

            if (divineSilenceTimer > 0f)
            {
                divineSilenceTimer -= Time.deltaTime;
                var nm = MonoSingleton<NewMovement>.Instance;
                // The drain only acts above 50: boostCharge falls by 80 per second and stops at
                // 50. For example, from 150 it reaches 50 after 1.25 s of the 3.5 s window.
                if (nm != null && !nm.dead && nm.boostCharge > 50f)
                    nm.boostCharge = Mathf.Max(50f, nm.boostCharge - 80f * Time.deltaTime);
            }

            if (slowMoTimer > 0f)
            {
                // Unscaled time keeps the slow motion to its real duration. With scaled time, a
                // 1.2 s slow motion at 0.45 would last about 2.7 real seconds.
                slowMoTimer -= Time.unscaledDeltaTime;
                if (slowMoTimer <= 0f)
                {
                    slowMoTimer = 0f;
                    var om = MonoSingleton<OptionsManager>.Instance;
                    // If the game is paused when the timer ends, the time scale is left as it is.
                    if (om == null || !om.paused)
                        Time.timeScale = 1f;
                }
            }
        }

        /// <summary>
        /// A new call replaces both the remaining time and the scale. The defaults give 1.2 real
        /// seconds at 0.45 speed.
        /// </summary>
        public static void TriggerSlowMo(float duration = 1.2f, float scale = 0.45f)
        {
            slowMoTimer = duration;
            Time.timeScale = scale;
        }
    }

    public class BossVulnerabilityDebuff : MonoBehaviour
    {
        /// <summary>
        /// The multiplier starts at 1.25 before any Apply. Update only sets it to 1 once a positive
        /// timer runs out.
        /// </summary>
        public float multiplier = 1.25f;
        public float timer;

        public void Apply(float mult, float duration)
        {
            // Apply never weakens an active debuff, because both values take the larger of old and
            // new. For example, 1.25 and 1.5 give 1.5, and a 2 s call with 4 s remaining keeps 4
            // s.
            multiplier = Mathf.Max(multiplier, mult);
            timer = Mathf.Max(timer, duration);
        }

        private void Update()
        {
            if (timer > 0f)
            {
                timer -= Time.deltaTime;
                // Once the timer crosses zero the multiplier drops to 1, so later Apply calls
                // compare against 1.
                if (timer <= 0f)
                    multiplier = 1f;
            }
        }
    }

    /// <summary>Spawns an insignia targeting the player where the thrown weapon is destroyed.</summary>
    public class GabrielThrownEcho : MonoBehaviour
    {
        /// <summary>
        /// Guards OnDestroy so the insignia spawns at most once per component.
        /// </summary>
        private bool _spawned;
        private EnemyIdentifier _owner;

        public void Init(EnemyIdentifier owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// Runs when the thrown object is destroyed and places a player-targeting insignia at its
        /// last position.
        /// </summary>
        private void OnDestroy()
        {
            if (_spawned) return;
            _spawned = true;
            if (PluginConfig.GabrielReworkExtra != null && !PluginConfig.GabrielReworkExtra.value)
                return;

            var nm = MonoSingleton<NewMovement>.Instance;
            if (nm == null || nm.dead) return;

            var prefab = BossReworkHelper.GetVirtueInsigniaPrefab();
            if (prefab == null) return;

            var go = UnityEngine.Object.Instantiate(prefab, transform.position, Quaternion.identity);
            var marker = go.AddComponent<GabrielArenaBeamMarker>();
            // The insignia is marked as first-Gabriel and gets the faster 1.35 wind-up, with 20
            // damage instead of the cross's 25.
            marker.isFirstGabriel = true;
            var ins = go.GetComponent<VirtueInsignia>();
            if (ins != null)
            {
                ins.target = new EnemyTarget(nm.transform);
                ins.damage = 20;
                ins.noTracking = true;
                ins.windUpSpeedMultiplier = 1.35f;
                ins.charges = 0;
            }
        }
    }

    [HarmonyPatch(typeof(Gabriel), nameof(Gabriel.ThrowWeapon))]
    public static class GabrielThrowWeaponReworkPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Gabriel __instance, GameObject projectile)
        {
            if (__instance == null) return;
            // The postfix runs after ThrowWeapon, so thrownObject below already holds the new
            // weapon. The drain timer is set to 3.5 s, replacing any remaining time rather than
            // adding to it.
            if (PluginConfig.GabrielReworkExtra != null && !PluginConfig.GabrielReworkExtra.value) return;

            // Drain the player's stamina while the thrown weapon is out.
            BossReworkRuntime.divineSilenceTimer = 3.5f;

            // Echo insignia where the thrown weapon ends up
            var thrown = Traverse.Create(__instance).Field("thrownObject").GetValue<GameObject>();
            // The check for an existing GabrielThrownEcho stops a second echo from being added if
            // this postfix sees the same object twice.
            if (thrown != null && thrown.GetComponent<GabrielThrownEcho>() == null)
            {
                var echo = thrown.AddComponent<GabrielThrownEcho>();
                echo.Init(__instance.GetComponent<EnemyIdentifier>());
            }
        }
    }

    [HarmonyPatch(typeof(GabrielSecond), nameof(GabrielSecond.ChooseAttack))]
    public static class GabrielSecondExtraReworkPatch
    {
        /// <summary>
        /// This static counter is shared by all GabrielSecond instances. Only calls that get past
        /// the checks above it are counted.
        /// </summary>
        private static int _attackCounter = 0;

        [HarmonyPostfix]
        public static void Postfix(GabrielSecond __instance)
        {
            if (__instance == null) return;
            if (PluginConfig.GabrielReworkExtra != null && !PluginConfig.GabrielReworkExtra.value) return;
            
            // Avoid targets if player is dead
            var nm = MonoSingleton<NewMovement>.Instance;
            if (nm == null || nm.dead) return;

            var animator = __instance.GetComponent<Animator>();
            if (animator != null)
            {
                // Animation runs 22% faster while the player has at least 80 health, and goes back
                // to normal speed below that.
                float speed = nm.hp >= 80 ? 1.22f : 1f;
                animator.speed = speed;
            }

            var eid = __instance.GetComponent<EnemyIdentifier>();
            // enraged is a private field, read by reflection on each call.
            bool enraged = Traverse.Create(__instance).Field("enraged").GetValue<bool>();

            // 2. Brief flash in front of the player's view
            if (enraged && UnityEngine.Random.value < 0.45f)
            {
                var cc = MonoSingleton<CameraController>.Instance;
                if (cc != null && cc.cam != null)
                {
                    // The flash sphere sits 7 units along the camera's view and 1.2 up from the
                    // player. Its collider is removed and it lasts 0.25 s.
                    Vector3 crackPos = nm.transform.position + cc.cam.transform.forward * 7f + Vector3.up * 1.2f;
                    var crack = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    UnityEngine.Object.Destroy(crack.GetComponent<Collider>());
                    crack.transform.position = crackPos;
                    crack.transform.localScale = Vector3.one * 1.8f;
                    var rend = crack.GetComponent<Renderer>();
                    if (rend != null)
                    {
                        var mat = new Material(Shader.Find("Unlit/Color") ?? Shader.Find("Sprites/Default"));
                        mat.color = new Color(1f, 0.85f, 0.2f, 0.85f);
                        rend.material = mat;
                        UnityEngine.Object.Destroy(mat, 0.25f);
                    }
                    UnityEngine.Object.Destroy(crack, 0.25f);
                }
            }

            // 3. Arena fissure every third attack
            _attackCounter++;
            // A fissure comes on every third counted call (counts 3, 6, 9 and so on) and is given
            // the boss's and the player's positions.
            if (_attackCounter % 3 == 0)
            {
                if (eid == null || !eid.dead)
                {
                    GabrielArenaFissure.Spawn(__instance.transform.position, nm.transform.position);
                }
            }
        }
    }
}
