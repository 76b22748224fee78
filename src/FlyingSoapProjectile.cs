/*
 * Runs one thrown soap projectile that moves itself each frame without a Rigidbody, bounces off
 * environment and enemies, and can be parried, pulled, relaunched by a vacuum or caught. The
 * static ActiveSoap tracks at most one live instance, because Spawn destroys any previous one
 * first. Update checks pause, then lifetime, kill-plane distance, a sweep (sphere cast for
 * enemies, then ray for environment) and finally the catch radius. Every ending goes through
 * CatchByPlayer or OnDestroy, and both hand the soap back via CleanerSoapController.ReturnSoap.
 */
using System;
using UnityEngine;

namespace UltraSlop
{
    public class FlyingSoapProjectile : MonoBehaviour
    {
        /// <summary>
        /// Set only by Spawn and cleared by DestroyActive, CatchByPlayer and OnDestroy, so a single
        /// projectile is tracked at a time.
        /// </summary>
        public static FlyingSoapProjectile ActiveSoap { get; private set; }

        /// <summary>
        /// World-space units per second that Update applies to the transform directly; every bounce
        /// resets its magnitude to currentSpeed.
        /// </summary>
        public Vector3 velocity;
        public float currentSpeed = 55f;
        public float baseDamage = 4.5f;
        /// <summary>
        /// Once set, hits deal 2.1 times damage and score more style points; nothing in this class
        /// clears it.
        /// </summary>
        public bool isParried = false;
        public bool isReturning = false;
        /// <summary>
        /// Seconds of unpaused life, reset to 0.05 by a parry or vacuum launch; it drives both the
        /// auto-return timeout and the catch grace period.
        /// </summary>
        public float timeAlive = 0f;
        /// <summary>
        /// Incremented by wall and enemy bounces; any bounce lets the soap be caught before the
        /// grace period ends. LaunchByVacuum sets it back to zero.
        /// </summary>
        public int bounceCount = 0;
        /// <summary>
        /// Fallback lifetime used only when PluginConfig.SoapAutoReturnTime is null.
        /// </summary>
        private const float AutoReturnDuration = 30f;
        /// <summary>
        /// Shared by the trigger collider and the enemy sphere cast, so swept hits and overlap hits
        /// use the same size.
        /// </summary>
        public const float SoapHitboxRadius = 1f;
        
        /// <summary>
        /// Measured from the hand point one unit above the player's position.
        /// </summary>
        private const float CatchRadius = 3.6f;
        /// <summary>
        /// Keeps a freshly thrown soap, which starts near the player, from being caught at once; it
        /// also sets the trail length.
        /// </summary>
        private const float GracePeriod = 0.35f;

        private TrailRenderer trail;
        private Light soapLight;
        private AudioSource audioSource;
        private AudioClip bounceClip;
        private AudioClip catchClip;
        private AudioClip hitEnemyClip;
        private AudioClip parryClip;
        private Transform visualPivot;
        private Material trailMaterial;
        private Material particleMaterial;

        /// <summary>
        /// Non-positive speed or damage falls back to the defaults: for example, Spawn(p, d, 0, -1)
        /// flies at 55 with 4.5 damage. Direction is normalized, so its length is irrelevant, but a
        /// zero direction gives zero velocity and the soap will not move.
        /// </summary>
        public static void Spawn(Vector3 position, Vector3 direction, float speed, float damage)
        {
            DestroyActive();
            GameObject soapObj = new GameObject("FlyingSoap_Projectile");
            soapObj.transform.position = position;
            soapObj.transform.rotation = Quaternion.LookRotation(direction);
            soapObj.layer = 14;

            SphereCollider col = soapObj.AddComponent<SphereCollider>();
            // A trigger passes through geometry, so bounces come from the raycasts in Update, and
            // OnTriggerEnter only reports overlaps.
            col.isTrigger = true;
            col.radius = SoapHitboxRadius;

            // AddComponent runs Awake immediately, so audio and visuals already exist before
            // speed, damage and velocity are assigned below.
            FlyingSoapProjectile soap = soapObj.AddComponent<FlyingSoapProjectile>();
            soap.currentSpeed = speed > 0f ? speed : 55f;
            soap.baseDamage = damage > 0f ? damage : 4.5f;
            soap.velocity = direction.normalized * soap.currentSpeed;
            ActiveSoap = soap;
        }

