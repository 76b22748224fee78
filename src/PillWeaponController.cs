using UnityEngine;
using System.Collections;

namespace UltraSlop
{
    /// <summary>
    /// Runs a two-action pill weapon: left fire throws a rolling pill projectile and right fire
    /// swallows a pill that multiplies the player's walk speed. The boost state is static, so it is
    /// shared by all controllers and outlives any one of them. Each enabled controller's Update
    /// ticks the boost even while another weapon is held. A swallow raises the streak, which raises
    /// the overdose odds, the chance the boost becomes permanent, and how slowly it fades. When the
    /// boost decays back to 1.0 the streak clears, and ResetPillState restores the recorded base
    /// speed.
    /// </summary>
    public class PillWeaponController : MonoBehaviour
    {
        /// <summary>
        /// Assigned from outside. Every placement and animation step checks it for null first.
        /// </summary>
        public GameObject pillVisual;
        private AudioSource audioSource;
        private AudioClip throwClip;
        private AudioClip swallowClip;
        private AudioClip overdoseClip;

        /// <summary>
        /// Both cooldowns count down by frame time in Update and block their action while above
        /// zero.
        /// </summary>
        private float throwCooldown = 0f;
        private float swallowCooldown = 0f;
        private GunControl gc;
        /// <summary>
        /// Rest pose the animations return to. A zero vector is treated as not yet captured.
        /// </summary>
        private Vector3 baseVisualPos;
        private Quaternion baseVisualRot;

        // Global Static State Management
        public static int PillsConsumedInStreak { get; private set; } = 0;
        /// <summary>
        /// 1.0 means no boost. Each swallow adds 0.35, up to 3.2.
        /// </summary>
        public static float CurrentSpeedMultiplier { get; private set; } = 1.0f;
        /// <summary>
        /// Once set, the boost stops decaying until ResetPillState clears it.
        /// </summary>
        public static bool IsSpeedPermanent { get; private set; } = false;
        public static float BoostRemainingTime { get; private set; } = 0f;
        /// <summary>
        /// -1 marks that no base speed has been recorded yet. It is recorded only once across all
        /// controllers.
        /// </summary>
        public static float OriginalWalkSpeed { get; private set; } = -1f;

        /// <summary>
        /// Points at whichever controller most recently woke or was enabled.
        /// </summary>
        public static PillWeaponController CurrentController { get; private set; }

        private Coroutine animRoutine;

        private void Awake()
        {
            CurrentController = this;
            audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.playOnAwake = false;
            audioSource.spatialBlend = 0f;
            audioSource.volume = 0.9f;

            throwClip = CleaningAudioHelper.GetOrCreateClip("whoosh", 0.18f, 520f, false);
            swallowClip = CleaningAudioHelper.GetOrCreateClip("pop", 0.22f, 620f, false);
            overdoseClip = CleaningAudioHelper.GetOrCreateClip("splat", 0.35f, 150f, false);
        }

        private void Start()
        {
            if (pillVisual != null)
            {
                baseVisualPos = pillVisual.transform.localPosition;
                baseVisualRot = pillVisual.transform.localRotation;
            }
        }

        private void OnEnable()
        {
            CurrentController = this;
            gc = MonoSingleton<GunControl>.Instance;
            // Only the first controller to find the movement singleton records the base speed.
            EnsureBaseSpeedRecorded();

            SyncWithConfig();

            if (pillVisual != null)
            {
                // Renderers are turned back on after the visual is moved to layer 0.
                HippieWeaponFactory.SetLayerRecursively(pillVisual, 0); // Default layer
                foreach (var r in pillVisual.GetComponentsInChildren<Renderer>(true))
                {
                    r.enabled = true;
                }
            }
        }

        public void SyncWithConfig()
        {
            // Only PillPosX is checked for null; the other position, rotation and scale entries
            // are read alongside it.
            if (PluginConfig.PillPosX != null)
            {
                baseVisualPos = new Vector3(PluginConfig.PillPosX.value, PluginConfig.PillPosY.value, PluginConfig.PillPosZ.value);
                baseVisualRot = Quaternion.Euler(PluginConfig.PillRotX.value, PluginConfig.PillRotY.value, PluginConfig.PillRotZ.value);
                if (pillVisual != null)
                {
                    pillVisual.transform.localScale = Vector3.one * PluginConfig.PillScale.value;
                    pillVisual.transform.localPosition = baseVisualPos;
                    pillVisual.transform.localRotation = baseVisualRot;
                }
            }
        }

        public static void ResetPillState()
        {
            var movement = MonoSingleton<NewMovement>.Instance;
            // The walk speed is restored only if a base speed was recorded; the counters are
            // cleared either way.
            if (movement != null && OriginalWalkSpeed > 0f)
            {
                movement.walkSpeed = OriginalWalkSpeed;
            }

            PillsConsumedInStreak = 0;
            CurrentSpeedMultiplier = 1.0f;
            IsSpeedPermanent = false;
            BoostRemainingTime = 0f;
        }

