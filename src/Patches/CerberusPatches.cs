/*
 * Makes the Cerberus statue boss tackle more often, dash harder and throw extra fireballs, using
 * postfixes that reach its private fields through Traverse. Tackle sets two extra tackles, and
 * Dash raises dash power. StopDash reschedules DelayedTackle while extra tackles remain, which
 * forms the repeat loop. StopAction and the dash patches reset animator speed to 1. Throw adds two
 * spread fireballs beside the original. Every patch except the StopAction one does nothing unless
 * the CerberusTripleDash option exists and is on.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace UltraSlop.Patches
{
    [HarmonyPatch]
    public static class CerberusPatches
    {
        // 1. Force 2 extra tackles in Tackle() method
        [HarmonyPatch(typeof(StatueBoss), "Tackle")]
        [HarmonyPostfix]
        public static void OnStatueBossTackle(StatueBoss __instance)
        {
            if (__instance == null) return;
            if (PluginConfig.CerberusTripleDash == null || !PluginConfig.CerberusTripleDash.value) return;

            // Set extraTackles = 2
            Traverse tr = Traverse.Create(__instance);
            // Traverse finds fields by name at run time, so these strings must match the private
            // field names in StatueBoss.
            tr.Field<int>("extraTackles").Value = 2;
        }

        // 2. Raise dash power in Dash() method
        [HarmonyPatch(typeof(StatueBoss), "Dash")]
        [HarmonyPostfix]
        public static void OnStatueBossDash(StatueBoss __instance)
        {
            if (__instance == null) return;
            if (PluginConfig.CerberusTripleDash == null || !PluginConfig.CerberusTripleDash.value) return;

            // Set dashPower = 200f
            Traverse tr = Traverse.Create(__instance);
            tr.Field<float>("dashPower").Value = 200f;

            // Set anim.speed = 1f to keep animation normal speed
            Animator anim = tr.Field<Animator>("anim").Value;
            if (anim != null)
            {
                anim.speed = 1f;
            }
        }

        // 3. Force tackles to remain full force in StopDash() method
        [HarmonyPatch(typeof(StatueBoss), "StopDash")]
        [HarmonyPostfix]
        public static void OnStatueBossStopDash(StatueBoss __instance)
        {
            if (__instance == null) return;
            if (PluginConfig.CerberusTripleDash == null || !PluginConfig.CerberusTripleDash.value) return;

            Traverse tr = Traverse.Create(__instance);
            // Whether a tackle is rescheduled depends only on this value.
            int remainingTackles = tr.Field<int>("extraTackles").Value;

            // Always force anim.speed = 1f so it doesn't get stuck/weak
            Animator anim = tr.Field<Animator>("anim").Value;
            if (anim != null)
            {
                anim.speed = 1f;
            }

            if (remainingTackles > 0)
            {
                // Restart tackle sequence after cancelling existing DelayedTackle invoke
                __instance.CancelInvoke("DelayedTackle");
                
                float realSpeedModifier = tr.Field<float>("realSpeedModifier").Value;
                // A zero or negative modifier is treated as 1 so the delay never divides by it;
                // e.g. a modifier of 1.5 schedules the next tackle after about 0.23 s.
                if (realSpeedModifier <= 0f) realSpeedModifier = 1f;
                
                // DelayedTackle method is private, but we can call it via Invoke string
                __instance.Invoke("DelayedTackle", 0.35f / realSpeedModifier);
            }
        }

        // 4. Force full attack speed on any stop action calls
        [HarmonyPatch(typeof(StatueBoss), "StopAction")]
        [HarmonyPostfix]
        public static void OnStatueBossStopAction(StatueBoss __instance)
        {
            // This patch has no config check, so animator speed is reset on every stop action.
            if (__instance == null) return;
            Traverse tr = Traverse.Create(__instance);
            Animator anim = tr.Field<Animator>("anim").Value;
            if (anim != null)
            {
                anim.speed = 1f;
            }
        }

        // 5. Triple fireball original Throw()
        [HarmonyPatch(typeof(StatueBoss), "Throw")]
        [HarmonyPostfix]
        public static void OnStatueBossThrow(StatueBoss __instance)
        {
            if (__instance == null) return;
            if (PluginConfig.CerberusTripleDash == null || !PluginConfig.CerberusTripleDash.value) return;

            try
            {
                // A missing or invalid addressable reference ends the patch before any fireball is
                // made.
                if (__instance.orbProjectile == null || !__instance.orbProjectile.RuntimeKeyIsValid())
                {
                    return;
                }

                GameObject prefab = __instance.orbProjectile.ToAsset();
                if (prefab == null) return;

                Vector3 basePos = __instance.transform.position + Vector3.up * 3.5f + __instance.transform.forward * 2.0f;
                // Two extra shots, 15° to either side; the original throw supplies the middle one.
                float[] yaws = { -15f, 15f };

                Traverse tr = Traverse.Create(__instance);
                int difficulty = tr.Field<int>("difficulty").Value;
                EnemyIdentifier eid = __instance.GetComponent<EnemyIdentifier>();
                if (eid == null)
                {
                    eid = tr.Field<EnemyIdentifier>("eid").Value;
                }

                // Difficulty above 2 gives 20000, exactly 2 gives 15000, and anything lower keeps
                // 18000.
                float fireballSpeed = 18000f;
                if (difficulty > 2) fireballSpeed = 20000f;
                else if (difficulty == 2) fireballSpeed = 15000f;

                foreach (float yaw in yaws)
                {
                    Quaternion spread = Quaternion.Euler(0f, yaw, 0f);
                    // The spread is multiplied in front of the boss rotation, so each shot is
                    // turned about the world vertical axis.
                    Quaternion rot = spread * __instance.transform.rotation;

                    GameObject fireball = UnityEngine.Object.Instantiate(prefab, basePos, rot);
                    
                    Rigidbody rb = fireball.GetComponent<Rigidbody>();
                    if (rb != null)
                    {
                        // AddForce uses the default force mode, so the resulting speed depends on
                        // the physics step and the fireball's mass.
                        rb.AddForce(rot * Vector3.forward * fireballSpeed);
                    }

                    Projectile proj = fireball.GetComponent<Projectile>();
                    if (proj != null)
                    {
                        proj.target = tr.Field<EnemyTarget>("target").Value;
                        proj.safeEnemyType = EnemyType.Cerberus;
                        if (difficulty >= 2)
                        {
                            proj.bigExplosion = true;
                        }
                        if (eid != null)
                        {
                            // Damage is multiplied by the boss's total damage modifier only when
                            // an EnemyIdentifier was found.
                            proj.damage *= eid.totalDamageModifier;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged with its message only, and the original throw is left in
                // place.
                Plugin.Log?.LogWarning("[CerberusPatches] Throw 3 fireballs error: " + ex.Message);
            }
        }
    }
}