        public static void DestroyActive()
        {
            // Destroy is deferred, so ActiveSoap is cleared now so that a Spawn straight
            // afterwards can register the new instance. The old instance's OnDestroy will then see
            // that ActiveSoap is not itself and leave it alone.
            if (ActiveSoap != null && ActiveSoap.gameObject != null)
            {
                Destroy(ActiveSoap.gameObject);
                ActiveSoap = null;
            }
        }

        private void Awake()
        {
            // A spatial blend of 0.5 mixes 2D and 3D sound, so hits stay audible at a distance yet
            // still have a position.
            audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.playOnAwake = false;
            audioSource.spatialBlend = 0.5f;
            audioSource.minDistance = 3f;
            audioSource.maxDistance = 35f;

            // Two clips share the "splat" name but are requested with different parameters for
            // bounces and enemy hits.
            bounceClip = CleaningAudioHelper.GetOrCreateClip("splat", 0.12f, 550f, false);
            catchClip = CleaningAudioHelper.GetOrCreateClip("pop", 0.2f, 750f, false);
            hitEnemyClip = CleaningAudioHelper.GetOrCreateClip("splat", 0.15f, 420f, false);
            parryClip = CleaningAudioHelper.GetOrCreateClip("click", 0.15f, 1200f, false);

            BuildSoapVisual();
        }

        /// <summary>
        /// Builds root, then Pivot, then SoapMesh. Only the pivot is spun in Update, so the root's
        /// rotation, the collider, the trail and the light stay unaffected by the tumbling.
        /// </summary>
        private void BuildSoapVisual()
        {
            GameObject pivot = new GameObject("Pivot");
            pivot.transform.SetParent(transform, false);
            visualPivot = pivot.transform;

            GameObject soapMesh = new GameObject("SoapMesh");
            soapMesh.transform.SetParent(pivot.transform, false);
            soapMesh.transform.localPosition = Vector3.zero;
            soapMesh.transform.localRotation = Quaternion.identity;
            soapMesh.transform.localScale = new Vector3(2.5f, 2.5f, 2.5f);
            
            MeshFilter mf = soapMesh.AddComponent<MeshFilter>();
            mf.sharedMesh = CleaningModelHelper.GetSoapMesh();
            MeshRenderer mr = soapMesh.AddComponent<MeshRenderer>();
            mr.sharedMaterial = CleaningModelHelper.GetSoapMaterial(null);

            // Cyan swirling trail
            trail = gameObject.AddComponent<TrailRenderer>();
            trail.time = GracePeriod;
            trail.startWidth = 0.28f;
            trail.endWidth = 0.02f;
            // Created per instance and destroyed in OnDestroy. The Standard shader is the fallback
            // when the particle shader cannot be found.
            trailMaterial = new Material(Shader.Find("Particles/Standard Unlit") ?? Shader.Find("Standard"));
            trail.material = trailMaterial;
            trail.startColor = new Color(0.4f, 0.92f, 1f, 0.75f);
            trail.endColor = new Color(0.8f, 0.98f, 1f, 0f);

            soapLight = gameObject.AddComponent<Light>();
            soapLight.type = LightType.Point;
            soapLight.range = 5f;
            soapLight.intensity = 1.2f;
            soapLight.color = new Color(0.3f, 0.9f, 1f);

            ParticleSystem trailParticles = gameObject.AddComponent<ParticleSystem>();
            var main = trailParticles.main;
            main.startLifetime = 0.45f;
            main.startSpeed = 1.2f;
            main.startSize = 0.08f;
            main.startColor = new Color(0.7f, 0.95f, 1f, 0.75f);
            // World space leaves emitted particles behind as the soap moves, so they form a wake.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 120;

            var emission = trailParticles.emission;
            emission.rateOverTime = 30f;

            var shape = trailParticles.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.2f;

            // Adding a ParticleSystem also adds its ParticleSystemRenderer, which is fetched here.
            var renderer = GetComponent<ParticleSystemRenderer>();
            if (renderer != null)
            {
                particleMaterial = new Material(Shader.Find("Particles/Standard Unlit") ?? Shader.Find("Standard"));
                renderer.material = particleMaterial;
            }
        }

