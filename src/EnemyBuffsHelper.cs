/*
 * Finds a spider beam object and a target point for enemy code to use. GetMauriceBeam first checks
 * the default reference manager's malicious face object, looking for a MaliciousFace component and
 * then a SpiderBody component. If neither has a beam, it searches the scene, and it keeps the
 * first beam found in a static field. GetTargetPosition works down a chain of fallbacks: the
 * enemy's own target, then the player, then a point ahead of a given transform.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltraSlop
{
    public static class EnemyBuffsHelper
    {
        /// <summary>
        /// Looked up by reflection once, when the class is first used, so callers can read this
        /// private field without repeating the lookup.
        /// </summary>
        public static readonly FieldInfo CurrentProjectileField = AccessTools.Field(typeof(ZombieProjectiles), "currentProjectile");

        /// <summary>
        /// Unity's overloaded null check treats a destroyed beam as null, so the lookup runs again
        /// once the cached object is gone.
        /// </summary>
        private static GameObject cachedBeam;

        public static GameObject GetMauriceBeam()
        {
            if (cachedBeam != null) return cachedBeam;

            if (MonoSingleton<DefaultReferenceManager>.Instance != null)
            {
                DefaultReferenceManager drm = MonoSingleton<DefaultReferenceManager>.Instance;
                if (drm.maliciousFace != null)
                {
                    MaliciousFace mf = drm.maliciousFace.GetComponentInChildren<MaliciousFace>();
                    if (mf != null && mf.spiderBeam != null)
                    {
                        cachedBeam = mf.spiderBeam;
                    }
                    if (cachedBeam == null)
                    {
                        SpiderBody sb = drm.maliciousFace.GetComponentInChildren<SpiderBody>();
                        if (sb != null && sb.spiderBeam != null)
                        {
                            cachedBeam = sb.spiderBeam;
                        }
                    }
                }
            }

            // The scene search is the last resort; if it finds nothing, null is returned and
            // nothing is cached.
            if (cachedBeam == null)
            {
                MaliciousFace mf = Object.FindObjectOfType<MaliciousFace>();
                if (mf != null && mf.spiderBeam != null)
                {
                    cachedBeam = mf.spiderBeam;
                }
            }

            return cachedBeam;
        }

        public static Vector3 GetTargetPosition(EnemyIdentifier eid, Transform fallback)
        {
            if (eid != null && eid.target != null)
            {
                return eid.target.position;
            }
            // The tracker's target is preferred over the raw movement transform; the movement
            // fallback lifts the point by one unit.
            PlayerTracker pt = MonoSingleton<PlayerTracker>.Instance;
            if (pt != null)
            {
                return pt.GetTarget().position;
            }
            NewMovement nm = MonoSingleton<NewMovement>.Instance;
            if (nm != null)
            {
                return nm.transform.position + Vector3.up * 1f;
            }
            // Reached only when no player singleton exists, so fallback must be non-null here; the
            // result is 10 units along its forward axis.
            return fallback.position + fallback.forward * 10f;
        }
    }
}
