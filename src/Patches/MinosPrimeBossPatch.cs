/*
 * Adds extra Minos Prime, Sisyphus Prime and Gabriel behaviour through Harmony patches and small
 * hazard objects. Each hazard is a primitive with an unlit material and a MonoBehaviour whose
 * Update counts down its own lifetime, checks distance to the NewMovement singleton, hurts or
 * launches the player, then destroys itself. Shared state lives in BossReworkRuntime: DamageStart
 * stamps lastMinosAttackTime, and a player hurt soon after near Minos Prime sets minosRootTimer.
 * While that timer is positive, the NewMovement patches hold horizontal velocity at zero and skip
 * jump, dodge and slide. DeliverDamage is prefixed to scale the damage multiplier for coin hits,
 * debuffs and parries.
 */
using HarmonyLib;
using UnityEngine;

namespace UltraSlop.Patches
{
    /// <summary>
    /// Ground streak that slides along the floor in one horizontal direction and can hit the player
    /// once.
    /// </summary>
    public class GabrielArenaFissure : MonoBehaviour
    {
        private Vector3 _dir;
        /// <summary>
        /// Seconds left; at 28 units per second the streak travels about 44.8 units before it
        /// destroys itself.
        /// </summary>
        private float _life = 1.6f;
        /// <summary>
        /// Set on the first hit, so a player standing in the path takes damage only once per
        /// fissure.
        /// </summary>
        private bool _hitPlayer;

        public static void Spawn(Vector3 start, Vector3 target)
        {
            // Y is dropped so the streak stays level; if start and target share x and z the vector
            // normalizes to zero, and forward is used so LookRotation gets a usable direction.
            Vector3 dir = new Vector3(target.x - start.x, 0f, target.z - start.z).normalized;
            if (dir == Vector3.zero) dir = Vector3.forward;
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The collider is removed so the streak blocks nothing; hits are found by distance in
            // Update instead.
            Object.Destroy(go.GetComponent<Collider>());
            go.name = "GabrielArenaFissure";
            // Uses the start's x and z but the target's height plus 0.1, so it sits just above the
            // target's floor.
            go.transform.position = new Vector3(start.x, target.y + 0.1f, start.z);
            go.transform.rotation = Quaternion.LookRotation(dir);
            go.transform.localScale = new Vector3(2.4f, 0.25f, 3f);
            Renderer r = go.GetComponent<Renderer>();
            if (r != null)
            {
                // Falls back to the sprite shader if the unlit one is not found; every hazard in
                // these files uses the same fallback.
                Material mat = new Material(Shader.Find("Unlit/Color") ?? Shader.Find("Sprites/Default"));
                mat.color = new Color(1f, 0.45f, 0.1f, 0.9f);
                r.material = mat;
            }
            go.AddComponent<GabrielArenaFissure>()._dir = dir;
        }

        private void Update()
        {
            _life -= Time.deltaTime;
            transform.position += _dir * 28f * Time.deltaTime;
            if (!_hitPlayer)
            {
                NewMovement nm = MonoSingleton<NewMovement>.Instance;
                if (nm != null && !nm.dead && Vector3.Distance(nm.transform.position, transform.position) <= 2.4f)
                {
                    _hitPlayer = true;
                    nm.GetHurt(12, true, 1f, false, false, 0.35f, false);
                    // Only the vertical velocity is replaced, launching the player upward at 16
                    // while keeping their horizontal motion.
                    if (nm.rb != null) nm.rb.velocity = new Vector3(nm.rb.velocity.x, 16f, nm.rb.velocity.z);
                }
            }
            if (_life <= 0f) Destroy(gameObject);
        }

        private void OnDestroy()
        {
            Renderer r = GetComponent<Renderer>();
            if (r != null && r.sharedMaterial != null) Destroy(r.sharedMaterial);
        }
    }