        private void Update()
        {
            if (MonoSingleton<OptionsManager>.Instance != null)
            {
                if (MonoSingleton<OptionsManager>.Instance.paused || MonoSingleton<OptionsManager>.Instance.frozen)
                {
                    return;
                }
            }

            // Advances only while the game is neither paused nor frozen, so the timeout does not
            // run during menus.
            timeAlive += Time.deltaTime;

            if (visualPivot != null)
            {
                // Degrees per second around each local axis of the pivot.
                visualPivot.Rotate(new Vector3(160f, 220f, 90f) * Time.deltaTime, Space.Self);
            }

            // Enforce auto-return timeout
            float maxLife = PluginConfig.SoapAutoReturnTime != null ? PluginConfig.SoapAutoReturnTime.value : AutoReturnDuration;
            if (timeAlive >= maxLife)
            {
                CatchByPlayer();
                return;
            }

            // Catch point just above the player
            NewMovement player = MonoSingleton<NewMovement>.Instance;
            // Vector3.zero is only a placeholder when there is no player; both checks that use
            // handPos are skipped in that case.
            Vector3 handPos = player != null ? player.transform.position + Vector3.up * 1.0f : Vector3.zero;

            // Kill planes & distance checks
            if (player != null)
            {
                float dist = Vector3.Distance(transform.position, handPos);
                // Example: a player standing at y = 10 gives a hand point at y = 11, so the soap
                // returns once it drops below y = -64 or strays beyond 250 units.
                if (transform.position.y < handPos.y - 75f || dist > 250f)
                {
                    CatchByPlayer();
                    return;
                }
            }

            // Sweep movement via raycasts
            float moveStep = velocity.magnitude * Time.deltaTime;
            Vector3 moveDir = velocity.normalized;

            if (moveStep > 0.001f)
            {
                int enemyMask = LayerMaskDefaults.Get(LMD.Enemies);
                RaycastHit enemyHit;
                // Enemies take priority; the environment is tested only when the sphere cast hits
                // nothing. The environment test is a thin ray along the centre line, not the full
                // radius.
                if (Physics.SphereCast(transform.position, SoapHitboxRadius, moveDir, out enemyHit, moveStep + 0.2f, enemyMask, QueryTriggerInteraction.Ignore))
                {
                    EnemyIdentifier eid = enemyHit.collider.GetComponentInParent<EnemyIdentifier>();
                    // A dead enemy neither blocks nor deflects the soap, and that frame skips the
                    // environment check.
                    if (eid != null && !eid.dead)
                    {
                        // HitEnemy places the soap off the hit point itself, so no normal movement
                        // is applied this frame.
                        HitEnemy(eid, enemyHit);
                    }
                    else
                    {
                        transform.position += velocity * Time.deltaTime;
                    }
                }
                else
                {
                    int envMask = LayerMaskDefaults.Get(LMD.Environment);
                    RaycastHit envHit;
                    if (Physics.Raycast(transform.position, moveDir, out envHit, moveStep + 0.2f, envMask, QueryTriggerInteraction.Ignore))
                    {
                        // The bounce likewise repositions the soap instead of advancing it.
                        BounceOffSurface(envHit);
                    }
                    else
                    {
                        transform.position += velocity * Time.deltaTime;
                    }
                }
            }

            // Catch execution check
            if (player != null)
            {
                // Example: a soap thrown into a nearby wall that bounces back at 0.1 seconds is
                // catchable at once, because bounceCount is above zero.
                if (timeAlive >= GracePeriod || bounceCount > 0)
                {
                    float distToCatch = Vector3.Distance(transform.position, handPos);
                    if (distToCatch <= CatchRadius)
                    {
                        CatchByPlayer();
                    }
                }
            }
        }

