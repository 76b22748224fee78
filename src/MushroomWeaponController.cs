/*
 * Drives the mushroom as a held weapon. While it is the current weapon and the game is not paused,
 * it bobs the visual model, maps primary fire to a throw and maps secondary fire to eating. A
 * throw plays a whoosh, starts a tween coroutine and spawns a projectile from the camera. Eating
 * plays a crunch, starts a tween, registers a puff with the trip manager, boosts speed, damages
 * nearby enemies and shows a HUD message. The idle pose comes from config through SyncWithConfig,
 * and the single activeAnimRoutine handle keeps the tweens and the idle wobble from fighting over
 * the visual's transform.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;

namespace UltraSlop
{
    public class MushroomWeaponController : MonoBehaviour
    {
        /// <summary>
        /// Reassigned in Awake and on every enable, so it points to the most recently enabled
        /// controller.
        /// </summary>
        public static MushroomWeaponController Instance { get; private set; }
        public GameObject mushroomVisual;

        private AudioSource audioSource;
        private AudioClip throwClip, eatClip;

        // Idle visual pose
        private Vector3 idlePos = new Vector3(0.28f, -0.24f, 0.42f);
        private Quaternion idleRot = Quaternion.Euler(18f, -15f, 12f);

        private float throwCooldown = 0f;
        private float eatCooldown = 0f;
        private const float ThrowCooldownDuration = 1.0f;
        private const float EatCooldownDuration = 0.75f;

        /// <summary>
        /// Cached GunControl, refreshed on enable and fetched again in Update while it is null.
        /// </summary>
        private GunControl gc = null;
        /// <summary>
        /// Handle of the running throw or eat tween. While it is set, Update skips the idle wobble,
        /// and each tween clears it when it finishes.
        /// </summary>
        private Coroutine activeAnimRoutine = null;

        /// <summary>
        /// True while the object is active and either no GunControl exists or GunControl reports
        /// this object as the current weapon.
        /// </summary>
        public bool IsMushroomHeld =>
            gameObject.activeInHierarchy &&
            (gc == null || gc.currentWeapon == gameObject);

        private void Awake()
        {
            Instance = this;

            audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.playOnAwake = false;
            audioSource.spatialBlend = 0f;
            audioSource.volume = 0.95f;

            // Pre-synthesize audio clips
            throwClip = CleaningAudioHelper.GetOrCreateClip("whoosh", 0.22f, 520f, false);
            // The whoosh comes from the shared helper; the crunch is synthesized here, with the
            // helper's crunch clip as a fallback.
            eatClip = CreateEatClip();
        }

        private void OnEnable()
        {
            Instance = this;
            gc = MonoSingleton<GunControl>.Instance;
            UpdateHudIcon();
            SyncWithConfig();
            if (mushroomVisual != null)
            {
                // Forces the visual onto layer 0 and re-enables every renderer, including those on
                // inactive children, so the model shows when the weapon is enabled.
                HippieWeaponFactory.SetLayerRecursively(mushroomVisual, 0);
                mushroomVisual.SetActive(true);

                // Ensure all visual renderers inside mushroom are explicitly active
                Renderer[] renderers = mushroomVisual.GetComponentsInChildren<Renderer>(true);
                foreach (var r in renderers)
                {
                    r.enabled = true;
                }

                mushroomVisual.transform.localPosition = idlePos;
                mushroomVisual.transform.localRotation = idleRot;
            }

            // Short activation debounce on equip
            throwCooldown = 0.15f;
            // Short debounce after enabling: throwing waits 0.15 seconds and eating 0.1 seconds of
            // unscaled, unpaused time.
            eatCooldown = 0.1f;
        }

        public void SyncWithConfig()
        {
            // Only MushroomPosX is null-checked; the other position, rotation and scale entries
            // are read as soon as it exists.
            if (PluginConfig.MushroomPosX != null)
            {
                idlePos = new Vector3(
                    PluginConfig.MushroomPosX.value,
                    PluginConfig.MushroomPosY.value,
                    PluginConfig.MushroomPosZ.value
                );
                idleRot = Quaternion.Euler(
                    PluginConfig.MushroomRotX.value,
                    PluginConfig.MushroomRotY.value,
                    PluginConfig.MushroomRotZ.value
                );

                if (mushroomVisual != null)
                {
                    // Scale is applied at once, but position and rotation only when no tween is
                    // running, so a live edit does not jump the model mid-animation. A running
                    // tween still lands on the new idle pose in its final snap.
                    mushroomVisual.transform.localScale = Vector3.one * PluginConfig.MushroomScale.value;
                    // Immediately update idle settings for hot editing in main menu
                    if (activeAnimRoutine == null)
                    {
                        mushroomVisual.transform.localPosition = idlePos;
                        mushroomVisual.transform.localRotation = idleRot;
                    }
                }
            }
        }

        private void OnDisable()
        {
            // A stopped tween never reaches its closing snap, so the pose is reset below and the
            // handle is cleared here instead.
            if (activeAnimRoutine != null)
            {
                StopCoroutine(activeAnimRoutine);
                activeAnimRoutine = null;
            }

            if (mushroomVisual != null)
            {
                mushroomVisual.transform.localPosition = idlePos;
                mushroomVisual.transform.localRotation = idleRot;
                mushroomVisual.SetActive(true);
            }
        }

        public void UpdateHudIcon()
        {
            try
            {
                Sprite normalIcon = MushroomIconHelper.GetMushroomIcon();
                Sprite glowIcon = MushroomIconHelper.GetMushroomGlowIcon();
                if (normalIcon != null && MonoSingleton<WeaponHUD>.Instance != null)
                {
                    // The icon is set only when a normal icon and a WeaponHUD both exist, with 3
                    // passed as the last argument. Any exception from the icon helpers is
                    // swallowed.
                    MonoSingleton<WeaponHUD>.Instance.UpdateImage(normalIcon, glowIcon, 3);
                }
            }
            catch { }
        }

        private void Update()
        {
            // Pause safety check to prevent firing while paused/scene intermissions
            if (MonoSingleton<OptionsManager>.Instance != null &&
                (MonoSingleton<OptionsManager>.Instance.paused || MonoSingleton<OptionsManager>.Instance.frozen))
            {
                // While the game is paused or frozen nothing runs, so the cooldowns also stop
                // counting down.
                return;
            }

            // Cooldown timers tick down independently of time scales
            if (throwCooldown > 0f)
            {
                throwCooldown -= Time.unscaledDeltaTime;
                if (throwCooldown < 0f) throwCooldown = 0f;
            }
            if (eatCooldown > 0f)
            {
                eatCooldown -= Time.unscaledDeltaTime;
                if (eatCooldown < 0f) eatCooldown = 0f;
            }

            if (gc == null)
                gc = MonoSingleton<GunControl>.Instance;

            // When another weapon is current, all mushroom logic stops. With no current weapon or
            // no GunControl, the mushroom behaves as held.
            if (gc != null && gc.currentWeapon != null && gc.currentWeapon != gameObject)
                return;

            if (!gameObject.activeInHierarchy) return;

            // Idle gentle floating/rotating wobble in local space (only when NOT animating)
            if (activeAnimRoutine == null && mushroomVisual != null)
            {
                // The bob moves plus or minus 0.008 units on Y at 2.8 radians per second. The
                // cosine term tilts up to 1.5 degrees about X, and the bob times 30 adds up to
                // 0.24 degrees about Z.
                float bounceY = Mathf.Sin(Time.time * 2.8f) * 0.008f;
                float wobbleZ = Mathf.Cos(Time.time * 1.8f) * 1.5f;
                mushroomVisual.transform.localPosition = idlePos + new Vector3(0f, bounceY, 0f);
                mushroomVisual.transform.localRotation = idleRot * Quaternion.Euler(wobbleZ, 0f, bounceY * 30f);
            }

            var input = MonoSingleton<InputManager>.Instance;
            // Each fire check accepts either the input action performed this frame or the legacy
            // mouse button going down.
            bool firePressed = (input != null && input.InputSource != null && input.InputSource.Fire1.WasPerformedThisFrame) || Input.GetMouseButtonDown(0);
            bool firePressedAlt = (input != null && input.InputSource != null && input.InputSource.Fire2.WasPerformedThisFrame) || Input.GetMouseButtonDown(1);

            // Throwing takes priority over eating: the return means a frame with both buttons
            // pressed only throws, and the eat press is not remembered.
            if (firePressed && throwCooldown <= 0f)
            {
                throwCooldown = ThrowCooldownDuration; // 1.0 sec cooldown
                ThrowMushroom();
                return;
            }
            if (firePressedAlt && eatCooldown <= 0f)
            {
                eatCooldown = EatCooldownDuration; // 0.75 sec cooldown
                EatMushroom();
            }
        }

        private void ThrowMushroom()
        {
            try
            {
                // 1. Play whoosh audio + slight pitch shift
                if (audioSource != null && throwClip != null)
                {
                    // Pitch is set on the shared AudioSource and stays until the next throw or eat
                    // changes it.
                    audioSource.pitch = UnityEngine.Random.Range(1.05f, 1.25f);
                    audioSource.PlayOneShot(throwClip, 0.9f);
                }

                // 2. Overlap-safe throw animation playing independently
                if (activeAnimRoutine != null) StopCoroutine(activeAnimRoutine);
                // The previous tween is stopped first, and the new one starts from wherever the
                // model currently sits.
                activeAnimRoutine = StartCoroutine(DoThrowAnimation());

                // 3. Spawn projectile along camera center
                CameraController cam = MonoSingleton<CameraController>.Instance;
                Vector3 spawnPos = cam != null ? cam.transform.position : Camera.main.transform.position;
                Vector3 throwDir = cam != null ? cam.transform.forward : Camera.main.transform.forward;
                Vector3 camUp = cam != null ? cam.transform.up : Camera.main.transform.up;

                // Shift spawn point slightly down and forward along the barrel of the gun
                Vector3 gunBarrelSpawnPos = spawnPos + (camUp * -0.35f) + (throwDir * 0.65f);

                // The projectile starts 0.35 units below and 0.65 units ahead of the camera,
                // heading along the camera's forward direction with 26 as its speed argument.
                MushroomProjectile.Spawn(gunBarrelSpawnPos, throwDir, 26f);
            }
            catch (Exception e)
            {
                Debug.LogError($"[UltraSlop] Error throwing mushroom: {e}");
            }
        }

        private void EatMushroom()
        {
            try
            {
                // 1. Play eat crunch audio + pitch shift
                if (audioSource != null && eatClip != null)
                {
                    audioSource.pitch = UnityEngine.Random.Range(1.1f, 1.35f);
                    audioSource.PlayOneShot(eatClip, 1.0f);
                }

                // 2. Overlap-safe eat animation playing independently
                if (activeAnimRoutine != null) StopCoroutine(activeAnimRoutine);
                activeAnimRoutine = StartCoroutine(DoEatAnimation());

                // 3. Activate HippieTrip
                if (HippieTripManager.Instance != null)
                {
                    // Each eat registers one puff when the trip manager exists; the speed boost is
                    // applied either way.
                    HippieTripManager.Instance.RegisterPuff();
                }
                MushroomSpeedManager.ActivateSpeedBoost();

                // 4. Medium AOE damage to enemies in radius
                DealStonerSporeAOEDamage(22f, 7.5f);

                // 5. Aesthetic hippie HUD feedback
                ShowHudMessage("<color=#2ecc71>[ГРИБНОЙ ТРИП] МУХОМОР СЪЕДЕН! СОЗНАНИЕ РАСШИРЯЕТСЯ</color>");
            }
            catch (Exception e)
            {
                Debug.LogError($"[UltraSlop] Error eating mushroom: {e}");
            }
        }

        private void DealStonerSporeAOEDamage(float radius, float damage)
        {
            // Distance is measured from the main camera when there is one, otherwise from this
            // object.
            Vector3 playerPos = transform.position;
            if (Camera.main != null) playerPos = Camera.main.transform.position;

            HashSet<EnemyIdentifier> alreadyHit = new HashSet<EnemyIdentifier>();
            EnemyTracker tracker = MonoSingleton<EnemyTracker>.Instance;

            // Enemies come from the EnemyTracker list rather than a physics query, so every
            // tracked live enemy within 22 units takes 7.5 damage. The set stops an enemy listed
            // twice from being hit twice.
            if (tracker != null && tracker.GetCurrentEnemies() != null)
            {
                foreach (var en in tracker.GetCurrentEnemies())
                {
                    if (en == null || en.dead || alreadyHit.Contains(en)) continue;

                    float dist = Vector3.Distance(playerPos, en.transform.position);
                    if (dist <= radius)
                    {
                        alreadyHit.Add(en);
                        // Each hit passes the 8000 upward force vector, with the player position
                        // as the hit point.
                        en.DeliverDamage(
                            en.gameObject,
                            Vector3.up * 8000f,
                            playerPos,
                            damage,
                            false, 0f,
                            gameObject,
                            false,
                            false
                        );
                    }
                }
            }
        }

        private void ShowHudMessage(string msg)
        {
            try
            {
                // HUD exceptions are swallowed here rather than reaching the eat handler's error
                // log.
                if (MonoSingleton<HudMessageReceiver>.Instance != null)
                    MonoSingleton<HudMessageReceiver>.Instance.SendHudMessage(msg, "", "", 0, false, false, true);
            }
            catch { }
        }

        // --- DYNAMIC OVERLAP-SAFE TWEEN COROUTINES ---

        private IEnumerator DoThrowAnimation()
        {
            if (mushroomVisual == null) yield break;

            // The starting pose is read from the model as it is now, which may include the wobble
            // offset or a half-finished tween; the final snap to the idle pose removes any
            // leftover offset.
            Vector3 startPos = mushroomVisual.transform.localPosition;
            Quaternion startRot = mushroomVisual.transform.localRotation;

            // Extremely fast wind-up
            Vector3 windPos = startPos + new Vector3(0.06f, -0.06f, -0.15f);
            Quaternion windRot = startRot * Quaternion.Euler(-25f, 15f, -10f);

            float t = 0f;
            // Each phase runs on unscaled time. Lerp and Slerp clamp their fraction, so the last
            // frame's overshoot lands exactly on the target: t reaching 0.09 gives 1.125, which is
            // treated as 1.
            while (t < 0.08f)
            {
                t += Time.unscaledDeltaTime;
                float frac = t / 0.08f;
                mushroomVisual.transform.localPosition = Vector3.Lerp(startPos, windPos, frac);
                mushroomVisual.transform.localRotation = Quaternion.Slerp(startRot, windRot, frac);
                yield return null;
            }

            // Thrust forward - throw airborne trajectory arc
            Vector3 throwPos = startPos + new Vector3(-0.04f, 0.12f, 0.28f);
            Quaternion throwRot = startRot * Quaternion.Euler(35f, -20f, 15f);

            t = 0f;
            while (t < 0.10f)
            {
                t += Time.unscaledDeltaTime;
                float frac = t / 0.10f;
                mushroomVisual.transform.localPosition = Vector3.Lerp(windPos, throwPos, frac);
                mushroomVisual.transform.localRotation = Quaternion.Slerp(windRot, throwRot, frac);
                yield return null;
            }

            // The model stays hidden for 0.12 real seconds.
            mushroomVisual.SetActive(false);
            yield return new WaitForSecondsRealtime(0.12f);

            // Snap active and smoothly fly back to holster position
            mushroomVisual.SetActive(true);
            // It returns from 0.25 units below the start with a smoothstep ease over 0.2 seconds,
            // turning toward idleRot rather than back to startRot.
            Vector3 lowerPos = startPos + Vector3.down * 0.25f;
            t = 0f;
            while (t < 0.2f)
            {
                t += Time.unscaledDeltaTime;
                float frac = Mathf.SmoothStep(0f, 1f, t / 0.2f);
                mushroomVisual.transform.localPosition = Vector3.Lerp(lowerPos, startPos, frac);
                mushroomVisual.transform.localRotation = Quaternion.Slerp(startRot, idleRot, frac);
                yield return null;
            }

            // The closing snap and the cleared handle let Update resume the wobble. The whole
            // throw takes about 0.5 seconds plus frame overshoot, less than the 1-second throw
            // cooldown.
            mushroomVisual.transform.localPosition = idlePos;
            mushroomVisual.transform.localRotation = idleRot;
            activeAnimRoutine = null;
        }

        private IEnumerator DoEatAnimation()
        {
            if (mushroomVisual == null) yield break;

            Vector3 startPos = mushroomVisual.transform.localPosition;
            Quaternion startRot = mushroomVisual.transform.localRotation;

            // Snap upward towards open hungry mouth
            Vector3 mouthPos = new Vector3(0.08f, -0.06f, 0.22f);
            // The mouth pose is fixed rather than relative to the start, so the eat tween lands on
            // the same spot from any starting pose.
            Quaternion mouthRot = Quaternion.Euler(-30f, 10f, -15f);

            float t = 0f;
            while (t < 0.14f)
            {
                t += Time.unscaledDeltaTime;
                float frac = Mathf.SmoothStep(0f, 1f, t / 0.14f);
                mushroomVisual.transform.localPosition = Vector3.Lerp(startPos, mouthPos, frac);
                mushroomVisual.transform.localRotation = Quaternion.Slerp(startRot, mouthRot, frac);
                yield return null;
            }

            // Sharp hungry chomp pop effect
            Vector3 chompPos = mouthPos + new Vector3(0f, 0.04f, 0.05f);
            // The chomp moves position only, 0.04 up and 0.05 forward over 0.08 seconds; the
            // rotation stays at the mouth pose.
            t = 0f;
            while (t < 0.08f)
            {
                t += Time.unscaledDeltaTime;
                float frac = t / 0.08f;
                mushroomVisual.transform.localPosition = Vector3.Lerp(mouthPos, chompPos, frac);
                yield return null;
            }

            mushroomVisual.SetActive(false);
            yield return new WaitForSecondsRealtime(0.16f);

            // Reappear and slide down smoothly back to holster
            mushroomVisual.SetActive(true);
            // After 0.16 hidden seconds, the model reappears 0.22 units below the start and eases
            // to idlePos rather than the start, so eating ends on the configured idle pose. The
            // whole sequence lasts about 0.6 seconds, against a 0.75-second eat cooldown.
            Vector3 pullUpPos = startPos + Vector3.down * 0.22f;
            t = 0f;
            while (t < 0.22f)
            {
                t += Time.unscaledDeltaTime;
                float frac = Mathf.SmoothStep(0f, 1f, t / 0.22f);
                mushroomVisual.transform.localPosition = Vector3.Lerp(pullUpPos, idlePos, frac);
                mushroomVisual.transform.localRotation = Quaternion.Slerp(mouthRot, idleRot, frac);
                yield return null;
            }

            mushroomVisual.transform.localPosition = idlePos;
            mushroomVisual.transform.localRotation = idleRot;
            activeAnimRoutine = null;
        }

        private static AudioClip CreateEatClip()
        {
            try
            {
                int sampleRate = 44100;
                float duration = 0.2f;
                // At 44100 Hz, 0.2 seconds gives 8820 samples.
                int sampleCount = Mathf.Max(1, (int)(sampleRate * duration));
                float[] samples = new float[sampleCount];

                for (int i = 0; i < sampleCount; i++)
                {
                    float t = (float)i / sampleRate;
                    // Exponential decay e^(-26t) falls to about 0.074 at 0.1 seconds and about
                    // 0.0055 at the end, giving a short percussive hit.
                    float env = Mathf.Exp(-t * 26f);
                    float oscMain = Mathf.Sin(t * 540f * 2f * Mathf.PI) * 0.45f;
                    float oscMod = Mathf.Sin(t * 880f * 2f * Mathf.PI) * 0.35f;
                    float crunch = Mathf.Sin(t * 1420f * 2f * Mathf.PI) * 0.20f;
                    // The tone weights 0.45, 0.35 and 0.20 sum to 1.0, and the envelope is 1 only
                    // at t = 0, so samples stay within plus or minus 1.
                    samples[i] = (oscMain + oscMod + crunch) * env;
                }

                AudioClip clip = AudioClip.Create("Mushroom_Eat", sampleCount, 1, sampleRate, false);
                clip.SetData(samples, 0);
                return clip;
            }
            catch
            {
                // On failure, the helper's shared crunch clip is used instead.
                return CleaningAudioHelper.GetOrCreateClip("crunch", 0.16f, 850f, false);
            }
        }
    }
}
