/*
 * Gives MaliciousFace and SpiderBody enemies a single sideways teleport-dash while they charge
 * their beam. A ChargeBeam postfix adds a MauriceLaserDashController to the enemy if needed and
 * resets it. A BeamChargeUpdate postfix, once the config option is on and the private beamCharge
 * reaches 0.7, asks the controller to dash. It does so every frame past that point, but the
 * controller's flag allows one dash per charge.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace UltraSlop.Patches
{
    public class MauriceLaserDashController : MonoBehaviour
    {
        /// <summary>
        /// Set by the first dash and cleared only by OnChargeStarted, so a charge that never
        /// restarts yields one dash at most.
        /// </summary>
        public bool hasDashedThisCharge = false;

        public void OnChargeStarted()
        {
            hasDashedThisCharge = false;
        }

        public void TryExecuteDroneDodge(Transform mouth)
        {
            if (hasDashedThisCharge) return;
            hasDashedThisCharge = true;

            // Dash perpendicular to face aim direction
            Vector3 dir = transform.right;
            // Right or left of the enemy's facing, with even odds.
            if (UnityEngine.Random.value > 0.5f) dir = -dir;

            float dashDist = UnityEngine.Random.Range(10f, 15f);
            float vertOffset = UnityEngine.Random.Range(-1.5f, 3.5f);
            // For example, going right with a distance of 12 and a vertical offset of 2 gives an
            // offset of 12 right and 2 up, about 12.17 units long.
            Vector3 offset = (dir * dashDist) + (Vector3.up * vertOffset);

            // Raycast to prevent clipping through walls
            try
            {
                LayerMask layer = LayerMaskDefaults.Get(LMD.Environment);
                // The probe reaches 1.5 units past the destination. If it hits, the dash is
                // reversed and cut to 75%: the 12-right example becomes 9 left and 1.5 down. If
                // that side is blocked too, the enemy stays put.
                if (Physics.Raycast(transform.position, offset.normalized, out RaycastHit hit, offset.magnitude + 1.5f, layer))
                {
                    offset = -offset * 0.75f; // Move in the opposite direction instead
                    // If the opposite side is blocked as well, stay in place.
                    if (Physics.Raycast(transform.position, offset.normalized, out RaycastHit backHit, offset.magnitude + 1.5f, layer))
                    {
                        offset = Vector3.zero;
                    }
                }
            }
            catch { }

            // The position is set directly, so this is an instant jump rather than physics-driven
            // movement.
            transform.position += offset;

            // Spawn flash and camera shake
            try
            {
                DefaultReferenceManager drm = MonoSingleton<DefaultReferenceManager>.Instance;
                if (drm != null && drm.unparryableFlash != null)
                {
                    UnityEngine.Object.Instantiate(drm.unparryableFlash, transform.position, Quaternion.identity);
                }
            }
            catch { }

            CameraController cam = MonoSingleton<CameraController>.Instance;
            // The camera shakes only when it is within 25 units of the enemy's new position.
            if (cam != null && Vector3.Distance(cam.transform.position, transform.position) < 25f)
            {
                cam.CameraShake(0.35f);
            }
        }
    }

    [HarmonyPatch]
    public static class MauriceLaserDashPatches
    {
        [HarmonyPatch(typeof(MaliciousFace), "ChargeBeam")]
        [HarmonyPostfix]
        public static void OnMaliciousFaceChargeBeam(MaliciousFace __instance)
        {
            if (__instance == null) return;
            // The ChargeBeam postfixes attach the controller even with the config option off; only
            // the charge-update postfixes check it.
            var controller = __instance.GetComponent<MauriceLaserDashController>() ?? __instance.gameObject.AddComponent<MauriceLaserDashController>();
            controller.OnChargeStarted();
        }

        [HarmonyPatch(typeof(MaliciousFace), "BeamChargeUpdate")]
        [HarmonyPostfix]
        public static void OnMaliciousFaceBeamChargeUpdate(MaliciousFace __instance)
        {
            if (__instance == null) return;
            if (PluginConfig.MauriceLaserDash == null || !PluginConfig.MauriceLaserDash.value) return;

            float beamCharge = Traverse.Create(__instance).Field<float>("beamCharge").Value;
            // beamCharge is private and read by name; at or above 0.7 the dash is requested on
            // every update, and the controller turns all but the first request into no-ops.
            if (beamCharge >= 0.7f)
            {
                var controller = __instance.GetComponent<MauriceLaserDashController>() ?? __instance.gameObject.AddComponent<MauriceLaserDashController>();
                controller.TryExecuteDroneDodge(__instance.mouth);
            }
        }

        [HarmonyPatch(typeof(SpiderBody), "ChargeBeam")]
        [HarmonyPostfix]
        public static void OnSpiderBodyChargeBeam(SpiderBody __instance)
        {
            if (__instance == null) return;
            var controller = __instance.GetComponent<MauriceLaserDashController>() ?? __instance.gameObject.AddComponent<MauriceLaserDashController>();
            controller.OnChargeStarted();
        }

        [HarmonyPatch(typeof(SpiderBody), "BeamChargeUpdate")]
        [HarmonyPostfix]
        public static void OnSpiderBodyBeamChargeUpdate(SpiderBody __instance)
        {
            if (__instance == null) return;
            if (PluginConfig.MauriceLaserDash == null || !PluginConfig.MauriceLaserDash.value) return;

            float beamCharge = Traverse.Create(__instance).Field<float>("beamCharge").Value;
            if (beamCharge >= 0.7f)
            {
                var controller = __instance.GetComponent<MauriceLaserDashController>() ?? __instance.gameObject.AddComponent<MauriceLaserDashController>();
                controller.TryExecuteDroneDodge(__instance.mouth);
            }
        }
    }
}
