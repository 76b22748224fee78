/*
 * While UltraLeak is on, the Shotgun and ShotgunHammer Update postfixes spray oil droplets
 * whenever IsChainsawMissing reports true, each paced by its own static timer. The hammer postfix
 * also attaches a JackhammerBackfireTracker; the DeliverDamage prefix reads that tracker to scale
 * damage. The Impact prefix forwards hammer hits to CoinRider while riding. SprayHelper builds
 * each droplet, and the StyleHUD postfix registers a style label under ToastId.
 */
using HarmonyLib;
using UnityEngine;

namespace UltraSlop.Patches
{
    [HarmonyPatch(typeof(Shotgun), "Update")]
    public static class ShotgunUpdatePatch
    {
        /// <summary>
        /// One static timer is shared by all Shotgun instances and reset to 0 on each spray. At 60
        /// fps (about 0.0167 per frame) it passes 0.04 on the third frame, giving about 20 sprays
        /// per second.
        /// </summary>
        private static float _sprayTimer = 0f;

        [HarmonyPostfix]
        public static void Postfix(Shotgun __instance)
        {
            if (PluginConfig.UltraLeak == null || !PluginConfig.UltraLeak.value) return;
            if (!IsChainsawMissing(__instance)) return;

            _sprayTimer += Time.deltaTime;
            if (_sprayTimer >= 0.04f)
            {
                _sprayTimer = 0f;
                Transform attachPoint = Traverse.Create(__instance).Field<Transform>("chainsawAttachPoint")?.Value;
                // Vector3.zero makes Spray fall back to a camera-relative origin.
                SprayHelper.Spray(attachPoint != null ? attachPoint.position : Vector3.zero);
            }
        }

        /// <summary>
        /// For variation 2, the chainsaw counts as missing when the attach point is inactive. With
        /// no attach point, it counts as missing when shoSawCharge is below 0.999. Other variations
        /// depend only on UltraLeakAllShotguns, and an inactive weapon never counts.
        /// </summary>
        public static bool IsChainsawMissing(Shotgun shotgun)
        {
            if (shotgun == null || !shotgun.gameObject.activeInHierarchy) return false;

            if (shotgun.variation == 2)
            {
                Transform attachPoint = Traverse.Create(shotgun).Field<Transform>("chainsawAttachPoint")?.Value;
                if (attachPoint != null)
                {
                    return !attachPoint.gameObject.activeSelf;
                }
                else
                {
                    return WeaponCharges.Instance != null && WeaponCharges.Instance.shoSawCharge < 0.999f;
                }
            }

            return PluginConfig.UltraLeakAllShotguns != null && PluginConfig.UltraLeakAllShotguns.value;
        }
    }

    [HarmonyPatch(typeof(ShotgunHammer), "Update")]
    public static class ShotgunHammerUpdatePatch
    {
        private static float _sprayTimer = 0f;

        [HarmonyPostfix]
        public static void Postfix(ShotgunHammer __instance)
        {
            if (__instance == null) return;

            // The tracker is added before the UltraLeak check, so every hammer gets one whatever
            // the config, and DeliverDamage can find it.
            if (__instance.GetComponent<JackhammerBackfireTracker>() == null)
            {
                __instance.gameObject.AddComponent<JackhammerBackfireTracker>();
            }

            if (PluginConfig.UltraLeak == null || !PluginConfig.UltraLeak.value) return;
            if (!IsChainsawMissing(__instance)) return;

            _sprayTimer += Time.deltaTime;

            // Spray at approximately 25 droplets per second
            if (_sprayTimer >= 0.04f)
            {
                _sprayTimer = 0f;
                Transform attachPoint = Traverse.Create(__instance).Field<Transform>("chainsawAttachPoint")?.Value;
                SprayHelper.Spray(attachPoint != null ? attachPoint.position : Vector3.zero);
            }
        }

        public static bool IsChainsawMissing(ShotgunHammer hammer)
        {
            if (hammer == null || !hammer.gameObject.activeInHierarchy) return false;

            if (hammer.variation == 2)
            {
                // Reflection check on chainsawAttachPoint
                Transform attachPoint = Traverse.Create(hammer).Field<Transform>("chainsawAttachPoint")?.Value;
                if (attachPoint != null)
                {
                    return !attachPoint.gameObject.activeSelf;
                }
                else
                {
                    return WeaponCharges.Instance != null && WeaponCharges.Instance.shoSawCharge < 0.999f;
                }
            }

            return PluginConfig.UltraLeakAllShotguns != null && PluginConfig.UltraLeakAllShotguns.value;
        }
    }

