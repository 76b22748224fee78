/*
 * Harmony postfixes on StatueBoss that, when the CerberusTripleDash config toggle is on, turn each
 * tackle into a chain of charges and each throw into a three-orb spread. Tackle seeds the private
 * extraTackles counter with 2. Each Dash then sets dashPower to 200 and resets the animator speed.
 * StopDash, while extraTackles is above zero, cancels any pending DelayedTackle invoke and
 * schedules it sooner. These patches only write and read extraTackles and never decrement it.
 * StopAction resets animator speed whether or not the toggle is on, and Throw adds two orbs at ±15
 * degrees beside the original one.
 */
using HarmonyLib;
using UnityEngine;

namespace UltraSlop.Patches
{
    [HarmonyPatch]
    public static class CerberusPatches
    {
        // 1. Triple dash: give every tackle two extra follow-up charges
        [HarmonyPatch(typeof(StatueBoss), "Tackle")]
        [HarmonyPostfix]
        public static void OnStatueBossTackle(StatueBoss __instance)
        {
            if (__instance == null) return;

            // A missing config entry counts as off, so the game's tackle runs unchanged.
            if (PluginConfig.CerberusTripleDash == null || !PluginConfig.CerberusTripleDash.value)
            {
                return;
            }

            // extraTackles is private, so it is reached by name through Harmony's Traverse.
            // Because this is a postfix, the value 2 replaces whatever the original Tackle set.
            var traverse = Traverse.Create(__instance);
            traverse.Field<int>("extraTackles").Value = 2;
        }

        // 2. & 3. Fast dashes: raise dash power and reset the animator speed
        [HarmonyPatch(typeof(StatueBoss), "Dash")]
        [HarmonyPostfix]
        public static void OnStatueBossDash(StatueBoss __instance)
        {
            if (__instance == null) return;

            if (PluginConfig.CerberusTripleDash == null || !PluginConfig.CerberusTripleDash.value)
            {
                return;
            }

            var traverse = Traverse.Create(__instance);

            // Set dash power to 200
            traverse.Field<float>("dashPower").Value = 200f;

            // Normalize animator speed back to standard 1.0 (prevents viscous slow-starts)
            Animator anim = traverse.Field<Animator>("anim")?.Value;
            // The null-conditional only guards the Traverse accessor; this check covers a field
            // that holds no animator.
            if (anim != null)
            {
                anim.speed = 1f;
            }
        }

        // 4. StopDash: chain the next tackle quickly while extra tackles remain
        [HarmonyPatch(typeof(StatueBoss), "StopDash")]
        [HarmonyPostfix]
        public static void OnStatueBossStopDash(StatueBoss __instance)
        {
            if (__instance == null) return;

            if (PluginConfig.CerberusTripleDash == null || !PluginConfig.CerberusTripleDash.value)
            {
                return;
            }

            var traverse = Traverse.Create(__instance);
            // Read before the animator reset; the value decides whether the chained tackle is
            // rescheduled.
            int extraTackles = traverse.Field<int>("extraTackles").Value;

            // Reset animator speed back to 1.0f on stop
            Animator anim = traverse.Field<Animator>("anim")?.Value;
            if (anim != null)
            {
                anim.speed = 1f;
            }

            // With extraTackles at 0 nothing is rescheduled, and the original StopDash timing
            // stands.
            if (extraTackles > 0)
            {
                // Cancel the scheduled tackle and reschedule it sooner
                __instance.CancelInvoke("DelayedTackle");

                // realSpeedModifier scales the delay: at 2.0 the next tackle comes after 0.175 s,
                // and at 0.5 after 0.7 s.
                float modifier = traverse.Field<float>("realSpeedModifier").Value;
                // A zero or negative modifier would divide by zero or give a negative delay, so it
                // falls back to 1, which gives 0.35 s.
                if (modifier <= 0f) modifier = 1f;

                // 0.35s delay, scaled by the speed modifier, before the next charge
                __instance.Invoke("DelayedTackle", 0.35f / modifier);
            }
        }

