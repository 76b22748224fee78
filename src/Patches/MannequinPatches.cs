/*
 * After each mannequin projectile, when the MannequinMindflayerBurst option is on, fires four
 * extra projectiles from a coroutine. Shots come at yaw offsets of −24, −12, 12 and 24 degrees
 * around the aim line, in a shuffled order and 0.06 to 0.22 seconds apart. The coroutine runs on
 * the mannequin itself, so it stops if the mannequin is destroyed, and each shot re-reads position
 * and target so the volley follows movement. Each extra projectile copies the original's targeting
 * and damage scaling and is marked as harmless to mannequins.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltraSlop.Patches
{
    [HarmonyPatch]
    public static class MannequinPatches
    {
        [HarmonyPatch(typeof(Mannequin), "ShootProjectile")]
        [HarmonyPostfix]
        public static void OnMannequinShootProjectile(Mannequin __instance)
        {
            if (__instance == null || __instance.projectile == null) return;
            if (PluginConfig.MannequinMindflayerBurst == null || !PluginConfig.MannequinMindflayerBurst.value) return;

            try
            {
                __instance.StartCoroutine(SpawnStaggeredVolley(__instance));
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[MannequinPatches] Error starting staggered volley: " + ex.Message);
            }
        }

        private static IEnumerator SpawnStaggeredVolley(Mannequin mannequin)
        {
            if (mannequin == null) yield break;

            float[] spreadAngles = { -24f, -12f, 12f, 24f };
            float[] heightOffsets = { -0.25f, 0.35f, 0.35f, -0.25f };

            // Shuffle sequence for dynamic randomness
            int[] indices = { 0, 1, 2, 3 };
            // Fisher–Yates shuffle: the integer Random.Range upper bound is exclusive, so j runs
            // from 0 to i, and every one of the 24 orders is equally likely.
            for (int i = indices.Length - 1; i > 0; i--)
            {
                int j = UnityEngine.Random.Range(0, i + 1);
                int temp = indices[i];
                indices[i] = indices[j];
                indices[j] = temp;
            }

            for (int volleyIdx = 0; volleyIdx < indices.Length; volleyIdx++)
            {
                float delay = UnityEngine.Random.Range(0.06f, 0.22f);
                yield return new WaitForSeconds(delay);

                // Re-checked after every wait, since the mannequin may have been destroyed during
                // the delay.
                if (mannequin == null || mannequin.projectile == null) yield break;

                Traverse t = Traverse.Create(mannequin);
                Transform shootPoint = t.Field<Transform>("shootPoint")?.Value;
                Vector3 originPos = shootPoint != null ? shootPoint.position : mannequin.transform.position;
                EnemyIdentifier eid = t.Field<EnemyIdentifier>("eid")?.Value ?? mannequin.GetComponent<EnemyIdentifier>();

                Vector3 targetPos = Vector3.zero;
                // Target fallback order: the shoot target, then the identifier's target, then a
                // point 10 units straight ahead; Vector3.zero marks "no target found yet".
                try { targetPos = mannequin.shootTarget.position; } catch { }
                if (targetPos == Vector3.zero && eid != null && eid.target != null) targetPos = eid.target.position;
                if (targetPos == Vector3.zero) targetPos = originPos + (mannequin.transform.forward * 10f);

                Vector3 baseAimDir = (targetPos - originPos).normalized;
                // Origin and target can coincide, and then normalized yields zero, so the
                // mannequin's forward is used instead.
                if (baseAimDir == Vector3.zero) baseAimDir = mannequin.transform.forward;

                Quaternion baseRot = Quaternion.LookRotation(baseAimDir);

                int idx = indices[volleyIdx];
                float angle = spreadAngles[idx];
                
                Quaternion spreadRot = Quaternion.AngleAxis(angle, Vector3.up) * baseRot;
                // The sideways spawn offset grows with the angle, while the sign of the angle only
                // sets the yaw. For example, 24° gives 0.35 + 24 × 0.015 = 0.71 units along the
                // rotated right axis and 0.25 down. 12° gives 0.53 units and 0.35 up.
                Vector3 spawnPos = originPos + (spreadRot * Vector3.right * (0.35f + Mathf.Abs(angle) * 0.015f)) + (Vector3.up * heightOffsets[idx]);
                Projectile proj = UnityEngine.GameObject.Instantiate<Projectile>(mannequin.projectile, spawnPos, spreadRot);
                if (mannequin.shootTarget != null) proj.targetHandle = mannequin.shootTarget.handle;
                proj.safeEnemyType = EnemyType.Mannequin;
                // The private difficulty field, read by name, slows homing turn speed to 0.75 on
                // difficulty 2 and below.
                if (t.Field<int>("difficulty").Value <= 2) proj.turningSpeedMultiplier = 0.75f;
                // Damage is multiplied by the identifier's total damage modifier once per
                // projectile, so buffs on the mannequin carry over to the extra shots.
                if (eid != null) proj.damage *= eid.totalDamageModifier;
            }
        }
    }
}
