/*
 * Makes a punch on a ridden coin explode at the enemy it faces instead of sending out a new coin.
 * It also knocks the rider off the coin. The prefix decides whether the coin counts as ridden and
 * checks that a style combo above the lowest rank is running. It then snapshots the tracked coins
 * and records any enemy the coin can see, all in a PunchflectionContext. Harmony hands that same
 * object to the postfix. The postfix compares the coin list with the snapshot to find the coin
 * that Punchflection just spawned. If an enemy was recorded, or the new coin lands within 3.5
 * units of one, it destroys that coin, spawns a scaled explosion, drops the combo one rank and
 * dismounts the rider.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using ULTRAKILL.Enemy;

namespace UltraSlop.Patches
{
    /// <summary>
    /// Patches Coin.Punchflection for coins that are being ridden.
    /// - Only acts while a combo with a rank above the lowest is active.
    /// - If the punched ridden coin sees an enemy (or the spawned coin lands next to one), the spawned coin is removed
    ///   and an explosion is triggered at the enemy instead, and the rider is dismounted.
    /// </summary>
    [HarmonyPatch(typeof(Coin), "Punchflection")]
    public static class CoinPunchflectionPatch
    {
        /// <summary>
        /// Reflection accessors for the coin's private vision and punch-target query. The prefix
        /// uses them to run the same line-of-sight test before the original method moves anything.
        /// </summary>
        private static readonly AccessTools.FieldRef<Coin, Vision> VisionRef = AccessTools.FieldRefAccess<Coin, Vision>("vision");
        private static readonly AccessTools.FieldRef<Coin, VisionQuery> PunchEnemyQueryRef = AccessTools.FieldRefAccess<Coin, VisionQuery>("punchEnemyQuery");

        /// <summary>
        /// State passed from Prefix to Postfix through Harmony's __state. A fresh instance is made
        /// on every call, so nothing carries over between punches.
        /// </summary>
        public class PunchflectionContext
        {
            public bool isRidden = false;
            public bool hadEnemy = false;
            public Vector3 enemyTargetPos = Vector3.zero;
            public EnemyIdentifier targetEid = null;
            public HashSet<Coin> existingCoins = null;
        }
        [HarmonyPrefix]
        public static bool Prefix(Coin __instance, out PunchflectionContext __state)
        {
            // Assigned before any early return because an out parameter must be set. The postfix's
            // null check covers the case where no state was made.
            __state = new PunchflectionContext();
            if (__instance == null) return true;

            // Check if this coin is already the ridden coin
            bool isRidden = false;
            // Any one of the four checks is enough: either marker component, or the rider's
            // current or last coin.
            if (__instance.GetComponent<RiddenCoinMarker>() != null) isRidden = true;
            if (__instance.GetComponent<RiddenCoinExplosion>() != null) isRidden = true;
            if (CoinRider.Instance != null && (CoinRider.Instance.CurrentCoin == __instance || CoinRider.Instance.LastRiddenCoin == __instance))
            {
                isRidden = true;
            }
            __state.isRidden = isRidden;

            if (!isRidden) return true;

            // Basic combo check
            StyleHUD hud = MonoSingleton<StyleHUD>.Instance;
            bool isComboActive = hud != null && HarmonyLib.Traverse.Create(hud).Field<bool>("comboActive").Value;
            if (hud == null || !isComboActive || hud.rankIndex <= 0)
            {
                // Returning false skips the original Punchflection, so the punch does nothing.
                // Harmony still runs the postfix, and clearing isRidden makes it return at once.
                __state.isRidden = false;
                return false;
            }

            // Record existing coins before execution
            CoinTracker tracker = MonoSingleton<CoinTracker>.Instance;
            if (tracker != null && tracker.revolverCoinsList != null)
            {
                // A copy taken before the original runs. Any coin in the tracker afterwards that
                // is missing from this set must have been spawned by this punch.
                __state.existingCoins = new HashSet<Coin>(tracker.revolverCoinsList);
            }

            // Check vision status
            try
            {
                Vision vision = VisionRef(__instance);
                VisionQuery query = PunchEnemyQueryRef(__instance);

                if (vision != null && query != null)
                {
                    // Moves the vision origin to the coin before TrySee, so the sight test starts
                    // from where the coin is now.
                    vision.UpdateSourcePos(__instance.transform.position);
                    TargetDataRef tdr = default;
                    if (vision.TrySee(query, ref tdr) && tdr.target != null && tdr.target.EID != null && !tdr.target.EID.dead)
                    {
                        __state.hadEnemy = true;
                        __state.targetEid = tdr.target.EID;
                        // Aims at the weak point only while that object is active in the scene;
                        // otherwise the enemy's root position is used.
                        if (__state.targetEid.weakPoint != null && __state.targetEid.weakPoint.activeInHierarchy)
                        {
                            __state.enemyTargetPos = __state.targetEid.weakPoint.transform.position;
                        }
                        else
                        {
                            __state.enemyTargetPos = __state.targetEid.transform.position;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only logged. hadEnemy stays false, so the postfix can still use its proximity
                // fallback.
                Plugin.Log?.LogWarning($"[UltraSlop] Error checking punchflection enemy vision: {ex}");
            }

            return true;
        }

        [HarmonyPostfix]
        public static void Postfix(Coin __instance, PunchflectionContext __state)
        {
            if (__instance == null || __state == null) return;

            if (!__state.isRidden) return;

            // Detonation gating - only detonates instantly at enemy if enabled
            if (PluginConfig.CoinExplosionOnLand != null && !PluginConfig.CoinExplosionOnLand.value)
            {
                return;
            }

            // Find the spawned coin
            Coin spawnedCoin = null;
            CoinTracker tracker = MonoSingleton<CoinTracker>.Instance;
            if (tracker != null && tracker.revolverCoinsList != null)
            {
                // Walks backwards so the most recently added untracked coin is found first.
                for (int i = tracker.revolverCoinsList.Count - 1; i >= 0; i--)
                {
                    Coin c = tracker.revolverCoinsList[i];
                    if (c != null && c != __instance)
                    {
                        if (__state.existingCoins == null || !__state.existingCoins.Contains(c))
                        {
                            spawnedCoin = c;
                            break;
                        }
                    }
                }

                if (spawnedCoin == null && __state.existingCoins == null)
                {
                    // Second pass, for when the snapshot was never taken. It matches by the
                    // spawned object's name prefix instead.
                    for (int i = tracker.revolverCoinsList.Count - 1; i >= 0; i--)
                    {
                        Coin c = tracker.revolverCoinsList[i];
                        if (c != null && c != __instance && c.gameObject.name.StartsWith("NewCoin+"))
                        {
                            spawnedCoin = c;
                            break;
                        }
                    }
                }
            }

            // Fallback enemy detection if not found during pre-scan (e.g. check if enemy is hit within 3.5m)
            if (!__state.hadEnemy && spawnedCoin != null)
            {
                Vector3 coinPos = spawnedCoin.transform.position;
                EnemyIdentifier[] enemies = UnityEngine.Object.FindObjectsOfType<EnemyIdentifier>();
                // Takes the first enemy in FindObjectsOfType order that lies within 3.5 units,
                // which is not always the nearest one. The coin's own position becomes the target.
                foreach (EnemyIdentifier eid in enemies)
                {
                    if (eid != null && !eid.dead && Vector3.Distance(eid.transform.position, coinPos) <= 3.5f)
                    {
                        __state.hadEnemy = true;
                        __state.targetEid = eid;
                        __state.enemyTargetPos = coinPos;
                        break;
                    }
                }
            }

            if (__state.hadEnemy)
            {
                Vector3 explosionPos = __state.enemyTargetPos;
                // A zero target position is treated as unset, so the spawned coin's position is
                // used before that coin is destroyed.
                if (explosionPos == Vector3.zero && spawnedCoin != null)
                {
                    explosionPos = spawnedCoin.transform.position;
                }

                if (spawnedCoin != null)
                {
                    // The coin is untracked and any RiddenCoinExplosion on it is disarmed before
                    // destroying. Deactivating it first stops it acting for the rest of the frame,
                    // since Destroy only runs at the end of the frame.
                    spawnedCoin.UntrackCoin();
                    if (spawnedCoin.TryGetComponent<RiddenCoinExplosion>(out var re))
                    {
                        re.Disarm();
                        UnityEngine.Object.Destroy(re);
                    }
                    spawnedCoin.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(spawnedCoin.gameObject);
                }

                // Trigger explosion at enemy target
                TriggerParriedEnemyExplosion(explosionPos, __state.targetEid, __instance.power, __instance.sourceWeapon);

                // Dismount the rider with an upward and forward push
                if (CoinRider.Instance != null && CoinRider.Instance.IsRiding)
                {
                    Vector3 forward = MonoSingleton<CameraController>.Instance != null ? MonoSingleton<CameraController>.Instance.transform.forward : Vector3.forward;
                    // A fixed launch of 14 up plus 8 along the camera's forward. Vector3.forward
                    // is the fallback when there is no camera controller.
                    Vector3 dismountVelocity = Vector3.up * 14f + forward * 8f;
                    CoinRider.Instance.Dismount(dismountVelocity);
                }
            }
        }

        /// <summary>
        /// Spawns the explosion prefab at pos and tunes every Explosion under it. It also adds
        /// hit-stop and camera shake and lowers the style rank by one. If no prefab can be found,
        /// only those effects and the rank change happen.
        /// </summary>
        private static void TriggerParriedEnemyExplosion(Vector3 pos, EnemyIdentifier eid, float power, GameObject sourceWeapon)
        {
            var explosion = MonoSingleton<DefaultReferenceManager>.Instance?.explosion;
            if (explosion == null)
            {
                // Fallback search
                var foundExplosion = UnityEngine.Object.FindObjectOfType<Explosion>();
                if (foundExplosion != null)
                {
                    explosion = foundExplosion.gameObject;
                }
            }

            if (explosion != null)
            {
                GameObject exp = UnityEngine.Object.Instantiate(explosion, pos, Quaternion.identity);
                var marker = exp.AddComponent<RiddenCoinParryExplosionMarker>();
                // These enemy types get a lower enemy multiplier, and the marker records that the
                // reduction was applied.
                bool isWeakHitbox = eid != null && (
                    eid.enemyType == EnemyType.Drone ||
                    eid.enemyType == EnemyType.Gutterman ||
                    eid.enemyType == EnemyType.Hideous_Mass ||
                    eid.enemyType == EnemyType.Mindflayer ||
                    eid.enemyType == EnemyType.Guttertank ||
                    eid.enemyType == EnemyType.Stalker
                );
                marker.directNerfApplied = isWeakHitbox;
                var explosions = exp.GetComponentsInChildren<Explosion>();
                foreach (var ex in explosions)
                {
                    // Scales with coin power above 2. At power 2 or less: size 6.5, damage 60. At
                    // power 4: size 6.5 + 2 × 1.5 = 9.5, damage 60 + 50 = 110.
                    ex.maxSize = 6.5f + Mathf.Max(0f, power - 2f) * 1.5f;
                    ex.damage = 60 + Mathf.RoundToInt(Mathf.Max(0f, power - 2f) * 25f);
                    ex.playerDamageOverride = 25;
                    // 40/60 brings base damage 60 down to an effective 40 for the weak-hitbox
                    // types listed above; every other enemy gets double.
                    ex.enemyDamageMultiplier = isWeakHitbox ? (40f / 60f) : 2f;
                    ex.friendlyFire = true;
                    ex.canHit = AffectedSubjects.All;
                }
            }

            if (MonoSingleton<TimeController>.Instance != null)
            {
                MonoSingleton<TimeController>.Instance.HitStop(0.1f);
            }
            if (MonoSingleton<CameraController>.Instance != null)
            {
                MonoSingleton<CameraController>.Instance.CameraShake(0.6f);
            }

            // Descend combo rank (-1) to avoid auto-sheathing revolver
            var hud = MonoSingleton<StyleHUD>.Instance;
            if (hud != null)
            {
                if (hud.rankIndex > 0)
                {
                    hud.DescendRank();
                }
                else
                {
                    // At the lowest rank there is nothing to descend to, so the combo is ended
                    // directly through the private field.
                    HarmonyLib.Traverse.Create(hud).Field<bool>("comboActive").Value = false;
                }
            }

            Plugin.Log?.LogInfo($"[CoinRider] Parried coin exploded immediately at enemy! Pos: {pos}, Power: {power}");
        }

    }
}