        private void EnsureBaseSpeedRecorded()
        {
            var movement = MonoSingleton<NewMovement>.Instance;
            if (movement != null && OriginalWalkSpeed <= 0f)
            {
                // A nonpositive walk speed is recorded as 16 instead, so the multiplier never
                // scales from zero.
                OriginalWalkSpeed = movement.walkSpeed > 0f ? movement.walkSpeed : 16.0f;
            }
        }

        private void Update()
        {
            // Pause and freeze check
            if (MonoSingleton<OptionsManager>.Instance != null)
            {
                // Returning this early freezes the cooldowns and the boost timer while the game is
                // paused or frozen.
                if (MonoSingleton<OptionsManager>.Instance.paused || MonoSingleton<OptionsManager>.Instance.frozen)
                {
                    return;
                }
            }

            float dt = Time.deltaTime;
            if (throwCooldown > 0f) throwCooldown -= dt;
            if (swallowCooldown > 0f) swallowCooldown -= dt;

            // The boost ticks before the held-weapon check, so it keeps decaying while another
            // weapon is held. If no gun controller is found, input is still read.
            UpdateSpeedBoost(dt);

            if (gc == null) gc = MonoSingleton<GunControl>.Instance;
            if (gc != null && gc.currentWeapon != gameObject) return;

            InputManager im = MonoSingleton<InputManager>.Instance;
            if (im == null || im.InputSource == null) return;

            // LMB: Throw rolling pill projectile
            if (im.InputSource.Fire1.WasPerformedThisFrame && throwCooldown <= 0f)
            {
                throwCooldown = 0.4f;
                ThrowRollingPill();
            }

            // RMB: Swallow pill and boost speed
            if (im.InputSource.Fire2.WasPerformedThisFrame && swallowCooldown <= 0f)
            {
                swallowCooldown = 0.5f;
                ConsumePill();
            }
        }

        private void ThrowRollingPill()
        {
            if (audioSource != null && throwClip != null)
            {
                audioSource.pitch = UnityEngine.Random.Range(0.95f, 1.15f);
                audioSource.PlayOneShot(throwClip, 0.85f);
            }

            // A running animation is cut off mid-pose. This is harmless because each animation
            // writes absolute offsets from the rest pose.
            if (animRoutine != null) StopCoroutine(animRoutine);
            animRoutine = StartCoroutine(DoThrowAnimation());

            var cam = MonoSingleton<CameraController>.Instance;
            // Falls back to the main camera when the camera controller singleton is missing.
            Vector3 origin = cam != null ? cam.transform.position : Camera.main.transform.position;
            Vector3 dir = cam != null ? cam.transform.forward : Camera.main.transform.forward;

            // Spawn fast-flying projectile
            RollingPillProjectile.Spawn(origin + dir * 2.2f + Vector3.up * 0.3f, dir, 36f, 2.375f);
        }

        private void ConsumePill()
        {
            EnsureBaseSpeedRecorded();
            var movement = MonoSingleton<NewMovement>.Instance;
            if (movement == null) return;

            if (animRoutine != null) StopCoroutine(animRoutine);
            animRoutine = StartCoroutine(DoSwallowAnimation());

            PillsConsumedInStreak++;

            float overdoseChance = 0f;
            // Streaks of 1 to 3 cannot overdose. The threshold is 0.20 at 4, 0.45 at 5, 0.75 at 6
            // and 1.0 from 7 on.
            if (PillsConsumedInStreak == 4) overdoseChance = 0.20f;
            else if (PillsConsumedInStreak == 5) overdoseChance = 0.45f;
            else if (PillsConsumedInStreak == 6) overdoseChance = 0.75f;
            else if (PillsConsumedInStreak >= 7) overdoseChance = 1.00f;

            if (UnityEngine.Random.value < overdoseChance)
            {
                if (audioSource != null && overdoseClip != null)
                {
                    audioSource.pitch = 0.6f;
                    audioSource.PlayOneShot(overdoseClip, 1.0f);
                }
                ShowHudMessage("ПЕРЕДОЗИРОВКА КОЛЁСАМИ!");
                // The state is reset before the damage call, so the walk speed and streak are
                // already restored when the player is hurt.
                ResetPillState();
                movement.GetHurt(99999, true, 1f, false, false, 0.35f, false);
                return;
            }

            if (audioSource != null && swallowClip != null)
            {
                // Pitch rises with the streak: for example, at streak 3 it is 0.9 + 0.24 = 1.14.
                audioSource.pitch = 0.9f + (PillsConsumedInStreak * 0.08f);
                audioSource.PlayOneShot(swallowClip, 0.9f);
            }

            // Compound chain with Hippie puff stack!
            if (HippieTripManager.Instance != null)
            {
                HippieTripManager.Instance.RegisterPuff();
            }

            // Starting from 1.0, one pill gives 1.35 and six give 3.1. A seventh would reach 3.45
            // but is capped at 3.2, unless decay has lowered the multiplier in between.
            CurrentSpeedMultiplier = Mathf.Min(CurrentSpeedMultiplier + 0.35f, 3.2f);
            movement.walkSpeed = OriginalWalkSpeed * CurrentSpeedMultiplier;
            // Every swallow refills the hold timer, so the fade does not start until it runs out
            // again.
            BoostRemainingTime = 12.0f;

            // Permanence chance scales up with consecutive pills
            float chance = Mathf.Clamp01(0.12f + PillsConsumedInStreak * 0.18f);
            if (!IsSpeedPermanent && UnityEngine.Random.value < chance)
            {
                IsSpeedPermanent = true;
                ShowHudMessage("КОЛЁСА ВСТАВИЛИ НАВСЕГДА!");
            }
            else
            {
                ShowHudMessage($"СКОРОСТЬ x{CurrentSpeedMultiplier:F2}!");
            }
        }

