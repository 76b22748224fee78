/*
 * Dual wield for a limited time: a second copy of the held weapon sits beside it, mirrored to the
 * other side, and is removed when the time runs out.
 */
using UnityEngine;

namespace UltraSlop.Patches
{
    public static class DualWieldHelper
    {
        public const string CopyName = "UltraSlop_DualWield";

        public static GameObject GrantDualWield(float duration)
        {
            GunControl gc = MonoSingleton<GunControl>.Instance;
            GameObject weapon = gc != null ? gc.currentWeapon : null;
            if (weapon == null || duration <= 0f) return null;

            // One copy at a time: a new grant replaces the old one and restarts the time.
            Transform parent = weapon.transform.parent;
            Transform old = parent != null ? parent.Find(CopyName) : null;
            if (old != null) Object.Destroy(old.gameObject);

            GameObject copy = Object.Instantiate(weapon, parent);
            copy.name = CopyName;
            Vector3 p = weapon.transform.localPosition;
            copy.transform.localPosition = new Vector3(-p.x, p.y, p.z);
            copy.transform.localRotation = weapon.transform.localRotation;
            copy.SetActive(true);
            Object.Destroy(copy, duration);
            return copy;
        }
    }
}
