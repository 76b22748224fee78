/*
 * Makes Maurice enemies (MaliciousFace or SpiderBody) rage after a parry and, when the Overdrive
 * option is on, speeds up their attacks while enraged. Each parry hook (MaliciousFace.OnParry,
 * Punch.Parry, Punch.ParryProjectile, and SpiderBody.GetHurt while parryable) calls
 * MauriceRageHelper.TriggerMauriceRage. That call attaches or reuses a MauriceRageController and
 * starts a 15-second rage. The controller counts the rage down each frame and, under Overdrive,
 * drains burst cooldowns and fires extra shots while a beam charges. The other patches shorten the
 * ReadyToShoot and StopWaiting delays, add beam charge, tag fired projectiles with their owner,
 * and can swap the beam for a mini-Maurice spawn.
 */
using System;
using UnityEngine;
using HarmonyLib;

namespace UltraSlop.Patches
{
    /// <summary>
    /// Controls rage time limit and fast attacks after parrying Maurice.
    /// </summary>
    public static class MauriceRageHelper
    {
        /// <summary>
        /// Every parry hook calls this. It returns early on a null object, a dead enemy, or a
        /// missing or disabled MauriceRageOnParry option. An existing controller is reused, so
        /// repeated parries restart one timer instead of stacking components.
        /// </summary>
        public static void TriggerMauriceRage(GameObject go)
        {
            if (go == null) return;
            
            var enemy = go.GetComponent<EnemyIdentifier>();
            // An object with no EnemyIdentifier is still let through; only an identifier that is
            // present and dead stops it.
            if (enemy != null && enemy.dead) return;

            if (PluginConfig.MauriceRageOnParry == null || !PluginConfig.MauriceRageOnParry.value) return;
            
            // On an active object, AddComponent runs Awake at once, so the cached component
            // references are filled before ActivateParryRage reads them.
            var controller = go.GetComponent<MauriceRageController>();
            if (controller == null)
            {
                controller = go.AddComponent<MauriceRageController>();
            }
            
            controller.ActivateParryRage();
        }
    }

    /// <summary>
    /// Per-enemy parry-rage state. mf and sb may each be null, and every branch checks them. When
    /// both exist, the MaliciousFace branches win over the SpiderBody ones.
    /// </summary>
    public class MauriceRageController : MonoBehaviour
    {
        /// <summary>
        /// Seconds of parry rage left. Each ActivateParryRage sets it to 15, and Update lowers it
        /// only while parryEnraged is true.
        /// </summary>
        public float rageTimer = 0f;
        /// <summary>
        /// True from ActivateParryRage until rageTimer runs out. The BeamFire prefixes also read it
        /// to treat the enemy as raging.
        /// </summary>
        public bool parryEnraged = false;
    /// <summary>
    /// Time gathered while a beam charges or fires. It goes back to zero after each extra shot and
    /// whenever charging stops.
    /// </summary>
    private float shootWhileChargingTimer = 0f;

        private MaliciousFace mf;
        private SpiderBody sb;
        private EnemyIdentifier eid;

