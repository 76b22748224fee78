/*
 * Lets punches parry the flying soap. The ActiveFrame prefix, for the standard fist and never the
 * lidar arm, parries FlyingSoapProjectile.ActiveSoap without any collision. The soap must be
 * active in the hierarchy, within 6.5 units of the camera and at most 75 degrees off the view
 * direction. The TryParryProjectile prefix, for any fist but the lidar arm, checks whether the
 * target or a parent carries a FlyingSoapProjectile. If so, it parries that soap, reports success
 * and skips the game's method. Both set hitSomething and parriedSomething on the punch.
 */
using HarmonyLib;
using UltraSlop.Patches;
using UnityEngine;

namespace UltraSlop.Patches
{
    [HarmonyPatch(typeof(Punch), "ActiveFrame")]
    public static class PunchSoapActiveFramePatch
    {
        [HarmonyPrefix]
        public static void Prefix(Punch __instance)
        {
            if (__instance == null) return;

            // Only Standard fist
            if (__instance.type != FistType.Standard) return;

            // Exclude Green Big Arm (LidarArmController)
            if (LidarArmController.IsLidarArm(__instance)) return;

            FlyingSoapProjectile activeSoap = FlyingSoapProjectile.ActiveSoap;
            if (activeSoap == null || !activeSoap.gameObject.activeInHierarchy)
            {
                return;
            }

            CameraController camCtrl = MonoSingleton<CameraController>.Instance;
            // The CameraController transform is preferred over Camera.main; without either,
            // nothing happens.
            Transform camTransform = camCtrl != null ? camCtrl.transform : Camera.main?.transform;
            if (camTransform == null)
            {
                return;
            }

            // Calculate whether the soap is in front of the player
            Vector3 toSoap = activeSoap.transform.position - camTransform.position;
            // Example: soap 5 units away and 60 degrees off the view direction is parried; at 7
            // units or 80 degrees it is not.
            if (toSoap.magnitude <= 6.5f && Vector3.Angle(camTransform.forward, toSoap) <= 75f)
            {
                activeSoap.OnParried(__instance);
                __instance.hitSomething = true;
                __instance.parriedSomething = true;
            }
        }
    }

    [HarmonyPatch(typeof(Punch), "TryParryProjectile")]
    public static class PunchSoapParryPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(Punch __instance, Transform target, ref bool __result)
        {
            if (target == null) return true;

            // Exclude Green Big Arm (LidarArmController)
            if (LidarArmController.IsLidarArm(__instance)) return true;

            // Get FlyingSoapProjectile
            FlyingSoapProjectile soapProj = target.GetComponentInParent<FlyingSoapProjectile>();
            if (soapProj != null)
            {
                soapProj.OnParried(__instance);
                __instance.hitSomething = true;
                __instance.parriedSomething = true;
                // __result is set so the caller sees a successful parry even though the original
                // method is skipped.
                __result = true;
                return false; // Skip original method
            }

            return true;
        }
    }
}