        private static void ShowHudMessage(string msg)
        {
            if (MonoSingleton<HudMessageReceiver>.Instance != null)
            {
                MonoSingleton<HudMessageReceiver>.Instance.SendHudMessage(msg, "", "", 0, false, false, true);
            }
        }

        private void UpdateSpeedBoost(float dt)
        {
            var movement = MonoSingleton<NewMovement>.Instance;
            if (movement == null) return;

            EnsureBaseSpeedRecorded();

            // While unboosted, the walk speed is left for other code to set.
            if (CurrentSpeedMultiplier <= 1.0f) return;

            // Apply consecutive compounding max speed boost to movement.walkSpeed continuously!
            movement.walkSpeed = OriginalWalkSpeed * CurrentSpeedMultiplier;

            if (IsSpeedPermanent) return;

            // Decay slows down as the consecutive streak grows
            float decayAccelerator = 1.0f / (1.0f + PillsConsumedInStreak * 1.6f);

            if (BoostRemainingTime > 0f)
            {
                BoostRemainingTime -= dt * decayAccelerator;
            }
            else
            {
                // Decay boost multiplier using compound accelerator
                CurrentSpeedMultiplier = Mathf.MoveTowards(CurrentSpeedMultiplier, 1.0f, dt * 0.45f * decayAccelerator);
                // Snaps to 1.0 near the end instead of creeping toward it, then restores the base
                // speed and clears the streak.
                if (CurrentSpeedMultiplier <= 1.01f)
                {
                    CurrentSpeedMultiplier = 1.0f;
                    movement.walkSpeed = OriginalWalkSpeed;
                    PillsConsumedInStreak = 0; // Consecutive streak resets when boost exhausts!
                }
            }
        }

        private IEnumerator DoThrowAnimation()
        {
            if (pillVisual == null) yield break;
            if (baseVisualPos == Vector3.zero)
            {
                baseVisualPos = pillVisual.transform.localPosition;
                baseVisualRot = pillVisual.transform.localRotation;
            }

            float t = 0f;
            float dur = 0.22f;
            while (t < dur)
            {
                t += Time.deltaTime;
                // A half sine goes 0 to 1 to 0 over the duration. The last frame can overshoot
                // slightly, and the pose is then reset exactly after the loop.
                float prog = Mathf.Sin((t / dur) * Mathf.PI);
                pillVisual.transform.localPosition = baseVisualPos + new Vector3(0.02f, -0.06f, -0.04f) * prog;
                pillVisual.transform.localRotation = baseVisualRot * Quaternion.Euler(12f * prog, 0f, -8f * prog);
                yield return null;
            }
            pillVisual.transform.localPosition = baseVisualPos;
            pillVisual.transform.localRotation = baseVisualRot;
        }

        private IEnumerator DoSwallowAnimation()
        {
            if (pillVisual == null) yield break;
            if (baseVisualPos == Vector3.zero)
            {
                baseVisualPos = pillVisual.transform.localPosition;
                baseVisualRot = pillVisual.transform.localRotation;
            }

            float t = 0f;
            float dur = 0.28f;
            while (t < dur)
            {
                t += Time.deltaTime;
                float prog = Mathf.Sin((t / dur) * Mathf.PI);
                // The swallow moves the position only, and the rotation is reset at the end
                // anyway.
                pillVisual.transform.localPosition = baseVisualPos + new Vector3(-0.04f, -0.15f, -0.05f) * prog; // pop pill into mouth
                yield return null;
            }
            pillVisual.transform.localPosition = baseVisualPos;
            pillVisual.transform.localRotation = baseVisualRot;
        }
    }
}
