using HarmonyLib;
using UnityEngine;
using ULTRAKILL.Enemy;

namespace UltraSlop.Patches
{
    /// <summary>
    /// Patches Coin.Punchflection so that when the player parries their ridden coin near an enemy,
    /// the cloned punch coin is removed and an explosion is triggered at the enemy.
    /// </summary>
    [HarmonyPatch(typeof(Coin), "Punchflection")]
    public static class CoinPunchflectionPatch
    {
        /// <summary>
        /// Reflection references to access private fields of the game's Coin class.
        /// </summary>
        private static readonly AccessTools.FieldRef<Coin, Vision> VisionRef = AccessTools.FieldRefAccess<Coin, Vision>("vision");
        private static readonly AccessTools.FieldRef<Coin, VisionQuery> PunchEnemyQueryRef = AccessTools.FieldRefAccess<Coin, VisionQuery>("punchEnemyQuery");

        /// <summary>
        /// One instance per Punchflection call; Harmony hands it from Prefix to Postfix through
        /// __state.
        /// </summary>
        public class PunchflectionContext
        {
            public bool isRidden;
            public bool hadEnemy;
            public Vector3 enemyTargetPos;
            public EnemyIdentifier targetEid;
            public System.Collections.Generic.HashSet<Coin> existingCoins;
        }

        /// <summary>
        /// Prefix: Capture the state before execution.
        /// We look up if enemies are already within the game's vision cone/range.
        /// </summary>
        [HarmonyPrefix]
        public static void Prefix(Coin __instance, out PunchflectionContext __state)
        {
            // Created before any early return so the Postfix always receives a context; an
            // unridden or null coin leaves isRidden false and the Postfix exits.
            __state = new PunchflectionContext();
            if (__instance == null) return;

            // A coin counts as ridden if any one of these holds: either marker component, the
            // rider's current coin, or the coin it last rode.
            bool isRidden = false;
            if (__instance.GetComponent<RiddenCoinMarker>() != null) isRidden = true;
            if (__instance.GetComponent<RiddenCoinExplosion>() != null) isRidden = true;
            if (CoinRider.Instance != null)
            {
                if (CoinRider.Instance.CurrentCoin == __instance || CoinRider.Instance.LastRiddenCoin == __instance) isRidden = true;
            }
            __state.isRidden = isRidden;

            if (!isRidden) return;

            var tracker = MonoSingleton<CoinTracker>.Instance;
            if (tracker != null && tracker.revolverCoinsList != null)
            {
                // A copy, not a reference, so the Postfix can tell which coins Punchflection added
                // to the tracker.
                __state.existingCoins = new System.Collections.Generic.HashSet<Coin>(tracker.revolverCoinsList);
            }

            // Run the game's native vision lookup (cone + range) to find any enemy in the general aiming direction
            try
            {
                Vision v = VisionRef(__instance);
                VisionQuery query = PunchEnemyQueryRef(__instance);
                if (v != null && query != null)
                {
                    // Moves the vision source to the coin before querying, so the cone and range
                    // are measured from where the coin is now.
                    v.UpdateSourcePos(__instance.transform.position);
                    TargetDataRef result = default;
                    if (v.TrySee(query, ref result) && result.target != null && result.target.EID != null && !result.target.EID.dead)
                    {
                        __state.hadEnemy = true;
                        __state.targetEid = result.target.EID;
                        // Aims at the weak point only while it is active in the hierarchy;
                        // otherwise the enemy root is used.
                        __state.enemyTargetPos = (__state.targetEid.weakPoint != null && __state.targetEid.weakPoint.activeInHierarchy)
                            ? __state.targetEid.weakPoint.transform.position
                            : __state.targetEid.transform.position;
                    }
                }
            }
            catch (System.Exception ex)
            {
                // A failed lookup only leaves hadEnemy false; the landing-spot fallback in the
                // Postfix can still find a target.
                Plugin.Log?.LogWarning($"[UltraSlop] Error checking punchflection enemy vision: {ex}");
            }
        }

