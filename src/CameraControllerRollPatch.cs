/*
 * After the camera controller finishes its own rotation step, rolls the camera around its local
 * forward axis by the angle the trip manager reports, and logs any exception instead of letting it
 * escape.
 */
using HarmonyLib;
using UnityEngine;

namespace UltraSlop
{
    [HarmonyPatch(typeof(CameraController), "ApplyRotations")]
    public static class CameraControllerRollPatch
    {
        [HarmonyPostfix]
        public static void Postfix(CameraController __instance)
        {
            try
            {
                if (HippieTripManager.Instance != null)
                {
                    float roll = HippieTripManager.Instance.CurrentCameraRoll;
                    // Rolls within 0.001 degrees of zero are skipped, so the rotation is left
                    // exactly as computed.
                    if (Mathf.Abs(roll) > 0.001f)
                    {
                        // Inject roll directly after vanilla ApplyRotations finishes
                        __instance.transform.rotation *= Quaternion.AngleAxis(roll, Vector3.forward);
                    }
                }
            }
            catch (System.Exception ex)
            {
                // The null-conditional call drops the warning when no logger has been set.
                Plugin.Log?.LogWarning($"[CameraControllerRollPatch] Error: {ex.Message}");
            }
        }
    }
}
