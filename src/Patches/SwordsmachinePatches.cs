/*
 * Makes enemy shotgun pellets ricochet off level geometry, and speeds up an enraged Swordsmachine
 * when the overdrive setting is on. Pellets get a bouncer component in three ways: through a
 * static flag while EnemyShotgun.Fire runs, through a scan of nearby spreads after it returns, and
 * lazily on first collision for spread Swordsmachine projectiles. The Collided prefix then decides
 * per hit whether to bounce and skip the game's own handling. Enrage, SetSpeed and UnEnrage keep
 * the animator and NavMeshAgent speeds in step. The ShootGun and StopAction patches let the
 * enraged machine fire during other actions and chain straight into its next attack.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace UltraSlop.Patches
{
    [HarmonyPatch]
    public static class SwordsmachinePatches
    {
        /// <summary>
        /// True only from the Fire prefix until the Fire postfix, so ProjectileAwakePostfix tags
        /// exactly the projectiles whose Awake runs while Fire is executing.
        /// </summary>
        private static bool _isFiringEnemyShotgun = false;

        [HarmonyPatch(typeof(EnemyShotgun), "Fire")]
        [HarmonyPrefix]
        public static void FirePrefix(EnemyShotgun __instance)
        {
            // Set before the original Fire body so projectiles it instantiates see the flag in
            // their Awake.
            _isFiringEnemyShotgun = true;
        }

        [HarmonyPatch(typeof(EnemyShotgun), "Fire")]
        [HarmonyPostfix]
        public static void FirePostfix(EnemyShotgun __instance)
        {
            // Cleared first, so projectiles created by anything after this shot are not tagged.
            _isFiringEnemyShotgun = false;

            if (__instance == null || __instance.shootPoint == null) return;

            // Fallback for pellets the Awake path missed. Every ProjectileSpread in the scene is
            // scanned, and only those closer than 8 units to the shotgun count: a spread 7.5 units
            // away is processed, one at 8 is not.
            ProjectileSpread[] spreads = UnityEngine.Object.FindObjectsOfType<ProjectileSpread>();
            if (spreads != null)
            {
                foreach (var spread in spreads)
                {
                    if (spread == null) continue;
                    if (Vector3.Distance(spread.transform.position, __instance.transform.position) < 8f)
                    {
                        Projectile[] childProjectiles = spread.GetComponentsInChildren<Projectile>();
                        foreach (var p in childProjectiles)
                        {
                            // Pellets already tagged through Awake are skipped, so no pellet gets
                            // a second bouncer.
                            if (p != null && p.GetComponent<SwordsMachinePelletBouncer>() == null)
                            {
                                AttachBouncer(p);
                            }
                        }
                    }
                }
            }
        }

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
        /// Idempotent. The bounce count comes from the config entry, or 4 if that entry has not
        /// been created.
        /// </summary>
        private static void AttachBouncer(Projectile p)
        {
            if (p.GetComponent<SwordsMachinePelletBouncer>() != null) return;

            int bounces = 4;
            if (PluginConfig.SwordsMachinePelletBounces != null)
            {
                bounces = PluginConfig.SwordsMachinePelletBounces.value;
            }

            var bouncer = p.gameObject.AddComponent<SwordsMachinePelletBouncer>();
            bouncer.projectile = p;
            bouncer.bouncesRemaining = bounces;
        }

        /// <summary>
        /// Returning false skips the game's Collided, so the pellet keeps flying. Returning true
        /// lets the normal hit and destroy logic run.
        /// </summary>
        [HarmonyPatch(typeof(Projectile), "Collided")]
        [HarmonyPrefix]
        public static bool ProjectileCollidedPrefix(Projectile __instance, Collider other)
        {
            if (__instance == null || other == null) return true;

            var bouncer = __instance.GetComponent<SwordsMachinePelletBouncer>();

            // Lazy tagging for spread Swordsmachine projectiles that neither earlier path caught.
            if (bouncer == null && __instance.safeEnemyType == EnemyType.Swordsmachine && __instance.spreaded)
            {
                AttachBouncer(__instance);
                bouncer = __instance.GetComponent<SwordsMachinePelletBouncer>();
            }

            if (bouncer == null) return true;

            // With ricochet turned off, the bouncer stays attached but every hit is handled
            // normally.
            if (PluginConfig.SwordsMachinePelletRicochet != null && !PluginConfig.SwordsMachinePelletRicochet.value) return true;

            // Do not bounce off the player or enemies
            if (other.CompareTag("Player") || other.CompareTag("PlayerTrigger")) return true;
            if (other.gameObject.layer == 10 || other.gameObject.layer == 11) return true;
            // Parents are searched, so a child collider of an enemy also counts as hitting the
            // enemy.
            if (other.GetComponentInParent<EnemyIdentifierIdentifier>() != null) return true;
            if (other.GetComponentInParent<EnemyIdentifier>() != null) return true;
            if (other.CompareTag("Coin")) return true; // Let it hit the coin!

            // Check layer masks (Environment)
            bool isEnvironment = LayerMaskDefaults.IsMatchingLayer(other.gameObject.layer, LMD.Environment) ||
                                 (other.gameObject.layer == 0 && other.GetComponentInParent<Rigidbody>() == null);

            // Environment means a layer in the environment mask, or layer 0 with no Rigidbody in
            // its parents, so loose physics objects take a normal hit. Trigger colliders never
            // bounce.
            if (isEnvironment && !other.isTrigger)
            {
                if (bouncer.bouncesRemaining > 0)
                {
                    // A repeat hit on the same collider within 0.05 s is swallowed without
                    // spending a bounce. For example, a bounce at t=1.00 followed by a hit at 1.03
                    // is ignored, while one at 1.06 is treated as new.
                    if (bouncer.lastBouncedCollider == other && Time.time - bouncer.lastBounceTime < 0.05f)
                    {
                        return false;
                    }

                    // When Bounce reports failure, or no bounces remain, control falls through to
                    // the normal collision.
                    if (bouncer.Bounce(other))
                    {
                        return false;
                    }
                }
            }

            return true;
        }


        /// <summary>
        /// Example: with normalAnimSpeed 1 and speedMod 1, the animator runs at 2.3. With
        /// normalMovSpeed 10, the agent moves at 18. The controller is added once and reused if the
        /// machine enrages again.
        /// </summary>
        [HarmonyPatch(typeof(SwordsMachine), "Enrage")]
        [HarmonyPostfix]
        public static void SwordsMachineEnragePostfix(SwordsMachine __instance)
        {
            if (__instance == null) return;
            if (PluginConfig.SwordsMachineRageOverdrive == null || !PluginConfig.SwordsMachineRageOverdrive.value) return;

            EnemyIdentifier eid = SwordsMachineRefHelper.GetEid(__instance);
            float speedMod = eid != null ? eid.totalSpeedModifier : 1f;

            Animator anim = SwordsMachineRefHelper.AnimRef(__instance);
            if (anim != null)
            {
                float normalAnimSpeed = SwordsMachineRefHelper.NormalAnimSpeedRef(__instance);
                anim.speed = normalAnimSpeed * 2.3f * speedMod;
                anim.SetFloat("AttackSpeedMultiplier", 2.2f);
                anim.SetFloat("ThrowSpeedMultiplier", 2.2f);
                anim.SetFloat("RecoverySpeedMultiplier", 3.0f);
            }

            NavMeshAgent nma = SwordsMachineRefHelper.NmaRef(__instance);
            if (nma != null)
            {
                float normalMovSpeed = SwordsMachineRefHelper.NormalMovSpeedRef(__instance);
                nma.speed = normalMovSpeed * 1.8f * speedMod;
            }

            var controller = __instance.GetComponent<SwordsMachineRageController>();
            if (controller == null)
            {
                controller = __instance.gameObject.AddComponent<SwordsMachineRageController>();
            }
            controller.sm = __instance;
        }

        /// <summary>
        /// Runs after every SetSpeed call while enraged and overwrites both speeds with the same
        /// values Enrage set. The animator multipliers are left untouched here.
        /// </summary>
        [HarmonyPatch(typeof(SwordsMachine), "SetSpeed")]
        [HarmonyPostfix]
        public static void SwordsMachineSetSpeedPostfix(SwordsMachine __instance)
        {
            if (__instance == null || !__instance.isEnraged) return;
            if (PluginConfig.SwordsMachineRageOverdrive == null || !PluginConfig.SwordsMachineRageOverdrive.value) return;

            EnemyIdentifier eid = SwordsMachineRefHelper.GetEid(__instance);
            float speedMod = eid != null ? eid.totalSpeedModifier : 1f;

            Animator anim = SwordsMachineRefHelper.AnimRef(__instance);
            if (anim != null)
            {
                float normalAnimSpeed = SwordsMachineRefHelper.NormalAnimSpeedRef(__instance);
                anim.speed = normalAnimSpeed * 2.3f * speedMod;
            }

            NavMeshAgent nma = SwordsMachineRefHelper.NmaRef(__instance);
            if (nma != null)
            {
                float normalMovSpeed = SwordsMachineRefHelper.NormalMovSpeedRef(__instance);
                nma.speed = normalMovSpeed * 1.8f * speedMod;
            }
        }

        /// <summary>
        /// Resets the three animator multipliers to 1 even when overdrive is off. anim.speed and
        /// nma.speed are not changed here.
        /// </summary>
        [HarmonyPatch(typeof(SwordsMachine), "UnEnrage")]
        [HarmonyPostfix]
        public static void SwordsMachineUnEnragePostfix(SwordsMachine __instance)
        {
            if (__instance == null) return;

            Animator anim = SwordsMachineRefHelper.AnimRef(__instance);
            if (anim != null)
            {
                anim.SetFloat("AttackSpeedMultiplier", 1f);
                anim.SetFloat("ThrowSpeedMultiplier", 1f);
                anim.SetFloat("RecoverySpeedMultiplier", 1f);
            }
        }

        /// <summary>
        /// Returning false skips CancelShotgunShot entirely, so an enraged machine's shot in
        /// progress is never cancelled.
        /// </summary>
        [HarmonyPatch(typeof(SwordsMachine), "CancelShotgunShot")]
        [HarmonyPrefix]
        public static bool SwordsMachineCancelShotgunShotPrefix(SwordsMachine __instance)
        {
            if (__instance == null || !__instance.isEnraged) return true;
            if (PluginConfig.SwordsMachineRageOverdrive == null || !PluginConfig.SwordsMachineRageOverdrive.value) return true;

            return false;
        }

        /// <summary>
        /// __state records whether inAction was cleared, so the postfix of this same call can
        /// restore it. ShootGun therefore runs as if the machine were idle.
        /// </summary>
        [HarmonyPatch(typeof(SwordsMachine), "ShootGun")]
        [HarmonyPrefix]
        public static void SwordsMachineShootGunPrefix(SwordsMachine __instance, out bool __state)
        {
            __state = false;
            if (__instance == null || !__instance.isEnraged) return;
            if (PluginConfig.SwordsMachineRageOverdrive == null || !PluginConfig.SwordsMachineRageOverdrive.value) return;

            // A ref local, so the assignment below writes straight into the private field.
            ref bool inAction = ref SwordsMachineRefHelper.InActionRef(__instance);
            if (inAction)
            {
                __state = true;
                inAction = false;
            }
        }

        [HarmonyPatch(typeof(SwordsMachine), "ShootGun")]
        [HarmonyPostfix]
        public static void SwordsMachineShootGunPostfix(SwordsMachine __instance, bool __state)
        {
            if (__instance == null) return;
            if (__state)
            {
                ref bool inAction = ref SwordsMachineRefHelper.InActionRef(__instance);
                inAction = true;
            }
        }

        /// <summary>
        /// Once an action ends with nothing new started, CheckToAttack is called at once, so the
        /// enraged machine chains attacks without a pause.
        /// </summary>
        [HarmonyPatch(typeof(SwordsMachine), "StopAction")]
        [HarmonyPostfix]
        public static void SwordsMachineStopActionPostfix(SwordsMachine __instance)
        {
            if (__instance == null || !__instance.isEnraged) return;
            if (PluginConfig.SwordsMachineRageOverdrive == null || !PluginConfig.SwordsMachineRageOverdrive.value) return;

            if (!SwordsMachineRefHelper.InActionRef(__instance))
            {
                SwordsMachineRefHelper.CheckToAttackMethod(__instance);
            }
        }
    }
}
