using System;
using UnityEngine;

namespace UltraSlop;

/// <summary>
/// A hook is in one of three states: in flight (both flags false), hooked to an enemy, or stuck in
/// a wall. Only the attach methods set a flag, and each sets just one. A hook in flight is removed
/// after MaxFlightTime seconds.
/// </summary>
public class CleanerFishingHook : MonoBehaviour
{
    // Properties maintained for exact compatibility with CleanerFishingRodController SetHookProperties
    public CleanerFishingRodController owner;

    public EnemyIdentifier targetEid;

    public Transform attachedTransform;

    public Collider hitCollider;

    public bool isHooked;

    public bool isStuckInWall;

    private Vector3 velocity;

    private float tickTimer;

    private const float TickInterval = 0.1f; // Hits 10 times per second

    private AudioSource audioSource;

    private AudioClip pierceClip;

    private AudioClip drillLoopClip;

    private AudioClip snapClip;

    private float lifeTimer;

    private const float MaxFlightTime = 4f;

    private Collider playerCollider;

    private void Awake()
    {
        // Initialize 3D AudioSource for spatial attachment
        audioSource = base.gameObject.AddComponent<AudioSource>();
        audioSource.playOnAwake = false;
        audioSource.spatialBlend = 0.8f;
        audioSource.minDistance = 3f;
        audioSource.maxDistance = 50f;
        audioSource.volume = 0.8f;

        // Create procedural SFX clips
        pierceClip = CleaningAudioHelper.GetOrCreateClip("harpoon", 0.25f, 520f, false);
        drillLoopClip = CleaningAudioHelper.GetOrCreateClip("drill", 1.2f, 380f, true);
        snapClip = CleaningAudioHelper.GetOrCreateClip("click", 0.15f, 850f, false);

        // Cache the player collider to guarantee we never self-collide with our own body
        NewMovement nm = MonoSingleton<NewMovement>.Instance;
        if (nm != null)
        {
            playerCollider = nm.playerCollider ?? nm.GetComponent<Collider>();
        }
    }

    /// <summary>
    /// The rod calls this right after AddComponent, so Awake has already created the audio source.
    /// The direction is normalized, so only speed sets how fast it flies.
    /// </summary>
    public void Launch(CleanerFishingRodController rodController, Vector3 startPos, Vector3 direction, float speed)
    {
        owner = rodController;
        base.transform.position = startPos;
        base.transform.rotation = Quaternion.LookRotation(direction);
        velocity = direction.normalized * speed;
        isHooked = false;
        isStuckInWall = false;
        lifeTimer = 0f;
    }

