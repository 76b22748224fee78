/*
 * Makes the railcannon's fire button hold-to-charge for variations 0 and 2 when RailcannonCharge
 * is on or unset. CheckFire1 returns whether to fire this frame. For other variations, or with the
 * option off, that is just fire1.WasPerformedThisFrame. Otherwise, while the button is held it
 * adds to the shared charge time, raises the full-charge audio pitch and shakes the camera. It
 * flashes once at the threshold and then rolls once per full second past it for an explosion in
 * the player's hands. On release it records the charge and reports a fire. ResetCharge clears the
 * shared state, and TriggerExplosionInHands hurts the player and spawns a small harmless
 * explosion.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace UltraSlop.Patches
{
    public class ChargedRailcannonBeam : MonoBehaviour
    {
        public float chargeTime = 0f;
        public int variation = 0;
        public float damageMultiplier;
        public bool hasExploded = false;
        public int firedFrame;
    }

    public static class RailcannonChargeHelper
    {
        /// <summary>
        /// Charge state shared by every Railcannon instance; only ResetCharge clears it.
        /// </summary>
        public static float CurrentChargeTime = 0f;
        public static bool IsCharging = false;
        public static float LastFiredChargeTime = 0f;
        public static int LastFiredVariation = 0;
        public static ChargedRailcannonBeam CurrentFiringBeam = null;

        private static bool _reachedThresholdSound = false;
        /// <summary>
        /// Counts the whole seconds past the threshold already rolled for. Starting at 0 means the
        /// first roll comes one second after the threshold, not at it.
        /// </summary>
        private static int _lastCheckedSecondPastThreshold = 0;

        public static void ResetCharge(Railcannon rc)
        {
            CurrentChargeTime = 0f;
            IsCharging = false;
            _reachedThresholdSound = false;
            _lastCheckedSecondPastThreshold = 0;

            if (rc != null)
            {
                // fullAud is private and read through Traverse; its pitch is restored because
                // charging raises it.
                AudioSource fullAud = Traverse.Create(rc).Field<AudioSource>("fullAud").Value;
                if (fullAud != null)
                {
                    fullAud.pitch = 1f;
                }
            }
        }

        public static bool CheckFire1(InputActionState fire1, Railcannon rc)
        {
            // Without a railcannon, the plain pressed-this-frame result is used.
            if (rc == null) return fire1.WasPerformedThisFrame;

            bool isCannonlContinualPowerEnabled = PluginConfig.RailcannonCharge == null || PluginConfig.RailcannonCharge.value;

            // Only apply to variations 0 and 2
            if (!isCannonlContinualPowerEnabled || (rc.variation != 0 && rc.variation != 2))
            {
                return fire1.WasPerformedThisFrame;
            }

            if (fire1.IsPressed)
            {
                // Charging
                IsCharging = true;
                // Charge grows by frame time while held, so it is measured in seconds.
                CurrentChargeTime += Time.deltaTime;

                // Fullcharge sound pitch and loop
                AudioSource fullAud = Traverse.Create(rc).Field<AudioSource>("fullAud").Value;
                if (fullAud != null)
                {
                    if (!fullAud.isPlaying)
                    {
                        fullAud.Play();
                    }
                    // Pitch increases with charge time up to a maximum of 3.5
                    fullAud.pitch = Mathf.Clamp(1f + (CurrentChargeTime * 0.35f), 0.8f, 3.5f);
                }

                // Camera micro-shake while charging to simulate instability
                if (CurrentChargeTime > 0.5f)
                {
                    // Shake starts at 0.02, grows 0.04 per second of charge and caps at 0.45 from
                    // 10.75 seconds; at 2 seconds it is 0.1.
                    float shakeIntensity = Mathf.Min(0.02f + CurrentChargeTime * 0.04f, 0.45f);
                    MonoSingleton<CameraController>.Instance?.CameraShake(shakeIntensity);
                }

                // Check charge threshold sound
                float thresholdTime = PluginConfig.RailcannonWallExplosionChargeTime != null ? PluginConfig.RailcannonWallExplosionChargeTime.value : 3f;
                // The flash plays once per charge, because _reachedThresholdSound stays set until
                // ResetCharge.
                if (CurrentChargeTime >= thresholdTime && !_reachedThresholdSound)
                {
                    _reachedThresholdSound = true;
                    // Play the vanilla "ParryFlash" sound by triggering it via TimeController
                    MonoSingleton<TimeController>.Instance?.ParryFlash();
                }

                // Roll once per second after reaching the threshold
                if (CurrentChargeTime >= thresholdTime)
                {
                    // With a 3-second threshold and 50 percent chance, rolls happen at 4, 5, 6
                    // seconds of holding and so on, each an even chance to explode.
                    int currentSecondPast = Mathf.FloorToInt(CurrentChargeTime - thresholdTime);
                    if (currentSecondPast > _lastCheckedSecondPastThreshold)
                    {
                        _lastCheckedSecondPastThreshold = currentSecondPast;
                        int chance = PluginConfig.RailcannonExplodeInHandsChance != null ? PluginConfig.RailcannonExplodeInHandsChance.value : 50;
                        int roll = UnityEngine.Random.Range(0, 100);
                        if (roll < chance)
                        {
                            // Explode in hands
                            TriggerExplosionInHands(rc);
                            // The explosion resets the charge with IsCharging false, so releasing
                            // afterwards does not fire. Holding on starts a new charge from zero.
                            return false;
                        }
                    }
                }

                // Nothing fires while the button is held.
                return false;
            }
            else
            {
                if (IsCharging)
                {
                    // Just released!
                    LastFiredChargeTime = CurrentChargeTime;
                    LastFiredVariation = rc.variation;
                    ResetCharge(rc);
                    // Fires only on the first frame after release, once per charge.
                    return true;
                }
                return false;
            }
        }

        public static void TriggerExplosionInHands(Railcannon rc)
        {
            // Damage comes from RailcannonExplodeInHandsDamage, 75 when unset, and is applied
            // through GetHurt. Without NewMovement, the platformer movement explodes instead.
            int damage = PluginConfig.RailcannonExplodeInHandsDamage != null ? PluginConfig.RailcannonExplodeInHandsDamage.value : 75;

            // Player self damage
            if (MonoSingleton<NewMovement>.Instance != null)
            {
                MonoSingleton<NewMovement>.Instance.GetHurt(damage, true, 1f, false, false, 0.35f, false);
            }
            else if (MonoSingleton<PlatformerMovement>.Instance != null)
            {
                MonoSingleton<PlatformerMovement>.Instance.Explode(false);
            }

            // Spawn explosion FX at player/weapon position
            Vector3 expPos = rc != null && rc.shootPoint != null ? rc.shootPoint.position : (MonoSingleton<NewMovement>.Instance != null ? MonoSingleton<NewMovement>.Instance.transform.position : Vector3.zero);
            DefaultReferenceManager dr = MonoSingleton<DefaultReferenceManager>.Instance;
            if (dr != null && dr.explosion != null)
            {
                GameObject expInst = UnityEngine.Object.Instantiate(dr.explosion, expPos, Quaternion.identity);
                expInst.SetActive(true);
                Explosion exp = expInst.GetComponentInChildren<Explosion>();
                if (exp != null)
                {
                    exp.explosionChunk = null;
                    exp.maxSize = 10f;
                    exp.speed = 50f;
                    exp.damage = 0; // do not damage player directly twice
                    if (rc != null)
                    {
                        exp.sourceWeapon = rc.gameObject;
                    }
                }

                ParticleSystem[] particles = expInst.GetComponentsInChildren<ParticleSystem>(true);
                if (particles != null)
                {
                    foreach (var ps in particles)
                    {
                        if (ps == null) continue;
                        var main = ps.main;
                        main.startSizeMultiplier *= 0.35f; // make the explosion much smaller
                    }
                }
            }

            // Camera shake from hurt
            MonoSingleton<CameraController>.Instance?.CameraShake(2.5f);

            // Reset railcannon charge
            WeaponCharges wcc = MonoSingleton<WeaponCharges>.Instance;
            if (wcc != null)
            {
                // Zeroing raicharge empties the weapon's own charge value as well as this helper's
                // timer.
                wcc.raicharge = 0f;
            }

            // Disable fullcharge effect
            if (rc != null && rc.fullCharge != null)
            {
                rc.fullCharge.SetActive(false);
            }

            // Resetting also clears IsCharging, so the release that follows does not fire.
            ResetCharge(rc);
        }
    }
}
