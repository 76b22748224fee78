/*
 * Moves a lobbed mushroom by hand each frame, without a Rigidbody. It applies gravity and
 * sphere-casts along each step, so a hit on an enemy or on level geometry, or ten seconds of
 * flight, triggers a single detonation. Detonation damages a struck living enemy, plays a splat,
 * drops a spore zone onto the floor below and destroys the projectile. Spawn sets the starting
 * velocity after AddComponent has already run Awake, which builds the audio source, the model and
 * the trail; OnDestroy frees the materials made for it.
 */
using UnityEngine;

namespace UltraSlop
{
    public class MushroomProjectile : MonoBehaviour
    {
        /// <summary>
        /// Only Update reads this, so it can be set after Awake has run.
        /// </summary>
        public Vector3 velocity;
        public float directDamage = 3f;

        private Transform visualPivot;
        private AudioSource audioSource;
        private AudioClip splatClip;
        private TrailRenderer trail;

        private float lifeTime = 0f;
        private const float MaxLife = 10f;
        private bool hasDetonated = false;

        /// <summary>
        /// Example: facing (0,0,1) at speed 26 while the player moves at (0,0,10) gives a velocity
        /// of (0, 4.5, 26 + 7.5) = (0, 4.5, 33.5).
        /// </summary>
        public static void Spawn(Vector3 spawnPos, Vector3 forwardDir, float speed = 26f)
        {
            GameObject go = new GameObject("Mushroom_Projectile");
            go.transform.position = spawnPos;
            go.transform.rotation = Quaternion.LookRotation(forwardDir);
            go.layer = 14; // Projectile layer

            MushroomProjectile proj = go.AddComponent<MushroomProjectile>();

            // Initial velocity = player facing momentum + slight upward lob arc.
            Vector3 horizontal = forwardDir.normalized * speed;
            Vector3 optimalArc = Vector3.up * 4.5f;

            Vector3 playerVelocity = Vector3.zero;
            try
            {
                // If the PlayerTracker call throws, the catch falls back to the movement
                // component's Rigidbody velocity, and to zero when that is also missing.
                playerVelocity = MonoSingleton<PlayerTracker>.Instance?.GetPlayerVelocity(true) ?? Vector3.zero;
            }
            catch
            {
                Vector3? rbVelocity = MonoSingleton<NewMovement>.Instance?.rb?.velocity;
                playerVelocity = rbVelocity ?? Vector3.zero;
            }
            proj.velocity = horizontal + optimalArc + (playerVelocity * 0.75f); 
        }

        void Awake()
        {
            audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.playOnAwake = false;
            audioSource.spatialBlend = 0.8f;

            splatClip = CleaningAudioHelper.GetOrCreateClip("splat", 0.18f, 750f, false);

            BuildVisual();
        }

        void OnDestroy()
        {
            // The trail material is created with new Material for each projectile, so it has to be
            // destroyed here.
            if (trail != null && trail.sharedMaterial != null)
            {
                Object.Destroy(trail.sharedMaterial);
            }
            // The model's stalk and cap materials are made for this projectile as well.
            if (visualPivot != null)
            {
                foreach (Renderer r in visualPivot.GetComponentsInChildren<Renderer>(true))
                {
                    if (r.sharedMaterial != null) Object.Destroy(r.sharedMaterial);
                }
            }
        }

        private void BuildVisual()
        {
            try
            {
                GameObject pivotObj = new GameObject("Pivot");
                // The model hangs under a child pivot, so the spin in Update turns only the
                // visuals; the root rotation, the trail and the cast direction are not affected.
                pivotObj.transform.SetParent(transform, false);
                visualPivot = pivotObj.transform;

                GameObject mush = HippieWeaponFactory.CreateMushroomModel(pivotObj.transform, false, null);
                mush.transform.localScale = Vector3.one * 1.8f;

                // Trail
                trail = gameObject.AddComponent<TrailRenderer>();
                trail.time = 0.25f;
                trail.startWidth = 0.12f;
                trail.endWidth = 0.02f;
                trail.startColor = new Color(0.35f, 1f, 0.35f, 0.65f);
                trail.endColor = new Color(0.2f, 0.8f, 0.2f, 0f);
                trail.material = new Material(Shader.Find("Particles/Standard Unlit") ?? Shader.Find("Standard"));
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning($"[UltraSlop] Error building mushroom projectile visual: {ex.Message}");
            }
        }

