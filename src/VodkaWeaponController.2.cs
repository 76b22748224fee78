/*
 * A MonoBehaviour on the vodka weapon object that handles its input, view-model animation, sound
 * and healing. Update counts down a shared actionCooldown. When the weapon is the current
 * GunControl weapon and the game isn't paused, it starts a throw on Fire1 or a sip on Fire2.
 * Throwing and drinking each set the cooldown, play a clip and restart the single
 * activeAnimRoutine slot, which moves bottleVisual between idlePos/idleRot and a pose.
 * SyncWithConfig sets the idle pose from PluginConfig, and OnEnable resets the pose, refreshes the
 * HUD icon from VodkaIconHelper and sets a short cooldown.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.InputSystem;
using HarmonyLib;

namespace UltraSlop
{
    public class VodkaWeaponController : MonoBehaviour
    {
        /// <summary>
        /// Set in both Awake and OnEnable, so it points at the most recently enabled controller;
        /// nothing here clears it.
        /// </summary>
        public static VodkaWeaponController Instance { get; private set; }

        public GameObject bottleVisual;
        private AudioSource audioSource;
        private AudioClip throwClip;
        private AudioClip readyClip;
        private AudioClip glugClip;

        /// <summary>
        /// One cooldown is shared by throw and drink: either action blocks both until the cooldown
        /// counts down to zero or below.
        /// </summary>
        private float actionCooldown;
        private const float ThrowCooldownDuration = 0.55f;
        private const float DrinkCooldownDuration = 0.42f;

        private GunControl gc;
        private Coroutine activeAnimRoutine;

        /// <summary>
        /// Default idle pose, replaced in SyncWithConfig whenever the VodkaPosX entry exists.
        /// </summary>
        private Vector3 idlePos = new Vector3(0.26f, -0.22f, 0.38f);
        private Quaternion idleRot = Quaternion.Euler(15f, -20f, 8f);

        // Whether the vodka weapon is actually equipped and active in hand
        public bool IsVodkaHeld
        {
            get
            {
                // With no GunControl found, being active in the hierarchy is enough to count as
                // held.
                return this.gameObject.activeInHierarchy &&
                       (gc == null || gc.currentWeapon == this.gameObject);
            }
        }

        private void Awake()
        {
            Instance = this;

            // A spatialBlend of 0 makes the sounds 2D, so their volume does not depend on
            // position.
            audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.playOnAwake = false;
            audioSource.spatialBlend = 0f;
            audioSource.volume = 0.9f;

            throwClip = CleaningAudioHelper.GetOrCreateClip("whoosh", 0.22f, 480f, false);
            readyClip = CleaningAudioHelper.GetOrCreateClip("click", 0.12f, 1300f, false);
            // Clips are created once here; OnEnable does not regenerate them.
            glugClip = CreateGlugClip();
        }

        private void OnEnable()
        {
            Instance = this;
            gc = MonoSingleton<GunControl>.Instance;
            // Deactivating the GameObject stops its coroutines, so a leftover handle would make
            // SyncWithConfig treat an animation as still running.
            activeAnimRoutine = null;
            UpdateHudIcon();
            SyncWithConfig();

            if (bottleVisual != null)
            {
                HippieWeaponFactory.SetLayerRecursively(bottleVisual, 0);
                bottleVisual.SetActive(true);
                foreach (var r in bottleVisual.GetComponentsInChildren<Renderer>(true))
                {
                    r.enabled = true;
                }
                bottleVisual.transform.localPosition = idlePos;
                bottleVisual.transform.localRotation = idleRot;
            }
            // A 0.15 s grace period, so a press on the frame the weapon is enabled doesn't act at
            // once.
            actionCooldown = 0.15f;
        }

        public void SyncWithConfig()
        {
            // When VodkaPosX exists, the other Vodka position, rotation and scale entries are read
            // without their own checks.
            if (PluginConfig.VodkaPosX != null)
            {
                idlePos = new Vector3(
                    PluginConfig.VodkaPosX.value,
                    PluginConfig.VodkaPosY.value,
                    PluginConfig.VodkaPosZ.value
                );
                idleRot = Quaternion.Euler(
                    PluginConfig.VodkaRotX.value,
                    PluginConfig.VodkaRotY.value,
                    PluginConfig.VodkaRotZ.value
                );

                if (bottleVisual != null)
                {
                    bottleVisual.transform.localScale = Vector3.one * PluginConfig.VodkaScale.value;
                    // While an animation runs, the new pose is only stored; the coroutine reads
                    // idlePos and idleRot every frame and ends on them.
                    if (activeAnimRoutine == null)
                    {
                        bottleVisual.transform.localPosition = idlePos;
                        bottleVisual.transform.localRotation = idleRot;
                    }
                }
            }
        }

        public void UpdateHudIcon()
        {
            // Any exception from icon generation or the HUD is swallowed, so it cannot break
            // OnEnable.
            try
            {
                Sprite icon = VodkaIconHelper.GetVodkaIcon();
                Sprite glow = VodkaIconHelper.GetVodkaGlowIcon();
                if (icon != null && MonoSingleton<WeaponHUD>.Instance != null)
                {
                    MonoSingleton<WeaponHUD>.Instance.UpdateImage(icon, glow, 2); // 2 = Variation/Color
                }
            }
            catch { }
        }

        private void Update()
        {
            // 1. PAUSE GUARD: Completely block ALL keyboard & mouse logic if pause menu (Esc) is open!
            if (MonoSingleton<OptionsManager>.Instance != null)
            {
                // Returning before the decrement means paused or frozen time does not count toward
                // the cooldown.
                if (MonoSingleton<OptionsManager>.Instance.paused || MonoSingleton<OptionsManager>.Instance.frozen)
                {
                    return;
                }
            }

            if (actionCooldown > 0f)
            {
                actionCooldown -= Time.deltaTime;
            }

            // The cooldown keeps counting down while the weapon isn't held, so it can run out
            // while holstered.
            if (!IsVodkaHeld) return;

            var input = MonoSingleton<InputManager>.Instance;
            if (input == null || input.InputSource == null) return;

            // 2. Fire1: throw the bottle
            if (input.InputSource.Fire1.WasPerformedThisFrame && actionCooldown <= 0f)
            {
                // Fire1 is checked first, so when both buttons are pressed in the same frame only
                // the throw runs. The cooldown is set before the throw.
                actionCooldown = ThrowCooldownDuration;
                ThrowBottle();
            }
            // 3. Fire2: take a sip
            else if (input.InputSource.Fire2.WasPerformedThisFrame && actionCooldown <= 0f)
            {
                // When the alcohol limit is reached, the refusal happens here with a low-pitched
                // click and a 0.45 s cooldown; DrinkBottle repeats the check without the sound.
                if (HippieTripManager.Instance != null && !HippieTripManager.Instance.CanDrinkAlcohol)
                {
                    actionCooldown = 0.45f;
                    ShowHudMessage("<color=#ff4444>[ТОШНОТА] ОРГАНИЗМ ПЕРЕПОЛНЕН АЛКОГОЛЕМ! ВЫ БОЛЬШЕ НЕ МОЖЕТЕ ПИТЬ</color>");
                    if (audioSource != null && readyClip != null)
                    {
                        audioSource.pitch = 0.65f;
                        audioSource.PlayOneShot(readyClip, 0.8f);
                    }
                    return;
                }

                // The cooldown is set even when DrinkBottle returns early because the player is
                // dead or missing.
                actionCooldown = DrinkCooldownDuration;
                DrinkBottle();
            }
        }

        private void ThrowBottle()
        {
            // Play Throw Sound
            if (audioSource != null && throwClip != null)
            {
                audioSource.pitch = UnityEngine.Random.Range(0.95f, 1.15f);
                audioSource.PlayOneShot(throwClip, 0.9f);
            }

            // Start Throw Animation
            if (activeAnimRoutine != null) StopCoroutine(activeAnimRoutine);
            // A running throw or drink animation is stopped first, so only one coroutine drives
            // bottleVisual at a time.
            activeAnimRoutine = StartCoroutine(DoThrowAnimation());

            // Calculate model eyes spawn position
            var cc = MonoSingleton<CameraController>.Instance;
            // Falls back to Camera.main when no CameraController exists.
            Vector3 spawnPos = cc != null ? cc.transform.position : Camera.main.transform.position;
            Vector3 forward = cc != null ? cc.transform.forward : Camera.main.transform.forward;
            Vector3 up = cc != null ? cc.transform.up : Camera.main.transform.up;

            // Spawn bottle in front of player's face with a throwing offset
            Vector3 pos = spawnPos + (up * -0.45f) + (forward * 0.65f);
            // The projectile starts 0.45 units below and 0.65 units ahead of the camera and is
            // given the camera's forward direction.
            VodkaBottleProjectile.Spawn(pos, forward);
        }

        private void DrinkBottle()
        {
            var movement = MonoSingleton<NewMovement>.Instance;
            // A dead or missing player gets no sound, animation or effect.
            if (movement == null || movement.dead) return;

            // Check if the alcohol tolerance is exhausted
            if (HippieTripManager.Instance != null && !HippieTripManager.Instance.CanDrinkAlcohol)
            {
                actionCooldown = 0.45f;
                ShowHudMessage("<color=#ff4444>[ТОШНОТА] ОРГАНИЗМ ПЕРЕПОЛНЕН АЛКОГОЛЕМ! ВЫ БОЛЬШЕ НЕ МОЖЕТЕ ПИТЬ</color>");
                return;
            }

            // Play Sip / Glug Sound
            if (audioSource != null && glugClip != null)
            {
                audioSource.pitch = UnityEngine.Random.Range(0.92f, 1.08f);
                audioSource.PlayOneShot(glugClip, 0.95f);
            }

            // Start Drink Animation
            if (activeAnimRoutine != null) StopCoroutine(activeAnimRoutine);
            activeAnimRoutine = StartCoroutine(DoDrinkAnimation());

            // Apply Health effects
            if (movement.antiHp > 0f)
            {
                // Hard damage takes priority: a sip while antiHp is above 0 only clears it, with
                // no HP gain.
                movement.antiHp = 0f;
                ShowHudMessage("<color=#00FF88>ХАРД-ДАМАГ СНЯТ!</color>");
            }
            else
            {
                if (movement.hp < 100)
                {
                    int before = movement.hp;
                    // The reported gain is the HP difference, so it shows what GetHealth actually
                    // added rather than the requested 30.
                    movement.GetHealth(30, false, false, true);
                    int added = movement.hp - before;
                    ShowHudMessage($"<color=#00FF88>+{added} HP</color> ({movement.hp}/100)");
                }
                else
                {
                    // At 100 HP or more, a sip overheals by 10, clamped at 200: 195 becomes 200,
                    // and 200 stays 200.
                    int overheal = Mathf.Min(200, movement.hp + 10);
                    movement.hp = overheal;
                    if (movement.hpFlash != null) movement.hpFlash.Flash(1f);
                    try
                    {
                        // greenHpAud is read by name through Traverse. If it is unavailable, the
                        // hpFlash object's AudioSource is tried, and any exception only skips the
                        // sound.
                        var greenHpAud = HarmonyLib.Traverse.Create(movement).Field<AudioSource>("greenHpAud")?.Value;
                        if (greenHpAud == null && movement.hpFlash != null)
                            greenHpAud = movement.hpFlash.GetComponent<AudioSource>();
                        if (greenHpAud != null) greenHpAud.Play();
                    }
                    catch { }
                    ShowHudMessage($"<color=#55FF55>+10 ОВЕРХИЛ!</color> ({overheal} HP)");
                }
            }

            // Increment Hippie Global Counter by 1.0
            if (HippieTripManager.Instance != null)
            {
                // Counted after the health effect, including sips that only cleared hard damage.
                HippieTripManager.Instance.AddAlcoholSip(1.0f);
            }
        }

        private IEnumerator DoThrowAnimation()
        {
            if (bottleVisual == null) yield break;

            // 1. Wind-up motion
            float t = 0f;
            float windupDur = 0.12f;
            // Offsets scale linearly with frac; t can pass windupDur on the last frame, so frac
            // may slightly exceed 1.
            while (t < windupDur)
            {
                t += Time.deltaTime;
                float frac = t / windupDur;
                bottleVisual.transform.localPosition = idlePos + new Vector3(-0.06f, 0.08f, 0.18f) * frac;
                bottleVisual.transform.localRotation = idleRot * Quaternion.Euler(25f * frac, -20f * frac, 30f * frac);
                yield return null;
            }

            // 2. Hide bottle (thrown)
            bottleVisual.SetActive(false);

            // 3. Short delay (0.22s), then the bottle reappears lowered and tilted
            yield return new WaitForSeconds(0.22f);
            bottleVisual.transform.localPosition = idlePos + Vector3.down * 0.35f;
            bottleVisual.transform.localRotation = idleRot * Quaternion.Euler(-30f, 0f, 0f);
            bottleVisual.SetActive(true);

            // Play "Ready" click
            if (audioSource != null && readyClip != null)
            {
                audioSource.pitch = UnityEngine.Random.Range(1.2f, 1.4f);
                audioSource.PlayOneShot(readyClip, 0.75f);
            }

            // 4. Raise back to the idle position
            t = 0f;
            float drawDur = 0.16f;
            // Mathf.SmoothStep clamps its input, so the last frame lands exactly on the idle pose
            // even when t overshoots.
            while (t < drawDur)
            {
                t += Time.deltaTime;
                float frac = Mathf.SmoothStep(0f, 1f, t / drawDur);
                bottleVisual.transform.localPosition = Vector3.Lerp(idlePos + Vector3.down * 0.35f, idlePos, frac);
                bottleVisual.transform.localRotation = Quaternion.Slerp(idleRot * Quaternion.Euler(-30f, 0f, 0f), idleRot, frac);
                yield return null;
            }

            // Ends on the exact idle pose and clears the handle, so SyncWithConfig can reposition
            // the bottle again.
            bottleVisual.transform.localPosition = idlePos;
            bottleVisual.transform.localRotation = idleRot;
            activeAnimRoutine = null;
        }

        private IEnumerator DoDrinkAnimation()
        {
            if (bottleVisual == null) yield break;

            // Target drinking pose: bottle raised toward the camera and tipped back
            Vector3 drinkPos = new Vector3(0.08f, -0.17f, 0.28f);
            Quaternion drinkRot = Quaternion.Euler(-78f, -22f, 14f);

            // 1. Tilt the bottle up quickly and smoothly
            float t = 0f;
            float tiltDur = 0.13f;
            while (t < tiltDur)
            {
                t += Time.deltaTime;
                float frac = Mathf.SmoothStep(0f, 1f, t / tiltDur);
                bottleVisual.transform.localPosition = Vector3.Lerp(idlePos, drinkPos, frac);
                bottleVisual.transform.localRotation = Quaternion.Slerp(idleRot, drinkRot, frac);
                yield return null;
            }

            // 2. Short swallowing movement
            t = 0f;
            float sipDur = 0.16f;
            while (t < sipDur)
            {
                t += Time.deltaTime;
                // normT runs from 0 to 1, so sin(normT·π) peaks at mid-sip: 8 extra degrees of
                // tilt with a bob of 0.02 up and 0.01 back, returning to the drink pose by the
                // end.
                float normT = t / sipDur;
                // Swallow curve (up and down)
                float swallow = Mathf.Sin(normT * Mathf.PI);

                // Slight extra tilt during the swallow
                Quaternion swallowRot = drinkRot * Quaternion.Euler(-8f * swallow, 0f, 0f);

                // Small positional bob during the swallow
                bottleVisual.transform.localPosition = drinkPos + new Vector3(0f, 0.02f * swallow, -0.01f * swallow);
                bottleVisual.transform.localRotation = swallowRot;
                yield return null;
            }

            // 3. Smoothly return bottle back to idle stance
            t = 0f;
            float returnDur = 0.13f;
            while (t < returnDur)
            {
                t += Time.deltaTime;
                float frac = Mathf.SmoothStep(0f, 1f, t / returnDur);
                bottleVisual.transform.localPosition = Vector3.Lerp(drinkPos, idlePos, frac);
                bottleVisual.transform.localRotation = Quaternion.Slerp(drinkRot, idleRot, frac);
                yield return null;
            }

            bottleVisual.transform.localPosition = idlePos;
            bottleVisual.transform.localRotation = idleRot;
            activeAnimRoutine = null;
        }

        /// <summary>
        /// Does nothing when no HudMessageReceiver exists.
        /// </summary>
        private static void ShowHudMessage(string msg)
        {
            if (MonoSingleton<HudMessageReceiver>.Instance != null)
            {
                MonoSingleton<HudMessageReceiver>.Instance.SendHudMessage(msg, "", "", 0, false, false, true);
            }
        }

        private static AudioClip CreateGlugClip()
        {
            // Generate synthetic "glug-glug" / water splash sound
            try
            {
                int sampleRate = 44100;
                float length = 0.24f;
                // 0.24 s at 44100 Hz gives 10584 mono samples.
                int samples = Mathf.Max(1, (int)(sampleRate * length));
                float[] data = new float[samples];

                for (int i = 0; i < samples; i++)
                {
                    float t = (float)i / sampleRate;
                    // A half-sine envelope: silent at both ends and loudest at 0.12 s.
                    float env = Mathf.Sin(Mathf.Clamp01(t / length) * Mathf.PI);
                    // frequency sweep
                    float freq = Mathf.Lerp(620f, 340f, t / length);
                    // 6.283185 is 2π. The tone's frequency term falls from 620 to 340 Hz, and a 45
                    // Hz sine at 0.3 amplitude is added.
                    float tone = Mathf.Sin(t * freq * 6.283185f);
                    float bubbles = Mathf.Sin(t * 45f * 6.283185f) * 0.3f;
                    // The sum stays within 0.7 × 1.3 = 0.91, inside the -1..1 sample range.
                    data[i] = (tone + bubbles) * env * 0.7f;
                }

                AudioClip clip = AudioClip.Create("Vodka_Glug", samples, 1, sampleRate, false);
                clip.SetData(data, 0);
                return clip;
            }
            catch
            {
                // If clip creation throws, a generated pop clip from CleaningAudioHelper is used
                // instead.
                return CleaningAudioHelper.GetOrCreateClip("pop", 0.22f, 520f, false);
            }
        }
    }
}
