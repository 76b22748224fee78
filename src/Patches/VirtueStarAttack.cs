/*
 * Extends the Virtue insignia attack with extra beams and coin parries. A postfix on the
 * insignia's Start attaches a VirtueStarAttackController. While the insignia is activating, the
 * controller clones its ring sprites once for each extra beam rotation of the current mode, and
 * the Explode postfix has it clone the explosion at those rotations, rescaled each frame to follow
 * the original. Coins trigger a parry in two ways, by coming close during the controller's
 * per-frame check or by touching the insignia's trigger; both call ParryWithCoin, which sets the
 * controller's isParried flag, silences every beam, rewards the player and fires reflected beams
 * that sweep and damage enemies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace UltraSlop.Patches
{
    // Instantiates extra beams + telegraph rings for Star/Cross modes
    public class VirtueStarAttackController : MonoBehaviour
    {
        /// <summary>
        /// Taken from the same object in Awake; while it is null, Update and the coin check do
        /// nothing.
        /// </summary>
        public VirtueInsignia insignia;
        /// <summary>
        /// Set by ParryWithCoin; once it is true, Update does nothing, OnExplode returns early and
        /// further parries are refused.
        /// </summary>
        public bool isParried;

        /// <summary>
        /// Set only in OnExplode, and it switches Update from keeping up the telegraph rings to
        /// scaling the beams.
        /// </summary>
        private bool _hasExploded = false;
        /// <summary>
        /// Set before any early return in SpawnTelegraphRings, so ring creation is tried once even
        /// when Full mode, missing rotations or too few sprites yield no rings.
        /// </summary>
        private bool _telegraphSpawned = false;
        private readonly List<GameObject> _extraBeams = new List<GameObject>();
        private readonly List<TelegraphAxis> _telegraphAxes = new List<TelegraphAxis>();
        private GameObject _container;

        /// <summary>
        /// One extra set of rings: a root turned to an extra beam's axis, holding clones of the
        /// insignia's ring sprites from index 1 on.
        /// </summary>
        private struct TelegraphAxis
        {
            public GameObject root;
            public List<SpriteRenderer> rings;
        }

        private void Awake()
        {
            insignia = GetComponent<VirtueInsignia>();
        }

        /// <summary>
        /// Each frame checks for coins first, then pins the container to the insignia, then either
        /// scales the cloned beams or keeps the telegraph rings in step.
        /// </summary>
        private void Update()
        {
            if (insignia == null) return;

            if (isParried)
            {
                return;
            }

            CheckCoinInterception();

            if (_container != null)
            {
                _container.transform.position = insignia.transform.position;
                // Resetting the container's rotation each frame keeps the extra beams' directions
                // fixed in world space, because each clone's rotation is set relative to the
                // container.
                _container.transform.rotation = Quaternion.identity;
            }

            if (_hasExploded)
            {
                if (insignia.explosion != null)
                {
                    // Sync extra beams' scale with the original explosion's growing scale
                    Vector3 baseScale = insignia.explosion.transform.localScale;
                    for (int i = 0; i < _extraBeams.Count; i++)
                    {
                        GameObject extra = _extraBeams[i];
                        if (extra != null)
                        {
                            extra.transform.localScale = baseScale;
                        }
                    }
                }
            }
            else
            {
                // Telegraphing phase
                if (VirtueAttackHelper.ActivatingRef(insignia))
                {
                    if (!_telegraphSpawned)
                    {
                        SpawnTelegraphRings();
                    }
                    UpdateTelegraphRings();
                }
            }
        }

        /// <summary>
        /// Parries with the first usable coin, in tracker order, within range of the insignia.
        /// Range is larger while the beam is active (4.5 horizontal or 10 in 3D) than during the
        /// telegraph (3.5 or 7). Nothing happens in any other phase or when the option is off.
        /// </summary>
        private void CheckCoinInterception()
        {
            if (isParried || insignia == null) return;

            // A null config entry leaves parrying allowed.
            if (PluginConfig.VirtueBeamParryable != null && !PluginConfig.VirtueBeamParryable.value)
            {
                return;
            }

            CoinTracker tracker = MonoSingleton<CoinTracker>.Instance;
            if (tracker == null || tracker.revolverCoinsList == null || tracker.revolverCoinsList.Count == 0) return;

            Vector3 vPos = insignia.transform.position;
            bool isActiveBeam = insignia.explosion != null && insignia.explosion.activeSelf;
            bool isTelegraph = VirtueAttackHelper.ActivatingRef(insignia);

            float detectionRadius = 0f;
            float detectionDistance3D = 0f;
            if (isActiveBeam)
            {
                detectionRadius = 4.5f;
                detectionDistance3D = 10f;
            }
            else if (isTelegraph)
            {
                detectionRadius = 3.5f;
                detectionDistance3D = 7f;
            }
            else
            {
                return; // Not in hostile phase
            }

            for (int i = 0; i < tracker.revolverCoinsList.Count; i++)
            {
                Coin coin = tracker.revolverCoinsList[i];
                if (coin == null || coin.shot || !coin.gameObject.activeInHierarchy) continue;

                Vector3 cPos = coin.transform.position;
                float dist3D = Vector3.Distance(cPos, vPos);
                // Horizontal distance ignores height, so during the telegraph a coin 20 units up
                // and 3 across gives dist2D 3 ≤ 3.5 and parries, even though dist3D is about 20.2.
                float dist2D = Vector2.Distance(new Vector2(cPos.x, cPos.z), new Vector2(vPos.x, vPos.z));

                if (dist2D <= detectionRadius || dist3D <= detectionDistance3D)
                {
                    VirtueCoinParryHelper.ParryWithCoin(coin, insignia);
                    // Stops after the first parry; the parry sets isParried, so later coins would
                    // be refused anyway.
                    return;
                }
            }
        }

        /// <summary>
        /// Builds one axis for each rotation from GetRotations(mode). Nothing is built for Full
        /// mode, for an empty rotation list, or for fewer than two ring sprites, because sprite 0
        /// is skipped. For example, 3 rotations and 4 ring sprites give 3 axes with 3 clones each.
        /// </summary>
        private void SpawnTelegraphRings()
        {
            _telegraphSpawned = true;
            VirtueBeamMode mode = VirtueAttackHelper.GetActiveMode(insignia);
            if (mode == VirtueBeamMode.Full) return;

            Quaternion[] raysRotations = VirtueAttackHelper.GetRotations(mode);
            if (raysRotations == null || raysRotations.Length == 0) return;

            SpriteRenderer[] originalRings = VirtueAttackHelper.SpritesRef(insignia);
            if (originalRings == null || originalRings.Length <= 1) return;

            // Create telegraph rings for each axis' rotation
            for (int a = 0; a < raysRotations.Length; a++)
            {
                Quaternion rot = raysRotations[a];

                // Axis clone
                GameObject axisRoot = new GameObject($"VirtueTelegraphAxis_{a}");
                // The axis is parented in local space and given the extra rotation, so it repeats
                // the insignia's ring layout turned onto that beam's direction.
                axisRoot.transform.SetParent(insignia.transform, false);
                axisRoot.transform.localPosition = Vector3.zero;
                axisRoot.transform.localRotation = rot;

                List<SpriteRenderer> clonedSprites = new List<SpriteRenderer>();

                // Starts at index 1, skipping the first sprite; null sources are skipped, so an
                // axis can hold fewer clones than there are sprites.
                for (int i = 1; i < originalRings.Length; i++)
                {
                    SpriteRenderer src = originalRings[i];
                    if (src == null) continue;

                    GameObject ringGo = new GameObject($"Ring_{i}");
                    ringGo.transform.SetParent(axisRoot.transform, false);
                    ringGo.transform.localPosition = src.transform.localPosition;
                    ringGo.transform.localRotation = src.transform.localRotation;
                    ringGo.transform.localScale = src.transform.localScale;

                    // Only the sprite, material, color and sorting settings are copied onto a bare
                    // object, so no other component of the source ring is duplicated.
                    SpriteRenderer sr = ringGo.AddComponent<SpriteRenderer>();
                    sr.sprite = src.sprite;
                    sr.material = src.material;
                    sr.color = src.color;
                    sr.sortingLayerID = src.sortingLayerID;
                    sr.sortingOrder = src.sortingOrder;

                    clonedSprites.Add(sr);
                }

                _telegraphAxes.Add(new TelegraphAxis { root = axisRoot, rings = clonedSprites });
            }
        }

        /// <summary>
        /// Each frame, copies every source ring's local position and active state onto its clones,
        /// so the extra rings animate in step with the original.
        /// </summary>
        private void UpdateTelegraphRings()
        {
            var originalRings = VirtueAttackHelper.SpritesRef(insignia);
            if (originalRings == null)
            {
                return;
            }

            for (int a = 0; a < _telegraphAxes.Count; a++)
            {
                var axis = _telegraphAxes[a];
                if (axis.root == null)
                {
                    continue;
                }

                for (int i = 0; i < axis.rings.Count; i++)
                {
                    // Clone i pairs with source ring i + 1 because index 0 was skipped when
                    // spawning.
                    int originalIdx = i + 1;
                    if (originalIdx < originalRings.Length && originalRings[originalIdx] != null)
                    {
                        var src = originalRings[originalIdx];
                        var dest = axis.rings[i];
                        if (dest != null)
                        {
                            dest.transform.localPosition = src.transform.localPosition;
                            dest.gameObject.SetActive(src.gameObject.activeSelf);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Called from the Explode postfix and runs only once. It removes the telegraph rings and,
        /// unless the mode is Full, clones the explosion under a new container once for each extra
        /// rotation. It does nothing once the attack is parried or when there is no explosion.
        /// </summary>
        public void OnExplode()
        {
            if (_hasExploded || isParried || insignia == null || insignia.explosion == null) return;
            _hasExploded = true;

            DestroyTelegraphRings();

            VirtueBeamMode mode = VirtueAttackHelper.GetActiveMode(insignia);
            if (mode == VirtueBeamMode.Full) return;

            Quaternion[] raysRotations = VirtueAttackHelper.GetRotations(mode);
            if (raysRotations == null || raysRotations.Length == 0) return;

            _container = new GameObject("VirtueBeamsContainer");
            _container.transform.position = insignia.transform.position;
            _container.transform.rotation = Quaternion.identity;
            // Parenting with worldPositionStays true keeps the container's world position and
            // identity rotation.
            _container.transform.SetParent(insignia.transform, true);

            // Read once so the clones start at the original's scale; Update keeps them matched
            // afterwards.
            Vector3 originalScale = insignia.explosion.transform.localScale;

            for (int i = 0; i < raysRotations.Length; i++)
            {
                Quaternion rot = raysRotations[i];

                // Each beam is built in its own try block, so one failure does not stop the rest;
                // a beam that throws is logged and not added to _extraBeams.
                try
                {
                    // Instantiate an extra exact clone of the game's original explosion component
                    GameObject extra = GameObject.Instantiate(insignia.explosion, _container.transform);
                    extra.name = $"VirtueExtraBeam_{i}";
                    extra.transform.localPosition = Vector3.zero;
                    extra.transform.localRotation = rot;
                    extra.transform.localScale = originalScale;

                    // Disable AudioSources inside extra clones (original beam handles aesthetics/sound)
                    var srcAudio = extra.GetComponent<AudioSource>();
                    if (srcAudio != null)
                        srcAudio.enabled = false;

                    foreach (var ac in extra.GetComponentsInChildren<AudioSource>(true))
                    {
                        ac.enabled = false;
                    }

                    // Disable Lights on extra clones
                    var srcLight = extra.GetComponent<Light>();
                    if (srcLight != null)
                        srcLight.enabled = false;

                    foreach (var lc in extra.GetComponentsInChildren<Light>(true))
                    {
                        lc.enabled = false;
                    }

                    // Add proxy triggers to redirect player hits to the central controller
                    foreach (var col in extra.GetComponentsInChildren<Collider>(true))
                    {
                        if (col.gameObject.GetComponent<VirtueBeamTriggerProxy>() == null)
                        {
                            var proxy = col.gameObject.AddComponent<VirtueBeamTriggerProxy>();
                            proxy.insignia = insignia;
                        }
                    }
                    if (extra.GetComponent<Collider>() != null && extra.GetComponent<VirtueBeamTriggerProxy>() == null)
                    {
                        var proxy = extra.AddComponent<VirtueBeamTriggerProxy>();
                        proxy.insignia = insignia;
                    }

                    // Instantiate copies the source's active state, so the clone is switched on
                    // explicitly here.
                    extra.SetActive(true);
                    _extraBeams.Add(extra);
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogError($"[VirtueAttack] Error creating extra beam {i}: {ex.Message}");
                }
            }

            Plugin.Log?.LogInfo($"[VirtueAttack] Spawned {_extraBeams.Count} extra beams for preset/mode {mode}!");
        }

        /// <summary>
        /// Runs on a parry. The clones are deactivated right away because Destroy on their
        /// container only takes effect at the end of the frame; after that the list is emptied and
        /// the original explosion is switched off too.
        /// </summary>
        public void SilenceHostileBeams()
        {
            DestroyTelegraphRings();
            for (int i = 0; i < _extraBeams.Count; i++)
            {
                if (_extraBeams[i] != null)
                {
                    _extraBeams[i].SetActive(false);
                }
            }
            _extraBeams.Clear();

            if (_container != null)
            {
                Destroy(_container);
            }

            if (insignia != null && insignia.explosion != null)
            {
                insignia.explosion.SetActive(false);
            }
        }

        private void DestroyTelegraphRings()
        {
            for (int a = 0; a < _telegraphAxes.Count; a++)
            {
                if (_telegraphAxes[a].root != null)
                {
                    Destroy(_telegraphAxes[a].root);
                }
            }
            _telegraphAxes.Clear();
        }

        /// <summary>
        /// Removes rings, container and clones when the controller is destroyed, so no beam
        /// outlives its insignia.
        /// </summary>
        private void OnDestroy()
        {
            DestroyTelegraphRings();
            if (_container != null)
            {
                Destroy(_container);
            }
            for (int i = 0; i < _extraBeams.Count; i++)
            {
                if (_extraBeams[i] != null)
                {
                    Destroy(_extraBeams[i]);
                }
            }
            _extraBeams.Clear();
        }
    }

    // Custom coin-parry logic
    public static class VirtueCoinParryHelper
    {
        /// <summary>
        /// Every parry comes through here. It refuses a null or spent coin and an insignia that is
        /// already parried, then marks the coin shot and the controller parried before anything
        /// else, so a second call in the same frame stops at those checks. It then plays effects,
        /// rewards the player, fires the reflected beams, and deletes the coin last, after its
        /// position and effect prefabs have been used.
        /// </summary>
        public static void ParryWithCoin(Coin coin, VirtueInsignia vi)
        {
            if (coin == null || coin.shot || vi == null) return;

            // Prevent duplicate parries in one hit
            VirtueStarAttackController sc = vi.GetComponent<VirtueStarAttackController>();
            if (sc != null && sc.isParried) return;

            coin.shot = true;
            if (sc != null)
            {
                sc.isParried = true;
                sc.SilenceHostileBeams();
            }

            // Stop Virtue's contact damage with the player
            VirtueAttackHelper.HasHitTargetRef(vi) = true;

            Vector3 pos = coin.transform.position;

            // Parry visuals and sounds
            if (coin.coinHitSound != null)
            {
                GameObject.Instantiate(coin.coinHitSound, pos, Quaternion.identity);
            }
            if (coin.flash != null)
            {
                GameObject.Instantiate(coin.flash, pos, Quaternion.identity);
            }

            if (MonoSingleton<TimeController>.Instance != null)
            {
                MonoSingleton<TimeController>.Instance.ParryFlash();
                MonoSingleton<TimeController>.Instance.HitStop(0.12f);
            }
            if (MonoSingleton<CameraController>.Instance != null)
            {
                MonoSingleton<CameraController>.Instance.CameraShake(0.7f);
            }

            // Player reward: at least 100 HP and full boost charge
            NewMovement player = MonoSingleton<NewMovement>.Instance;
            if (player != null && !player.dead)
            {
                // HP only rises to 100: 40 becomes 100, while 150 stays 150. Boost charge is set
                // to 300 either way.
                player.hp = Mathf.Max(player.hp, 100);
                player.boostCharge = 300f;
            }

            // Style points: "DIVINE COIN RICOSHOT" (localized)
            if (MonoSingleton<StyleHUD>.Instance != null)
            {
                // The Russian label is used only when the language is set to Russian; a null
                // config entry gives English.
                string styleName = (PluginConfig.Language != null && PluginConfig.Language.value == ModLanguage.Russian)
                    ? "<color=#ffd700>+ СВЯТОЙ РИКОШЕТ</color>"
                    : "<color=#ffd700>+ DIVINE COIN RICOSHOT</color>";
                MonoSingleton<StyleHUD>.Instance.AddPoints(250, styleName, null, null, -1, "", "");
            }

            // Coin redirection: coin reflects Virtue's beam to target enemies
            RedirectBeamsFromCoin(pos, vi);

            coin.GetDeleted();
        }

        // Coin reflects Virtue's beam back toward target enemies
        private static void RedirectBeamsFromCoin(Vector3 coinPos, VirtueInsignia vi)
        {
            VirtueBeamMode mode = VirtueAttackHelper.GetActiveMode(vi);

            // Number of reflected beams depends on the current mode
            int numReflectedBeams = 1;
            if (mode == VirtueBeamMode.Cross) numReflectedBeams = 3;
            else if (mode == VirtueBeamMode.Star) numReflectedBeams = 9;

            // Find living enemies sorted by proximity to coin
            List<EnemyIdentifier> targets = UnityEngine.Object.FindObjectsOfType<EnemyIdentifier>()
                .Where(e => e != null && !e.dead && e.gameObject.activeInHierarchy)
                .OrderBy(e => Vector3.Distance(coinPos, e.transform.position))
                .ToList();

            // Without its own explosion, the beam visual comes from the reference manager's Virtue
            // insignia; if neither exists, no visual is shown but damage still applies.
            GameObject sourceExplosion = (vi != null) ? vi.explosion : null;
            if (sourceExplosion == null)
            {
                var refVi = MonoSingleton<DefaultReferenceManager>.Instance?.virtue?.GetComponentInChildren<VirtueInsignia>();
                if (refVi != null) sourceExplosion = refVi.explosion;
            }

            Plugin.Log?.LogInfo($"[VirtueCoinParry] Coin reflected {numReflectedBeams} beams (mode: {mode}) across {targets.Count} enemies!");

            // Uses the CameraController when it exists, otherwise the main camera; forward falls
            // back to world forward when neither is found.
            Transform cam = !MonoSingleton<CameraController>.Instance ? Camera.main?.transform : MonoSingleton<CameraController>.Instance.transform;
            Vector3 forward = (cam != null) ? cam.forward : Vector3.forward;

            for (int i = 0; i < numReflectedBeams; i++)
            {
                EnemyIdentifier target = null;
                if (targets.Count > 0)
                {
                    target = targets[i % targets.Count];
                }

                Vector3 targetPos;
                if (target != null)
                {
                    targetPos = target.transform.position + Vector3.up * 0.8f;
                }
                else
                {
                    // With no enemies, the beam aims 50 units ahead along the camera's forward.
                    targetPos = coinPos + forward * 50f;
                }

                // Apply slight spread offset so parallel beams are distinct
                Vector3 startPos = coinPos;
                if (numReflectedBeams > 1)
                {
                    Vector3 randomRight = Vector3.right;
                    if (cam != null) randomRight = cam.right;

                    // Start points lie on a 0.35-unit circle around the coin, evenly spaced around
                    // the forward axis, so 3 beams start 120 degrees apart.
                    Vector3 spreadOffset = Quaternion.AngleAxis(i * (360f / numReflectedBeams), forward) * randomRight * 0.35f;
                    startPos += spreadOffset;
                }

                Vector3 dir = (targetPos - startPos).normalized;
                // When start and target coincide, normalized gives a zero vector, so the beam uses
                // forward instead.
                if (dir == Vector3.zero) dir = forward;

                // 1. Play an active (non-telegraphing) explosion visual starting from the coin
                if (sourceExplosion != null)
                {
                    try
                    {
                        GameObject activeBeam = GameObject.Instantiate(sourceExplosion);
                        activeBeam.name = $"CoinRedirectedVirtueBeam_{i}";
                        activeBeam.transform.position = startPos;
                        // Turns the explosion so its up axis points along the beam direction.
                        activeBeam.transform.rotation = Quaternion.FromToRotation(Vector3.up, dir);

                        foreach (var ac in activeBeam.GetComponentsInChildren<AudioSource>(true))
                        {
                            ac.enabled = false;
                        }
                        foreach (var lc in activeBeam.GetComponentsInChildren<Light>(true))
                        {
                            lc.enabled = false;
                        }

                        // Remove colliders so the visual itself deals no damage
                        foreach (var col in activeBeam.GetComponentsInChildren<Collider>(true))
                        {
                            UnityEngine.Object.Destroy(col);
                        }

                        activeBeam.SetActive(true);

                        // Remove the visual shortly after for rapid redirection
                        var cleanup = activeBeam.AddComponent<RedirectedBeamLifetime>();
                        cleanup.duration = 0.75f;
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log?.LogError($"[VirtueCoinParry] Error creating beam visual: {ex.Message}");
                    }
                }

                // 2. Execute geometric raycast for each reflected beam
                float rayLength = Vector3.Distance(startPos, targetPos) + 5f;
                RaycastHit[] hits = Physics.SphereCastAll(startPos, 1.5f, dir, rayLength);
                HashSet<EnemyIdentifier> hitEnemies = new HashSet<EnemyIdentifier>();

                for (int h = 0; h < hits.Length; h++)
                {
                    // A collider on a child part still resolves to the EnemyIdentifier that owns
                    // it.
                    EnemyIdentifier e = hits[h].collider.GetComponentInParent<EnemyIdentifier>();
                    if (e != null && !e.dead && !hitEnemies.Contains(e))
                    {
                        hitEnemies.Add(e);
                        // A hit that already overlaps at the start reports a zero point, so the start is used.
                        Vector3 hitPoint = (hits[h].distance <= 0f && hits[h].point == Vector3.zero) ? startPos : hits[h].point;
                        e.DeliverDamage(e.gameObject, dir * 40f, hitPoint, 25f, true, 1f, (MonoSingleton<NewMovement>.Instance != null ? MonoSingleton<NewMovement>.Instance.gameObject : null), false, false);
                    }
                }

                // 3. Ensure target is struck
                if (target != null && !target.dead)
                {
                    float damage = 45f;
                    target.DeliverDamage(target.gameObject, dir * 60f, targetPos, damage, true, 1f, (MonoSingleton<NewMovement>.Instance != null ? MonoSingleton<NewMovement>.Instance.gameObject : null), false, false);

                    var flam = target.GetComponent<Flammable>();
                    if (flam != null && !flam.playerOnly) flam.Burn(10f, false);

                    Rigidbody rb;
                    if (target.TryGetComponent<Rigidbody>(out rb))
                    {
                        rb.AddExplosionForce(1500f, target.transform.position - dir * 2f, 15f);
                    }

                    GameObject explPref = MonoSingleton<DefaultReferenceManager>.Instance?.explosion;
                    if (explPref != null)
                        GameObject.Instantiate(explPref, targetPos, Quaternion.identity);
                }
            }
        }
    }

    [HarmonyPatch]
    public static class VirtueAttackPatches
    {
        /// <summary>
        /// The postfix adds one controller to each insignia that is active at Start; an insignia
        /// inactive at that moment gets none.
        /// </summary>
        [HarmonyPatch(typeof(VirtueInsignia), "Start")]
        [HarmonyPostfix]
        public static void OnInsigniaStart(VirtueInsignia __instance)
        {
            if (__instance == null || !__instance.gameObject.activeInHierarchy) return;
            if (__instance.GetComponent<VirtueStarAttackController>() == null)
            {
                __instance.gameObject.AddComponent<VirtueStarAttackController>();
            }
        }

        /// <summary>
        /// Runs after the original Explode, then lets the controller add its extra beams.
        /// </summary>
        [HarmonyPatch(typeof(VirtueInsignia), "Explode")]
        [HarmonyPostfix]
        public static void OnInsigniaExplode(VirtueInsignia __instance)
        {
            if (__instance == null) return;
            VirtueStarAttackController sc = __instance.GetComponent<VirtueStarAttackController>();
            if (sc != null)
            {
                sc.OnExplode();
            }
        }

        // Block original coin hits and redirect original trigger events
        [HarmonyPatch(typeof(VirtueInsignia), "OnTriggerEnter")]
        [HarmonyPrefix]
        public static bool OnInsigniaTriggerEnter(VirtueInsignia __instance, Collider other)
        {
            if (__instance == null || other == null) return true;

            // If projectile is a Coin, intercept and parry it!
            Coin coin = other.GetComponentInParent<Coin>();
            if (coin != null && !coin.shot)
            {
                VirtueCoinParryHelper.ParryWithCoin(coin, __instance);
                return false; // skip original damage handler
            }

            // When the player is hit, a nearby active coin parries the beam instead
            if (other.gameObject.CompareTag("Player"))
            {
                CoinTracker tracker = MonoSingleton<CoinTracker>.Instance;
                if (tracker != null && tracker.revolverCoinsList != null)
                {
                    for (int i = 0; i < tracker.revolverCoinsList.Count; i++)
                    {
                        Coin c = tracker.revolverCoinsList[i];
                        if (c != null && !c.shot && c.gameObject.activeInHierarchy)
                        {
                            // Uses a 12-unit sphere around the insignia, wider than the 10 units
                            // the per-frame check uses for an active beam.
                            if (Vector3.Distance(c.transform.position, __instance.transform.position) <= 12f)
                            {
                                VirtueCoinParryHelper.ParryWithCoin(c, __instance);
                                return false;
                            }
                        }
                    }
                }
            }

            return true; // execute original trigger enter (non-coin hits)
        }
    }
}
