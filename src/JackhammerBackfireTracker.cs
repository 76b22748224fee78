using System;
using System.Linq;
using UnityEngine;
using HarmonyLib;
#pragma warning disable CS0618
using UnityEngine.AI;

namespace UltraSlop
{
    /// <summary>
    /// Sits next to a ShotgunHammer and tracks how long its swing is held charged. On release it
    /// raises CurrentDamageMultiplier. While the charge is held it rolls a backfire at most once
    /// per whole second. Hammer internals are read by field name through Harmony.
    /// </summary>
    public class JackhammerBackfireTracker : MonoBehaviour
    {
        private ShotgunHammer hammer;
        private Traverse trav;

        // Cached field accessors for ShotgunHammer internals
        private static readonly AccessTools.FieldRef<ShotgunHammer, bool> ChargingSwingRef = AccessTools.FieldRefAccess<ShotgunHammer, bool>("chargingSwing");
        /// <summary>
        /// Field refs are built once, in the type initializer, so the reflection lookup is not
        /// repeated every frame.
        /// </summary>
        private static readonly AccessTools.FieldRef<ShotgunHammer, float> SwingChargeRef = AccessTools.FieldRefAccess<ShotgunHammer, float>("swingCharge");
        private static readonly AccessTools.FieldRef<ShotgunHammer, float> HammerCooldownRef = AccessTools.FieldRefAccess<ShotgunHammer, float>("hammerCooldown");
        private static readonly AccessTools.FieldRef<ShotgunHammer, AudioSource> MotorSoundRef = AccessTools.FieldRefAccess<ShotgunHammer, AudioSource>("motorSound");
        private static readonly AccessTools.FieldRef<ShotgunHammer, Vector3> HitPositionRef = AccessTools.FieldRefAccess<ShotgunHammer, Vector3>("hitPosition");

        /// <summary>
        /// Seconds the current charge has been held. It goes back to 0 on release, backfire,
        /// disable, or when the config turns charging off.
        /// </summary>
        public float currentHoldTime = 0f;
        /// <summary>
        /// Hold time of the last release. It stays set until ClearMultiplier runs, either 1.2 s
        /// later or on the first hit.
        /// </summary>
        public float lastFiredHoldTime = 0f;
        /// <summary>
        /// Last whole second already rolled for a backfire, so each second gets at most one roll.
        /// </summary>
        private int _lastCheckedSecond = 0;

        private AudioSource motorSound;
        private bool isCharging = false;
        public float CurrentDamageMultiplier = 1f;

        private void Awake()
        {
            hammer = GetComponent<ShotgunHammer>();
            if (hammer != null)
            {
                trav = Traverse.Create(hammer);
                try
                {
                    // Access direct motor sound AudioSource for pitch scaling during charge
                    motorSound = MotorSoundRef(hammer);
                }
                catch { }
            }
        }

        private void OnDisable()
        {
            // Drops a charge in progress when the weapon is put away, and restores the motor
            // pitch.
            ResetCharge();
        }

        /// <summary>
        /// Deliberately leaves CurrentDamageMultiplier and lastFiredHoldTime alone, so the release
        /// scaling survives the reset that follows it.
        /// </summary>
        public void ResetCharge()
        {
            currentHoldTime = 0f;
            _lastCheckedSecond = 0;
            isCharging = false;
            if (motorSound != null)
            {
                motorSound.pitch = 1f;
            }
        }

