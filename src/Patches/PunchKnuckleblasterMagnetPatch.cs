/*
 * Before each active frame of a Heavy (Knuckleblaster) punch with SelfMagnet on, asks
 * MagnetHelper.FindReachableMagnet for a magnet, passing the camera position, its forward
 * direction and 5. Any result is attached to the player through MagnetHelper. A static timestamp
 * enforces a 0.45-second cooldown that starts only when an attach happens, so failed searches do
 * not delay the next try.
 */
using HarmonyLib;
using UltraSlop.Patches;
using UnityEngine;

namespace UltraSlop.Patches
{
    [HarmonyPatch(typeof(Punch), "ActiveFrame")]
    public static class PunchKnuckleblasterMagnetPatch
    {
        private static float _lastAttachTime;

        [HarmonyPrefix]
        public static void Prefix(Punch __instance, bool firstFrame)
        {
            if (__instance == null) return;

            // FistType enum: 0 = Standard, 1 = Heavy (Knuckleblaster)
            if (__instance.type != FistType.Heavy) return;

            // Check config switch
            if (PluginConfig.SelfMagnet == null || !PluginConfig.SelfMagnet.value) return;

            // Cooldown check
            if (Time.time - _lastAttachTime < 0.45f) return;

            // Camera.main is preferred, with the CameraController's Camera as fallback. With
            // neither, the punch goes ahead without a magnet search.
            Camera cam = Camera.main;
            if (cam == null && MonoSingleton<CameraController>.Instance != null)
            {
                cam = MonoSingleton<CameraController>.Instance.GetComponent<Camera>();
            }
            if (cam == null) return;

            Transform camTransform = cam.transform;
            Vector3 camPos = camTransform.position;
            Vector3 camForward = camTransform.forward;

            Magnet reachableMagnet = MagnetHelper.FindReachableMagnet(camPos, camForward, 5f);

            if (reachableMagnet != null)
            {
                _lastAttachTime = Time.time;
                MagnetHelper.AttachMagnetToPlayer(reachableMagnet);
            }
        }
    }
}