        /// <summary>
        /// Harmony accessors, built once, that hand back private fields by ref, so assigning
        /// through them writes straight into the enemy instance.
        /// </summary>
        private static readonly AccessTools.FieldRef<MaliciousFace, float> MfBeamChargeRef = AccessTools.FieldRefAccess<MaliciousFace, float>("beamCharge");
        private static readonly AccessTools.FieldRef<MaliciousFace, float> MfBurstChargeRef = AccessTools.FieldRefAccess<MaliciousFace, float>("burstCharge");
        private static readonly AccessTools.FieldRef<MaliciousFace, bool> MfBeamFiringRef = AccessTools.FieldRefAccess<MaliciousFace, bool>("beamFiring");
        private static readonly AccessTools.FieldRef<MaliciousFace, ULTRAKILL.Enemy.TargetData> MfLastTargetDataRef = AccessTools.FieldRefAccess<MaliciousFace, ULTRAKILL.Enemy.TargetData>("lastTargetData");
        /// <summary>
        /// Open-instance delegate to the private MaliciousFace.ShootProj(TargetData); the enemy is
        /// passed as the first argument.
        /// </summary>
        private static readonly Action<MaliciousFace, ULTRAKILL.Enemy.TargetData> MfShootProjMethod = (Action<MaliciousFace, ULTRAKILL.Enemy.TargetData>)Delegate.CreateDelegate(typeof(Action<MaliciousFace, ULTRAKILL.Enemy.TargetData>), AccessTools.Method(typeof(MaliciousFace), "ShootProj", new Type[] { typeof(ULTRAKILL.Enemy.TargetData) }, null));
        private static readonly AccessTools.FieldRef<SpiderBody, bool> SbChargingBeamRef = AccessTools.FieldRefAccess<SpiderBody, bool>("chargingBeam");
        private static readonly AccessTools.FieldRef<SpiderBody, float> SbProjectileBurstCooldownRef = AccessTools.FieldRefAccess<SpiderBody, float>("projectileBurstCooldown");
        private static readonly AccessTools.FieldRef<SpiderBody, float> SbHealthRef = AccessTools.FieldRefAccess<SpiderBody, float>("health");
        private static readonly AccessTools.FieldRef<SpiderBody, float> SbMaxHealthRef = AccessTools.FieldRefAccess<SpiderBody, float>("maxHealth");
        /// <summary>
        /// Open-instance delegate to the parameterless private SpiderBody.ShootProj.
        /// </summary>
        private static readonly Action<SpiderBody> SbShootProjMethod = (Action<SpiderBody>)Delegate.CreateDelegate(typeof(Action<SpiderBody>), AccessTools.Method(typeof(SpiderBody), "ShootProj", Type.EmptyTypes, null));

        /// <summary>
        /// Caches the enemy components once; any of them may be null when this object lacks it.
        /// </summary>
        private void Awake()
        {
            mf = GetComponent<MaliciousFace>();
            sb = GetComponent<SpiderBody>();
            eid = GetComponent<EnemyIdentifier>();
        }

        /// <summary>
        /// Sets the flag and a fresh 15-second timer, and calls Enrage only on components not
        /// already enraged. It then plays the parry flash and a 0.45 camera shake if those
        /// singletons exist.
        /// </summary>
        public void ActivateParryRage()
        {
            if (eid != null && eid.dead) return;

            parryEnraged = true;
            rageTimer = 15.0f;

            if (mf != null && !mf.isEnraged)
            {
                mf.Enrage();
            }
            if (sb != null && !sb.isEnraged)
            {
                sb.Enrage();
            }
            
            if (MonoSingleton<TimeController>.Instance != null)
            {
                MonoSingleton<TimeController>.Instance.ParryFlash();
            }
            
            if (MonoSingleton<CameraController>.Instance != null)
            {
                MonoSingleton<CameraController>.Instance.CameraShake(0.45f);
            }
        }