        void Update()
        {
            // After Detonate, the object stays alive until the end of the frame, and this guard
            // stops it from moving or detonating again.
            if (hasDetonated) return;

            float dt = Time.deltaTime;
            lifeTime += dt;

            // At the 10-second limit, the projectile detonates where it is, with no collider, so
            // no direct damage is dealt.
            if (lifeTime >= MaxLife)
            {
                Detonate(transform.position, Vector3.up, null);
                return;
            }

            // Apply gravity
            velocity += Vector3.down * 15f * dt;

            // Smooth circular radial rotation
            if (visualPivot != null)
            {
                // Spins the model at 360, 180 and 90 degrees per second around its local axes.
                visualPivot.Rotate(new Vector3(360f, 180f, 90f) * dt, Space.Self);
            }

            Vector3 stepMove = velocity * dt;
            float moveDist = stepMove.magnitude;
            // A step that is near zero, for example when deltaTime is 0, is skipped to avoid
            // dividing by zero when the direction is computed.
            if (moveDist <= 0.0001f) return;

            Vector3 dir = stepMove / moveDist;
            Vector3 currentPos = transform.position;

            int mask = (int)LayerMaskDefaults.Get(LMD.EnemiesAndEnvironment);
            // Casting a 0.22-radius sphere over the whole step means a fast projectile cannot pass
            // through thin colliders between frames. Triggers are ignored, and on a hit the
            // position is not advanced.
            if (Physics.SphereCast(currentPos, 0.22f, dir, out RaycastHit hit, moveDist, mask, QueryTriggerInteraction.Ignore))
            {
                Detonate(hit.point, hit.normal, hit.collider);
            }
            else
            {
                transform.position = currentPos + stepMove;
            }
        }

        private void Detonate(Vector3 hitPoint, Vector3 hitNormal, Collider hitCol)
        {
            if (hasDetonated) return;
            hasDetonated = true;

            if (hitCol != null)
            {
                EnemyIdentifier eid = hitCol.GetComponentInParent<EnemyIdentifier>();
                if (eid != null && !eid.dead)
                {
                    // The damage is aimed at the object of the collider that was struck. The push
                    // is the travel direction times 8 plus 3 upward.
                    GameObject targetHit = hitCol.gameObject ?? eid.gameObject;
                    // Direct impact damage!
                    eid.DeliverDamage(
                        targetHit,
                        velocity.normalized * 8f + Vector3.up * 3f,
                        hitPoint,
                        directDamage,
                        false,
                        0f,
                        gameObject,
                        false,
                        false
                    );
                }
            }

            if (splatClip != null)
            {
                AudioSource.PlayClipAtPoint(splatClip, hitPoint, 1.0f);
            }

            // Snap spawn position properly to floor!
            Vector3 spawnPos = hitPoint;
            RaycastHit floorHit;
            // Looks for level geometry at most 4 units below the hit point. When geometry is
            // found, the zone sits 0.5 above it; otherwise, for example after a wall hit high in
            // the air, the zone spawns at the hit point itself.
            if (Physics.Raycast(hitPoint, Vector3.down, out floorHit, 4f, (int)LayerMaskDefaults.Get(LMD.Environment), QueryTriggerInteraction.Ignore))
            {
                spawnPos = floorHit.point + Vector3.up * 0.5f;
            }

            MushroomSporeZone.Spawn(spawnPos);
            Object.Destroy(gameObject);
        }
    }
}