        private void BounceOffSurface(RaycastHit hit)
        {
            // The zero fallback covers a zero velocity. Speed is restored to currentSpeed, so
            // bounces never lose energy.
            Vector3 reflected = Vector3.Reflect(velocity.normalized, hit.normal);
            if (reflected == Vector3.zero) reflected = hit.normal;
            velocity = reflected.normalized * currentSpeed;
            // The 0.2 offset lifts the soap off the surface so that the next frame's ray does not
            // hit the same point again.
            transform.position = hit.point + (hit.normal * 0.2f);
            bounceCount++;

            if (audioSource != null && bounceClip != null)
            {
                audioSource.pitch = UnityEngine.Random.Range(0.95f, 1.35f);
                audioSource.PlayOneShot(bounceClip, 0.7f);
            }
        }

        public void HitEnemy(EnemyIdentifier eid, RaycastHit hit)
        {
            // Falls back to the reverse of the travel direction when the cast reports a zero
            // normal.
            Vector3 hitNormal = hit.normal != Vector3.zero ? hit.normal : -velocity.normalized;
            HitEnemy(eid, hit.point, hitNormal, hit.collider.gameObject);
        }

        public void HitEnemy(EnemyIdentifier eid, Vector3 hitPoint, Vector3 hitNormal, GameObject hitTarget)
        {
            // Example: a base of 4.5 becomes 9.45 after a parry.
            float impactDamage = isParried ? baseDamage * 2.1f : baseDamage;
            // Damage is credited to the CleanerSoapController object when one exists, otherwise to
            // this projectile.
            GameObject weaponObject = (CleanerSoapController.Instance != null) ? CleanerSoapController.Instance.gameObject : gameObject;

            // Knockback is the travel direction times 12; the sixth argument is 1.5 only for
            // parried soap.
            eid.DeliverDamage(
                hitTarget ?? eid.gameObject,
                velocity.normalized * 12f,
                hitPoint,
                impactDamage,
                false,
                isParried ? 1.5f : 0f,
                weaponObject,
                false,
                false
            );

            if (MonoSingleton<StyleHUD>.Instance != null)
            {
                string styleMsg = isParried ? "<color=#00ffff>+ SOAP PARRY</color>" : "<color=#00ffff>+ SOAPED</color>";
                // A parried hit scores 120 points and a normal hit 65.
                MonoSingleton<StyleHUD>.Instance.AddPoints(isParried ? 120 : 65, styleMsg, null, null, -1, "", "");
            }

            if (audioSource != null && hitEnemyClip != null)
            {
                audioSource.pitch = UnityEngine.Random.Range(1.1f, 1.4f);
                audioSource.PlayOneShot(hitEnemyClip, 0.85f);
            }

            // Bounce steering off enemy hit normal
            Vector3 steeringNormal = hitNormal != Vector3.zero ? hitNormal : -velocity.normalized;
            Vector3 reflected = Vector3.Reflect(velocity.normalized, steeringNormal);
            if (reflected == Vector3.zero) reflected = -velocity.normalized;
            velocity = reflected.normalized * currentSpeed;
            transform.position = hitPoint + (steeringNormal * 0.35f);
            bounceCount++;
        }

        public void OnParried(Punch punch)
        {
            isParried = true;
            // The speed is at least 85: 55 becomes 85.25, while 40 would become 62 and is then
            // raised to 85.
            currentSpeed = Mathf.Max(currentSpeed * 1.55f, 85f);

            if (MonoSingleton<TimeController>.Instance != null)
            {
                MonoSingleton<TimeController>.Instance.ParryFlash();
                MonoSingleton<TimeController>.Instance.HitStop(0.1f);
            }

            NewMovement player = MonoSingleton<NewMovement>.Instance;
            if (player != null)
            {
                // Part of the parry reward, together with a stamina refill and style points.
                player.GetHealth(100, false, false, true);
            }

            if (MonoSingleton<WeaponCharges>.Instance != null)
            {
                MonoSingleton<WeaponCharges>.Instance.punchStamina = 3.0f;
            }

            // Parry steering: send the soap along the camera's forward direction
            Vector3 parryDir = MonoSingleton<CameraController>.Instance != null
                ? MonoSingleton<CameraController>.Instance.transform.forward
                : Camera.main.transform.forward;

            velocity = parryDir.normalized * currentSpeed;
            // The 0.4 nudge along the new direction moves the soap away from the punch point.
            transform.position += parryDir * 0.4f;

            if (trail != null)
            {
                trail.startColor = new Color(1f, 0.9f, 0.3f, 0.9f);
                trail.endColor = new Color(0.2f, 0.95f, 1f, 0.1f);
                trail.startWidth = 0.4f;
            }

            if (soapLight != null)
            {
                soapLight.color = new Color(1f, 0.95f, 0.4f);
                soapLight.intensity = 2.5f;
            }

            if (audioSource != null && parryClip != null)
            {
                audioSource.pitch = 1.25f;
                audioSource.PlayOneShot(parryClip, 1.0f);
            }

            if (MonoSingleton<StyleHUD>.Instance != null)
            {
                MonoSingleton<StyleHUD>.Instance.AddPoints(150, "<color=#ffff00>+ SUPER SOAP PARRY</color>", null, null, -1, "", "");
            }

            // Restarts the lifetime and the grace period. bounceCount is kept, so a soap that
            // bounced earlier can be caught immediately.
            timeAlive = 0.05f;
            isReturning = false;
        }