    [HarmonyPatch(typeof(ShotgunHammer), "Impact")]
    public static class ShotgunHammerImpactPatch
    {
        [HarmonyPrefix]
        public static void Prefix(ShotgunHammer __instance)
        {
            if (CoinRider.Instance != null && CoinRider.Instance.IsRiding)
            {
                // Impacts are forwarded only while a CoinRider exists and is riding; the original
                // Impact still runs afterwards.
                CoinRider.Instance.HitCoinWithHammer(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(ShotgunHammer), "DeliverDamage")]
    public static class ShotgunHammerDeliverDamagePatch
    {
        private static readonly AccessTools.FieldRef<ShotgunHammer, float> DamageRef = AccessTools.FieldRefAccess<ShotgunHammer, float>("damage");

        [HarmonyPrefix]
        public static void Prefix(ShotgunHammer __instance)
        {
            if (__instance == null) return;

            JackhammerBackfireTracker tracker = __instance.GetComponent<JackhammerBackfireTracker>();
            if (tracker != null && tracker.CurrentDamageMultiplier > 1.0f)
            {
                // The multiplier is written into the hammer's own damage field before the original
                // DeliverDamage reads it (20 × 1.5 = 30). The tracker is then notified, and only
                // for multipliers above 1.
                ref float dmgRef = ref DamageRef(__instance);
                dmgRef *= tracker.CurrentDamageMultiplier;
                tracker.OnDamageDelivered(__instance);
            }
        }
    }

    public static class SprayHelper
    {
        public static void Spray(Vector3 weaponOrigin)
        {
            Camera cam = Camera.main;
            if (cam == null && MonoSingleton<CameraController>.Instance != null)
            {
                cam = MonoSingleton<CameraController>.Instance.GetComponent<Camera>();
            }
            if (cam == null) return;

            Transform camTransform = cam.transform;
            // Without an attach point, droplets start 0.8 ahead of the camera, 0.3 to the right
            // and 0.2 below.
            Vector3 origin = weaponOrigin != Vector3.zero ? weaponOrigin : camTransform.position + camTransform.forward * 0.8f + camTransform.right * 0.3f - camTransform.up * 0.2f;

            Vector3 randomOffset = Random.insideUnitSphere * 0.08f;
            // The offset is at most 0.08 in any direction before normalising, so droplets travel
            // roughly along camera forward even when they start at the attach point.
            Vector3 spawnDir = (camTransform.forward + randomOffset).normalized;

            GameObject droplet = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            droplet.name = "BrownOilDrop";
            droplet.transform.position = origin;
            droplet.transform.localScale = Vector3.one * 0.18f;

            // Make the collider a trigger so the droplet does not bounce off surfaces
            var col = droplet.GetComponent<Collider>();
            if (col != null) col.isTrigger = true;

            var rend = droplet.GetComponent<Renderer>();
            if (rend != null)
            {
                rend.material = BrownOilMaterialHelper.CreateBrownOilMaterial(false);
            }

            var rb = droplet.AddComponent<Rigidbody>();
            rb.mass = 0.15f;
            // Each droplet leaves at 45 units per second under gravity. The BrownOilProjectile
            // component added next handles it from then on.
            rb.velocity = spawnDir * 45.0f;
            rb.useGravity = true;

            droplet.AddComponent<BrownOilProjectile>();
        }
    }

    [HarmonyPatch(typeof(StyleHUD), "Start")]
    public static class StyleHUDPatches
    {
        public const string ToastId = "coin_cost_toast";

        [HarmonyPostfix]
        public static void Postfix(StyleHUD __instance)
        {
            UpdateStyleItem(__instance);
        }

        public static void UpdateStyleItem(StyleHUD hud)
        {
            if (hud == null) return;
            // The label is skipped only when the setting exists and is false; a missing setting
            // still shows it.
            if (PluginConfig.ShowStyleToast != null && !PluginConfig.ShowStyleToast.value) return;

            try
            {
                // If the HUD's private name dictionary is reachable, the text is written straight
                // into it. Otherwise it is registered, and any exception is swallowed. The cost
                // defaults to 100 when the setting is missing.
                var idNameDict = Traverse.Create(hud).Field<System.Collections.Generic.Dictionary<string, string>>("idNameDict")?.Value;
                string text = PluginConfig.GetStyleToastText(PluginConfig.CostPerCoin != null ? PluginConfig.CostPerCoin.value : 100);
                if (idNameDict != null)
                {
                    idNameDict[ToastId] = text;
                }
                else
                {
                    hud.RegisterStyleItem(ToastId, text);
                }
            }
            catch { }
        }
    }
}
