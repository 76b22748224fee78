/*
 * Adds two Sisyphus Prime extras through Harmony postfixes. Choosing an attack can spawn a growing
 * sphere that, after a short charge, flings a nearby player away from its starting point; a
 * cooldown is shared across all bosses. Starting a clap raises a ring of earth shards around the
 * boss that disappear after a few seconds.
 */
using HarmonyLib;
using UnityEngine;

namespace UltraSlop.Patches
{
    public class SisyphusMegaKnockbackWave : MonoBehaviour
    {
        /// <summary>
        /// Charge time; over it the sphere grows from scale 2 to 7.5 (2 + 0.55 × 10) before it
        /// blasts.
        /// </summary>
        private float _chargeTimer = 0.55f;
        private bool _blasted;
        private Vector3 _origin;

        public static void Spawn(Vector3 origin)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Object.Destroy(go.GetComponent<Collider>());
            go.name = "SisyphusMegaKnockbackWave";
            go.transform.position = origin + Vector3.up * 1f;
            go.transform.localScale = Vector3.one * 2f;
            Renderer r = go.GetComponent<Renderer>();
            if (r != null)
            {
                Material mat = new Material(Shader.Find("Unlit/Color") ?? Shader.Find("Sprites/Default"));
                mat.color = new Color(1f, 0.55f, 0.05f, 0.55f);
                r.material = mat;
            }
            go.AddComponent<SisyphusMegaKnockbackWave>()._origin = origin;
        }

        private void Update()
        {
            _chargeTimer -= Time.deltaTime;
            if (!_blasted)
            {
                // Max clamps the timer at zero, so the final frame never grows the sphere past
                // 7.5.
                float scale = 2f + (0.55f - Mathf.Max(0f, _chargeTimer)) * 10f;
                transform.localScale = Vector3.one * scale;
                if (_chargeTimer <= 0f)
                {
                    _blasted = true;
                    NewMovement nm = MonoSingleton<NewMovement>.Instance;
                    // Range is measured from the ground origin, not from the sphere center one
                    // unit above it.
                    if (nm != null && !nm.dead && nm.rb != null && Vector3.Distance(nm.transform.position, _origin) <= 24f)
                    {
                        Vector3 away = nm.transform.position - _origin;
                        away.y = 0f;
                        // A player standing on the origin gets a fixed forward push instead of a
                        // zero vector that could not be normalized.
                        if (away.sqrMagnitude < 0.01f) away = Vector3.forward;
                        away.Normalize();
                        nm.GetHurt(10, true, 1f, false, false, 0.35f, false);
                        // Velocity is replaced, not added: 68 horizontally away from the origin
                        // plus 20 upward.
                        nm.rb.velocity = away * 68f + Vector3.up * 20f;
                    }
                    MonoSingleton<CameraController>.Instance?.CameraShake(1f);
                    // The short delay keeps the full-size sphere visible for 0.15 s after the
                    // blast.
                    Destroy(gameObject, 0.15f);
                }
            }
        }
    }

    [HarmonyPatch(typeof(SisyphusPrime), "PickAnyAttack")]
    public static class SisyphusMegaKnockbackPatch
    {
        /// <summary>
        /// Static, so the 11 s cooldown spans all Sisyphus Primes; starting at -99 lets the first
        /// attack choice spawn a wave at once.
        /// </summary>
        private static float _lastKnockbackTime = -99f;

        [HarmonyPostfix]
        public static void Postfix(SisyphusPrime __instance)
        {
            if (__instance == null) return;
            if (PluginConfig.PrimeReworkExtra != null && !PluginConfig.PrimeReworkExtra.value) return;
            EnemyIdentifier eid = __instance.GetComponent<EnemyIdentifier>();
            if (eid != null && eid.dead) return;
            if (Time.time - _lastKnockbackTime >= 11f)
            {
                _lastKnockbackTime = Time.time;
                SisyphusMegaKnockbackWave.Spawn(__instance.transform.position);
            }
        }
    }

    [HarmonyPatch(typeof(SisyphusPrime), "ClapStart")]
    public static class SisyphusSeismicRingPatch
    {
        [HarmonyPostfix]
        public static void Postfix(SisyphusPrime __instance)
        {
            if (__instance == null) return;
            if (PluginConfig.PrimeReworkExtra != null && !PluginConfig.PrimeReworkExtra.value) return;
            Vector3 center = __instance.transform.position;
            int shards = 8;
            float radius = 5.5f;
            for (int i = 0; i < shards; i++)
            {
                // Eight shards 45° apart; e.g. i = 2 gives 90°, which places that shard 5.5 units
                // along +z from the boss.
                float angle = (i * (360f / shards)) * Mathf.Deg2Rad;
                Vector3 pos = center + new Vector3(Mathf.Cos(angle) * radius, 0.8f, Mathf.Sin(angle) * radius);
                // Each cube keeps its default collider, unlike the hazards that remove theirs, and
                // is destroyed after 4.5 s.
                GameObject shard = GameObject.CreatePrimitive(PrimitiveType.Cube);
                shard.name = "SisyphusEarthShard";
                shard.transform.position = pos;
                shard.transform.localScale = new Vector3(1.6f, 2.2f, 0.8f);
                shard.transform.LookAt(new Vector3(center.x, pos.y, center.z));
                Renderer r = shard.GetComponent<Renderer>();
                if (r != null)
                {
                    Material mat = new Material(Shader.Find("Unlit/Color") ?? Shader.Find("Sprites/Default"));
                    mat.color = new Color(0.85f, 0.62f, 0.15f, 1f);
                    r.material = mat;
                }
                Object.Destroy(shard, 4.5f);
            }
        }
    }
}