        private void Update()
        {
            if (hammer == null) return;

            // If hammer explode is turned off in the config, don't allow charging
            if (PluginConfig.HammerExplodeOnCharge == null || !PluginConfig.HammerExplodeOnCharge.value)
            {
                // Resetting every frame keeps isCharging false, so with the option off a release
                // is never detected and the multiplier stays 1.
                ResetCharge();
                return;
            }

            bool chargingNow = false;
            try
            {
                chargingNow = ChargingSwingRef(hammer);
            }
            catch { }

            if (chargingNow)
            {
                isCharging = true;
                currentHoldTime += Time.deltaTime;

                // Increase whirring/motor sound pitch based on hold time (1x to 3.5x) for crazy escalating mechanical noise
                if (motorSound != null)
                {
                    // Example: 2 s held gives pitch 1.7. The 3.5 cap is reached at about 7.1 s.
                    motorSound.pitch = Mathf.Clamp(1f + currentHoldTime * 0.35f, 1f, 3.5f);
                }

                // Trigger massive violent camera shake during high charge (0.02 to 0.45 intensity)
                if (currentHoldTime > 0.5f)
                {
                    // Example: 1 s gives 0.07. The 0.45 cap is reached at 8.6 s.
                    float shakeIntensity = Mathf.Min(0.02f + currentHoldTime * 0.05f, 0.45f);
                    MonoSingleton<CameraController>.Instance?.CameraShake(shakeIntensity);
                }

                // Max charge warning flash at 3.0s
                if (currentHoldTime >= 3.0f && _lastCheckedSecond < 3)
                {
                    // Must run before the per-second roll below. That roll raises
                    // _lastCheckedSecond to 3 in the same frame, so the flash fires only once.
                    MonoSingleton<TimeController>.Instance?.ParryFlash();
                }
                // Check explosion chance progressively, evaluated at each second
                if (currentHoldTime >= 1.0f)
                {
                    // A frame long enough to cross two whole seconds gets a single roll, for the
                    // later second.
                    int currentSecond = Mathf.FloorToInt(currentHoldTime);
                    if (currentSecond > _lastCheckedSecond)
                    {
                        _lastCheckedSecond = currentSecond;
                        
                        float baseChance = PluginConfig.HammerExplodeChance != null ? PluginConfig.HammerExplodeChance.value : 5.0f;
                        float growthPerSec = PluginConfig.HammerExplodeGrowthPerSec != null ? PluginConfig.HammerExplodeGrowthPerSec.value : 4.0f;
                        
                        // Chance grows each subsequent second the charge is maintained
                        float chance = Mathf.Clamp(baseChance + (currentSecond - 1) * growthPerSec, 0f, 85f);

                        if (UnityEngine.Random.Range(0f, 100f) < chance)
                        {
                            ExplodeAndReload();
                            // Returning skips the release branch. ExplodeAndReload has already
                            // cleared isCharging, so the next frame is not treated as a release.
                            return;
                        }
                    }
                }
            }
            else if (isCharging)
            {
                // Swung the hammer and released!
                lastFiredHoldTime = currentHoldTime;
                
                // Scale up damage based on lastFiredHoldTime
                float multPerSec = (PluginConfig.HammerChargeDamageMultiplier != null) ? PluginConfig.HammerChargeDamageMultiplier.value : 1.5f;
                float maxDmgMult = (PluginConfig.HammerMaxDamageMultiplier != null) ? PluginConfig.HammerMaxDamageMultiplier.value : 5.0f;
                // Example with 1.5 per second and a cap of 5: a 2 s hold gives 4. The cap is
                // reached at about 2.67 s.
                CurrentDamageMultiplier = Mathf.Clamp(1.0f + lastFiredHoldTime * multPerSec, 1.0f, maxDmgMult);

                // Reset currentHoldTime and cancel sound so it stops while swinging
                ResetCharge();

                // Schedule clear multiplier after 1.2s to revert to normal damage
                CancelInvoke("ClearMultiplier");
                // Cancelling first means a new release restarts the full 1.2 s window instead of
                // an older timer clearing it early.
                Invoke("ClearMultiplier", 1.2f);
            }
        }

        private void ClearMultiplier()
        {
            CurrentDamageMultiplier = 1f;
            lastFiredHoldTime = 0f;
        }

        // Called when a charged swing hits an enemy
        public void OnDamageDelivered(ShotgunHammer sh)
        {
            // Only holds of 0.8 s or more get the overcharged effects. Knockback scales with 0.75
            // × hold, so a 2 s hold behaves like a 1.5 s charge.
            if (lastFiredHoldTime >= 0.8f)
            {
                // Apply "OVERCHARGED IMPACT" flash, shake, style points and knockback
                MonoSingleton<CameraController>.Instance?.CameraShake(0.55f);
                MonoSingleton<TimeController>.Instance?.ParryFlash();
                MonoSingleton<StyleHUD>.Instance?.AddPoints(100, "<color=orange>OVERCHARGED IMPACT</color>", sh.gameObject, null, -1, "", "");

                // Knockback player
                ApplyPlayerKnockback(lastFiredHoldTime * 0.75f);

                // Spawn an epic secondary explosion burst (without damaging player since damage = 0)
                if (lastFiredHoldTime >= 2.0f && MonoSingleton<DefaultReferenceManager>.Instance != null)
                {
                    GameObject binary = MonoSingleton<DefaultReferenceManager>.Instance.explosion;
                    if (binary != null)
                    {
                        Vector3 hp = HitPositionRef(sh);
                        GameObject exGo = UnityEngine.Object.Instantiate<GameObject>(binary, hp, Quaternion.identity);
                        Explosion ex = exGo.GetComponentInChildren<Explosion>();
                        if (ex != null)
                        {
                            ex.damage = 0; // No player damage from own burst
                            ex.maxSize = 8f;
                            ex.speed = 45f;
                        }
                    }
                }
            }

            // Clear the charge so subsequent hits (it's a shotgun hitting multiple enemies) do not get stacked!
            ClearMultiplier();
        }

