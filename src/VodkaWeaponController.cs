/*
 * Runs the held bottle weapon. Each unpaused frame it counts down a shared action cooldown, and
 * while this object is the current weapon it turns primary fire into a throw and secondary fire
 * into a drink. A throw plays a whoosh, animates the bottle out and back, and spawns a projectile
 * ahead of the camera. A drink plays a synthesized glug, animates a sip, and applies one health
 * effect plus an alcohol sip. Both actions share one cooldown, one AudioSource and one animation
 * coroutine slot, so starting either cancels the other's animation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace UltraSlop
{
    public class VodkaWeaponController : MonoBehaviour
    {
        /// <summary>
        /// Set in both Awake and OnEnable, so it refers to whichever controller was enabled most
        /// recently.
        /// </summary>
        public static VodkaWeaponController Instance { get; private set; }

        /// <summary>
        /// With no GunControl found, the bottle counts as held whenever its object is active in the
        /// hierarchy.
        /// </summary>
        public bool IsVodkaHeld => gameObject.activeInHierarchy && (gc == null || gc.currentWeapon == gameObject);

        /// <summary>
        /// Optional: OnEnable, SyncWithConfig and both animations check it for null and leave the
        /// pose alone without it.
        /// </summary>
        public GameObject bottleVisual;

        /// <summary>
        /// Defaults apply until SyncWithConfig reads the config. Both animations read these fields
        /// every frame, so a config change also moves a running animation from its next frame on.
        /// </summary>
        private Vector3 idlePos = new Vector3(0.26f, -0.22f, 0.38f);
        private Quaternion idleRot = Quaternion.Euler(15f, -20f, 8f);

        private AudioSource audioSource;
        private AudioClip throwClip;
        private AudioClip readyClip;
        private AudioClip glugClip;

        /// <summary>
        /// Shared by throw and drink. It keeps counting down in Update while another weapon is
        /// held, but not while the game is paused or frozen.
        /// </summary>
        private float actionCooldown = 0f;
        private const float ThrowCooldownDuration = 0.55f;
        private const float DrinkCooldownDuration = 0.42f;

        private GunControl gc;
        private Coroutine activeAnimRoutine;

        private void Awake()
        {
            Instance = this;

            // One non-spatial source plays every clip. Each action sets the pitch just before
            // PlayOneShot, and that pitch stays until another action changes it.
            audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.playOnAwake = false;
            audioSource.spatialBlend = 0f;
            audioSource.volume = 0.9f;

            throwClip = CleaningAudioHelper.GetOrCreateClip("whoosh", 0.22f, 480f, false);
            readyClip = CleaningAudioHelper.GetOrCreateClip("click", 0.12f, 1300f, false);
            glugClip = CreateGlugClip();
        }

        private void OnEnable()
        {
            Instance = this;
            gc = MonoSingleton<GunControl>.Instance;
            activeAnimRoutine = null;
            UpdateHudIcon();
            SyncWithConfig();

            if (bottleVisual != null)
            {
                // Re-showing the visual here matters because the throw animation deactivates it
                // for 0.22 s. Deactivating the object stops its coroutines, so switching away
                // mid-throw would otherwise leave the bottle hidden.
                HippieWeaponFactory.SetLayerRecursively(bottleVisual, 0);
                bottleVisual.SetActive(true);
                foreach (var r in bottleVisual.GetComponentsInChildren<Renderer>(true))
                {
                    r.enabled = true;
                }
                bottleVisual.transform.localPosition = idlePos;
                bottleVisual.transform.localRotation = idleRot;
            }

            // A short lockout after every enable blocks throwing or drinking for 0.15 s of
            // unpaused time after the bottle is equipped.
            actionCooldown = 0.15f;
        }

        public void SyncWithConfig()
        {
            // Only VodkaPosX is tested. The other position, rotation and scale entries are read on
            // the assumption that they are bound together with it.
            if (PluginConfig.VodkaPosX != null)
            {
                idlePos = new Vector3(PluginConfig.VodkaPosX.value, PluginConfig.VodkaPosY.value, PluginConfig.VodkaPosZ.value);
                idleRot = Quaternion.Euler(PluginConfig.VodkaRotX.value, PluginConfig.VodkaRotY.value, PluginConfig.VodkaRotZ.value);

                if (bottleVisual != null)
                {
                    bottleVisual.transform.localScale = Vector3.one * PluginConfig.VodkaScale.value;
                    // The pose is snapped only while no animation routine is recorded, so a
                    // running animation is not overwritten mid-move.
                    if (activeAnimRoutine == null)
                    {
                        bottleVisual.transform.localPosition = idlePos;
                        bottleVisual.transform.localRotation = idleRot;
                    }
                }
            }
        }

        /// <summary>
        /// Any exception is swallowed, so a missing or unready HUD never breaks enabling the
        /// weapon.
        /// </summary>
        public void UpdateHudIcon()
        {
            try
            {
                Sprite icon = VodkaIconHelper.GetVodkaIcon();
                Sprite glowIcon = VodkaIconHelper.GetVodkaGlowIcon();
                if (icon != null && MonoSingleton<WeaponHUD>.Instance != null)
                {
                    MonoSingleton<WeaponHUD>.Instance.UpdateImage(icon, glowIcon, 2);
                }
            }
            catch { }
        }

        private void Update()
        {
            OptionsManager om = MonoSingleton<OptionsManager>.Instance;
            if (om != null)
            {
                // Returning before the countdown also freezes the cooldown, so pausing never
                // shortens a lockout.
                if (om.paused || om.frozen) return;
            }

            if (actionCooldown > 0f)
            {
                actionCooldown -= Time.deltaTime;
            }

            if (!IsVodkaHeld) return;

            var im = InputManager.Instance;
            if (im == null || im.InputSource == null) return;

            // 1. ЛКМ — Кинуть пляшку (у напрямку камери)
            if (im.InputSource.Fire1.WasPerformedThisFrame && actionCooldown <= 0f)
            {
                // Throw is checked first. If both buttons are pressed in the same frame the bottle
                // is thrown, and a drink must wait for a later frame after the new 0.55 s
                // cooldown.
                actionCooldown = ThrowCooldownDuration;
                ThrowBottle();
            }
            // 2. ПКМ — Випити (HP, зняти Хард-Дамаг, алкоголь для Хіпі-Трипу)
            else if (im.InputSource.Fire2.WasPerformedThisFrame && actionCooldown <= 0f)
            {
                // A refusal costs a 0.45 s lockout and plays the ready click at low pitch, without
                // starting the drink animation or touching health.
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

                // The cooldown is set before DrinkBottle runs, so it still applies when
                // DrinkBottle returns early, for example because the player is dead.
                actionCooldown = DrinkCooldownDuration;
                DrinkBottle();
            }
        }

        private void ThrowBottle()
        {
            if (audioSource != null && throwClip != null)
            {
                audioSource.pitch = UnityEngine.Random.Range(0.95f, 1.15f);
                audioSource.PlayOneShot(throwClip, 0.9f);
            }

            // The previous routine is stopped first so two animations never write the bottle pose
            // in the same frame.
            if (activeAnimRoutine != null) StopCoroutine(activeAnimRoutine);
            activeAnimRoutine = StartCoroutine(DoThrowAnimation());

            CameraController cam = MonoSingleton<CameraController>.Instance;
            // Falls back to the main camera when no CameraController exists.
            Vector3 aimOrigin = cam != null ? cam.transform.position : Camera.main.transform.position;
            Vector3 aimDir = cam != null ? cam.transform.forward : Camera.main.transform.forward;
            Vector3 upDir = cam != null ? cam.transform.up : Camera.main.transform.up;

            // The spawn point is 0.45 units below and 0.65 units ahead along the camera's own
            // axes, so it follows camera pitch. The projectile is launched along the camera's
            // forward direction, not along the line from the spawn point to the crosshair.
            Vector3 spawnPos = aimOrigin + (upDir * -0.45f) + (aimDir * 0.65f);

            VodkaBottleProjectile.Spawn(spawnPos, aimDir);
        }

        private void DrinkBottle()
        {
            NewMovement nm = MonoSingleton<NewMovement>.Instance;
            if (nm == null || nm.dead) return;

            if (HippieTripManager.Instance != null && !HippieTripManager.Instance.CanDrinkAlcohol)
            {
                actionCooldown = 0.45f;
                ShowHudMessage("<color=#ff4444>[ТОШНОТА] ОРГАНИЗМ ПЕРЕПОЛНЕН АЛКОГОЛЕМ! ВЫ БОЛЬШЕ НЕ МОЖЕТЕ ПИТЬ</color>");
                return;
            }

            if (audioSource != null && glugClip != null)
            {
                audioSource.pitch = UnityEngine.Random.Range(0.92f, 1.08f);
                audioSource.PlayOneShot(glugClip, 0.95f);
            }

            if (activeAnimRoutine != null) StopCoroutine(activeAnimRoutine);
            activeAnimRoutine = StartCoroutine(DoDrinkAnimation());

            // 1. УМ В ПИКЕТ!
            if (nm.antiHp > 0f)
            {
                // Each drink applies exactly one health effect, in priority order. Clearing
                // lingering damage wins even when hp is below 100, and that drink heals nothing.
                // Healing applies only below 100 hp, and overheal applies only at 100 hp or more.
                nm.antiHp = 0f; // Миттєво знімаємо ХАРД-ДАМАГ
                ShowHudMessage("<color=#00FF88>ХАРД-ДАМАГ СНЯТ!</color>");
            }
            else if (nm.hp < 100)
            {
                // Даємо 30 HP (не більше 100)
                int oldHp = nm.hp;
                // The message reports the measured hp difference rather than 30, so it shows what
                // GetHealth actually applied. Because hp is below 100 here, the blood overcharge
                // GetHealth prefix does not start a boost.
                nm.GetHealth(30, false, false, true);
                int gainAmt = nm.hp - oldHp;
                ShowHudMessage($"<color=#00FF88>+{gainAmt} HP</color> ({nm.hp}/100)");
            }
            else
            {
                // Якщо HP максимальне (100), додаємо ОВЕРХИЛ до 200 HP
                int plusHp = Mathf.Min(200, nm.hp + 10);
                // hp is written directly instead of through GetHealth, so the blood overcharge
                // GetHealth prefix does not fire on overheal. For example, 100 hp becomes 110, and
                // 195 hp becomes 200.
                nm.hp = plusHp;
                if (nm.hpFlash != null)
                {
                    nm.hpFlash.Flash(1f);
                }
                // Звук хілінгу
                try
                {
                    // Reads the private greenHpAud field through Traverse and falls back to an
                    // AudioSource on hpFlash. Any reflection error simply skips the sound.
                    AudioSource aud = Traverse.Create(nm).Field<AudioSource>("greenHpAud")?.Value;
                    if (aud == null && nm.hpFlash != null)
                    {
                        aud = nm.hpFlash.GetComponent<AudioSource>();
                    }
                    if (aud != null)
                    {
                        aud.Play();
                    }
                }
                catch { }
                ShowHudMessage($"<color=#55FF55>+10 ОВЕРХИЛ!</color> ({plusHp} HP)");
            }

            // 2. ХІПІ-ТРИП: +1 ковток алкоголю
            if (HippieTripManager.Instance != null)
            {
                // Added after every drink that reaches this point, whichever health branch ran.
                HippieTripManager.Instance.AddAlcoholSip(1f);
            }
        }

        private System.Collections.IEnumerator DoThrowAnimation()
        {
            if (bottleVisual == null) yield break;

            // 1. Windup — замах (120 мс)
            float t = 0f;
            float windupDur = 0.12f;
            while (t < windupDur)
            {
                t += Time.deltaTime;
                float frac = t / windupDur;
                // The windup pulls the bottle along a fixed local offset and adds up to 25°, −20°
                // and 30° of tilt in proportion to elapsed time.
                bottleVisual.transform.localPosition = idlePos + new Vector3(-0.06f, 0.08f, 0.18f) * frac;
                bottleVisual.transform.localRotation = idleRot * Quaternion.Euler(25f * frac, -20f * frac, 30f * frac);
                yield return null;
            }

            // 2. Snap Throw — Пляшка злітає з рук!
            bottleVisual.SetActive(false);

            // The visual stays hidden for 0.22 s while the projectile leaves. Windup, hide and
            // draw take about 0.50 s together, inside the 0.55 s throw cooldown, so a new throw
            // normally starts from the idle pose.
            yield return new WaitForSeconds(0.22f);

            // 3. Re-deploy — Вихоплення нової пляшки знизу
            bottleVisual.transform.localPosition = idlePos + Vector3.down * 0.35f;
            bottleVisual.transform.localRotation = idleRot * Quaternion.Euler(-30f, 0f, 0f);
            bottleVisual.SetActive(true);

            if (audioSource != null && readyClip != null)
            {
                audioSource.pitch = UnityEngine.Random.Range(1.2f, 1.4f);
                audioSource.PlayOneShot(readyClip, 0.75f);
            }

            t = 0f;
            float drawDur = 0.16f;
            while (t < drawDur)
            {
                t += Time.deltaTime;
                // SmoothStep clamps to 0..1, so the last frame cannot overshoot. The assignments
                // after the loop still snap exactly to idle, since t rarely lands exactly on
                // drawDur.
                float frac = Mathf.SmoothStep(0f, 1f, t / drawDur);
                bottleVisual.transform.localPosition = Vector3.Lerp(idlePos + Vector3.down * 0.35f, idlePos, frac);
                bottleVisual.transform.localRotation = Quaternion.Slerp(idleRot * Quaternion.Euler(-30f, 0f, 0f), idleRot, frac);
                yield return null;
            }

            bottleVisual.transform.localPosition = idlePos;
            bottleVisual.transform.localRotation = idleRot;
            activeAnimRoutine = null;
        }

        private System.Collections.IEnumerator DoDrinkAnimation()
        {
            if (bottleVisual == null) yield break;

            // Позиція для питва: горло пляшки біля рота
            Vector3 drinkPos = new Vector3(0.08f, -0.17f, 0.28f);
            // The drink pose is fixed in code, not read from config, so config changes only move
            // where the drink starts and ends.
            Quaternion drinkRot = Quaternion.Euler(-78f, -22f, 14f);

            // 1. Нахил до рота (130 мс)
            float t = 0f;
            // The three phases last 0.13 + 0.16 + 0.13 = 0.42 s, which matches
            // DrinkCooldownDuration.
            float tiltDur = 0.13f;
            while (t < tiltDur)
            {
                t += Time.deltaTime;
                float frac = Mathf.SmoothStep(0f, 1f, t / tiltDur);
                bottleVisual.transform.localPosition = Vector3.Lerp(idlePos, drinkPos, frac);
                bottleVisual.transform.localRotation = Quaternion.Slerp(idleRot, drinkRot, frac);
                yield return null;
            }

            // 2. Глиби-глиби згори вніз! (160 мс)
            t = 0f;
            float sipDur = 0.16f;
            while (t < sipDur)
            {
                t += Time.deltaTime;
                // A half sine rises from 0 to 1 and back to 0 over the sip. At t = 0.08 s it
                // peaks, tipping the bottle a further 8°, lifting it 0.02 units and pulling it
                // 0.01 back.
                float frac = Mathf.Sin((t / sipDur) * Mathf.PI);
                Quaternion sipRot = drinkRot * Quaternion.Euler(-8f * frac, 0f, 0f);
                Vector3 sipPos = drinkPos + new Vector3(0f, 0.02f * frac, -0.01f * frac);
                bottleVisual.transform.localPosition = sipPos;
                bottleVisual.transform.localRotation = sipRot;
                yield return null;
            }

            // 3. Повернення назад (130 мс)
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
        /// Does nothing when no HudMessageReceiver exists, so the message is dropped.
        /// </summary>
        private static void ShowHudMessage(string msg)
        {
            if (HudMessageReceiver.Instance != null)
            {
                HudMessageReceiver.Instance.SendHudMessage(msg, "", "", 0, false, false, true);
            }
        }

        private static AudioClip CreateGlugClip()
        {
            try
            {
                int sample = 44100;
                float len = 0.24f;
                // A 0.24 s mono clip at 44100 Hz gives 10584 samples. Max keeps the count at 1 or
                // more.
                int samples = Mathf.Max(1, (int)(sample * len));
                float[] data = new float[samples];

                for (int i = 0; i < samples; i++)
                {
                    float t = (float)i / sample;
                    // The envelope is a half sine, silent at both ends and loudest mid-clip. Pitch
                    // slides from 620 Hz to 340 Hz, with a 45 Hz wobble at 0.3 amplitude added.
                    // The peak is at most (1 + 0.3) × 0.70 = 0.91, so samples stay within −1..1.
                    float env = Mathf.Sin(Mathf.Clamp01(t / len) * Mathf.PI);
                    float freq = Mathf.Lerp(620f, 340f, t / len);
                    float wave = Mathf.Sin(t * freq * 2f * Mathf.PI);
                    float wobble = Mathf.Sin(t * 45f * 2f * Mathf.PI) * 0.3f;
                    data[i] = (wave + wobble) * env * 0.70f;
                }

                var clip = AudioClip.Create("Vodka_Glug", samples, 1, sample, false);
                clip.SetData(data, 0);
                return clip;
            }
            catch
            {
                // Any failure during synthesis falls back to a generated "pop" clip from the
                // shared audio helper.
                return CleaningAudioHelper.GetOrCreateClip("pop", 0.22f, 520f, false);
            }
        }
    }
}