    [HarmonyPatch(typeof(MinosPrime), "DropAttackActivate")]
    public static class MinosPrimeGravitationalCrushPatch
    {
        [HarmonyPostfix]
        public static void Postfix(MinosPrime __instance)
        {
            if (__instance == null) return;
            // A missing config entry leaves the feature on; only an explicit false disables it,
            // and the other Prime patches here follow the same rule.
            if (PluginConfig.PrimeReworkExtra != null && !PluginConfig.PrimeReworkExtra.value) return;
            NewMovement nm = MonoSingleton<NewMovement>.Instance;
            if (nm != null && !nm.dead && nm.rb != null)
            {
                float dist = Vector3.Distance(nm.transform.position, __instance.transform.position);
                // Players closer than 2 units or farther than 22 are left alone; e.g. at 10 units
                // the player gains 10 units per second toward the boss on top of their current
                // velocity.
                if (dist < 22f && dist > 2f)
                {
                    Vector3 pull = (__instance.transform.position - nm.transform.position).normalized;
                    nm.rb.velocity += pull * 10f;
                }
            }
        }
    }

    [HarmonyPatch(typeof(MinosPrime), "SnakeSwingStart")]
    public static class MinosPrimeHomingSnakePatch
    {
        [HarmonyPostfix]
        public static void Postfix(MinosPrime __instance)
        {
            if (__instance == null) return;
            if (PluginConfig.PrimeReworkExtra != null && !PluginConfig.PrimeReworkExtra.value) return;
            // Scans every Projectile in the scene, so earlier Minos Prime shots still in flight
            // are affected too.
            foreach (Projectile projectile in Object.FindObjectsOfType<Projectile>())
            {
                // Only shots turning slower than 0.8 are raised to 0.85; shots already at 0.8 or
                // more keep their value, so repeated calls never lower a turn rate.
                if (projectile != null
                    && projectile.safeEnemyType == EnemyType.MinosPrime
                    && projectile.turningSpeedMultiplier < 0.8f)
                {
                    projectile.turningSpeedMultiplier = 0.85f;
                }
            }
        }
    }

    /// <summary>
    /// Sphere hazard that draws nails in and pulses damage around itself; if popped by explosives,
    /// it hurts the enemy that made it.
    /// </summary>
    public class SisyphusMiniSun : MonoBehaviour
    {
        /// <summary>
        /// Enemy that takes 45 damage when the sun is detonated; when null, detonation only removes
        /// the sun.
        /// </summary>
        public EnemyIdentifier ownerEid;
        private float _life = 4f;
        private bool _detonated;
        /// <summary>
        /// First pulse comes 0.5 s after spawn, then one every 0.7 s, so a 4 s sun pulses at about
        /// 0.5, 1.2, 1.9, 2.6 and 3.3 s.
        /// </summary>
        private float _pulseTimer = 0.5f;

        public static void Spawn(Vector3 pos, EnemyIdentifier owner)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            go.name = "SisyphusMiniSun";
            go.transform.position = pos + Vector3.up * 1.5f;
            go.transform.localScale = Vector3.one * 2.2f;
            Collider c = go.GetComponent<Collider>();
            // The collider becomes a trigger, so things pass through it while OnTriggerEnter still
            // reports them.
            if (c != null) c.isTrigger = true;
            Renderer r = go.GetComponent<Renderer>();
            if (r != null)
            {
                Material mat = new Material(Shader.Find("Unlit/Color") ?? Shader.Find("Sprites/Default"));
                mat.color = new Color(1f, 0.72f, 0.1f, 0.95f);
                r.material = mat;
            }
            go.AddComponent<SisyphusMiniSun>().ownerEid = owner;
        }

