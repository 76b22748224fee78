/*
 * Reworks the V2 boss. A V2.Start postfix attaches a V2BossController, whose per-frame update runs
 * adaptive armour in the first encounter and the tether pull, fire trail and mine coin attacks in
 * the second. A DeliverDamage prefix sorts each hit into a weapon bucket. It lets heavy hits break
 * the tether, scales the hit by the controller's armour multiplier and feeds an estimate back into
 * the armour window. A Slide postfix adds first-encounter shotgun volleys, and a PunchStart
 * postfix finds mine coins in front of the camera and sends them back at their owner. The
 * controller, slide, damage and punch hooks each go idle when the V2ReworkEnabled setting exists
 * and is false.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltraSlop.Patches
{
    /// <summary>
    /// Thrown coin with two exits: it explodes by itself when lifetime runs out, or the player
    /// punches it. The _detonated flag lets only the first exit run.
    /// </summary>
    public class V2MineCoin : MonoBehaviour
    {
        /// <summary>
        /// Boss that threw the coin, assigned right after AddComponent. If it is null or dead, a
        /// punch only plays the harmless blast.
        /// </summary>
        public EnemyIdentifier ownerEid;
        public float lifetime = 6f;
        private Rigidbody _rb;
        private bool _detonated;

        private void Awake()
        {
            _rb = GetComponent<Rigidbody>();
        }

        private void Update()
        {
            lifetime -= Time.deltaTime;
            // A timeout counts as a miss: Detonate(false) hurts a nearby player.
            if (lifetime <= 0f && !_detonated)
            {
                Detonate(false);
            }
        }

        /// <summary>
        /// Reached from the punch postfix. It deals 35 damage to the owner and adds an impulse of
        /// 20 along the line from the coin to a point one unit above the owner's origin. The
        /// knockback applies only if the owner has a Rigidbody.
        /// </summary>
        public void OnPunchedByPlayer()
        {
            if (_detonated) return;
            _detonated = true;

            if (ownerEid != null && !ownerEid.dead)
            {
                Vector3 dir = (ownerEid.transform.position + Vector3.up - transform.position).normalized;
                ownerEid.SimpleDamage(35f);
                Rigidbody enemyRb = ownerEid.GetComponent<Rigidbody>();
                if (enemyRb != null)
                {
                    enemyRb.AddForce(dir * 20f, ForceMode.Impulse);
                }
            }
            SpawnBlast(transform.position, false);
            Destroy(gameObject);
        }

        /// <summary>
        /// hitBoss true gives a green blast that spares the player; false hurts a player within 6.5
        /// units. In this file it is only called with false.
        /// </summary>
        public void Detonate(bool hitBoss)
        {
            if (_detonated) return;
            _detonated = true;

            bool hurtPlayer = !hitBoss;
            SpawnBlast(transform.position, hurtPlayer);
            Destroy(gameObject);
        }

        /// <summary>
        /// Damage is one distance check at spawn time, 20 to a player within 6.5 units, not a
        /// lasting area. The sphere is only a visual: its collider is removed so it cannot push or
        /// trigger anything, and it is destroyed after 0.2 s.
        /// </summary>
        private void SpawnBlast(Vector3 pos, bool hurtPlayer)
        {
            if (hurtPlayer)
            {
                NewMovement nm = NewMovement.Instance;
                if (nm != null && !nm.dead && Vector3.Distance(nm.transform.position, pos) <= 6.5f)
                {
                    nm.GetHurt(20, true, 1f, false, false, 0.35f, false);
                }
            }

            GameObject blast = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Object.Destroy(blast.GetComponent<Collider>());
            blast.transform.position = pos;
            blast.transform.localScale = Vector3.one * 3.5f;
            Renderer r = blast.GetComponent<Renderer>();
            if (r != null)
            {
                // Falls back to the sprite shader when the unlit colour shader is not found.
                Material mat = new Material(Shader.Find("Unlit/Color") ?? Shader.Find("Sprites/Default"));
                // Orange-red when the blast hurt the player, green when it did not.
                mat.color = hurtPlayer ? new Color(1f, 0.25f, 0.1f, 0.8f) : new Color(0.2f, 1f, 0.4f, 0.8f);
                r.material = mat;
            }
            Object.Destroy(blast, 0.2f);
        }
    }

    /// <summary>
    /// Per-boss state for every reworked attack, added once by the Start postfix. isSecondEncounter
    /// chooses which half of Update runs.
    /// </summary>
    public class V2BossController : MonoBehaviour
    {
        public V2 v2;
        public EnemyIdentifier eid;
        public bool isSecondEncounter;

        /// <summary>
        /// Damage per weapon bucket summed over the current 5 s window; it is cleared at the end of
        /// each window.
        /// </summary>
        private Dictionary<string, float> _weaponDamageWindow = new Dictionary<string, float>();
        private float _windowResetTimer = 5f;
        /// <summary>
        /// The weapon bucket that currently takes half damage; it lasts while _armorTimer is above
        /// zero.
        /// </summary>
        private string _resistedWeapon;
        private float _armorTimer;

        /// <summary>
        /// The first tether attempt comes after 8 s. After that the timer is set to 10.5 s when an
        /// attack starts, or 2 s for a retry when the player is out of range. Each attack runs a
        /// 0.8 s telegraph and then a 0.65 s pull.
        /// </summary>
        private float _whiplashCooldown = 8f;
        private float _whiplashTelegraph;
        private float _whiplashPullTimer;
        private LineRenderer _tetherLine;

        private float _fireTrailTimer;

        /// <summary>
        /// The first pair of coins comes after 7.5 s, then a pair every 9 s.
        /// </summary>
        private float _mineCoinCooldown = 7.5f;

        /// <summary>
        /// isSecondEncounter is read only here, so changing v2.secondEncounter later does not
        /// switch modes.
        /// </summary>
        private void Awake()
        {
            v2 = GetComponent<V2>();
            eid = GetComponent<EnemyIdentifier>();
            if (v2 != null)
            {
                isSecondEncounter = v2.secondEncounter;
            }
        }

        /// <summary>
        /// Used only in the first encounter. A bucket is created on its first hit. The damage
        /// prefix passes 10 × multiplier, not the real hit damage.
        /// </summary>
        public void RecordIncomingDamage(string weaponType, float damage)
        {
            if (isSecondEncounter || string.IsNullOrEmpty(weaponType)) return;
            if (!_weaponDamageWindow.ContainsKey(weaponType)) _weaponDamageWindow[weaponType] = 0f;
            _weaponDamageWindow[weaponType] += damage;
        }

        /// <summary>
        /// Halves only the matching bucket while the armour timer runs. Example: with railcannon
        /// resisted, railcannon hits get 0.5 and every other bucket gets 1.
        /// </summary>
        public float GetDamageMultiplier(string weaponType)
        {
            if (!isSecondEncounter && _armorTimer > 0f && !string.IsNullOrEmpty(_resistedWeapon))
            {
                if (weaponType == _resistedWeapon) return 0.5f;
            }
            return 1f;
        }

        /// <summary>
        /// Works only during the telegraph or the pull. A railcannon, heavypunch or shotgun hit
        /// cancels both phases, hides the tether and deals an extra 30 through SimpleDamage. The
        /// damage prefix ignores the return value.
        /// </summary>
        public bool TrySnapWhiplashOnBigHit(string weaponType)
        {
            if (_whiplashPullTimer <= 0f && _whiplashTelegraph <= 0f) return false;
            
            if (weaponType == "railcannon" || weaponType == "heavypunch" || weaponType == "shotgun")
            {
                _whiplashPullTimer = 0f;
                _whiplashTelegraph = 0f;
                if (_tetherLine != null) _tetherLine.enabled = false;

                if (eid != null && !eid.dead)
                {
                    eid.SimpleDamage(30f);
                }
                return true;
            }
            return false;
        }

        private void Update()
        {
            // Death or a disabled rework hides the tether and stops every timer.
            if (eid != null && eid.dead)
            {
                if (_tetherLine != null) _tetherLine.enabled = false;
                return;
            }
            if (PluginConfig.V2ReworkEnabled != null && !PluginConfig.V2ReworkEnabled.value)
            {
                if (_tetherLine != null) _tetherLine.enabled = false;
                return;
            }

            if (!isSecondEncounter)
            {
                UpdateAdaptiveArmor();
            }
            else
            {
                UpdateWhiplashDuel();
                UpdateFireTrail();
                UpdateMineCoins();
            }
        }

        /// <summary>
        /// Every 5 s the bucket with the most recorded damage becomes resisted for 4 s, so there is
        /// about a 1 s gap before the next choice. Example: revolver 30 and shotgun 12 in one
        /// window means revolver is resisted. A bucket must exceed 5 to count; ties keep the first
        /// one enumerated. The window is cleared even when no bucket qualifies.
        /// </summary>
        private void UpdateAdaptiveArmor()
        {
            if (_armorTimer > 0f)
            {
                _armorTimer -= Time.deltaTime;
                if (_armorTimer <= 0f) _resistedWeapon = null;
            }

            _windowResetTimer -= Time.deltaTime;
            if (_windowResetTimer <= 0f)
            {
                _windowResetTimer = 5f;
                string bestWeapon = null;
                float bestDamage = 5f;
                
                foreach (KeyValuePair<string, float> kvp in _weaponDamageWindow)
                {
                    if (kvp.Value > bestDamage)
                    {
                        bestDamage = kvp.Value;
                        bestWeapon = kvp.Key;
                    }
                }
                
                _weaponDamageWindow.Clear();
                
                if (bestWeapon != null)
                {
                    _resistedWeapon = bestWeapon;
                    _armorTimer = 4f;
                }
            }
        }

        /// <summary>
        /// Creates the tether child object only once, with a two-point green line that stays hidden
        /// until a telegraph shows it.
        /// </summary>
        private void EnsureTetherLine()
        {
            if (_tetherLine != null) return;
            GameObject go = new GameObject("V2_WhiplashTether");
            go.transform.SetParent(transform, false);
            _tetherLine = go.AddComponent<LineRenderer>();
            _tetherLine.positionCount = 2;
            _tetherLine.startWidth = 0.14f;
            _tetherLine.endWidth = 0.14f;
            Material mat = new Material(Shader.Find("Unlit/Color") ?? Shader.Find("Sprites/Default"));
            mat.color = new Color(0.15f, 1f, 0.35f, 0.9f);
            _tetherLine.material = mat;
            _tetherLine.enabled = false;
        }

        /// <summary>
        /// A three-phase cycle: telegraph, then pull, then cooldown. The early returns make only
        /// one phase run per frame.
        /// </summary>
        private void UpdateWhiplashDuel()
        {
            NewMovement nm = NewMovement.Instance;
            // With no live player, the tether is hidden and every phase timer freezes.
            if (nm == null || nm.dead)
            {
                if (_tetherLine != null) _tetherLine.enabled = false;
                return;
            }

            if (_whiplashTelegraph > 0f)
            {
                _whiplashTelegraph -= Time.deltaTime;
                EnsureTetherLine();
                _tetherLine.enabled = true;
                _tetherLine.SetPosition(0, transform.position + Vector3.up * 1.2f);
                _tetherLine.SetPosition(1, nm.transform.position + Vector3.up * 1f);

                // The end of the telegraph starts the pull on the next frame.
                if (_whiplashTelegraph <= 0f)
                {
                    _whiplashPullTimer = 0.65f;
                }
                return;
            }

            if (_whiplashPullTimer > 0f)
            {
                _whiplashPullTimer -= Time.deltaTime;
                if (_tetherLine != null)
                {
                    _tetherLine.enabled = true;
                    _tetherLine.SetPosition(0, transform.position + Vector3.up * 1.2f);
                    _tetherLine.SetPosition(1, nm.transform.position + Vector3.up * 1f);
                }

                if (nm.rb != null)
                {
                    Vector3 pullDir = (transform.position - nm.transform.position).normalized;
                    // The player's velocity eases toward 24 units/s aimed at the boss. At 60 fps
                    // the lerp factor is 0.1, so each frame closes 10% of the gap.
                    nm.rb.velocity = Vector3.Lerp(nm.rb.velocity, pullDir * 24f, Time.deltaTime * 6f);
                }

                if (_whiplashPullTimer <= 0f && _tetherLine != null)
                {
                    _tetherLine.enabled = false;
                }
                return;
            }

            _whiplashCooldown -= Time.deltaTime;
            // An attack starts only when the player is between 8 and 40 units away; otherwise it
            // retries in 2 s.
            if (_whiplashCooldown <= 0f)
            {
                float dist = Vector3.Distance(transform.position, nm.transform.position);
                if (dist > 8f && dist < 40f)
                {
                    _whiplashCooldown = 10.5f;
                    _whiplashTelegraph = 0.8f;
                }
                else
                {
                    _whiplashCooldown = 2f;
                }
            }
        }

        /// <summary>
        /// While the boss moves faster than 16 units/s, it tries every 0.22 s to lay a burning
        /// floor patch. The timer resets before the ray is cast, so a miss in the air also waits
        /// 0.22 s. Below that speed the timer keeps falling, so the next fast frame places a patch
        /// at once.
        /// </summary>
        private void UpdateFireTrail()
        {
            if (v2 == null) return;
            _fireTrailTimer -= Time.deltaTime;

            Rigidbody rb = GetComponent<Rigidbody>();
            if (_fireTrailTimer <= 0f && rb != null)
            {
                if (rb.velocity.magnitude > 16f)
                {
                    _fireTrailTimer = 0.22f;
                    // Casts down from half a unit above the boss, up to 3 units, against
                    // environment geometry only.
                    if (Physics.Raycast(transform.position + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 3f, LayerMaskDefaults.Get(LMD.Environment)))
                    {
                        GameObject patch = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                        // The patch has no collider; V2FirePatchHazard does the damage with a
                        // distance check. The patch disappears after 2.2 s.
                        Object.Destroy(patch.GetComponent<Collider>());
                        patch.transform.position = hit.point + Vector3.up * 0.05f;
                        patch.transform.localScale = new Vector3(2.2f, 0.05f, 2.2f);
                        Renderer r = patch.GetComponent<Renderer>();
                        if (r != null)
                        {
                            Material mat = new Material(Shader.Find("Unlit/Color") ?? Shader.Find("Sprites/Default"));
                            mat.color = new Color(1f, 0.38f, 0.05f, 0.75f);
                            r.material = mat;
                            Object.Destroy(mat, 2.2f);
                        }
                        patch.AddComponent<V2FirePatchHazard>();
                        Object.Destroy(patch, 2.2f);
                    }
                }
            }
        }

        /// <summary>
        /// If the cooldown runs out while no live player exists, it stays expired and the coins are
        /// thrown as soon as a player is present.
        /// </summary>
        private void UpdateMineCoins()
        {
            _mineCoinCooldown -= Time.deltaTime;
            if (_mineCoinCooldown > 0f) return;

            NewMovement nm = NewMovement.Instance;
            if (nm == null || nm.dead) return;

            _mineCoinCooldown = 9f;
            for (int i = 0; i < 2; i++)
            {
                GameObject coin = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                coin.name = "V2MineCoin";
                // Two coins spawn 2 units above the boss, 1.2 units to its left and right.
                coin.transform.position = transform.position + Vector3.up * 2f +
                    transform.right * (i == 0 ? -1.2f : 1.2f);
                coin.transform.localScale = new Vector3(0.75f, 0.1f, 0.75f);

                Collider col = coin.GetComponent<Collider>();
                // The collider is kept, as a trigger, because the punch postfix finds coins with
                // an overlap query.
                if (col != null) col.isTrigger = true;

                Rigidbody rb = coin.AddComponent<Rigidbody>();
                Vector3 launchDir = (nm.transform.position - coin.transform.position).normalized;
                // Launched at 14 units/s toward the player plus 9 upward.
                rb.velocity = launchDir * 14f + Vector3.up * 9f;

                Renderer r = coin.GetComponent<Renderer>();
                if (r != null)
                {
                    Material mat = new Material(Shader.Find("Unlit/Color") ?? Shader.Find("Sprites/Default"));
                    mat.color = new Color(1f, 0.15f, 0.15f, 1f);
                    r.material = mat;
                }

                V2MineCoin cc = coin.AddComponent<V2MineCoin>();
                cc.ownerEid = eid;
            }
        }
    }

    /// <summary>
    /// Burns a player within 1.8 units of the patch centre for 10 damage. The timer resets only on
    /// a hit, so the first contact hurts at once and later ticks come at most every 0.45 s.
    /// </summary>
    public class V2FirePatchHazard : MonoBehaviour
    {
        private float _tickTimer;

        private void Update()
        {
            _tickTimer -= Time.deltaTime;
            if (_tickTimer <= 0f)
            {
                NewMovement nm = NewMovement.Instance;
                if (nm != null && !nm.dead && Vector3.Distance(nm.transform.position, transform.position) <= 1.8f)
                {
                    _tickTimer = 0.45f;
                    nm.GetHurt(10, true, 1f, false, false, 0.25f, false);
                }
            }
        }
    }

    /// <summary>
    /// Attaches the controller once per V2. The guard stops a second copy being added. No config
    /// check is made here because the controller idles itself.
    /// </summary>
    [HarmonyPatch(typeof(V2), "Start")]
    public static class V2StartReworkPatch
    {
        [HarmonyPostfix]
        public static void Postfix(V2 __instance)
        {
            if (__instance == null) return;
            if (__instance.GetComponent<V2BossController>() == null)
            {
                __instance.gameObject.AddComponent<V2BossController>();
            }
        }
    }

    /// <summary>
    /// First encounter only, with the player within 15 units: six pellets made from the shared
    /// projectile prefab are aimed at a point 0.9 above the player's origin. They are set to 12
    /// damage, speed 48, hostile and parryable. A pellet without a Projectile component spawns
    /// unchanged.
    /// </summary>
    [HarmonyPatch(typeof(V2), "Slide")]
    public static class V2ShotgunSlidePatch
    {
        [HarmonyPostfix]
        public static void Postfix(V2 __instance)
        {
            if (__instance == null || __instance.secondEncounter) return;
            if (PluginConfig.V2ReworkEnabled != null && !PluginConfig.V2ReworkEnabled.value) return;

            NewMovement nm = NewMovement.Instance;
            if (nm == null || nm.dead) return;

            float dist = Vector3.Distance(__instance.transform.position, nm.transform.position);
            if (dist > 15f) return;

            GameObject prefab = BossReworkHelper.GetProjectilePrefab();
            if (prefab == null) return;

            Vector3 spawnPos = __instance.transform.position + Vector3.up * 1.1f;
            Vector3 baseDir = ((nm.transform.position + Vector3.up * 0.9f) - spawnPos).normalized;

            for (int i = 0; i < 6; i++)
            {
                // Each pellet gets a random offset of up to length 0.08 added to the unit aim
                // vector before normalizing, which spreads it by roughly a few degrees.
                Vector3 pelletDir = (baseDir + UnityEngine.Random.insideUnitSphere * 0.08f).normalized;
                Vector3 spawn = spawnPos + pelletDir * 0.6f;
                GameObject pellet = UnityEngine.Object.Instantiate(prefab, spawn, Quaternion.LookRotation(pelletDir));
                if (pellet.TryGetComponent(out Projectile proj))
                {
                    proj.safeEnemyType = EnemyType.V2;
                    proj.friendly = false;
                    proj.playerBullet = false;
                    proj.damage = 12f;
                    proj.speed = 48f;
                    proj.unparryable = false;
                }
            }
        }
    }

    /// <summary>
    /// The order of steps matters: the tether snap is tried first, then the armour multiplier is
    /// applied, and then the scaled value is recorded. As a result, hits from the resisted weapon
    /// count only half toward the next window.
    /// </summary>
    [HarmonyPatch(typeof(EnemyIdentifier), "DeliverDamage")]
    public static class V2AdaptiveArmorAndTetherPatch
    {
        [HarmonyPrefix]
        public static void Prefix(EnemyIdentifier __instance, ref float multiplier, GameObject sourceWeapon)
        {
            if (__instance == null || __instance.dead) return;
            if (__instance.enemyType != EnemyType.V2 && __instance.enemyType != EnemyType.V2Second) return;
            if (PluginConfig.V2ReworkEnabled != null && !PluginConfig.V2ReworkEnabled.value) return;

            V2BossController controller = __instance.GetComponent<V2BossController>();
            if (controller == null) return;

            // Any hitter not listed stays in the "other" bucket, which can still be chosen as
            // resisted.
            string weaponName = "other";
            if (__instance.hitter == "railcannon") weaponName = "railcannon";
            else if (__instance.hitter == "heavypunch") weaponName = "heavypunch";
            else if (__instance.hitter == "shotgun" || __instance.hitter == "shotgunzone") weaponName = "shotgun";
            else if (__instance.hitter == "revolver" || __instance.hitter == "coin") weaponName = "revolver";
            else if (__instance.hitter == "nail" || __instance.hitter == "sawblade") weaponName = "nailgun";
            else if (__instance.hitter == "explosion" || __instance.hitter == "rocket") weaponName = "rocket";

            controller.TrySnapWhiplashOnBigHit(weaponName);

            float mult = controller.GetDamageMultiplier(weaponName);
            multiplier *= mult;

            // Records an estimate of 10 × the final multiplier, not the actual damage. Example: a
            // hit with multiplier 1 from the resisted weapon records 5.
            float dmg = 10f * multiplier;
            controller.RecordIncomingDamage(weaponName, dmg);
        }
    }

    /// <summary>
    /// Standard fist only. It searches a 3-unit sphere centred 2.2 units ahead of the camera, and
    /// stops at the first coin, so each punch returns at most one coin.
    /// </summary>
    [HarmonyPatch(typeof(Punch), "PunchStart")]
    public static class V2MineCoinPunchPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Punch __instance)
        {
            if (__instance == null || __instance.type != FistType.Standard) return;
            if (PluginConfig.V2ReworkEnabled != null && !PluginConfig.V2ReworkEnabled.value) return;

            CameraController cc = CameraController.Instance;
            if (cc == null || cc.cam == null) return;

            Collider[] hits = Physics.OverlapSphere(cc.cam.transform.position + cc.cam.transform.forward * 2.2f, 3f);
            for (int i = 0; i < hits.Length; i++)
            {
                Collider col = hits[i];
                if (col == null) continue;
                V2MineCoin coin = col.GetComponent<V2MineCoin>();
                if (coin != null)
                {
                    coin.OnPunchedByPlayer();
                    return;
                }
            }
        }
    }
}