        public void PullTowards(Vector3 targetPos, float pullSpeed)
        {
            Vector3 dir = (targetPos - transform.position).normalized;
            // Changes velocity by at most 150 units per second each second toward the target;
            // because currentSpeed is untouched, the next bounce restores the old speed.
            velocity = Vector3.MoveTowards(velocity, dir * pullSpeed, 150f * Time.deltaTime);
        }

        public void LaunchByVacuum(Vector3 blowDir, float blowSpeed)
        {
            // A vacuum blast can speed the soap up but never slow it down.
            currentSpeed = Mathf.Max(blowSpeed, currentSpeed);
            velocity = blowDir.normalized * currentSpeed;
            // Resetting these restores the catch grace period, so a soap blown from near the
            // player is not caught at once.
            bounceCount = 0;
            timeAlive = 0.05f;

            if (audioSource != null && bounceClip != null)
            {
                audioSource.pitch = 1.5f;
                audioSource.PlayOneShot(bounceClip, 0.8f);
            }
        }

        public void CatchByPlayer()
        {
            if (audioSource != null && catchClip != null)
            {
                // Played at a point rather than through audioSource, because the object carrying
                // that source is about to be destroyed.
                AudioSource.PlayClipAtPoint(catchClip, transform.position, 0.8f);
            }

            // Called before Destroy; OnDestroy calls ReturnSoap again only if
            // CleanerSoapController.HasSoap is still false.
            CleanerSoapController.ReturnSoap();

            if (ActiveSoap == this)
            {
                ActiveSoap = null;
            }

            Destroy(gameObject);
        }

        /// <summary>
        /// Catches enemies the forward sweep misses, such as ones that move into the soap from the
        /// side.
        /// </summary>
        private void OnTriggerEnter(Collider other)
        {
            if (other == null) return;

            EnemyIdentifier eid = other.GetComponentInParent<EnemyIdentifier>();
            if (eid != null && !eid.dead)
            {
                Vector3 closest = other.ClosestPoint(transform.position);
                // If the soap's centre is inside the collider, closest equals the position and
                // this normal is zero; HitEnemy then steers using the reverse of velocity.
                Vector3 hitNormal = (transform.position - closest).normalized;
                HitEnemy(eid, closest, hitNormal, other.gameObject);
                return;
            }

            // Matching is by lowercase substrings of the object's name, so any collider whose name
            // contains one of these words returns the soap.
            string targetName = other.gameObject.name.ToLower();
            if (targetName.Contains("kill") || targetName.Contains("death") || 
                targetName.Contains("pit") || targetName.Contains("void") || 
                targetName.Contains("outofbounds") || targetName.Contains("trigger"))
            {
                CatchByPlayer();
            }
        }

        /// <summary>
        /// Runs on every destroy path, including DestroyActive and catches. It frees the
        /// per-instance materials, clears the static reference only if it still points here, and
        /// makes sure the controller gets the soap back.
        /// </summary>
        private void OnDestroy()
        {
            if (trailMaterial != null)
            {
                Destroy(trailMaterial);
            }

            if (particleMaterial != null)
            {
                Destroy(particleMaterial);
            }

            if (ActiveSoap == this)
            {
                ActiveSoap = null;
            }

            if (!CleanerSoapController.HasSoap)
            {
                CleanerSoapController.ReturnSoap();
            }
        }
    }
}