        private void Update()
        {
            // Once detonated, the object does nothing more until its Destroy takes effect.
            if (_detonated) return;
            _life -= Time.deltaTime;
            _pulseTimer -= Time.deltaTime;
            transform.Rotate(Vector3.up, 120f * Time.deltaTime);
            // Pull nearby nails toward the sun
            foreach (Nail n in Object.FindObjectsOfType<Nail>())
            {
                if (n == null) continue;
                Rigidbody rb = n.GetComponent<Rigidbody>();
                if (rb != null && Vector3.Distance(n.transform.position, transform.position) < 12f)
                {
                    // Acceleration mode ignores the nail's mass, so every nail within 12 units is
                    // pulled at the same rate.
                    rb.AddForce((transform.position - n.transform.position).normalized * 25f, ForceMode.Acceleration);
                }
            }
            // Small AOE pulse hurt
            if (_pulseTimer <= 0f)
            {
                _pulseTimer = 0.7f;
                NewMovement nm = MonoSingleton<NewMovement>.Instance;
                if (nm != null && !nm.dead && Vector3.Distance(nm.transform.position, transform.position) <= 8f)
                {
                    nm.GetHurt(8, true, 1f, false, false, 0.25f, false);
                }
            }
            if (_life <= 0f)
            {
                // Expiry removes the sun without damaging its owner; only detonation does that.
                Destroy(gameObject);
            }
        }

        private void OnTriggerEnter(Collider other)
        {
            // The flag stops a second contact in the same frame from dealing the 45 damage again
            // before Destroy takes effect.
            if (_detonated || other == null) return;
            // Only a grenade, railcannon or explosion component on the touching collider's own
            // object counts; its parents are not checked.
            if (other.GetComponent<Grenade>() != null || other.GetComponent<Railcannon>() != null || other.GetComponent<Explosion>() != null)
            {
                _detonated = true;
                if (ownerEid != null && !ownerEid.dead)
                {
                    ownerEid.SimpleDamage(45f);
                }
                Destroy(gameObject);
            }
        }

