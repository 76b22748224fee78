/*
 * Makes Swordsmachine shotgun pellets ricochet off level geometry, and gives an enraged
 * Swordsmachine a faster, more aggressive mode through Harmony patches. Pellets get a
 * SwordsMachinePelletBouncer in three ways: from the Projectile Awake postfix while the static
 * firing flag around EnemyShotgun.Fire is set, from a scan of nearby ProjectileSpread objects
 * after Fire returns, and on their first collision; the Collided prefix then spends those bounces.
 * The rage patches rescale animator and NavMeshAgent speeds, attach SwordsMachineRageController,
 * and reach private SwordsMachine state through the accessors in SwordsMachineRefHelper. Each rage
 * change is gated on the SwordsMachineRageOverdrive config entry, except the multiplier reset in
 * UnEnrage and the inAction restore in the ShootGun postfix.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using Object = System.Object;

namespace UltraSlop.Patches
{
    [HarmonyPatch]
    public static class SwordsmachinePatches
    {
        /// <summary>
        /// Static and shared by every EnemyShotgun; it is true only between the Fire prefix and
        /// postfix, so projectiles instantiated synchronously inside Fire see it set and
        /// projectiles spawned at any other time do not.
        /// </summary>
        private static bool _isFiringEnemyShotgun = false;

        [HarmonyPatch(typeof(EnemyShotgun), nameof(EnemyShotgun.Fire))]
        [HarmonyPrefix]
        public static void FirePrefix(EnemyShotgun __instance)
        {
            _isFiringEnemyShotgun = true;
        }

        [HarmonyPatch(typeof(EnemyShotgun), nameof(EnemyShotgun.Fire))]
        [HarmonyPostfix]
        public static void FirePostfix(EnemyShotgun __instance)
        {
            // Cleared before the null guard below, so an early return cannot leave the flag set
            // and tag unrelated projectiles.
            _isFiringEnemyShotgun = false;

            if (__instance == null || __instance.shootPoint == null) return;

            // Search for ProjectileSpread objects near the shotgun after it fires
            ProjectileSpread[] pspreadsInScene = UnityEngine.Object.FindObjectsOfType<ProjectileSpread>();
            if (pspreadsInScene != null)
            {
                foreach (var ps in pspreadsInScene)
                {
                    if (ps == null) continue;

                    // If it is close (within 8 units) to the shotgun, it's the spawned one
                    if (Vector3.Distance(ps.transform.position, __instance.transform.position) < 8f)
                    {
                        // Pellets are gathered from every child of a spread that passes the
                        // distance test, so spreads from other shooters within 8 units are
                        // included too.
                        Projectile[] pellets = ps.GetComponentsInChildren<Projectile>();
                        if (pellets != null)
                        {
                            foreach (var pellet in pellets)
                            {
                                // Pellets already tagged by the Awake postfix are skipped here;
                                // AttachBouncer repeats this check, so a duplicate component is
                                // never added.
                                if (pellet != null && pellet.GetComponent<SwordsMachinePelletBouncer>() == null)
                                {
                                    AttachBouncer(pellet);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Awake is private, so it is named by string; the postfix runs after the projectile's own
        /// Awake has finished.
        /// </summary>
        [HarmonyPatch(typeof(Projectile), "Awake")]
        [HarmonyPostfix]
        public static void ProjectileAwakePostfix(Projectile __instance)
        {
            if (_isFiringEnemyShotgun && __instance != null)
            {
                AttachBouncer(__instance);
            }
        }

        /// <summary>
        /// Idempotent: a projectile that already has a bouncer is left unchanged, so all three
        /// attach paths can safely overlap.
        /// </summary>
        private static void AttachBouncer(Projectile p)
        {
            if (p.GetComponent<SwordsMachinePelletBouncer>() != null) return;

            // Falls back to 4 bounces when the config entry is missing; a configured value of 0 or
            // less makes the Collided prefix treat the pellet as having no bounces left.
            int defaultBounces = 4;
            if (PluginConfig.SwordsMachinePelletBounces != null)
            {
                defaultBounces = PluginConfig.SwordsMachinePelletBounces.value;
            }

            SwordsMachinePelletBouncer bouncer = p.gameObject.AddComponent<SwordsMachinePelletBouncer>();
            bouncer.projectile = p;
            bouncer.bouncesRemaining = defaultBounces;
        }

        /// <summary>
        /// In Harmony, returning false skips the original Collided, so the pellet neither damages
        /// nor explodes; returning true keeps the vanilla behavior. The checks are ordered so that
        /// players, enemies and coins are always hit normally before any bounce is considered.
        /// </summary>
        [HarmonyPatch(typeof(Projectile), nameof(Projectile.Collided))]
        [HarmonyPrefix]
        public static bool ProjectileCollidedPrefix(Projectile __instance, Collider other)
        {
            if (__instance == null || other == null) return true;

            var ricochetBouncer = __instance.GetComponent<SwordsMachinePelletBouncer>();
            // Fallback: if the bouncer component is missing on a collision, attach it now.
            if (ricochetBouncer == null && __instance.safeEnemyType == EnemyType.Swordsmachine && __instance.spreaded)
            {
                AttachBouncer(__instance);
                ricochetBouncer = __instance.GetComponent<SwordsMachinePelletBouncer>();
            }

            if (ricochetBouncer == null) return true;

            // Check config
            if (PluginConfig.SwordsMachinePelletRicochet != null && !PluginConfig.SwordsMachinePelletRicochet.value) return true;

            // Let the Player or Player Trigger hit normally
            if (other.CompareTag("Player") || other.CompareTag("PlayerTrigger")) return true;
            // Ignore layers 10 and 11, enemies and coins
            if (other.gameObject.layer == 10 || other.gameObject.layer == 11 ||
                other.GetComponentInParent<EnemyIdentifierIdentifier>() != null || // Eid colliders
                other.GetComponentInParent<EnemyIdentifier>() != null ||
                other.CompareTag("Coin")) // Do not bounce off coins
            {
                return true;
            }

            // Only bounce off environment or static default-layer objects
            if (!(LayerMaskDefaults.IsMatchingLayer(other.gameObject.layer, LMD.Environment) || (other.gameObject.layer == 0 && other.GetComponentInParent<Rigidbody>() == null)) || other.isTrigger)
            {
                return true; // Default collision if not bounceable
            }

            // Process bounce!
            if (ricochetBouncer.bouncesRemaining > 0)
            {
                // Prevent double processing of the same block in one frame or very quickly
                if (ricochetBouncer.lastBouncedCollider == other && Time.time - ricochetBouncer.lastBounceTime < 0.05f)
                {
                    return false; // Cancel collision but don't re-bounce yet
                }

                // When Bounce reports failure, control falls through to the vanilla collision.
                if (ricochetBouncer.Bounce(other))
                {
                    return false; // Skip normal collision & explosion
                }
            }

            return true; // No bounces left, collide and explode normally
        }

        /// <summary>
        /// Rage speeds are computed from the stored normal speeds rather than from the current
        /// ones, so repeated Enrage calls never compound; for example, normalAnimSpeed 1 with
        /// totalSpeedModifier 1.5 gives an animator speed of 1 × 2.3 × 1.5 = 3.45.
        /// </summary>
        [HarmonyPatch(typeof(SwordsMachine), nameof(SwordsMachine.Enrage))]
        [HarmonyPostfix]
        public static void SwordsMachineEnragePostfix(SwordsMachine __instance)
        {
            if (__instance == null) return;
            if (PluginConfig.SwordsMachineRageOverdrive == null || !PluginConfig.SwordsMachineRageOverdrive.value) return;

            // Apply rage speeds when SwordsMachine enters rage
            EnemyIdentifier eidBase = SwordsMachineRefHelper.GetEid(__instance);
            // A Swordsmachine without an EnemyIdentifier uses a neutral modifier of 1.
            float totalSpeed = eidBase != null ? eidBase.totalSpeedModifier : 1.0f;

            Animator anim = SwordsMachineRefHelper.AnimRef(__instance);
            if (anim != null)
            {
                anim.speed = SwordsMachineRefHelper.NormalAnimSpeedRef(__instance) * 2.3f * totalSpeed;
                // These animator multipliers are set only here and reset to 1 in the UnEnrage
                // postfix; the SetSpeed postfix leaves them alone.
                anim.SetFloat("AttackSpeedMultiplier", 2.2f);
                anim.SetFloat("ThrowSpeedMultiplier", 2.2f);
                anim.SetFloat("RecoverySpeedMultiplier", 3f);
            }

            NavMeshAgent nma = SwordsMachineRefHelper.NmaRef(__instance);
            if (nma != null)
            {
                nma.speed = SwordsMachineRefHelper.NormalMovSpeedRef(__instance) * 1.8f * totalSpeed;
            }

            // Attach our custom rage aggression controller if not attached
            var controller = __instance.GetComponent<SwordsMachineRageController>();
            // An existing controller is reused across repeated enrages, and its sm reference is
            // refreshed each time.
            if (controller == null)
            {
                controller = __instance.gameObject.AddComponent<SwordsMachineRageController>();
            }
            controller.sm = __instance;
        }

        /// <summary>
        /// Runs after SetSpeed, so while enraged the overdrive speeds, computed with the same
        /// formula as the Enrage postfix, are the ones left in effect.
        /// </summary>
        [HarmonyPatch(typeof(SwordsMachine), nameof(SwordsMachine.SetSpeed))]
        [HarmonyPostfix]
        public static void SwordsMachineSetSpeedPostfix(SwordsMachine __instance)
        {
            if (__instance == null || !__instance.isEnraged) return;
            if (PluginConfig.SwordsMachineRageOverdrive == null || !PluginConfig.SwordsMachineRageOverdrive.value) return;

            EnemyIdentifier eidBase = SwordsMachineRefHelper.GetEid(__instance);
            float totalSpeed = eidBase != null ? eidBase.totalSpeedModifier : 1.0f;

            Animator anim = SwordsMachineRefHelper.AnimRef(__instance);
            if (anim != null)
            {
                anim.speed = SwordsMachineRefHelper.NormalAnimSpeedRef(__instance) * 2.3f * totalSpeed;
            }

            NavMeshAgent nma = SwordsMachineRefHelper.NmaRef(__instance);
            if (nma != null)
            {
                nma.speed = SwordsMachineRefHelper.NormalMovSpeedRef(__instance) * 1.8f * totalSpeed;
            }
        }

        /// <summary>
        /// Not gated on the config entry, so the multipliers are reset even if overdrive was
        /// switched off during the rage.
        /// </summary>
        [HarmonyPatch(typeof(SwordsMachine), nameof(SwordsMachine.UnEnrage))]
        [HarmonyPostfix]
        public static void SwordsMachineUnEnragePostfix(SwordsMachine __instance)
        {
            if (__instance == null) return;

            Animator anim = SwordsMachineRefHelper.AnimRef(__instance);
            if (anim != null)
            {
                anim.SetFloat("AttackSpeedMultiplier", 1.0f);
                anim.SetFloat("ThrowSpeedMultiplier", 1.0f);
                anim.SetFloat("RecoverySpeedMultiplier", 1.0f);
            }
        }

        [HarmonyPatch(typeof(SwordsMachine), "CancelShotgunShot")]
        [HarmonyPrefix]
        public static bool SwordsMachineCancelShotgunShotPrefix(SwordsMachine __instance)
        {
            if (__instance == null || !__instance.isEnraged) return true;
            if (PluginConfig.SwordsMachineRageOverdrive == null || !PluginConfig.SwordsMachineRageOverdrive.value) return true;

            // Skip the vanilla shotgun shot cancellation while enraged
            return false;
        }

        /// <summary>
        /// __state carries whether inAction was cleared into the matching postfix. For example,
        /// when enraged with inAction true, ShootGun runs with inAction false and the postfix then
        /// sets it back to true; when inAction was already false, nothing is restored.
        /// </summary>
        [HarmonyPatch(typeof(SwordsMachine), "ShootGun")]
        [HarmonyPrefix]
        public static void SwordsMachineShootGunPrefix(SwordsMachine __instance, out bool __state)
        {
            __state = false;
            if (__instance == null || !__instance.isEnraged) return;
            if (PluginConfig.SwordsMachineRageOverdrive == null || !PluginConfig.SwordsMachineRageOverdrive.value) return;

            ref bool inAction = ref SwordsMachineRefHelper.InActionRef(__instance);
            if (inAction)
            {
                __state = true;
                inAction = false; // Bypass the check to allow bursts to fire instantly back-to-back
            }
        }

        [HarmonyPatch(typeof(SwordsMachine), "ShootGun")]
        [HarmonyPostfix]
        public static void SwordsMachineShootGunPostfix(SwordsMachine __instance, bool __state)
        {
            // Ignores the config entry, because it only undoes what the prefix itself changed.
            if (__instance == null) return;

            if (__state)
            {
                SwordsMachineRefHelper.InActionRef(__instance) = true;
            }
        }

        [HarmonyPatch(typeof(SwordsMachine), "StopAction")]
        [HarmonyPostfix]
        public static void SwordsMachineStopActionPostfix(SwordsMachine __instance)
        {
            if (__instance == null || !__instance.isEnraged) return;
            if (PluginConfig.SwordsMachineRageOverdrive == null || !PluginConfig.SwordsMachineRageOverdrive.value) return;

            // Check for the next attack instantly after every action ends
            if (!SwordsMachineRefHelper.InActionRef(__instance))
            {
                SwordsMachineRefHelper.CheckToAttackMethod(__instance);
            }
        }
    }

    /// <summary>
    /// FieldRefAccess delegates return a ref to a private SwordsMachine field, so callers can both
    /// read it and assign through it; each field name is resolved once, when the class is first
    /// used.
    /// </summary>
    public static class SwordsMachineRefHelper
    {
        public static readonly AccessTools.FieldRef<SwordsMachine, Animator> AnimRef = 
            AccessTools.FieldRefAccess<SwordsMachine, Animator>("anim");
        public static readonly AccessTools.FieldRef<SwordsMachine, NavMeshAgent> NmaRef = 
            AccessTools.FieldRefAccess<SwordsMachine, NavMeshAgent>("nma");
        public static readonly AccessTools.FieldRef<SwordsMachine, float> NormalAnimSpeedRef = 
            AccessTools.FieldRefAccess<SwordsMachine, float>("normalAnimSpeed");
        public static readonly AccessTools.FieldRef<SwordsMachine, float> NormalMovSpeedRef = 
            AccessTools.FieldRefAccess<SwordsMachine, float>("normalMovSpeed");
        public static readonly AccessTools.FieldRef<SwordsMachine, bool> InActionRef = 
            AccessTools.FieldRefAccess<SwordsMachine, bool>("inAction");
        public static readonly AccessTools.FieldRef<SwordsMachine, float> RunningAttackCooldownRef = 
            AccessTools.FieldRefAccess<SwordsMachine, float>("runningAttackCooldown");
        public static readonly AccessTools.FieldRef<SwordsMachine, float> SwordThrowChargeRef = 
            AccessTools.FieldRefAccess<SwordsMachine, float>("swordThrowCharge");
        public static readonly AccessTools.FieldRef<SwordsMachine, bool> UsingShotgunRef = 
            AccessTools.FieldRefAccess<SwordsMachine, bool>("usingShotgun");
        public static readonly AccessTools.FieldRef<SwordsMachine, bool> GunDelayRef = 
            AccessTools.FieldRefAccess<SwordsMachine, bool>("gunDelay");
        public static readonly AccessTools.FieldRef<SwordsMachine, bool> WaitingForSwordRef = 
            AccessTools.FieldRefAccess<SwordsMachine, bool>("waitingForSword");

        /// <summary>
        /// Each of these is an open-instance delegate over a private method: the SwordsMachine
        /// passed in becomes this, and the call avoids per-call reflection. Because Harmony patches
        /// the method itself, a call through ShootGunMethod still runs the ShootGun prefix and
        /// postfix.
        /// </summary>
        public static readonly Action<SwordsMachine> CheckToAttackMethod = 
            (Action<SwordsMachine>)Delegate.CreateDelegate(typeof(Action<SwordsMachine>), AccessTools.Method(typeof(SwordsMachine), "CheckToAttack"));
        public static readonly Action<SwordsMachine> ShootGunMethod = 
            (Action<SwordsMachine>)Delegate.CreateDelegate(typeof(Action<SwordsMachine>), AccessTools.Method(typeof(SwordsMachine), "ShootGun"));
        public static readonly Action<SwordsMachine> DamageStartMethod = 
            (Action<SwordsMachine>)Delegate.CreateDelegate(typeof(Action<SwordsMachine>), AccessTools.Method(typeof(SwordsMachine), "DamageStart"));
        public static readonly Action<SwordsMachine> DamageStopMethod = 
            (Action<SwordsMachine>)Delegate.CreateDelegate(typeof(Action<SwordsMachine>), AccessTools.Method(typeof(SwordsMachine), "DamageStop"));
        
        /// <summary>
        /// Private property getters bound the same way; callers use the null-safe wrappers below.
        /// </summary>
        private static readonly Func<SwordsMachine, EnemyTarget> TargetGetter = 
            (Func<SwordsMachine, EnemyTarget>)Delegate.CreateDelegate(typeof(Func<SwordsMachine, EnemyTarget>), AccessTools.PropertyGetter(typeof(SwordsMachine), "target"));
        private static readonly Func<SwordsMachine, bool> HasVisionGetter = 
            (Func<SwordsMachine, bool>)Delegate.CreateDelegate(typeof(Func<SwordsMachine, bool>), AccessTools.PropertyGetter(typeof(SwordsMachine), "hasVision"));
            
        public static EnemyIdentifier GetEid(SwordsMachine sm)
        {
            if (sm == null) return null;
            return sm.GetComponent<EnemyIdentifier>();
        }

        public static EnemyTarget GetTarget(SwordsMachine sm)
        {
            if (sm == null) return null;
            return TargetGetter(sm);
        }

        /// <summary>
        /// A null Swordsmachine reports no vision, so the shotgun pressure block in the rage
        /// controller never fires for it.
        /// </summary>
        public static bool GetHasVision(SwordsMachine sm)
        {
            if (sm == null) return false;
            return HasVisionGetter(sm);
        }
    }


    /// <summary>
    /// Runs each frame once attached, but does nothing unless its Swordsmachine is alive, enraged
    /// and overdrive is enabled.
    /// </summary>
    public class SwordsMachineRageController : MonoBehaviour
    {
        public SwordsMachine sm;
        private float thrownSwordAggressionTimer = 0f;
        private float shotgunFireTimer = 0f;

        void Update()
        {
            if (sm == null) return;
            
            EnemyIdentifier eid = SwordsMachineRefHelper.GetEid(sm);
            if (eid != null && eid.dead) return;

            if (!sm.isEnraged) return;
            if (PluginConfig.SwordsMachineRageOverdrive == null || !PluginConfig.SwordsMachineRageOverdrive.value) return;

            float totalSpeed = eid != null ? eid.totalSpeedModifier : 1.0f;

            // 1. Accelerate charge timers (Sword & Running Attack) by 1.5x
            ref float runningTimer = ref SwordsMachineRefHelper.RunningAttackCooldownRef(sm);
            if (runningTimer > 0f)
            {
                // This removes an extra deltaTime × 1.5 × totalSpeed each frame, clamped at 0; at
                // 60 fps with a modifier of 1, that is about 0.025 s per frame.
                runningTimer = Mathf.Max(0f, runningTimer - Time.deltaTime * 1.5f * totalSpeed);
            }

            ref float swordTimer = ref SwordsMachineRefHelper.SwordThrowChargeRef(sm);
            if (swordTimer > 0f)
            {
                swordTimer = Mathf.Max(0f, swordTimer - Time.deltaTime * 1.5f * totalSpeed);
            }

            // 2. Shotgun pressure: fire repeatedly at a visible nearby target while holding the shotgun
            EnemyTarget target = SwordsMachineRefHelper.GetTarget(sm);
            if (SwordsMachineRefHelper.UsingShotgunRef(sm) && target != null && target.isValid)
            {
                float distToTarget = Vector3.Distance(sm.transform.position, target.position);
                // The timer only advances while the shotgun is held and the target is valid, but
                // it does not require range or vision, so a shot goes off on the first frame that
                // range and vision return once the interval has elapsed.
                shotgunFireTimer += Time.deltaTime;
                float fireInterval = 0.9f;
                // The interval shrinks with the speed modifier: a modifier of 1.5 gives 0.9 / 1.5
                // = 0.6 s. A modifier of zero or less leaves it at 0.9 s, which avoids dividing by
                // zero.
                if (totalSpeed > 0) fireInterval /= totalSpeed;

                if (shotgunFireTimer >= fireInterval && distToTarget < 22f && SwordsMachineRefHelper.GetHasVision(sm))
                {
                    shotgunFireTimer = 0f;
                    // gunDelay is cleared first, so the private ShootGun runs without the usual
                    // delay.
                    SwordsMachineRefHelper.GunDelayRef(sm) = false;
                    SwordsMachineRefHelper.ShootGunMethod(sm);
                }
            }

            // 3. Thrown Sword Aggression: swing at a nearby target while waiting for the thrown sword
            if (SwordsMachineRefHelper.WaitingForSwordRef(sm) && target != null && target.isValid)
            {
                thrownSwordAggressionTimer += Time.deltaTime;
                float distance = Vector3.Distance(sm.transform.position, target.position);

                // This needs more than 0.5 s of waiting and a target closer than 6.5 units; the
                // timer keeps its value between eligible frames.
                if (thrownSwordAggressionTimer > 0.5f && distance < 6.5f)
                {
                    thrownSwordAggressionTimer = 0f; // Reset timer
                    SwordsMachineRefHelper.DamageStartMethod(sm);
                    Animator anim = SwordsMachineRefHelper.AnimRef(sm);
                    if (anim != null)
                    {
                        anim.Play("Slap"); // Play slap swing
                    }
                    // DamageStart opens the damage window, and it is closed 0.35 s later by
                    // StopPunchDamage, which is invoked by name on this component.
                    Invoke(nameof(StopPunchDamage), 0.35f);
                }
            }
        }

        private void StopPunchDamage()
        {
            if (sm != null)
            {
                SwordsMachineRefHelper.DamageStopMethod(sm);
            }
        }
    }
}