        /// <summary>
        /// Replaces the player's velocity outright, so current momentum is discarded. Example:
        /// chargeTime 2 gives 79 backward and 17 upward.
        /// </summary>
        private void ApplyPlayerKnockback(float chargeTime)
        {
            NewMovement nm = MonoSingleton<NewMovement>.Instance;
            CameraController cam = MonoSingleton<CameraController>.Instance;
            if (nm != null && nm.rb != null && cam != null)
            {
                Vector3 backward = -cam.transform.forward;
                float force = 35f + chargeTime * 22f;
                float upward = 8f + chargeTime * 4.5f;
                nm.rb.velocity = (backward * force) + (Vector3.up * upward);
            }
        }

        private void ExplodeAndReload()
        {
            // Captured before ResetCharge zeroes currentHoldTime.
            float chargeTimeAtExplosion = currentHoldTime;

            // Reset charging so it doesn't keep building
            ResetCharge();
            // Clear damage multiplier so backfire plays normally
            ClearMultiplier();

            // Calculate spawn position safely
            Vector3 hp = hammer.transform.position;
            if (MonoSingleton<NewMovement>.Instance != null)
            {
                hp = MonoSingleton<NewMovement>.Instance.transform.position;
            }

            // Damage of backfire: 50 to 70 HP, scaling with charge capped at 70
            int backfireDmg = Mathf.Clamp(Mathf.RoundToInt(50f + chargeTimeAtExplosion * 5f + UnityEngine.Random.Range(0f, 5f)), 50, 70);
            
            GameObject binaryExplosion = null;
            try
            {
                // Pump explosion prefab selection
                binaryExplosion = trav.Field<GameObject>("overPumpExplosion")?.Value;
                // Fallback order is overPumpExplosion, then pumpExplosion, then the default
                // explosion further below. Lookup exceptions are swallowed and leave the prefab
                // null.
                if (binaryExplosion == null)
                {
                    binaryExplosion = trav.Field<GameObject>("pumpExplosion")?.Value;
                }
            }
            catch { }

            if (binaryExplosion == null && MonoSingleton<DefaultReferenceManager>.Instance != null)
            {
                binaryExplosion = MonoSingleton<DefaultReferenceManager>.Instance.explosion;
            }

            // Spawn Backfire Explosion
            if (binaryExplosion != null)
            {
                // Spawned on the player's position when NewMovement exists, otherwise on the
                // hammer.
                GameObject exGo = UnityEngine.Object.Instantiate<GameObject>(binaryExplosion, hp, Quaternion.identity);
                Explosion[] components = exGo.GetComponentsInChildren<Explosion>();
                // Every Explosion in the prefab gets the same size and damage.
                foreach (Explosion comp in components)
                {
                    comp.maxSize = 7f;
                    comp.damage = backfireDmg;
                    comp.playerDamageOverride = backfireDmg;
                    comp.enemyDamageMultiplier = 1f;
                }
            }

            // Apply actual player damage
            if (MonoSingleton<NewMovement>.Instance != null)
            {
                MonoSingleton<NewMovement>.Instance.GetHurt(backfireDmg, true, 1f, false, false, 0.35f, false);
            }

            // Player launches dramatically upwards/backwards!
            ApplyPlayerKnockback(chargeTimeAtExplosion);

            // Make hammer hit the floor and reload (goes back to empty pump position and locks firing for 2.5s)
            try
            {
                // Writes go through the field refs, directly into the hammer's private state.
                ChargingSwingRef(hammer) = false;
                SwingChargeRef(hammer) = 0f;
                HammerCooldownRef(hammer) = 2.5f; // Hammer is broken/slammed into the floor for 2.5s!

                Transform ht = trav.Field<Transform>("hammerPullable")?.Value;
                Vector3 hdp = trav.Field<Vector3>("hammerDefaultPosition").Value;
                if (ht != null)
                {
                    ht.localPosition = hdp; // 100% resets back to empty pump
                }

                Animator anim = trav.Field<Animator>("anim")?.Value;
                if (anim != null)
                {
                    anim.Play("Pump", 0, 0f); // Slams into pump state
                }
            }
            catch { }

            // Violent camera shake from the explosion
            MonoSingleton<CameraController>.Instance?.CameraShake(1.5f);
        }
    }
}