        private void OnDestroy()
        {
            Renderer r = GetComponent<Renderer>();
            if (r != null && r.sharedMaterial != null) Destroy(r.sharedMaterial);
        }
    }

    [HarmonyPatch(typeof(SisyphusPrime), "ExplodeAttack")]
    public static class SisyphusMiniSunPatch
    {
        [HarmonyPostfix]
        public static void Postfix(SisyphusPrime __instance)
        {
            if (__instance == null) return;
            if (PluginConfig.PrimeReworkExtra != null && !PluginConfig.PrimeReworkExtra.value) return;
            NewMovement nm = MonoSingleton<NewMovement>.Instance;
            // One sun per explode attack, placed on the player, or on the boss if no player
            // exists; the boss's own EnemyIdentifier becomes the owner, so popping the sun damages
            // that boss.
            SisyphusMiniSun.Spawn(nm != null ? nm.transform.position : __instance.transform.position, __instance.GetComponent<EnemyIdentifier>());
        }
    }

    /// <summary>
    /// Growing sphere that bursts once after 0.6 s and hurts the player if they are within 4.2
    /// units.
    /// </summary>
    public class SisyphusAfterimageBomb : MonoBehaviour
    {
        private float _timer = 0.6f;

        public static void Spawn(Vector3 pos)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Object.Destroy(go.GetComponent<Collider>());
            go.name = "SisyphusAfterimageBomb";
            go.transform.position = pos + Vector3.up * 1.2f;
            go.transform.localScale = Vector3.one * 1.6f;
            Renderer r = go.GetComponent<Renderer>();
            if (r != null)
            {
                Material mat = new Material(Shader.Find("Unlit/Color") ?? Shader.Find("Sprites/Default"));
                mat.color = new Color(1f, 0.78f, 0.15f, 0.7f);
                r.material = mat;
            }
            go.AddComponent<SisyphusAfterimageBomb>();
        }

        private void Update()
        {
            _timer -= Time.deltaTime;
            // Scale grows linearly from 1.6 at spawn to 2.68 at the burst (1.6 + 0.6 × 1.8); a
            // long final frame can push it slightly past that.
            transform.localScale = Vector3.one * (1.6f + (0.6f - _timer) * 1.8f);
            if (_timer <= 0f)
            {
                NewMovement nm = MonoSingleton<NewMovement>.Instance;
                // Distance is measured to the sphere's center, which sits 1.2 units above the
                // spawn point.
                if (nm != null && !nm.dead && Vector3.Distance(nm.transform.position, transform.position) <= 4.2f)
                {
                    nm.GetHurt(15, true, 1f, false, false, 0.35f, false);
                }
                Destroy(gameObject);
            }
        }

        private void OnDestroy()
        {
            Renderer r = GetComponent<Renderer>();
            if (r != null && r.sharedMaterial != null) Destroy(r.sharedMaterial);
        }
    }

    [HarmonyPatch(typeof(MinosPrime), "DamageStart")]
    public static class MinosPrimeDamageStartTrackPatch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            // Stamps the time of each Minos Prime damage window so the GetHurt patch can tie
            // player hits to it.
            BossReworkRuntime.lastMinosAttackTime = Time.time;
        }
    }

    [HarmonyPatch(typeof(NewMovement), "GetHurt")]
    public static class MinosPrimeComboRootOnHurtPatch
    {
        [HarmonyPostfix]
        public static void Postfix(NewMovement __instance, int damage)
        {
            // Runs after GetHurt, so the dead check also catches a hit that just killed the
            // player; zero or negative damage never roots.
            if (__instance == null || __instance.dead || damage <= 0) return;
            if (PluginConfig.PrimeReworkExtra != null && !PluginConfig.PrimeReworkExtra.value) return;
            // Any damage within 0.75 s of DamageStart counts, whatever its source, if a Minos
            // Prime is within 14 units; e.g. a hit 0.5 s after the stamp at 10 units away sets a
            // 1.5 s root.
            if (Time.time - BossReworkRuntime.lastMinosAttackTime <= 0.75f)
            {
                // FindObjectOfType returns a single instance, so with several Minos Primes only
                // the one it returns is measured.
                MinosPrime mp = Object.FindObjectOfType<MinosPrime>();
                if (mp != null && Vector3.Distance(__instance.transform.position, mp.transform.position) <= 14f)
                {
                    BossReworkRuntime.minosRootTimer = 1.5f;
                }
            }
        }
    }

    [HarmonyPatch(typeof(NewMovement))]
    public static class MinosPrimeRootLockPatch
    {
        [HarmonyPostfix]
        [HarmonyPatch("FixedUpdate")]
        public static void FixedUpdatePostfix(NewMovement __instance)
        {
            if (__instance == null || __instance.dead) return;
            if (BossReworkRuntime.minosRootTimer > 0f && __instance.rb != null)
            {
                // Horizontal speed is cleared after every physics step while the root lasts;
                // vertical speed is kept, so the player still falls.
                __instance.rb.velocity = new Vector3(0f, __instance.rb.velocity.y, 0f);
            }
        }

        /// <summary>
        /// Harmony skips the original method when a prefix returns false, so jump, dodge and slide
        /// do nothing while minosRootTimer is positive.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch("Jump")]
        public static bool JumpPrefix() => BossReworkRuntime.minosRootTimer <= 0f;

        [HarmonyPrefix]
        [HarmonyPatch("Dodge")]
        public static bool DodgePrefix() => BossReworkRuntime.minosRootTimer <= 0f;

        [HarmonyPrefix]
        [HarmonyPatch("StartSlide")]
        public static bool StartSlidePrefix() => BossReworkRuntime.minosRootTimer <= 0f;
    }

    [HarmonyPatch(typeof(EnemyIdentifier), "DeliverDamage")]
    public static class BossParryAndDebuffPatch
    {
        /// <summary>
        /// Runs before the damage is dealt and edits the ref multiplier, so every step scales the
        /// current hit, and the steps multiply in order; e.g. a ridden-coin hit on a boss with an
        /// active 1.25 debuff gives 1/3 × 1.25 ≈ 0.42.
        /// </summary>
        [HarmonyPrefix]
        public static void Prefix(EnemyIdentifier __instance, ref float multiplier, GameObject sourceWeapon)
        {
            if (__instance == null || __instance.dead) return;

            // Division 3: Damage nerf (33%) when boss is hit by a ridden coin or its explosion
            if ((__instance.enemyType == EnemyType.Gabriel
                || __instance.enemyType == EnemyType.GabrielSecond
                || __instance.enemyType == EnemyType.V2
                || __instance.enemyType == EnemyType.V2Second
                || __instance.enemyType == EnemyType.MinosPrime
                || __instance.enemyType == EnemyType.SisyphusPrime)
                && sourceWeapon != null)
            {
                // GetComponentInParent also checks the weapon object itself; the marker triggers
                // the nerf only while its directNerfApplied flag is false.
                RiddenCoinParryExplosionMarker rideMarker = sourceWeapon.GetComponentInParent<RiddenCoinParryExplosionMarker>();
                if ((rideMarker != null && !rideMarker.directNerfApplied)
                    || sourceWeapon.GetComponentInParent<RiddenCoinExplosion>() != null)
                {
                    multiplier *= 1f / 3f;
                }
            }

            // Division 2: Existing debuff (vulnerability or immunity) applies on any hit
            BossVulnerabilityDebuff debuff = __instance.GetComponent<BossVulnerabilityDebuff>();
            // Any debuff with time left multiplies the hit, whether its multiplier is above or
            // below 1.
            if (debuff != null && debuff.timer > 0f)
            {
                multiplier *= debuff.multiplier;
            }

            // Division 1: Check if being hit by a parried punch
            if (__instance.hitter == "parry" || __instance.hitter == "punch")
            {
                // This branch checks no config entry, so it runs even when the Gabriel option is
                // off.
                if (__instance.enemyType == EnemyType.Gabriel)
                {
                    // Cancel Divine Silence timer and grant 100% boost charge
                    BossReworkRuntime.divineSilenceTimer = 0f;
                    NewMovement nm = MonoSingleton<NewMovement>.Instance;
                    if (nm != null)
                    {
                        nm.boostCharge = 300f;
                    }
                }
                else if (__instance.enemyType == EnemyType.GabrielSecond)
                {
                    // Knock the boss back on hit
                    if (PluginConfig.GabrielReworkExtra == null || PluginConfig.GabrielReworkExtra.value)
                    {
                        Rigidbody rb = __instance.GetComponent<Rigidbody>();
                        NewMovement nm = MonoSingleton<NewMovement>.Instance;
                        if (rb != null && nm != null)
                        {
                            Vector3 awayDir = (__instance.transform.position - nm.transform.position).normalized;
                            // Impulse mode applies the 25-unit push at once, scaled by the boss's
                            // mass, pointing straight away from the player.
                            rb.AddForce(awayDir * 25f, ForceMode.Impulse);
                        }
                        multiplier *= 1.25f;
                    }
                }
                else if (__instance.enemyType == EnemyType.MinosPrime)
                {
                    if (PluginConfig.PrimeReworkExtra == null || PluginConfig.PrimeReworkExtra.value)
                    {
                        BossReworkRuntime.TriggerSlowMo(1.1f, 0.45f);
                        // Reuses an existing debuff component or adds one; a debuff first applied
                        // here comes after this hit's multiplier was read, so it boosts later
                        // hits, not the parry itself.
                        BossVulnerabilityDebuff bvd = __instance.GetComponent<BossVulnerabilityDebuff>() ?? __instance.gameObject.AddComponent<BossVulnerabilityDebuff>();
                        bvd.Apply(1.25f, 5.0f); // 25% vulnerability for 5 seconds
                    }
                }
            }
            else
            {
                if (__instance.enemyType == EnemyType.Gabriel)
                {
                    // Only the first Gabriel type reacts to explosion and hook hits; as with the
                    // Minos parry, a newly applied debuff affects later hits rather than this one.
                    if (__instance.hitter == "explosion" || __instance.hitter == "hook")
                    {
                        if (PluginConfig.GabrielReworkExtra == null || PluginConfig.GabrielReworkExtra.value)
                        {
                            BossVulnerabilityDebuff bvd = __instance.GetComponent<BossVulnerabilityDebuff>() ?? __instance.gameObject.AddComponent<BossVulnerabilityDebuff>();
                            bvd.Apply(1.35f, 2.5f); // 35% vulnerability for 2.5 seconds
                        }
                    }
                }
            }
        }
    }
}
