/*
 * Changes Mindflayer attacks through Harmony patches. After each ShootProjectiles, a coroutine
 * spawns a ring of 30 homing projectiles. StartBeam halves beam distance and animation speed until
 * StopBeam restores the speed. Melee attacks repeat up to three strikes, with the count kept in a
 * MindflayerMeleeTracker on the enemy: the MeleeAttack prefix sets it to 1 unless a repeat is
 * running, and each DamageEnd either schedules another swing or resets it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;

namespace UltraSlop.Patches
{
    [HarmonyPatch]
    public static class MindflayerPatches
    {
        // =========================================================================
        // 1. Projectile Swarm (With Staggered Scheduling)
        // =========================================================================

        [HarmonyPatch(typeof(Mindflayer), "ShootProjectiles")]
        [HarmonyPostfix]
        public static void OnShootProjectiles(Mindflayer __instance)
        {
            if (__instance == null || __instance.homingProjectile == null) return;

            try
            {
                // Runs on the Mindflayer, so Unity stops the swarm if that object is destroyed or
                // disabled.
                __instance.StartCoroutine(Spawn30HomingSwarm(__instance));
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[MindflayerPatches] Error starting 30-homing swarm: {ex.Message}");
            }
        }

        private static IEnumerator Spawn30HomingSwarm(Mindflayer mf)
        {
            if (mf == null || mf.homingProjectile == null) yield break;

            // 30 spawns 12 degrees apart make a full circle around the Y axis.
            float angleStep = 12f; // 360 / 30 = 12 deg
            float swarmDamage = PluginConfig.MindflayerSwarmDamage != null ? PluginConfig.MindflayerSwarmDamage.value : 1.0f;
            float maxRange = PluginConfig.MindflayerSwarmMaxRange != null ? PluginConfig.MindflayerSwarmMaxRange.value : 25f;

            for (int i = 0; i < 30; i++)
            {
                // Checked on every pass because the loop lasts about 1.35 s (30 × 0.045) and the
                // enemy may be gone by then.
                if (mf == null || mf.homingProjectile == null) yield break;

                float angle = i * angleStep;
                // The direction is in world space, so i = 0 always points along world +Z whatever
                // way the Mindflayer faces.
                Vector3 spawnDir = Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
                // Each projectile spawns 2.2 units out along its direction and 0.5 units up.
                Vector3 spawnPos = mf.transform.position + spawnDir * 2.2f + Vector3.up * 0.5f;
                Quaternion rot = Quaternion.LookRotation(spawnDir);

                GameObject go = UnityEngine.Object.Instantiate(mf.homingProjectile, spawnPos, rot);
                if (go != null)
                {
                    Projectile proj = go.GetComponent<Projectile>();
                    if (proj != null)
                    {
                        var t = Traverse.Create(mf);
                        // Copies the Mindflayer's private targetHandle so each swarm projectile
                        // has a target.
                        proj.targetHandle = t.Field<ULTRAKILL.Enemy.TargetHandle>("targetHandle").Value;
                        proj.safeEnemyType = EnemyType.Mindflayer;
                        proj.damage = swarmDamage;
                    }

                    // maxRange comes from the config, defaulting to 25 when the option is missing.
                    var swarmComp = go.AddComponent<MindflayerSwarmProjectile>();
                    swarmComp.maxRange = maxRange;
                }

                // Stagger projectile spawns
                yield return new WaitForSeconds(0.045f);
            }
        }

        // =========================================================================
        // 2. Focused Beam Distance & Cast Speed
        // =========================================================================

        [HarmonyPatch(typeof(Mindflayer), "StartBeam")]
        [HarmonyPostfix]
        public static void OnStartBeam(Mindflayer __instance)
        {
            if (__instance == null) return;
            try
            {
                var t = Traverse.Create(__instance);
                var beamDistWrapper = t.Field<float>("beamDistance");
                if (beamDistWrapper != null)
                {
                    // Halves whatever distance StartBeam set for this beam.
                    beamDistWrapper.Value *= 0.5f; // Halve beam distance
                }

                var animator = t.Field<Animator>("anim")?.Value;
                if (animator != null)
                {
                    // The animator is slowed to half for the cast; StopBeam restores it.
                    animator.speed *= 0.5f;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[MindflayerPatches] Error in StartBeam: {ex.Message}");
            }
        }

        [HarmonyPatch(typeof(Mindflayer), "StopBeam")]
        [HarmonyPostfix]
        public static void OnStopBeam(Mindflayer __instance)
        {
            if (__instance == null) return;
            try
            {
                var t = Traverse.Create(__instance);
                var animator = t.Field<Animator>("anim")?.Value;
                if (animator != null)
                {
                    float def = t.Field<float>("defaultAnimSpeed").Value;
                    // Restores from defaultAnimSpeed rather than doubling the current value. A
                    // non-positive stored default falls back to 1.
                    animator.speed = def > 0f ? def : 1.0f;
                }
            }
            catch { }
        }

        // =========================================================================
        // 3. Repeated Melee Swings (3 Strikes)
        // =========================================================================

        [HarmonyPatch(typeof(Mindflayer), "MeleeAttack")]
        [HarmonyPrefix]
        public static void OnMeleeAttack(Mindflayer __instance)
        {
            if (__instance == null) return;
            // Adds the tracker on the first melee attack and reuses it afterwards.
            var tracker = __instance.GetComponent<MindflayerMeleeTracker>() ?? __instance.gameObject.AddComponent<MindflayerMeleeTracker>();
            // While a repeat is running the count is kept, so only a fresh attack resets it to 1.
            if (!tracker.IsRepeating)
            {
                tracker.StrikeCount = 1;
            }
        }

        [HarmonyPatch(typeof(Mindflayer), "DamageEnd")]
        [HarmonyPostfix]
        public static void OnDamageEnd(Mindflayer __instance)
        {
            if (__instance == null) return;
            var tracker = __instance.GetComponent<MindflayerMeleeTracker>();
            // With counts 1 → 2 → 3, two extra swings are scheduled, then at 3 the tracker goes
            // back to 0 with IsRepeating cleared. Without a tracker, nothing happens.
            if (tracker != null && tracker.StrikeCount < 3)
            {
                tracker.StrikeCount++;
                __instance.StartCoroutine(tracker.RepeatStrike(__instance));
            }
            else if (tracker != null)
            {
                tracker.IsRepeating = false;
                tracker.StrikeCount = 0;
            }
        }
    }

    public class MindflayerMeleeTracker : MonoBehaviour
    {
        public int StrikeCount = 0;
        public bool IsRepeating = false;

        /// <summary>
        /// Waits 0.22 s, restarts the MeleeAttack animation state from time 0 (layer -1 lets Unity
        /// pick the layer), then calls SwingStart. IsRepeating stays true until OnDamageEnd clears
        /// it.
        /// </summary>
        public IEnumerator RepeatStrike(Mindflayer mf)
        {
            if (mf == null) yield break;
            IsRepeating = true;

            yield return new WaitForSeconds(0.22f);
            if (mf == null) yield break;

            var t = Traverse.Create(mf);
            var anim = t.Field<Animator>("anim")?.Value;
            if (anim != null)
            {
                anim.Play("MeleeAttack", -1, 0f);
            }
            mf.SwingStart();
        }
    }
}