        private void Update()
        {
            // A dead enemy stops both the countdown and Overdrive, leaving rageTimer where it was.
            if (eid != null && eid.dead) return;

            // Unified Enrage Tracker
            bool isCurrentlyEnraged = (mf != null && mf.isEnraged) || (sb != null && sb.isEnraged);

            // Backup de-enrage timer
            if (parryEnraged)
            {
                // At 60 fps each frame takes off about 0.0167, so the 15 seconds last about 900
                // frames.
                rageTimer -= Time.deltaTime;
                if (rageTimer <= 0f)
                {
                    // The flag is cleared before the health check, so the timer ends exactly once
                    // even when the enemy stays enraged afterwards.
                    parryEnraged = false;
                    
                    // Only de-enrage if health is above 50%
                    float hp = eid != null ? eid.health : (sb != null ? SbHealthRef(sb) : 100f);
                    float maxHp = sb != null ? SbMaxHealthRef(sb) : 15f;
                    
                    // With maxHp 15, hp 10 passes (10 > 7.5) and the enemy is un-enraged, while hp
                    // 7 keeps it enraged after the timer ends.
                    if (hp > maxHp / 2f)
                    {
                        if (mf != null) mf.UnEnrage();
                        if (sb != null) sb.UnEnrage();
                    }
                }
            }

            // OVERDRIVE: Bypass cooldowns and fire continuously
            if (isCurrentlyEnraged && PluginConfig.MauriceRageOverdrive != null && PluginConfig.MauriceRageOverdrive.value)
            {
                // Every Overdrive timing below scales by this speed modifier, which defaults to 1
                // without an EnemyIdentifier.
                float speed = eid != null ? eid.totalSpeedModifier : 1.0f;

                // Reset burst cooldown on MaliciousFace to back-to-back fire speed
                if (mf != null)
                {
                    // Drains the private burst charge by an extra 1.5 per second times speed,
                    // clamped at zero; at speed 1 and 60 fps that is 0.025 per frame.
                    ref float burstCharge = ref MfBurstChargeRef(mf);
                    if (burstCharge > 0f)
                    {
                        burstCharge = Mathf.Max(0f, burstCharge - Time.deltaTime * 1.5f * speed);
                    }
                }
                else if (sb != null)
                {
                    // Same drain for a SpiderBody's burst cooldown, used only when there is no
                    // MaliciousFace.
                    ref float cooldown = ref SbProjectileBurstCooldownRef(sb);
                    if (cooldown > 0f)
                    {
                        cooldown = Mathf.Max(0f, cooldown - Time.deltaTime * 1.5f * speed);
                    }
                }

                // Shoot while beam charging/firing
                bool charging = mf != null ? (MfBeamChargeRef(mf) > 0f || MfBeamFiringRef(mf)) : (sb != null && SbChargingBeamRef(sb));
                if (charging)
                {
                    shootWhileChargingTimer += Time.deltaTime;
                    // Base interval of 0.16 s, divided by speed: speed 2 gives 0.08 s. A zero or
                    // negative speed keeps 0.16 and avoids a division by zero.
                    float fireInterval = 0.16f;
                    if (speed > 0f)
                    {
                        fireInterval /= speed;
                    }
                    
                    if (shootWhileChargingTimer >= fireInterval)
                    {
                        // Reset to zero rather than reduced by the interval, so at most one extra
                        // shot fires per frame and any leftover time is dropped.
                        shootWhileChargingTimer = 0f;
                        if (mf != null)
                        {
                            // Passes the enemy's stored lastTargetData to ShootProj as the target.
                            var target = MfLastTargetDataRef(mf);
                            // The call goes through the Harmony-patched ShootProj, so
                            // OnMaliciousFaceShootProj also runs: it tags the projectile and, if
                            // the enemy is enraged, reschedules ReadyToShoot.
                            MfShootProjMethod(mf, target);
                        }
                        else if (sb != null)
                        {
                            SbShootProjMethod(sb);
                        }
                    }
                }
                else
                {
                    // Leaving the charge state restarts the count, so the first extra shot of the
                    // next charge comes a full interval in.
                    shootWhileChargingTimer = 0f;
                }
            }
        }
    }

    /// <summary>
    /// Harmony patches to trigger Maurice rage on parry.
    /// </summary>
    [HarmonyPatch]
    public static class MauriceRagePatches
    {
        /// <summary>
        /// These patches keep their own field accessors, separate from the ones in
        /// MauriceRageController.
        /// </summary>
        private static readonly AccessTools.FieldRef<MaliciousFace, GameObject> MfCurrentProjRef = AccessTools.FieldRefAccess<MaliciousFace, GameObject>("currentProj");
        private static readonly AccessTools.FieldRef<SpiderBody, GameObject> SbCurrentProjRef = AccessTools.FieldRefAccess<SpiderBody, GameObject>("currentProj");
        private static readonly AccessTools.FieldRef<MaliciousFace, float> MfBeamChargeRef = AccessTools.FieldRefAccess<MaliciousFace, float>("beamCharge");
        private static readonly AccessTools.FieldRef<SpiderBody, float> SbBeamChargeRef = AccessTools.FieldRefAccess<SpiderBody, float>("beamCharge");
        private static readonly AccessTools.FieldRef<SpiderBody, bool> SbParryableRef = AccessTools.FieldRefAccess<SpiderBody, bool>("parryable");

