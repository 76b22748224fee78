/*
 * Runs a timed global speed-up that sets Time.timeScale to 2. It keeps the game's TimeController
 * in step through its timeScaleModifier and, through reflection, its slowDown field. One instance
 * lives on the plugin's object or on a persistent object of its own. Each frame, Update counts
 * real time down while the game is not paused, reasserts the doubled scale unless the controller
 * reports a positive currentStop, and calls ResetBoost on expiry, which restores speed 1 and
 * clears those fields. HUD messages mark the start and the end, in English or Russian depending on
 * the language setting.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace UltraSlop
{
    public class MushroomSpeedManager : MonoBehaviour
    {
        /// <summary>
        /// Awake destroys any second component, so only one timer ever runs.
        /// </summary>
        public static MushroomSpeedManager Instance { get; private set; }
        // 0.008f matches the vanilla fixedDeltaTime; fall back to it when the
        // captured value is missing or looks already-scaled by a previous boost.
        public static float DefaultFixedDeltaTime { get; private set; } = 0.008f;

        /// <summary>
        /// Both fields are looked up once. If a field does not exist, GetField returns null and
        /// every later access is skipped through ?. or a null check.
        /// </summary>
        private static readonly FieldInfo slowDownField = typeof(TimeController).GetField("slowDown", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
        private static readonly FieldInfo currentStopField = typeof(TimeController).GetField("currentStop", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);

        public static bool IsSpeedBoostActive => Instance != null && Instance.remainingTime > 0f;

        private float remainingTime = 0f;
        private const float DefaultDuration = 12f;
        private const float SpeedMultiplier = 2.0f;
        private bool wasActive = false;

        /// <summary>
        /// Adding the component runs Awake at once, and Awake also assigns Instance. A separate
        /// object gets DontDestroyOnLoad so the timer survives scene loads.
        /// </summary>
        public static void EnsureInstance()
        {
            if (Instance != null) return;

            if (Plugin.Instance != null)
            {
                Instance = Plugin.Instance.gameObject.GetComponent<MushroomSpeedManager>();
                if (Instance == null)
                {
                    Instance = Plugin.Instance.gameObject.AddComponent<MushroomSpeedManager>();
                }
            }
            else
            {
                GameObject go = new GameObject("MushroomSpeedManager");
                UnityEngine.Object.DontDestroyOnLoad(go);
                Instance = go.AddComponent<MushroomSpeedManager>();
            }
        }

        /// <summary>
        /// Calling this again resets the timer instead of extending it: with 5 s left, a new call
        /// sets it to 12 s.
        /// </summary>
        public static void ActivateSpeedBoost(float duration = DefaultDuration)
        {
            EnsureInstance();
            Instance.remainingTime = duration;
            Instance.ApplyBoost();
        }

        private void Awake()
        {
            if (Instance == null)
            {
                Instance = this;
            }
            else if (Instance != this)
            {
                UnityEngine.Object.Destroy(this);
                return;
            }

            // Capture the unmodified fixedDeltaTime when it looks sane (1ms-12ms).
            // Otherwise use the expected vanilla value 0.008f and restore it if it looks scaled.
            if (Time.fixedDeltaTime > 0.001f && Time.fixedDeltaTime <= 0.012f)
            {
                DefaultFixedDeltaTime = Time.fixedDeltaTime;
            }
            else
            {
                DefaultFixedDeltaTime = 0.008f;
                if (Time.fixedDeltaTime >= 0.015f)
                {
                    Time.fixedDeltaTime = DefaultFixedDeltaTime;
                }
            }
        }

        private void ApplyBoost()
        {
            wasActive = true;
            ApplyTimeScale(SpeedMultiplier);

            try
            {
                Plugin.Log?.LogInfo($"[UltraSlop] Mushroom 2x speed boost activated for {remainingTime:F1}s.");
                string speedMsg = PluginConfig.Language != null && PluginConfig.Language.value == ModLanguage.Russian
                    ? "<color=#FF2222>[МУХОМОР] ВСЯ ИГРА УСКОРЕНА В 2 РАЗА (200%)!</color>"
                    : "<color=#FF2222>[MUSHROOM] 2X GAME SPEED ACTIVATED (200%)!</color>";
                // The message is chosen by the language setting, and any failure while logging or
                // showing it is swallowed so it cannot stop the boost.
                MonoSingleton<HudMessageReceiver>.Instance?.SendHudMessage(speedMsg, "", "", 0, false, false, true);
            }
            catch { }
        }

        private void Update()
        {
            if (remainingTime > 0f)
            {
                // Unscaled time makes the 12 s real seconds. Scaled time at 2x would end the boost
                // after 6 real seconds.
                float delta = Time.unscaledDeltaTime;

                // Check pause/freeze states via OptionsManager to prevent unpausing
                OptionsManager opt = MonoSingleton<OptionsManager>.Instance;
                // While paused or frozen, both the countdown and the scale writes are skipped, so
                // a paused game is not set running again.
                bool isPaused = opt != null && (opt.paused || opt.frozen);

                if (!isPaused)
                {
                    remainingTime -= delta;
                    TimeController tc = MonoSingleton<TimeController>.Instance;
                    float curStop = 0f;
                    try
                    {
                        if (tc != null && currentStopField != null)
                        {
                            curStop = (float)currentStopField.GetValue(tc);
                        }
                    }
                    catch { }

                    // A positive currentStop, or a read that fails, leaves time alone for that
                    // frame. If the reflection read fails, curStop stays 0 and the scale is
                    // reasserted.
                    if (curStop <= 0f)
                    {
                        // Keep resetting every frame to completely control slow-downs and restore out-of-slow-down states
                        Time.timeScale = SpeedMultiplier;
                        Time.fixedDeltaTime = DefaultFixedDeltaTime;

                        if (tc != null)
                        {
                            tc.timeScaleModifier = SpeedMultiplier;
                            try
                            {
                                slowDownField?.SetValue(tc, SpeedMultiplier);
                            }
                            catch { }
                        }
                    }
                }

                // The check runs after the decrement, so the frame in which the timer crosses zero
                // also restores normal speed.
                if (remainingTime <= 0f)
                {
                    ResetBoost();
                }
            }
            else if (wasActive)
            {
                ResetBoost();
            }
        }

        /// <summary>
        /// While the game is paused, Time.timeScale is not touched, so the pause stays in effect,
        /// but the controller fields are still reset to 1 and currentStop to 0. The expiry message
        /// is shown only if a boost was actually running.
        /// </summary>
        public void ResetBoost()
        {
            remainingTime = 0f;
            bool wasEnabled = wasActive;
            wasActive = false;

            OptionsManager opt = MonoSingleton<OptionsManager>.Instance;
            bool isPaused = opt != null && (opt.paused || opt.frozen);
            if (!isPaused)
            {
                ApplyTimeScale(1.0f);
            }

            TimeController tc = MonoSingleton<TimeController>.Instance;
            if (tc != null)
            {
                tc.timeScaleModifier = 1f;
                try { slowDownField?.SetValue(tc, 1f); } catch { }
                try { currentStopField?.SetValue(tc, 0f); } catch { }
                if (!isPaused)
                {
                    try { tc.RestoreTime(); } catch { }
                }
            }

            if (wasEnabled)
            {
                try
                {
                    Plugin.Log?.LogInfo("[UltraSlop] Mushroom speed boost expired. Game speed and fixedDeltaTime fully reverted.");
                    string normMsg = PluginConfig.Language != null && PluginConfig.Language.value == ModLanguage.Russian
                        ? "<color=#AAAAAA>[МУХОМОР] СКОРОСТЬ ВЕРНУЛАСЬ В НОРМУ (100%)</color>"
                        : "<color=#AAAAAA>[MUSHROOM] GAME SPEED NORMALIZED (100%)</color>";
                    MonoSingleton<HudMessageReceiver>.Instance?.SendHudMessage(normMsg, "", "", 0, false, false, true);
                }
                catch { }
            }
        }

        /// <summary>
        /// fixedDeltaTime is not scaled with the multiplier, so at 2x there are twice as many
        /// physics steps per real second, each still of the same game-time length.
        /// </summary>
        private void ApplyTimeScale(float multiplier)
        {
            TimeController tc = MonoSingleton<TimeController>.Instance;
            if (tc != null)
            {
                tc.timeScaleModifier = multiplier;
                try { slowDownField?.SetValue(tc, multiplier); } catch { }
            }
            Time.timeScale = multiplier;
            Time.fixedDeltaTime = DefaultFixedDeltaTime;
        }

        /// <summary>
        /// Unity calls OnDisable before destroying a component, so disabling or removing this
        /// component also restores normal speed.
        /// </summary>
        private void OnDisable()
        {
            if (wasActive)
            {
                ResetBoost();
            }
        }
    }
}
