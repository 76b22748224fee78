/*
 * Keeps MauriceTracker components on MaliciousFace and SpiderBody enemies, feeds them damage
 * events and asks them to split when the enemy dies. Trackers are created on Start and on damage,
 * but only looked up, never added, at death. An enemy that was never started or hit through these
 * paths therefore does not split. One death can pass through MaliciousFace.Die,
 * EnemyIdentifier.ProcessDeath and EnemyIdentifier.Death, and each of these calls TrySplit with
 * the enemy's current position. MauriceProjectileOwner only carries an owner reference; nothing
 * here reads it.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace UltraSlop.Patches
{
    public class MauriceProjectileOwner : MonoBehaviour
    {
        /// <summary>
        /// Filled in by whatever code spawns the projectile; nothing in these patches sets it.
        /// </summary>
        public GameObject owner;
    }

    [HarmonyPatch(typeof(MaliciousFace), "Start")]
    public static class MaliciousFaceStartPatch
    {
        [HarmonyPostfix]
        public static void Postfix(MaliciousFace __instance)
        {
            if (__instance == null) return;
            
            // Only a tracker with generation 0, and only while nothing is cached, stores the
            // enemy's top object, where it sits. Later faces leave the cache unchanged.
            var tracker = MauriceTracker.GetOrAddTracker(__instance);
            if (tracker.generation == 0 && MauriceTracker.CachedMauricePrefab == null)
            {
                MauriceTracker.CachedMauricePrefab = tracker.gameObject;
            }
        }
    }

    /// <summary>
    /// The type array selects the Die overload taking one bool, so any other overload is not
    /// patched.
    /// </summary>
    [HarmonyPatch(typeof(MaliciousFace), "Die", new Type[] { typeof(bool) })]
    public static class MaliciousFaceDiePatch
    {
        [HarmonyPrefix]
        public static void Prefix(MaliciousFace __instance)
        {
            if (__instance == null) return;

            var tracker = MauriceTracker.GetTracker(__instance);
            if (tracker != null)
            {
                // Runs as a prefix, so the position is read before the original death code runs.
                tracker.TrySplit(__instance.transform.position);
            }
        }
    }

    [HarmonyPatch(typeof(EnemyIdentifier), "DeliverDamage")]
    public static class EnemyIdentifierMauriceDamagePatch
    {
        [HarmonyPrefix]
        public static void Prefix(EnemyIdentifier __instance)
        {
            // Every damage event reaches DeliverDamage, so the type filter keeps other enemies
            // from getting trackers.
            if (__instance == null || __instance.enemyType != EnemyType.MaliciousFace) return;
            
            // GetOrAddTracker is used here, so the first hit on a face that has none creates its
            // tracker.
            var tracker = MauriceTracker.GetOrAddTracker(__instance);
            tracker.RecordDamage();
        }
    }

    [HarmonyPatch(typeof(EnemyIdentifier), "ProcessDeath", new Type[] { typeof(bool) })]
    public static class EnemyIdentifierMauriceProcessDeathPatch
    {
        [HarmonyPrefix]
        public static void Prefix(EnemyIdentifier __instance)
        {
            // Only GetTracker is used, so a death does not create a tracker and cannot split an
            // untracked enemy.
            if (__instance == null || __instance.enemyType != EnemyType.MaliciousFace) return;

            var tracker = MauriceTracker.GetTracker(__instance);
            if (tracker != null)
            {
                tracker.TrySplit(__instance.transform.position);
            }
        }
    }

    [HarmonyPatch(typeof(EnemyIdentifier), "Death", new Type[] { typeof(bool) })]
    public static class EnemyIdentifierMauriceDeathPatch
    {
        [HarmonyPrefix]
        public static void Prefix(EnemyIdentifier __instance)
        {
            if (__instance == null || __instance.enemyType != EnemyType.MaliciousFace) return;

            var tracker = MauriceTracker.GetTracker(__instance);
            if (tracker != null)
            {
                tracker.TrySplit(__instance.transform.position);
            }
        }
    }

    [HarmonyPatch(typeof(SpiderBody), "Start")]
    public static class SpiderBodyStartPatch
    {
        [HarmonyPostfix]
        public static void Postfix(SpiderBody __instance)
        {
            if (__instance == null) return;
            // SpiderBody gets its tracker on Start but, unlike MaliciousFace, never fills the
            // cached prefab.
            MauriceTracker.GetOrAddTracker(__instance);
        }
    }

    [HarmonyPatch(typeof(SpiderBody), "GetHurt")]
    public static class SpiderBodyGetHurtPatch
    {
        [HarmonyPrefix]
        public static void Prefix(SpiderBody __instance)
        {
            if (__instance == null) return;
            var tracker = MauriceTracker.GetOrAddTracker(__instance);
            // As on the identifier path, the first hurt on a body without a tracker creates one
            // before the damage is recorded.
            tracker.RecordDamage();
        }
    }

    [HarmonyPatch(typeof(SpiderBody), "Die")]
    public static class SpiderBodyDiePatch
    {
        [HarmonyPrefix]
        public static void Prefix(SpiderBody __instance)
        {
            if (__instance == null) return;

            var tracker = MauriceTracker.GetTracker(__instance);
            if (tracker != null)
            {
                tracker.TrySplit(__instance.transform.position);
            }
        }
    }
}