        [HarmonyPatch(typeof(MaliciousFace), "OnParry")]
        [HarmonyPostfix]
        public static void OnMaliciousFaceParry(MaliciousFace __instance)
        {
            // A direct parry of a MaliciousFace starts rage through the shared helper, which still
            // applies the option and death checks.
            if (__instance == null) return;
            MauriceRageHelper.TriggerMauriceRage(__instance.gameObject);
        }

        [HarmonyPatch(typeof(MaliciousFace), "ShootProj")]
        [HarmonyPostfix]
        public static void OnMaliciousFaceShootProj(MaliciousFace __instance)
        {
            if (__instance == null) return;
            
            // Tags the projectile held in currentProj with its owner, so a later
            // Punch.ParryProjectile can find which enemy to enrage. GetComponent runs first so a
            // projectile never gets a second tracker.
            var proj = MfCurrentProjRef(__instance);
            if (proj != null)
            {
                var tracker = proj.GetComponent<MauriceProjectileOwner>() ?? proj.AddComponent<MauriceProjectileOwner>();
                tracker.owner = __instance.gameObject;
            }

            // Overdrive: Bypass cooldown by cancelling ReadyToShoot Invoke
            if (__instance.isEnraged && PluginConfig.MauriceRageOverdrive != null && PluginConfig.MauriceRageOverdrive.value)
            {
                // Cancels the pending ReadyToShoot and schedules it after 0.045 s divided by
                // speed, which is 0.0225 s at speed 2. A non-positive modifier keeps 0.045. Only
                // isEnraged is checked here, not the parry flag.
                __instance.CancelInvoke("ReadyToShoot");
                float wait = 0.045f;
                var eid = __instance.GetComponent<EnemyIdentifier>();
                if (eid != null && eid.totalSpeedModifier > 0f)
                {
                    wait = wait / eid.totalSpeedModifier;
                }
                __instance.Invoke("ReadyToShoot", wait);
            }
        }

        [HarmonyPatch(typeof(MaliciousFace), "BeamChargeUpdate")]
        [HarmonyPostfix]
        public static void OnMaliciousFaceBeamChargeUpdate(MaliciousFace __instance)
        {
            if (__instance == null) return;
            if (!__instance.isEnraged) return;

            // Overdrive: faster beam charging timer
            if (PluginConfig.MauriceRageOverdrive != null && PluginConfig.MauriceRageOverdrive.value)
            {
                // After each BeamChargeUpdate, adds 0.45 per second times speed to beamCharge; at
                // 60 fps and speed 1 that is 0.0075 per frame.
                ref float beamCharge = ref MfBeamChargeRef(__instance);
                var eid = __instance.GetComponent<EnemyIdentifier>();
                float speed = eid != null ? eid.totalSpeedModifier : 1.0f;
                beamCharge += Time.deltaTime * 0.45f * speed;
            }
        }

