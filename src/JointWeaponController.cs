/*
 * Drives a held joint item: each frame while it is the selected weapon, it eases the model between
 * an idle and a smoking pose and turns held fire input into timed puffs. Holding either fire
 * button for 0.65 s brightens the tip light. The puff then plays an exhale or cough, starts a
 * smoke particle burst, reports to HippieTripManager and deals a small area hit to nearby enemies
 * for style points. Releasing early cancels the inhale. Awake synthesizes all three sounds once,
 * and OnEnable resyncs the pose from config and swaps the HUD icon.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UltraSlop
{
    public class JointWeaponController : MonoBehaviour
    {
        /// <summary>
        /// Set in both Awake and OnEnable, so it refers to whichever instance most recently woke or
        /// was enabled.
        /// </summary>
        public static JointWeaponController Instance { get; private set; }

        public GameObject jointVisual;
        public Light cherryLight;
        public ParticleSystem tipSmoke;
        public ParticleSystem exhaleCloud;

        private AudioSource audioSource;
        private AudioClip sizzleClip;   // inhale charge (crackling fire)
        private AudioClip exhaleClip;   // exhale puff (airy woosh, 1.0s)
        private AudioClip coughClip;    // hard inhale gas cough (0.5s)

        /// <summary>
        /// Seconds the fire input has been held in the current inhale; it is reset on release, on
        /// disable and when a puff completes.
        /// </summary>
        private float inhaleTimer = 0f;
        private const float InhaleDuration = 0.65f;

        /// <summary>
        /// Seconds before a new inhale may start; held input is ignored while this is above zero.
        /// </summary>
        private float puffCooldown = 0f;
        private bool isSmoking = false;
        private GunControl gc;

        /// <summary>
        /// Without a GunControl, which is only fetched in OnEnable, being active is enough;
        /// otherwise this object must also be the current weapon.
        /// </summary>
        public bool IsJointHeld => gameObject.activeInHierarchy && (gc == null || gc.currentWeapon == gameObject);

        /// <summary>
        /// Hard-coded poses, used until SyncWithConfig replaces them from config values.
        /// </summary>
        private Vector3 idlePos = new Vector3(0.292f, -0.2f, 0.291f);
        private Quaternion idleRot = Quaternion.Euler(70f, -50.4f, -106.1f);
        
        private Vector3 smokePos = new Vector3(0.192f, -0.11f, 0.241f);
        private Quaternion smokeRot = Quaternion.Euler(85f, -38.4f, -114.1f);

        private void Awake()
        {
            Instance = this;

            // A spatialBlend of 0 makes the sounds fully 2D, so they play the same regardless of
            // position.
            audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.playOnAwake = false;
            audioSource.spatialBlend = 0f;
            audioSource.volume = 0.9f;

            // The clips are generated once per component here, not on each puff.
            sizzleClip = CreateSizzleClip();
            exhaleClip = CreateExhaleClip();
            coughClip = CreateCoughClip();
        }

        private void OnEnable()
        {
            Instance = this;
            gc = MonoSingleton<GunControl>.Instance;
            // Ensure HippieTripManager singleton is spawned
            HippieTripManager.EnsureInstance();

            // Swap HUD icon to the custom joint icon
            UpdateHudIcon();

            // Sync instant offsets from config
            SyncWithConfig();

            // Ensure visual is active and model renderers are enabled
            if (jointVisual != null)
            {
                UltraSlop.HippieWeaponFactory.SetLayerRecursively(jointVisual, 0);
                
                // Guarantee all renderers are active & visible
                Renderer[] renderers = jointVisual.GetComponentsInChildren<Renderer>(true);
                foreach (var r in renderers)
                {
                    r.enabled = true;
                }
            }

            // Reset smoking and anims
            inhaleTimer = 0f;
            // A short grace period: fire input cannot start an inhale for the first 0.2 s after
            // the item is enabled.
            puffCooldown = 0.2f;
            isSmoking = false;
            if (cherryLight != null)
            {
                cherryLight.intensity = 0.8f;
            }
        }

        public void SyncWithConfig()
        {
            if (PluginConfig.JointPosX != null)
            {
                // Only JointPosX is checked for null; once it exists, the other joint config
                // entries are read directly.
                idlePos = new Vector3(PluginConfig.JointPosX.value, PluginConfig.JointPosY.value, PluginConfig.JointPosZ.value);
                idleRot = Quaternion.Euler(PluginConfig.JointRotX.value, PluginConfig.JointRotY.value, PluginConfig.JointRotZ.value);

                // derive smokePos / smokeRot relatively
                smokePos = idlePos + new Vector3(-0.1f, 0.09f, -0.08f);
                // The smoking pose is an offset of the idle pose, with the extra rotation applied
                // in the joint's own local frame; an idle position of (0.3, -0.2, 0.3) gives a
                // smoke position of (0.2, -0.11, 0.22).
                smokeRot = idleRot * Quaternion.Euler(15f, 12f, -8f);

                if (jointVisual != null)
                {
                    jointVisual.transform.localScale = Vector3.one * PluginConfig.JointScale.value;
                    // While smoking, the pose is left for Update to ease toward the new target
                    // instead of snapping.
                    if (!isSmoking)
                    {
                        jointVisual.transform.localPosition = idlePos;
                        jointVisual.transform.localRotation = idleRot;
                    }
                }
            }
        }

        public void UpdateHudIcon()
        {
            // Any failure while building or applying the icon is swallowed, so enabling the item
            // still completes.
            try
            {
                Sprite normalSprite = JointIconHelper.GetJointIcon();
                Sprite glowSprite = JointIconHelper.GetJointGlowIcon();

                if (normalSprite != null && MonoSingleton<WeaponHUD>.Instance != null)
                {
                    MonoSingleton<WeaponHUD>.Instance.UpdateImage(normalSprite, glowSprite, 1);
                }
            }
            catch
            {
            }
        }

        private void OnDisable()
        {
            // Stops a looping sizzle that would otherwise keep playing after the item is put away;
            // the light is reset in OnEnable instead.
            if (audioSource != null && audioSource.isPlaying)
            {
                audioSource.Stop();
            }
            isSmoking = false;
            inhaleTimer = 0f;
        }

        private void Update()
        {
            // Nothing below runs while another weapon is selected, not even the light fade.
            if (!IsJointHeld) return;

            // 1. Animate joint visual transforms (using configurable position and rotation)
            if (jointVisual != null)
            {
                Vector3 targetPos = isSmoking ? smokePos : idlePos;
                Quaternion targetRot = isSmoking ? smokeRot : idleRot;

                // Moves a fixed fraction of the remaining distance each frame, about 12% at 60 fps
                // (7/60); Lerp clamps t at 1, so a frame longer than about 0.14 s snaps straight
                // to the target.
                jointVisual.transform.localPosition = Vector3.Lerp(jointVisual.transform.localPosition, targetPos, Time.deltaTime * 7f);
                jointVisual.transform.localRotation = Quaternion.Slerp(jointVisual.transform.localRotation, targetRot, Time.deltaTime * 7f);
            }

            // Cooldown timer
            if (puffCooldown > 0f)
            {
                puffCooldown -= Time.deltaTime;
            }

            // 2. Input Checks (True Right-Mouse, or either Left + Right mouse clicks / mouse triggers)
            bool rmbDown = CheckRmbInput();
            bool lmbDown = CheckLmbInput();
            // Either button counts, and each check falls back to the raw mouse button, so a press
            // seen by either path starts or continues the inhale.
            bool activeInput = rmbDown || lmbDown;

            // While the cooldown runs, held input goes to the else branch, so after a puff the
            // light cools for 0.75 s; if the button is still held, the next inhale then starts by
            // itself.
            if (activeInput && puffCooldown <= 0f)
            {
                // Charging / Inhaling
                if (!isSmoking)
                {
                    // First frame of an inhale: switch the source to the looping sizzle.
                    isSmoking = true;
                    // Play loop sizzle (charging clip)
                    if (sizzleClip != null && audioSource != null)
                    {
                        audioSource.clip = sizzleClip;
                        audioSource.loop = true;
                        audioSource.volume = 0.75f;
                        audioSource.Play();
                    }
                }

                inhaleTimer += Time.deltaTime;
                float progress = Mathf.Clamp01(inhaleTimer / InhaleDuration);

                // Light cherry grows brighter while inhaling
                if (cherryLight != null)
                {
                    // Brightness tracks inhale progress from 0.8 to 3.6; after 0.325 s of holding
                    // it is 2.2.
                    cherryLight.intensity = Mathf.Lerp(0.8f, 3.6f, progress);
                }

                // A full 0.65 s hold completes the puff; releasing earlier goes to the else
                // branch, which discards the progress.
                if (inhaleTimer >= InhaleDuration)
                {
                    CompletePuff();
                }
            }
            else
            {
                if (isSmoking)
                {
                    isSmoking = false;
                    inhaleTimer = 0f;

                    // Stop the sizzle loop clip (only if it is the charging clip)
                    if (audioSource != null && audioSource.isPlaying && audioSource.clip == sizzleClip)
                    {
                        // Stops the source only when its assigned clip is the sizzle, leaving any
                        // other clip alone.
                        audioSource.Stop();
                    }
                }

                // Cherry fades back down cooling
                if (cherryLight != null)
                {
                    // Eases back to the 0.8 resting glow at 3.5 units per second, so from full
                    // brightness it takes 0.8 s, just over the 0.75 s puff cooldown.
                    cherryLight.intensity = Mathf.MoveTowards(cherryLight.intensity, 0.8f, Time.deltaTime * 3.5f);
                }
            }
        }

        private void CompletePuff()
        {
            // Reset charging variables
            inhaleTimer = 0f;
            // With isSmoking false, the next frame eases the model back toward the idle pose.
            isSmoking = false;
            puffCooldown = 0.75f; // short pause before next inhale

            // Stop INHALE CLIP immediately so no sizzling loop left playing, then play EXHALE PUFF
            if (audioSource != null)
            {
                // Stop ends the looping sizzle; the exhale or cough then plays as a one-shot on
                // the same source.
                audioSource.Stop();
                
                // 25% chance to cough harshly from deep drag, else play airy woosh exhale
                if (UnityEngine.Random.value < 0.25f && coughClip != null)
                {
                    // Random.value below 0.25 picks the cough in about one puff in four; if the
                    // cough clip is missing, the exhale plays instead.
                    audioSource.PlayOneShot(coughClip, 0.95f);
                }
                else if (exhaleClip != null)
                {
                    audioSource.PlayOneShot(exhaleClip, 0.9f);
                }
            }

            // Play smoke burst
            if (exhaleCloud != null)
            {
                exhaleCloud.Play();
            }

            // Delegate hallucination trips to HippieTripManager
            if (HippieTripManager.Instance != null)
            {
                HippieTripManager.Instance.RegisterPuff();
            }

            // AoE damage of 7.5 to enemies within 22 units!
            DealStonerAOEDamage(22.0f, 7.5f);
        }

        private void DealStonerAOEDamage(float radius, float damage)
        {
            // The hit is centred on the main camera when one exists, otherwise on this object.
            Vector3 center = transform.position;
            if (Camera.main != null)
            {
                center = Camera.main.transform.position;
            }

            // A set, so an enemy found by both searches below is damaged only once.
            HashSet<EnemyIdentifier> hitEnemies = new HashSet<EnemyIdentifier>();

            // 1. Gather from active enemy tracker
            EnemyTracker enemyTracker = MonoSingleton<EnemyTracker>.Instance;
            if (enemyTracker != null && enemyTracker.GetCurrentEnemies() != null)
            {
                foreach (EnemyIdentifier ei in enemyTracker.GetCurrentEnemies())
                {
                    // Tracker enemies are measured from their root position; the overlap sphere
                    // below also catches enemies whose limb or body colliders reach into the
                    // radius.
                    if (ei != null && !ei.dead && Vector3.Distance(center, ei.transform.position) <= radius)
                    {
                        hitEnemies.Add(ei);
                    }
                }
            }

            // 2. Fallback to physics overlap sphere to catch static/untracked enemies
            Collider[] overlaps = Physics.OverlapSphere(center, radius, LayerMask.GetMask(new string[] { "Limb", "Enemy" }));
            foreach (Collider col in overlaps)
            {
                if (col == null) continue;
                // A collider on a child limb resolves to the EnemyIdentifier on a parent.
                EnemyIdentifier ei = col.GetComponent<EnemyIdentifier>() ?? col.GetComponentInParent<EnemyIdentifier>();
                if (ei != null && !ei.dead)
                {
                    hitEnemies.Add(ei);
                }
            }

            // 3. Deliver damage to unique enemies found
            int hitCount = 0;
            foreach (EnemyIdentifier ei in hitEnemies)
            {
                if (ei == null || ei.dead) continue;

                Vector3 hitPos = ei.transform.position;
                // The push points away from the centre at strength 5, plus 4 upward; an enemy
                // exactly at the centre has a zero direction and gets only the upward part.
                Vector3 knockbackDir = (hitPos - center).normalized * 5.0f + Vector3.up * 4.0f;

                try
                {
                    // The damage is passed as given, 7.5 from CompletePuff; hitCount counts only
                    // calls that did not throw.
                    ei.DeliverDamage(ei.gameObject, knockbackDir, hitPos, damage, false, 0f, null, false, false);
                    hitCount++;
                }
                catch (Exception e)
                {
                    // A failing enemy is logged and skipped, so the rest still take damage.
                    Debug.LogWarning("[UltraSlop] Error damaging enemy " + ei.name + ": " + e.Message);
                }
            }

            // 4. Award cannabis style points if enemies were hit
            if (hitCount > 0)
            {
                try
                {
                    StyleHUD shud = MonoSingleton<StyleHUD>.Instance;
                    if (shud != null)
                    {
                        // A base of 50 plus 15 per enemy hit, so three enemies give 95 points.
                        int points = 50 + (hitCount * 15);
                        shud.AddPoints(points, "<color=#2ecc71>+ STONED</color>", null, null, -1, "", "");
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns true if the game's Fire2 binding or the raw right mouse button is down; if the
        /// input system throws, the error is swallowed and only the mouse is checked.
        /// </summary>
        private bool CheckRmbInput()
        {
            // 1. Try game-level InputManager first
            try
            {
                InputManager im = MonoSingleton<InputManager>.Instance;
                if (im != null && im.InputSource != null)
                {
                    if (im.InputSource.Fire2.IsPressed)
                        return true;
                }
            }
            catch { }

            // 2. Try true right-click fallback
            return Input.GetMouseButton(1);
        }

        /// <summary>
        /// Same pattern as CheckRmbInput, using Fire1 and the left mouse button.
        /// </summary>
        private bool CheckLmbInput()
        {
            // 1. Try game-level InputManager first
            try
            {
                InputManager im = MonoSingleton<InputManager>.Instance;
                if (im != null && im.InputSource != null)
                {
                    if (im.InputSource.Fire1.IsPressed)
                        return true;
                }
            }
            catch { }

            // 2. Try true left-click fallback
            return Input.GetMouseButton(0);
        }

        /// <summary>
        /// Builds a 1.2 s mono clip, 52,920 samples at 44.1 kHz, used as the looping inhale sound.
        /// </summary>
        private static AudioClip CreateSizzleClip()
        {
            int sampleRate = 44100;
            float duration = 1.2f;
            int length = (int)(sampleRate * duration);
            float[] data = new float[length];

            for (int i = 0; i < length; i++)
            {
                float t = (float)i / sampleRate;
                float randomNoise = (UnityEngine.Random.value * 2f - 1f) * 0.45f;
                // About 1.5% of samples get an extra random spike of up to 0.8, heard as crackles.
                float randomCrack = (UnityEngine.Random.value > 0.985f) ? UnityEngine.Random.value * 0.8f : 0f;
                float highFreqCrackle = Mathf.Sin(t * 1400f * Mathf.PI * 2f) * 0.12f;

                // The largest possible sum is 1.37, scaled to about 0.89, so samples stay within
                // the -1 to 1 range.
                data[i] = Mathf.Clamp((randomNoise + randomCrack + highFreqCrackle) * 0.65f, -1f, 1f);
            }

            AudioClip clip = AudioClip.Create("Joint_Sizzle", length, 1, sampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        // Exhale puff clip: airy woosh envelope with high noise + low sub rumble
        private static AudioClip CreateExhaleClip()
        {
            int sampleRate = 44100;
            float duration = 1.0f;
            // 44,100 samples for one second.
            int length = (int)(sampleRate * duration);
            float[] data = new float[length];

            for (int i = 0; i < length; i++)
            {
                float t = (float)i / sampleRate;
                // Bell-shaped envelope, fades smooth out over 1.0s
                float env = Mathf.Sin((t / duration) * Mathf.PI);
                float noise = (UnityEngine.Random.value * 2f - 1f) * 0.35f;
                float rumble = Mathf.Sin(t * 220f * Mathf.PI * 2f) * 0.15f;
                // The peak before the envelope is 0.5, so samples stay within ±0.4 without a
                // clamp.
                data[i] = (noise + rumble) * env * 0.8f;
            }

            AudioClip clip = AudioClip.Create("Joint_Exhale", length, 1, sampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        // Hard inhale drag cough clip: sharp spark burst + heavy throat gas cough
        private static AudioClip CreateCoughClip()
        {
            int sampleRate = 44100;
            float duration = 0.5f;
            // 22,050 samples for half a second.
            int length = (int)(sampleRate * duration);
            float[] data = new float[length];

            for (int i = 0; i < length; i++)
            {
                float t = (float)i / sampleRate;
                // Double hit envelope: instant spark then heavy cough gas decay
                float sparkEnv = Mathf.Exp(-t * 22f);
                // The second burst starts at 0.18 s, when the first has already decayed to about
                // 2% (e^-3.96).
                float coughEnv = (t > 0.18f) ? Mathf.Exp(-(t - 0.18f) * 20f) : 0f;
                // Just after 0.18 s the envelope is about 0.82; at t = 0 it is 1, where noise plus
                // rumble can reach 0.9.
                float env = sparkEnv + (coughEnv * 0.8f);
                
                float noise = (UnityEngine.Random.value * 2f - 1f) * 0.5f;
                float harshRumble = Mathf.Sin(t * 160f * Mathf.PI * 2f) * 0.4f;
                
                data[i] = Mathf.Clamp((noise + harshRumble) * env, -1f, 1f);
            }

            AudioClip clip = AudioClip.Create("Joint_Cough", length, 1, sampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
}
