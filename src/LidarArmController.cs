/*
 * Runs a LIDAR scan from the camera while the current arm is this one and punch is held: one scan
 * on the first held frame, then one every 0.2 s until release. During the Lidar challenge a scan
 * is free and casts random rays in a 40° cone, adding colored points to LidarPointCloud; otherwise
 * it costs raicharge and marks nearby enemies with LidarHighlight. A static Instance tracks the
 * last controller to wake, and only that one scans. The static InjectLidarArm clones an existing
 * arm under FistControl, recolors it yellow, attaches controllers and appends it with number 3 to
 * FistControl's private spawned-arm lists; RecolorArm caches its shader in a static field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AddressableAssets;
using BepInEx.Configuration;

namespace UltraSlop
{
    /// <summary>
    /// Handles the LIDAR arm operation: held execution trigger scan logic & dynamic visual recoloring.
    /// </summary>
    public class LidarArmController : MonoBehaviour
    {
        /// <summary>
        /// The arm number InjectLidarArm writes into FistControl's spawned-arm number list.
        /// </summary>
        public const int LIDAR_ARM_INDEX = 3;

        /// <summary>
        /// Set by each Awake, so the last controller to wake wins, and cleared by OnDestroy only if
        /// it still points at the destroyed controller.
        /// </summary>
        public static LidarArmController Instance { get; private set; }

        /// <summary>
        /// Checks if a Punch object belongs to the LIDAR arm (checks self, parents, and the active controller's object).
        /// </summary>
        public static bool IsLidarArm(Punch punch)
        {
            // A null punch is never a LIDAR arm; the checks then go from the punch's own object,
            // to its parents, to the registered controller's object.
            if (punch == null) return false;
            if (punch.GetComponent<LidarArmController>() != null) return true;
            if (punch.GetComponentInParent<LidarArmController>() != null) return true;
            return Instance != null && punch.gameObject == Instance.gameObject;
        }

        /// <summary>
        /// Seconds held since the last scan; zeroed after every scan and on release.
        /// </summary>
        private float _holdTimer = 0f;
        /// <summary>
        /// At 60 fps (about 0.0167 s per frame) a repeat scan fires roughly every 12 frames while
        /// held.
        /// </summary>
        private float _scanInterval = 0.2f; // Scan every 200ms when held
        /// <summary>
        /// Overwritten from config on every active frame, so this start value only applies until
        /// the first Update.
        /// </summary>
        private float _chargeCostPerScan = 0.15f;
        private float _highlightDuration = 5.0f;
        private bool _isHolding = false;
        /// <summary>
        /// False until the first scan of a press, which makes that scan immediate instead of
        /// waiting out the interval.
        /// </summary>
        private bool _firstScanDone = false;
        private float _scanConeAngle = 40f;

        private void Awake()
        {
            // Components added to an inactive object do not wake until it is activated, so an
            // injected arm registers only once shown.
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        private void Update()
        {
            FistControl fc = MonoSingleton<FistControl>.Instance;
            // Without FistControl there is no current arm to test, so nothing scans.
            if (fc == null) return;

            // Only the registered controller scans, so an arm carrying two controllers scans once.
            if (Instance != this) return;

            // Only process if LIDAR arm is currently active
            bool isLidarArmActive = (fc.currentPunch != null && IsLidarArm(fc.currentPunch)) ||
                                    (fc.currentArmObject != null && (fc.currentArmObject.GetComponent<LidarArmController>() != null || fc.currentArmObject.name.Contains("Lidar")));
            // The arm counts as active if the current punch is a LIDAR punch, or the current arm
            // object has a controller or a name containing "Lidar", which the injected clone
            // "LidarArm" has.
            if (!isLidarArmActive) return;

            // Sync settings
            _highlightDuration = PluginConfig.LidarHighlightDuration != null ? PluginConfig.LidarHighlightDuration.value : 5.0f;
            // Both values are read every active frame, so config edits apply from the next scan; a
            // null config entry falls back to the default.
            _chargeCostPerScan = PluginConfig.LidarChargeCost != null ? PluginConfig.LidarChargeCost.value : 0.15f;

            // Check if punch trigger is being held down
            bool punchHeld = CheckPunchHeld();

            // Trace: press at t=0 adds the frame time, then scans and zeroes the timer; later
            // frames add up until the timer reaches 0.2 s, scan again and zero it.
            if (punchHeld)
            {
                _holdTimer += Time.deltaTime;
                if (!_firstScanDone)
                {
                    _firstScanDone = true;
                    PerformScan();
                    _holdTimer = 0f;
                }
                else if (_holdTimer >= _scanInterval)
                {
                    _holdTimer = 0f;
                    PerformScan();
                }
                _isHolding = true;
            }
            else
            {
                // Clearing _firstScanDone on release makes the next press scan at once; the reset
                // runs only on the first released frame after a hold.
                if (_isHolding)
                {
                    _isHolding = false;
                    _firstScanDone = false;
                    _holdTimer = 0f;
                }
            }
        }

        /// <summary>
        /// Any held source returns true at once; exceptions from the input-action reads are
        /// swallowed so the next source is tried.
        /// </summary>
        private bool CheckPunchHeld()
        {
            InputManager im = MonoSingleton<InputManager>.Instance;
            if (im != null && im.InputSource != null)
            {
                try
                {
                    InputActions actions = im.InputSource.Actions;
                    if (actions.Fist.PunchFeedbacker.IsPressed()) return true;
                    if (actions.Fist.Punch.IsPressed()) return true;
                    if (actions.Fist.PunchKnuckleblaster.IsPressed()) return true;
                }
                catch { }

                // Fallback check
                try
                {
                    if (im.InputSource.Punch.IsPressed) return true;
                }
                catch { }
            }

            // When a "Punch" key mapping exists its result is final, so the F and G fallback is
            // only reached without a mapping.
            if (im != null && im.Inputs != null && im.Inputs.TryGetValue("Punch", out var keyCode))
            {
                return Input.GetKey(keyCode);
            }

            // Default keyboard fallbacks for punch (F, G)
            if (Input.GetKey(KeyCode.F) || Input.GetKey(KeyCode.G)) return true;

            return false;
        }

        /// <summary>
        /// Outside the Lidar challenge, charge is taken first and a short charge cancels the whole
        /// scan; inside it, scans are free and only draw points.
        /// </summary>
        public void PerformScan()
        {
            bool isLidarChallenge = (ChallengeManager.CurrentChallenge == ChallengeMode.Lidar);

            // Deduct charge when the LIDAR challenge is not active
            if (!isLidarChallenge)
            {
                WeaponCharges wc = MonoSingleton<WeaponCharges>.Instance;
                if (wc != null)
                {
                    // A scan needs at least the full cost; e.g. with 0.35 charge and cost 0.15,
                    // two scans run (0.35, 0.20, 0.05 left) and the third returns. Without
                    // WeaponCharges the scan runs free.
                    if (wc.raicharge < _chargeCostPerScan)
                    {
                        // Insufficient charge
                        return;
                    }
                    wc.raicharge -= _chargeCostPerScan;
                }
            }

            // Falls back to CameraController's camera, then to a Camera on its object, when
            // Camera.main is missing.
            Camera cam = Camera.main;
            if (cam == null && MonoSingleton<CameraController>.Instance != null)
            {
                cam = MonoSingleton<CameraController>.Instance.cam ?? MonoSingleton<CameraController>.Instance.GetComponent<Camera>();
            }
            if (cam == null) return;

            Vector3 origin = cam.transform.position;
            Vector3 forward = cam.transform.forward;
            Vector3 right = cam.transform.right;
            Vector3 up = cam.transform.up;

            // Range, ray count and color mode come from the upgrade state at each scan, so
            // upgrades apply to the next scan.
            float currentRange = LidarUpgradeManager.GetScanRange();
            int pointsPerScan = LidarUpgradeManager.GetPointsPerScan();
            int colorLevel = LidarUpgradeManager.GetColorFidelity();

            // Execute core scanning routines
            if (isLidarChallenge)
            {
                PerformPointCloudScan(cam, origin, forward, right, up, currentRange, pointsPerScan, colorLevel);
            }
            else
            {
                PerformEnemyHighlightScan(origin, forward, currentRange);
            }

            // Camera feedback
            MonoSingleton<CameraController>.Instance?.CameraShake(0.06f);
        }

        /// <summary>
        /// Gets or creates the point cloud, clears points that new geometry now blocks inside the
        /// cone, then adds one point per ray that hits something.
        /// </summary>
        private void PerformPointCloudScan(Camera cam, Vector3 origin, Vector3 forward, Vector3 right, Vector3 up, float range, int numRays, int colorLevel)
        {
            LidarPointCloud pc = LidarPointCloud.Instance;
            if (pc == null)
            {
                LidarPointCloud.EnsureInstance();
                pc = LidarPointCloud.Instance;
            }
            if (pc == null) return;

            // Offsets are scaled to a disk of this radius one unit in front of the camera;
            // tan(40°) ≈ 0.84, so the widest rays lean about 40° off forward.
            float maxConeRadius = Mathf.Tan(_scanConeAngle * Mathf.Deg2Rad);

            // Hit every layer except layers 2 and 18
            int hitMask = ~((1 << 2) | (1 << 18));

            // Step 1: Remove only ghost occlusion/blocker points, NOT real environment points!
            // A point is a "ghost" only if an actual raycast hits geometry BEFORE the point distance.
            pc.RemoveGhostPoints(origin, forward, _scanConeAngle, range, hitMask, 60);

            // Step 2: Cast random points in a cone
            int raysCast = 0;
            // Random offsets fall inside the disk, and a miss adds nothing, so a scan adds at most
            // numRays points.
            for (int i = 0; i < numRays; i++)
            {
                // Generate random point in unit circle (uniform distribution)
                Vector2 unitCircle = UnityEngine.Random.insideUnitCircle * maxConeRadius;

                // Construct ray direction vector
                Vector3 rayDir = (forward + right * unitCircle.x + up * unitCircle.y).normalized;

                // Triggers are ignored, so only solid colliders within range and on the mask leave
                // points.
                if (Physics.Raycast(origin, rayDir, out RaycastHit hit, range, hitMask, QueryTriggerInteraction.Ignore))
                {
                    // Determine point color based on fidelity level and hit/rendering properties
                    Color col = GetPointColor(hit, range, colorLevel);

                    // Add point with slight normal offset so it doesn't z-fight
                    pc.AddPoint(hit.point + hit.normal * 0.04f, col);
                    raysCast++;
                }
            }
        }

        /// <summary>
        /// Two passes share one set, so each enemy is highlighted at most once per scan, whichever
        /// pass finds it first.
        /// </summary>
        private void PerformEnemyHighlightScan(Vector3 origin, Vector3 forward, float range)
        {
            HashSet<EnemyIdentifier> highlightedEnemies = new HashSet<EnemyIdentifier>();

            // Step 1: Physical overlapping scan (enemy layers plus layers 10, 11 and 12)
            int layerMask = (int)LayerMaskDefaults.Get(LMD.Enemies) | (1 << 10) | (1 << 11) | (1 << 12);
            // Triggers are included here, so trigger-only enemy colliders on these layers are also
            // found.
            Collider[] hits = Physics.OverlapSphere(origin, range, layerMask, QueryTriggerInteraction.Collide);

            foreach (Collider c in hits)
            {
                if (c == null) continue;
                EnemyIdentifier eid = c.GetComponentInParent<EnemyIdentifier>() ?? c.GetComponent<EnemyIdentifier>();
                if (eid == null || eid.dead || highlightedEnemies.Contains(eid)) continue;

                Vector3 toEnemy = eid.transform.position - origin;
                float dist = toEnemy.magnitude;
                // Distance is taken to the enemy's transform, not the collider, so a collider
                // inside the sphere whose enemy root lies beyond range is skipped.
                if (dist > range) continue;

                // If enemy is very close, highlight regardless of angle. Otherwise, check vision cone.
                if (dist > 15f && Vector3.Dot(forward, toEnemy.normalized) < 0.15f) continue; 

                // Reaching here means the enemy is within 15 units, or its direction has a dot of
                // at least 0.15 with forward (about 81°); e.g. an enemy 20 units straight to the
                // side (dot 0) is skipped, at 10 units it is kept.
                highlightedEnemies.Add(eid);
                LidarHighlight.ApplyHighlight(eid, _highlightDuration);
            }

            // Step 2: Native EnemyTracker fallback / complementary scan (captures all active enemies in scene)
            EnemyTracker et = MonoSingleton<EnemyTracker>.Instance;
            // Applies the same filters to the tracker's enemy list without physics, catching
            // enemies the sphere missed.
            if (et != null)
            {
                var currentEnemies = et.GetCurrentEnemies();
                if (currentEnemies != null)
                {
                    for (int i = 0; i < currentEnemies.Count; i++)
                    {
                        EnemyIdentifier eid = currentEnemies[i];
                        if (eid == null || eid.dead || highlightedEnemies.Contains(eid)) continue;

                        Vector3 toEnemy = eid.transform.position - origin;
                        float dist = toEnemy.magnitude;
                        if (dist > range) continue;

                        if (dist > 15f && Vector3.Dot(forward, toEnemy.normalized) < 0.15f) continue;

                        highlightedEnemies.Add(eid);
                        LidarHighlight.ApplyHighlight(eid, _highlightDuration);
                    }
                }
            }

            // Logged on every non-challenge scan, including scans that highlight nobody.
            Plugin.Log.LogInfo($"[UltraSlop] Enemy highlight scan: {highlightedEnemies.Count} enemies highlighted through walls for {_highlightDuration:F1}s.");
        }

        /// <summary>
        /// Colors one hit point by fidelity level; unknown levels fall back to the level 0 yellow.
        /// </summary>
        private Color GetPointColor(RaycastHit hit, float range, int colorLevel)
        {
            switch (colorLevel)
            {
                case 0: // Mono Yellow
                    return new Color(1f, 0.9f, 0.05f, 1f);

                case 1: // Distance Spectral
                {
                    // t is hit distance over range, split into four equal bands; e.g. a hit at 30
                    // with range 100 gives t=0.3, the second band, 20% of the way from teal to
                    // green.
                    float t = Mathf.Clamp01(hit.distance / range);
                    if (t < 0.25f)
                        return Color.Lerp(new Color(0.1f, 0.6f, 1f), new Color(0f, 1f, 0.8f), t / 0.25f);
                    else if (t < 0.5f)
                        return Color.Lerp(new Color(0f, 1f, 0.8f), new Color(0.2f, 1f, 0.2f), (t - 0.25f) / 0.25f);
                    else if (t < 0.75f)
                        return Color.Lerp(new Color(0.2f, 1f, 0.2f), new Color(1f, 0.95f, 0.1f), (t - 0.5f) / 0.25f);
                    else
                        return Color.Lerp(new Color(1f, 0.95f, 0.1f), new Color(1f, 0.2f, 0.1f), (t - 0.75f) / 0.25f);
                }

                case 2: // Tactical Semantic (enemy=red, surface normal=orientation)
                {
                    if (hit.collider == null) return Color.yellow;
                    if (hit.collider.GetComponentInParent<EnemyIdentifier>() != null) return new Color(1f, 0.15f, 0.15f, 1f); // Hostile red
                    
                    // The normal's dot with world up picks the class: above 0.55 (within about 57°
                    // of up) is floor, below -0.55 is ceiling, anything between is wall.
                    float dotUp = Vector3.Dot(hit.normal, Vector3.up);
                    if (dotUp > 0.55f) return new Color(0.2f, 0.95f, 0.3f, 1f); // Floor = green
                    if (dotUp < -0.55f) return new Color(1f, 0.55f, 0.1f, 1f); // Ceiling = orange
                    return new Color(0.2f, 0.75f, 1f, 1f); // Wall = cyan
                }

                case 3: // Matching Color reflection
                {
                    if (hit.collider == null) return Color.yellow;
                    if (hit.collider.GetComponentInParent<EnemyIdentifier>() != null) return new Color(1f, 0.15f, 0.15f, 1f);
                    
                    // Uses the shared material, so reading the color creates no material instance.
                    Renderer rend = hit.collider.GetComponent<Renderer>() ?? hit.collider.GetComponentInChildren<Renderer>();
                    if (rend != null && rend.sharedMaterial != null)
                    {
                        Material mat = rend.sharedMaterial;
                        if (mat.HasProperty("_Color"))
                        {
                            Color c = mat.color;
                            // Near-black colors skip to the normal-based fallback; others are
                            // brightened, e.g. r=0.5 becomes 0.85 and r=0.7 gives 1.13, clamped to
                            // 1.
                            if (c.r + c.g + c.b > 0.05f) // If it's not pure black
                            {
                                c.r = Mathf.Clamp01(c.r * 1.4f + 0.15f);
                                c.g = Mathf.Clamp01(c.g * 1.4f + 0.15f);
                                c.b = Mathf.Clamp01(c.b * 1.4f + 0.15f);
                                c.a = 1f;
                                return c;
                            }
                        }
                    }
                    // Used when no renderer, material or usable _Color is found: upward-facing
                    // surfaces get a pale green, the rest a pale blue.
                    if (Vector3.Dot(hit.normal, Vector3.up) > 0.5f) return new Color(0.7f, 0.8f, 0.7f, 1f);
                    return new Color(0.85f, 0.85f, 0.95f, 1f);
                }

                default: // Mono Yellow
                    return new Color(1f, 0.9f, 0.05f, 1f);
            }
        }


        // --- Stunning Yellow Diegetic Arm Injection Logic ---

        private static Shader _customColorsShader;

        /// <summary>
        /// Injects the LIDAR arm into FistControl if not already present.
        /// </summary>
        public static void InjectLidarArm(FistControl fc)
        {
            // Adds the arm only when the Lidar challenge is active or the arm is equipped; any
            // exception is logged instead of thrown.
            if (fc == null) return;

            try
            {
                // Get private fields via Harmony Traverse
                List<int> spawnedArmNums = Traverse.Create(fc).Field("spawnedArmNums").GetValue<List<int>>();
                List<GameObject> spawnedArms = Traverse.Create(fc).Field("spawnedArms").GetValue<List<GameObject>>();

                // Missing lists abort; an existing number 3 in the list makes repeated calls add
                // nothing.
                if (spawnedArmNums == null || spawnedArms == null) return;

                // Check if already exists
                if (spawnedArmNums.Contains(3)) return;

                bool isChallengeActive = (ChallengeManager.CurrentChallenge == ChallengeMode.Lidar);
                bool isArmEquipped = ModSaveManager.LidarArmEquipped;

                if (!isChallengeActive && !isArmEquipped)
                {
                    return;
                }

                // Find a prefab to clone (first spawned arm, otherwise the blue arm asset)
                GameObject srcPrefab = null;
                // Prefers the first already spawned arm, else the blue arm asset; a failed asset
                // load leaves no source and the call returns.
                if (spawnedArms.Count > 0 && spawnedArms[0] != null) srcPrefab = spawnedArms[0];
                else if (fc.blueArm != null)
                {
                    try { srcPrefab = fc.blueArm.ToAsset(); } catch { }
                }

                if (srcPrefab == null) return;

                // Clone the object
                GameObject lidarArmObj = UnityEngine.Object.Instantiate(srcPrefab, fc.transform);
                // This name also satisfies the "Lidar" check in Update.
                lidarArmObj.name = "LidarArm";
                // Kept inactive, so its controllers do not wake until the game shows this arm.
                lidarArmObj.SetActive(false);

                // Recolor to super bright stunning yellow
                RecolorArm(lidarArmObj, new Color(1.0f, 0.85f, 0.0f, 1.0f));

                // Add LIDAR behavior component
                if (lidarArmObj.GetComponent<LidarArmController>() == null)
                {
                    // A controller goes on the root and, if different, the Punch object; whichever
                    // wakes last becomes Instance and the other skips scanning.
                    lidarArmObj.AddComponent<LidarArmController>();
                }

                // Ensure Punch type is standard fist
                Punch lidarPunch = lidarArmObj.GetComponent<Punch>() ?? lidarArmObj.GetComponentInChildren<Punch>(true);
                if (lidarPunch != null)
                {
                    // Forced to the standard fist type so the clone punches like the standard arm.
                    lidarPunch.type = FistType.Standard;
                    // Guarantee controller exists on Punch object too
                    if (lidarPunch.GetComponent<LidarArmController>() == null)
                    {
                        lidarPunch.gameObject.AddComponent<LidarArmController>();
                    }
                }

                // Append to game arm state arrays
                spawnedArms.Add(lidarArmObj);
                // Both lists grow by one at the end, keeping the arm and its number at matching
                // positions.
                spawnedArmNums.Add(3);

                Plugin.Log.LogInfo("[UltraSlop] LIDAR arm injected successfully.");
            }
            catch (Exception ex)
            {
                Debug.LogError($"[UltraSlop] Failed to inject LIDAR arm: {ex}");
            }
        }

        /// <summary>
        /// Gives every renderer copies of its materials with the custom-color shader and three
        /// yellow tones, plus a property block with the same colors.
        /// </summary>
        private static void RecolorArm(GameObject armObj, Color targetColor)
        {
            // Load vertexlit-customcolors-emissive shader
            if (_customColorsShader == null)
            {
                // Loads once and caches in the static field; if the Addressables load throws, the
                // shader is looked up by name, and a null result is retried on the next call.
                try
                {
                    _customColorsShader = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<Shader>(
                        "Assets/Shaders/Special/ULTRAKILL-vertexlit-customcolors-emissive.shader").WaitForCompletion();
                }
                catch
                {
                    _customColorsShader = Shader.Find("ULTRAKILL/VertexLit/CustomColorsEmissive");
                }
            }

            Color col1 = new Color(1.0f, 0.88f, 0.05f, 1.0f);       // Bright stunning safety yellow
            Color col2 = new Color(0.22f, 0.2f, 0.03f, 1.0f);       // Metallic gold-dark grey
            Color col3 = new Color(1.0f, 1.0f, 0.3f, 1.0f);         // Emissive energy yellow

            int prop1 = Shader.PropertyToID("_CustomColor1");
            int prop2 = Shader.PropertyToID("_CustomColor2");
            int prop3 = Shader.PropertyToID("_CustomColor3");

            MaterialPropertyBlock mpb = new MaterialPropertyBlock();
            mpb.SetColor(prop1, col1);
            mpb.SetColor(prop2, col2);
            mpb.SetColor(prop3, col3);

            foreach (Renderer r in armObj.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;

                Material[] mats = r.materials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null) continue;

                    // Each slot gets a fresh copy before editing, so the source arm's materials
                    // are not recolored.
                    mats[i] = new Material(mats[i]);
                    // If no shader was found the copy keeps its own shader but still receives the
                    // colors.
                    if (_customColorsShader != null)
                    {
                        mats[i].shader = _customColorsShader;
                    }

                    mats[i].SetColor(prop1, col1);
                    mats[i].SetColor(prop2, col2);
                    mats[i].SetColor(prop3, col3);

                    if (mats[i].HasProperty("_Color"))
                    {
                        mats[i].color = col1;
                    }
                    if (mats[i].HasProperty("_EmissionColor"))
                    {
                        mats[i].SetColor("_EmissionColor", col3);
                    }

                    // Set to Transparent queue if challenge is active so LIDAR points render behind it
                    if (ChallengeManager.CurrentChallenge == ChallengeMode.Lidar)
                    {
                        // Read at injection time, so only arms injected during the challenge get
                        // the later queue, which draws them after the LIDAR points.
                        mats[i].renderQueue = 3300;
                    }
                }
                // The materials getter returns an array, so the edited array must be assigned back
                // to take effect.
                r.materials = mats;
                r.SetPropertyBlock(mpb);
            }
        }
    }
}