        [HarmonyPatch(typeof(MaliciousFace), "BeamFire")]
        [HarmonyPrefix]
        public static bool OnMaliciousFaceBeamFirePrefix(MaliciousFace __instance)
        {
            if (__instance == null) return true;

            // Raging here means isEnraged or an active parry timer, which is wider than the
            // isEnraged-only checks in the other patches.
            bool isRage = __instance.isEnraged || (__instance.TryGetComponent<MauriceRageController>(out var rage) && rage.parryEnraged);
            if (!isRage) return true;

            if (PluginConfig.MauriceRageBabyShoot == null || !PluginConfig.MauriceRageBabyShoot.value) return true;

            // Fires from the mouth transform, or 2 units in front of the enemy when it has none.
            Vector3 firePos = __instance.mouth != null ? __instance.mouth.position : (__instance.transform.position + __instance.transform.forward * 2f);
            // Aims half a unit above the NewMovement player, or 10 units straight ahead when no
            // player instance exists.
            Vector3 targetPos = MonoSingleton<NewMovement>.Instance != null ? MonoSingleton<NewMovement>.Instance.transform.position + Vector3.up * 0.5f : firePos + __instance.transform.forward * 10f;
            Vector3 dir = (targetPos - firePos).normalized;

            // Instead of beam, fire a distracting mini-Maurice!
            MauriceTracker.SpawnSingleMiniMaurice(firePos, dir, 55f);

            // Explosion VFX to hide skip
            try
            {
                // Each optional step has its own empty catch, so a failure in one still lets the
                // later state reset and StopWaiting reschedule run.
                var refs = MonoSingleton<DefaultReferenceManager>.Instance;
                if (refs != null && refs.unparryableFlash != null)
                {
                    UnityEngine.Object.Instantiate(refs.unparryableFlash, firePos, Quaternion.identity);
                }
            }
            catch { }

            MonoSingleton<CameraController>.Instance?.CameraShake(0.5f);

            // Kill charging CE laser warning
            try
            {
                // Reads the private currentCE object through Traverse and destroys it if set.
                var ce = Traverse.Create(__instance).Field<GameObject>("currentCE")?.Value;
                if (ce != null) UnityEngine.Object.Destroy(ce);
            }
            catch { }

            // Clean up state
            try
            {
                // Zeroes beamCharge and clears beamFiring and spiderParryable by field name,
                // ending the beam state that the skipped BeamFire would otherwise have handled.
                Traverse.Create(__instance).Field<float>("beamCharge").Value = 0f;
                Traverse.Create(__instance).Field<bool>("beamFiring").Value = false;
                Traverse.Create(__instance).Field<bool>("spiderParryable").Value = false;
            }
            catch { }

            // Schedules StopWaiting after 0.4 s divided by speed, 0.2 s at speed 2. Harmony still
            // runs the BeamFire postfix after a false return, so for an enraged enemy under
            // Overdrive, its 0.35 s schedule replaces this one.
            __instance.CancelInvoke("StopWaiting");
            float waitTime = 0.4f;
            var eid = __instance.GetComponent<EnemyIdentifier>();
            if (eid != null && eid.totalSpeedModifier > 0f)
            {
                waitTime = waitTime / eid.totalSpeedModifier;
            }
            __instance.Invoke("StopWaiting", waitTime);

            // Returning false stops the original BeamFire from running.
            return false; // Skip original
        }

        [HarmonyPatch(typeof(MaliciousFace), "BeamFire")]
        [HarmonyPostfix]
        public static void OnMaliciousFaceBeamFire(MaliciousFace __instance)
        {
            if (__instance == null) return;
            if (!__instance.isEnraged) return;

            // Overdrive: faster beam cycling
            if (PluginConfig.MauriceRageOverdrive != null && PluginConfig.MauriceRageOverdrive.value)
            {
                // Replaces the pending StopWaiting with 0.35 s divided by speed, which is 0.175 s
                // at speed 2.
                __instance.CancelInvoke("StopWaiting");
                float wait = 0.35f;
                var eid = __instance.GetComponent<EnemyIdentifier>();
                if (eid != null && eid.totalSpeedModifier > 0f)
                {
                    wait = wait / eid.totalSpeedModifier;
                }
                __instance.Invoke("StopWaiting", wait);
            }
        }

        // --- Spider (Gutterman) SpiderBody Overdrive Mirroring Patches ---

        [HarmonyPatch(typeof(SpiderBody), "ShootProj")]
        [HarmonyPostfix]
        public static void OnSpiderBodyShootProj(SpiderBody __instance)
        {
            // Mirrors the MaliciousFace ShootProj postfix: SpiderBody projectiles get the same
            // owner tag.
            if (__instance == null) return;
            
            var proj = SbCurrentProjRef(__instance);
            if (proj != null)
            {
                var tracker = proj.GetComponent<MauriceProjectileOwner>() ?? proj.AddComponent<MauriceProjectileOwner>();
                tracker.owner = __instance.gameObject;
            }

            // Overdrive: Bypass burst cooldown and beam logic constraints via Invoke cancellation
            if (__instance.isEnraged && PluginConfig.MauriceRageOverdrive != null && PluginConfig.MauriceRageOverdrive.value)
            {
                // Same 0.045 s ReadyToShoot reschedule, scaled by speed, applied only while the
                // SpiderBody is enraged.
                __instance.CancelInvoke("ReadyToShoot");
                float wait = 0.045f;
                var eid = __instance.GetComponent<EnemyIdentifier>();
                if (eid != null && eid.totalSpeedModifier > 0f)
                {
                    wait = wait / eid.totalSpeedModifier;
                }
                __instance.Invoke("ReadyToShoot", wait);
            }
        }