        // 5. StopAction Final Hook: Normalize Animator speed safely only at the end of ALL attacks/dashes.
        [HarmonyPatch(typeof(StatueBoss), "StopAction")]
        [HarmonyPostfix]
        public static void OnStatueBossStopAction(StatueBoss __instance)
        {
            // No toggle check here, so the animator speed returns to 1 after every action.
            if (__instance == null) return;
            Animator anim = Traverse.Create(__instance).Field<Animator>("anim")?.Value;
            if (anim != null)
            {
                anim.speed = 1f;
            }
        }

        // 6. Triple throw: fire 3 fireballs in a spread instead of 1 (-15, 0, 15 degrees)
        [HarmonyPatch(typeof(StatueBoss), "Throw")]
        [HarmonyPostfix]
        public static void OnStatueBossThrow(StatueBoss __instance)
        {
            if (__instance == null) return;

            if (PluginConfig.CerberusTripleDash == null || !PluginConfig.CerberusTripleDash.value)
            {
                return;
            }

            // Asset loading and spawning are wrapped so that an exception is logged as a warning
            // instead of escaping the postfix.
            try
            {
                // An invalid runtime key on the addressable reference means there is no asset to
                // load, so no extra orbs are spawned.
                if (__instance.orbProjectile == null || !__instance.orbProjectile.RuntimeKeyIsValid()) return;
                GameObject prefab = __instance.orbProjectile.ToAsset();
                if (prefab == null) return;

                // Both extra orbs share one spawn point, 3.5 units above the boss and 2 units in
                // front; only their rotation differs.
                Vector3 spawnPos = __instance.transform.position + Vector3.up * 3.5f + __instance.transform.forward * 2f;
                float[] angles = new float[] { -15f, 15f }; // Center is the original Orb (0)

                // Propagate difficulty & damage multipliers to match legitimate Orb state
                var traverse = Traverse.Create(__instance);
                int difficulty = traverse.Field<int>("difficulty").Value;
                // Prefers an EnemyIdentifier component and falls back to the private eid field. If
                // both are null, damage is not scaled.
                var eid = __instance.GetComponent<EnemyIdentifier>() ?? traverse.Field<EnemyIdentifier>("eid")?.Value;

                // Force by difficulty: above 2 gives 20000, exactly 2 gives 15000, and below 2
                // keeps 18000.
                float forceVal = 18000f;
                if (difficulty > 2) forceVal = 20000f;
                else if (difficulty == 2) forceVal = 15000f;

                foreach (var angle in angles)
                {
                    // Left-multiplying rotates the boss's facing about the world up axis, so the
                    // spread stays horizontal.
                    Quaternion spreadRot = Quaternion.Euler(0f, angle, 0f) * __instance.transform.rotation;
                    GameObject fireball = Object.Instantiate(prefab, spawnPos, spreadRot);

                    Rigidbody rb = fireball.GetComponent<Rigidbody>();
                    if (rb != null)
                    {
                        // Force acts along each orb's own rotated forward, so the two orbs diverge
                        // 30 degrees from each other.
                        rb.AddForce(spreadRot * Vector3.forward * forceVal);
                    }

                    // Each orb takes the boss's current target, gets the big explosion from
                    // difficulty 2 up, and has its damage scaled by the total damage modifier; for
                    // example, 1.5 turns a damage of 10 into 15.
                    var projectile = fireball.GetComponent<Projectile>();
                    if (projectile != null)
                    {
                        projectile.target = traverse.Field<EnemyTarget>("target")?.Value;
                        projectile.safeEnemyType = EnemyType.Cerberus;
                        if (difficulty >= 2)
                        {
                            projectile.bigExplosion = true;
                        }
                        if (eid != null)
                        {
                            projectile.damage *= eid.totalDamageModifier;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogWarning($"[CerberusPatches] Throw 3 fireballs error: {ex.Message}");
            }
        }
    }
}