        /// <summary>
        /// Postfix: Finds the cloned punch coin, falls back to enemies near its landing spot,
        /// and triggers the explosion if an enemy was found.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(Coin __instance, PunchflectionContext __state)
        {
            if (__instance == null || __state == null || !__state.isRidden) return;

            // A missing config entry counts as enabled.
            if (PluginConfig.CoinExplosionOnLand != null && !PluginConfig.CoinExplosionOnLand.value) return;

            Coin trueCoin = null;
            var tracker = MonoSingleton<CoinTracker>.Instance;
            if (tracker != null && tracker.revolverCoinsList != null)
            {
                // First, search for any coin that was added to the tracker during this Punchflection
                for (int i = tracker.revolverCoinsList.Count - 1; i >= 0; i--)
                {
                    Coin c = tracker.revolverCoinsList[i];
                    if (c != null && c != __instance)
                    {
                        if (__state.existingCoins == null || !__state.existingCoins.Contains(c))
                        {
                            trueCoin = c;
                            break;
                        }
                    }
                }

                // Otherwise fall back to any coin named as a punched clone (NewCoin+)
                if (trueCoin == null)
                {
                    // Runs only when no coin is new relative to the snapshot.
                    for (int i = tracker.revolverCoinsList.Count - 1; i >= 0; i--)
                    {
                        Coin c = tracker.revolverCoinsList[i];
                        if (c != null && c != __instance)
                        {
                            if (c.gameObject.name.StartsWith("NewCoin+"))
                            {
                                trueCoin = c;
                                break;
                            }
                        }
                    }
                }
            }

            // Runs only when the vision cone found nothing. It takes the first enemy within 3.5 in
            // FindObjectsOfType order, which is not necessarily the nearest.
            if (!__state.hadEnemy && trueCoin != null)
            {
                // If the vision cone missed, but the landing spot of the true coin is within 3.5m of an enemy, we target that enemy!
                Vector3 coinLandPos = trueCoin.transform.position;
                EnemyIdentifier[] allEnemies = UnityEngine.Object.FindObjectsOfType<EnemyIdentifier>();
                foreach (var e in allEnemies)
                {
                    if (e != null && !e.dead && Vector3.Distance(e.transform.position, coinLandPos) <= 3.5f)
                    {
                        __state.hadEnemy = true;
                        __state.targetEid = e;
                        // Here the explosion point is the coin's landing spot, not the enemy's
                        // position.
                        __state.enemyTargetPos = coinLandPos;
                        break;
                    }
                }
            }

            if (__state.hadEnemy)
            {
                // Use the locked enemy position, or the cloned coin's position if none was recorded
                Vector3 finalTargetPos = __state.enemyTargetPos;
                // Vector3.zero means no position was recorded, so a target exactly at the world
                // origin is also replaced by the coin position.
                if (finalTargetPos == Vector3.zero && trueCoin != null) finalTargetPos = trueCoin.transform.position;

                if (trueCoin != null)
                {
                    // Destroy the cloned punch coin so it doesn't clutter the scene
                    trueCoin.UntrackCoin();
                    // The clone's own explosion component is disarmed and removed before the coin
                    // goes away, so only the explosion below is made.
                    if (trueCoin.TryGetComponent<RiddenCoinExplosion>(out var oldExp))
                    {
                        oldExp.Disarm();
                        UnityEngine.Object.Destroy(oldExp);
                    }
                    // Destroy takes effect at the end of the frame, so the coin is deactivated
                    // first to hide it at once.
                    trueCoin.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(trueCoin.gameObject);
                }

                // Trigger an immediate explosion at the locked target or last landing spot!
                TriggerParriedEnemyExplosion(finalTargetPos, __state.targetEid, __instance.power, __instance.sourceWeapon);

                if (CoinRider.Instance != null && CoinRider.Instance.IsRiding)
                {
                    // Dismount cleanly with a forward jump offset
                    Vector3 fwd = MonoSingleton<CameraController>.Instance != null ? MonoSingleton<CameraController>.Instance.transform.forward : Vector3.forward;
                    // 14 up plus 8 along the camera's forward; looking level, the offset is about
                    // 16.1 long.
                    Vector3 jumpOffset = Vector3.up * 14f + fwd * 8f;
                    CoinRider.Instance.Dismount(jumpOffset);
                }
            }
        }

        private static void TriggerParriedEnemyExplosion(Vector3 pos, EnemyIdentifier eid, float power, UnityEngine.GameObject sourceWeapon)
        {
            GameObject explosionPrefab = MonoSingleton<DefaultReferenceManager>.Instance?.explosion;
            if (explosionPrefab == null)
            {
                // Fallback clones any Explosion in the scene, together with whatever settings that
                // instance carries.
                var existing = UnityEngine.Object.FindObjectOfType<Explosion>();
                if (existing != null) explosionPrefab = existing.gameObject;
            }
            if (explosionPrefab != null)
            {
                GameObject instance = UnityEngine.Object.Instantiate(explosionPrefab, pos, Quaternion.identity);
                Explosion[] parts = instance.GetComponentsInChildren<Explosion>();
                foreach (var part in parts)
                {
                    // Power at or below 2 gives size 6.5 and damage 60; power 4 gives 6.5 + 3 =
                    // 9.5 and 60 + 50 = 110.
                    part.maxSize = 6.5f + Mathf.Max(0f, power - 2f) * 1.5f;
                    part.damage = 60 + Mathf.RoundToInt(Mathf.Max(0f, power - 2f) * 25f);
                    part.playerDamageOverride = 25;
                    part.enemyDamageMultiplier = 2f;
                    part.friendlyFire = true;
                    part.canHit = AffectedSubjects.All;
                }
            }

            // Hitstop, shake and style points still happen when no explosion prefab was found.
            if (MonoSingleton<TimeController>.Instance != null)
            {
                MonoSingleton<TimeController>.Instance.HitStop(0.1f);
            }
            if (MonoSingleton<CameraController>.Instance != null)
            {
                MonoSingleton<CameraController>.Instance.CameraShake(0.6f);
            }
            if (MonoSingleton<StyleHUD>.Instance != null)
            {
                string comboName = PluginConfig.Language != null && PluginConfig.Language.value == ModLanguage.Russian ? "<color=#FFD700>+ ВЗРЫВ МОНЕТКИ</color>" : "<color=#FFD700>+ COIN EXPLOSION</color>";
                MonoSingleton<StyleHUD>.Instance.AddPoints(75, comboName, sourceWeapon, eid, -1, "", "");
            }
            Plugin.Log?.LogInfo($"[CoinRider] Parried coin exploded immediately at enemy! Pos: {pos}, Power: {power}");
        }
    }

}