        [HarmonyPatch(typeof(SpiderBody), "BeamChargeUpdate")]
        [HarmonyPostfix]
        public static void OnSpiderBodyBeamChargeUpdate(SpiderBody __instance)
        {
            if (__instance == null) return;
            if (!__instance.isEnraged) return;

            // Overdrive: faster beam charging timer
            if (PluginConfig.MauriceRageOverdrive != null && PluginConfig.MauriceRageOverdrive.value)
            {
                // Same extra 0.45 per second times speed added to the SpiderBody's beamCharge.
                ref float beamCharge = ref SbBeamChargeRef(__instance);
                var eid = __instance.GetComponent<EnemyIdentifier>();
                float speed = eid != null ? eid.totalSpeedModifier : 1.0f;
                beamCharge += Time.deltaTime * 0.45f * speed;
            }
        }

        [HarmonyPatch(typeof(SpiderBody), "BeamFire")]
        [HarmonyPrefix]
        public static bool OnSpiderBodyBeamFirePrefix(SpiderBody __instance)
        {
            if (__instance == null) return true;

            // Raging means isEnraged or an active parry timer, as in the MaliciousFace prefix.
            bool isRage = __instance.isEnraged || (__instance.TryGetComponent<MauriceRageController>(out var rage) && rage.parryEnraged);
            if (!isRage) return true;

            if (PluginConfig.MauriceRageBabyShoot == null || !PluginConfig.MauriceRageBabyShoot.value) return true;

            // Fire position and aim follow the MaliciousFace prefix: mouth or 2 units ahead,
            // player plus 0.5 up or 10 units ahead.
            Vector3 firePos = __instance.mouth != null ? __instance.mouth.position : (__instance.transform.position + __instance.transform.forward * 2f);
            Vector3 targetPos = MonoSingleton<NewMovement>.Instance != null ? MonoSingleton<NewMovement>.Instance.transform.position + Vector3.up * 0.5f : firePos + __instance.transform.forward * 10f;
            Vector3 dir = (targetPos - firePos).normalized;

            // Instead of beam, fire a distracting mini-Maurice!
            MauriceTracker.SpawnSingleMiniMaurice(firePos, dir, 55f);

            // Explosion VFX to hide skip
            try
            {
                var refs = MonoSingleton<DefaultReferenceManager>.Instance;
                if (refs != null && refs.unparryableFlash != null)
                {
                    UnityEngine.Object.Instantiate(refs.unparryableFlash, firePos, Quaternion.identity);
                }
            }
            catch { }

            MonoSingleton<CameraController>.Instance?.CameraShake(0.5f);

            // Kill charging CE laser warning
            try
            {
                // Destroys the private currentCE object if one is set.
                var ce = Traverse.Create(__instance).Field<GameObject>("currentCE")?.Value;
                if (ce != null) UnityEngine.Object.Destroy(ce);
            }
            catch { }

            // Clean up state
            try
            {
                // SpiderBody clears chargingBeam and parryable instead of beamFiring and
                // spiderParryable.
                Traverse.Create(__instance).Field<float>("beamCharge").Value = 0f;
                Traverse.Create(__instance).Field<bool>("chargingBeam").Value = false;
                Traverse.Create(__instance).Field<bool>("parryable").Value = false;
            }
            catch { }

            // StopWaiting is scheduled after 0.4 s over speed. For an enraged enemy under
            // Overdrive, the BeamFire postfix later replaces this with 0.35 s.
            __instance.CancelInvoke("StopWaiting");
            float waitTime = 0.4f;
            var eid = __instance.GetComponent<EnemyIdentifier>();
            if (eid != null && eid.totalSpeedModifier > 0f)
            {
                waitTime = waitTime / eid.totalSpeedModifier;
            }
            __instance.Invoke("StopWaiting", waitTime);

            return false; // Skip original
        }