    private void Update()
    {
        // Stop flight movement and sounds if the game is paused
        if (MonoSingleton<OptionsManager>.Instance != null)
        {
            // Returning here also stops lifeTimer and tickTimer, so a pause never counts toward
            // flight time, wall time or drill ticks. Paused audio restarts below once the hook is
            // hooked.
            if (MonoSingleton<OptionsManager>.Instance.paused || MonoSingleton<OptionsManager>.Instance.frozen)
            {
                if (audioSource.isPlaying)
                {
                    audioSource.Pause();
                }
                return;
            }
        }

        // CASE 1: In flight (not hooked to a target yet)
        if (!isHooked && !isStuckInWall)
        {
            lifeTimer += Time.deltaTime;
            if (lifeTimer >= MaxFlightTime)
            {
                Despawn();
                return;
            }

            // Apply reduced gravity to the hook velocity
            velocity += Vector3.down * (5.8860006f * Time.deltaTime);
            // Gravity is added before the step is taken. At 85 m/s and 60 fps one frame covers
            // about 1.42 m, and the sphere sweep checks that whole segment for a hit.
            Vector3 deltaMove = velocity * Time.deltaTime;
            float moveDist = deltaMove.magnitude;
            Vector3 moveDir = deltaMove.normalized;

            LayerMask mask = LayerMaskDefaults.Get(LMD.EnemiesAndEnvironment);

            // Sweep for collision along the path ahead using SphereCastAll with a 0.25m radius
            RaycastHit[] hits = Physics.SphereCastAll(transform.position, 0.25f, moveDir, moveDist, mask, QueryTriggerInteraction.Ignore);
            // SphereCastAll returns hits in no set order, so they are sorted to take the nearest
            // valid one.
            if (hits != null && hits.Length > 0)
            {
                // Sort hits by distance (closest first)
                Array.Sort(hits, (RaycastHit a, RaycastHit b) => a.distance.CompareTo(b.distance));

                // Loop to find the first valid impact, skipping the player collider
                foreach (RaycastHit hit in hits)
                {
                    if (hit.collider == null)
                    {
                        continue;
                    }
                    // The player is skipped both by the cached collider and by tag, so any
                    // collider tagged Player is ignored.
                    bool isOurCollider = playerCollider != null && hit.collider == playerCollider;
                    bool isPlayer = hit.collider.CompareTag("Player");
                    if (isOurCollider || isPlayer)
                    {
                        continue; // Skip player colliders
                    }

                    // Valid target found! Move to the exact impact position along this frame's path
                    // A hit that already overlaps at the start reports a zero point, so the current position is used.
                    Vector3 impactPoint = (hit.distance <= 0f && hit.point == Vector3.zero) ? transform.position : hit.point;
                    transform.position = impactPoint;
                    if (moveDir.sqrMagnitude > 0.001f)
                    {
                        transform.rotation = Quaternion.LookRotation(moveDir);
                    }

                    // GetComponentInParent finds the enemy even when a child collider is hit. Dead
                    // enemies count as walls.
                    EnemyIdentifier targetEid = hit.collider.GetComponentInParent<EnemyIdentifier>();
                    if (targetEid != null && !targetEid.dead)
                    {
                        AttachToEnemy(targetEid, hit.collider, impactPoint);
                    }
                    else
                    {
                        AttachToWall(hit.collider, impactPoint);
                    }
                    // Returning here stops the normal step from also moving the hook past the
                    // impact point.
                    return;
                }
            }

            // Continue movement along the parabolic path
            transform.position += deltaMove;

            // Align visual pointing with actual flight tangent rotation
            if (velocity.sqrMagnitude > 0.01f)
            {
                transform.rotation = Quaternion.LookRotation(velocity);
            }
            return;
        }

        // CASE 2: Hooked to an enemy
        if (isHooked)
        {
            // This covers an enemy that was destroyed or died while hooked.
            if (targetEid == null || targetEid.dead)
            {
                Despawn();
                return;
            }

            // If the rod is not currently held, stop drilling and sound instantly.
            if (owner == null || !owner.IsRodCurrentlyHeld)
            {
                // While the rod isn't held, the hook stays attached with no time limit. The tick
                // timer is frozen, so drilling picks up again when the rod is held.
                if (audioSource.isPlaying)
                {
                    audioSource.Stop();
                }
                return;
            }

            // Restart drill motor loop sound if it was paused/stopped while paused! (Restores sound when unpaused)
            if (!audioSource.isPlaying && drillLoopClip != null)
            {
                // The loop is started again here after a pause or while the rod was not held.
                audioSource.clip = drillLoopClip;
                audioSource.loop = true;
                audioSource.Play();
            }

            // Apply continuous drill damage at 10 times per second
            tickTimer -= Time.deltaTime;
            // At most one tick fires per frame, so below 10 fps there are fewer than 10 hits per
            // second. At the default 0.14 damage per hit, 10 hits a second is 1.4 damage a second.
            if (tickTimer <= 0f)
            {
                tickTimer = TickInterval;
                DeliverDrillDamage();
            }
        }
        else if (isStuckInWall)
        {
            lifeTimer += Time.deltaTime;
            // AttachToWall resets lifeTimer, so the 2.5 s counts from impact, not from launch.
            if (lifeTimer > 2.5f)
            {
                Despawn();
            }
        }
    }