        [HarmonyPatch(typeof(SpiderBody), "BeamFire")]
        [HarmonyPostfix]
        public static void OnSpiderBodyBeamFire(SpiderBody __instance)
        {
            if (__instance == null) return;
            if (!__instance.isEnraged) return;

            // Overdrive: faster beam cycling
            if (PluginConfig.MauriceRageOverdrive != null && PluginConfig.MauriceRageOverdrive.value)
            {
                // Moves StopWaiting to 0.35 s divided by speed.
                __instance.CancelInvoke("StopWaiting");
                float wait = 0.35f;
                var eid = __instance.GetComponent<EnemyIdentifier>();
                if (eid != null && eid.totalSpeedModifier > 0f)
                {
                    wait = wait / eid.totalSpeedModifier;
                }
                __instance.Invoke("StopWaiting", wait);
            }
        }

        // --- Player Parry Melee Detection ---

        [HarmonyPatch(typeof(SpiderBody), "GetHurt")]
        [HarmonyPrefix]
        public static void OnSpiderBodyGetHurt(SpiderBody __instance)
        {
            // As a prefix, this reads parryable before GetHurt runs. It needs an EnemyIdentifier
            // to read the hitter.
            if (__instance == null) return;
            var eid = __instance.GetComponent<EnemyIdentifier>();
            if (eid == null) return;

            if (SbParryableRef(__instance))
            {
                string weaponArg = eid.hitter;
                // Only these three melee hitter strings count as a parry; any other hitter leaves
                // rage untouched.
                if (weaponArg == "punch" || weaponArg == "shotgunzone" || weaponArg == "hammerzone")
                {
                    MauriceRageHelper.TriggerMauriceRage(__instance.gameObject);
                }
            }
        }

        [HarmonyPatch(typeof(Punch), "Parry", new Type[] { typeof(bool), typeof(EnemyIdentifier), typeof(string) })]
        [HarmonyPostfix]
        public static void OnPunchParry(Punch __instance, bool hook, EnemyIdentifier eid, string customParryText)
        {
            // Any Punch.Parry of a MaliciousFace enemy triggers rage. A second trigger for the
            // same parry only restarts the 15-second timer and repeats the flash and shake.
            if (eid == null || eid.enemyType != EnemyType.MaliciousFace) return;
            MauriceRageHelper.TriggerMauriceRage(eid.gameObject);
        }

        [HarmonyPatch(typeof(Punch), "ParryProjectile")]
        [HarmonyPostfix]
        public static void OnParryMauriceProjectile(Punch __instance, Projectile proj)
        {
            if (proj == null) return;

            GameObject owner = null;
            // The owner tag set by the ShootProj postfixes is the first choice.
            if (proj.TryGetComponent<MauriceProjectileOwner>(out var trackerOwner) && trackerOwner.owner != null)
            {
                owner = trackerOwner.owner;
            }
            else if (proj.safeEnemyType == EnemyType.MaliciousFace)
            {
                // Fallback: find nearest Maurice within 80 units
                float nearest = 80f;
                // Fallback for untagged projectiles: scans every EnemyIdentifier in the scene and
                // keeps the closest living MaliciousFace strictly under 80 units. With faces at 30
                // and 50 units, the one at 30 wins; with none in range, owner stays null and
                // nothing happens.
                var allEnemies = UnityEngine.Object.FindObjectsOfType<EnemyIdentifier>();
                foreach (var enemy in allEnemies)
                {
                    if (enemy == null || enemy.dead || enemy.enemyType != EnemyType.MaliciousFace) continue;
                    float dist = Vector3.Distance(enemy.transform.position, proj.transform.position);
                    if (dist < nearest)
                    {
                        nearest = dist;
                        owner = enemy.gameObject;
                    }
                }
            }

            if (owner != null)
            {
                MauriceRageHelper.TriggerMauriceRage(owner);
            }
        }
    }
}