    /// <summary>
    /// Sets harpooned on the enemy. Despawn and OnDestroy clear it.
    /// </summary>
    private void AttachToEnemy(EnemyIdentifier eid, Collider col, Vector3 point)
    {
        if (owner != null)
        {
            owner.StopFlightSound();
        }

        isHooked = true;
        targetEid = eid;
        hitCollider = col;

        if (targetEid != null)
        {
            targetEid.harpooned = true;
        }

        // Exact intersection point from SphereCastAll
        base.transform.position = point;

        if (col != null)
        {
            attachedTransform = col.transform;
            // worldPositionStays keeps the impact point, and from then on the hook follows the
            // collider as it moves.
            base.transform.SetParent(attachedTransform, true);
        }

        // Play harpoon entry sound
        if (pierceClip != null)
        {
            audioSource.PlayOneShot(pierceClip, 0.85f);
        }

        // Award stylish Screwed combo and apply an immediate drill hit
        GameObject source = owner != null ? owner.gameObject : base.gameObject;
        if (MonoSingleton<StyleHUD>.Instance != null && targetEid != null)
        {
            // Given once per attachment. Each later tick gives 5 points.
            MonoSingleton<StyleHUD>.Instance.AddPoints(50, "SCREWED", source, targetEid);
        }

        tickTimer = TickInterval;
        DeliverDrillDamage();
    }

    private void AttachToWall(Collider col, Vector3 point)
    {
        if (owner != null)
        {
            owner.StopFlightSound();
        }

        isStuckInWall = true;
        lifeTimer = 0f; // Start short wall-stuck timer

        base.transform.position = point;
        if (col != null)
        {
            base.transform.SetParent(col.transform, true);
        }

        // Play wall snap click
        if (snapClip != null)
        {
            audioSource.PlayOneShot(snapClip, 0.7f);
        }
    }

    private void DeliverDrillDamage()
    {
        if (targetEid == null || targetEid.dead)
        {
            Despawn();
            return;
        }

        // Falls back to 0.14 when the config entry does not exist.
        float rawDamage = PluginConfig.FishingRodDamage != null ? PluginConfig.FishingRodDamage.value : 0.14f;
        GameObject sourceObj = owner != null ? owner.gameObject : base.gameObject;
        GameObject hitObj = hitCollider != null ? hitCollider.gameObject : targetEid.gameObject;

        // Apply drill damage to enemy
        targetEid.hitter = "drill";
        targetEid.DeliverDamage(hitObj, Vector3.zero, base.transform.position, rawDamage, false, 0f, sourceObj);

        // Accumulate 5 style points per hit
        if (MonoSingleton<StyleHUD>.Instance != null)
        {
            MonoSingleton<StyleHUD>.Instance.AddPoints(5, "ultrakill.drillhit", sourceObj, targetEid);
        }

        // Player lifesteal if player is within 12m of the hook point
        NewMovement nm = MonoSingleton<NewMovement>.Instance;
        // Heals 2 HP per tick, up to 20 HP a second, only below 100 HP and within 12 m of the
        // hook, not of the rod.
        if (nm != null && nm.hp < 100 && Vector3.Distance(nm.transform.position, base.transform.position) <= 12f)
        {
            nm.GetHealth(2, false, false, true);
        }

        // 0.04 camera shake while actively drilling
        CameraController camCtrl = MonoSingleton<CameraController>.Instance;
        // The first hit from AttachToEnemy gets no shake if the rod isn't held at that moment.
        if (camCtrl != null && owner != null && owner.IsRodCurrentlyHeld)
        {
            camCtrl.CameraShake(0.04f);
        }
    }

    /// <summary>
    /// Tells the owner only when this hook is still its activeHook, so a newer hook is never
    /// cleared. Destroy is deferred, and OnDestroy then finds activeHook already changed and skips
    /// the callback.
    /// </summary>
    public void Despawn()
    {
        if (owner != null)
        {
            owner.StopFlightSound();
        }

        if (targetEid != null)
        {
            targetEid.harpooned = false;
        }

        if (audioSource != null && audioSource.isPlaying)
        {
            audioSource.Stop();
        }

        if (owner != null && owner.activeHook == this)
        {
            owner.OnHookDestroyed(this);
        }

        UnityEngine.Object.Destroy(base.gameObject);
    }

    /// <summary>
    /// The hook is parented to the enemy or wall collider, so it can be destroyed along with that
    /// collider without Despawn running. This repeats the same cleanup for that case.
    /// </summary>
    private void OnDestroy()
    {
        if (targetEid != null)
        {
            targetEid.harpooned = false;
        }
        if (owner != null)
        {
            owner.StopFlightSound();
            if (owner.activeHook == this)
            {
                owner.OnHookDestroyed(this);
            }
        }
    }
}
