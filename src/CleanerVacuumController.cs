/*
 * Turns the vacuum into a cone-shaped pull-and-push tool that runs every frame while a fire button
 * is held. Update first works out which mode the buttons select and moves the active flying soap.
 * It then gathers enemies from a sphere in front of the camera and filters them by distance, cone
 * angle and a wall ray. Light enemies are dragged toward the camera or flung away from it, and
 * take periodic shred damage up close. The nearest heavy enemy instead moves the player, pulling
 * them toward it or blasting them backward, and IsHeavyEnemy decides which path an enemy takes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace UltraSlop
{
    public class CleanerVacuumController : MonoBehaviour
    {
        /// <summary>
        /// When true the button roles swap: the right button alone pulls and the left button
        /// pushes, instead of the left alone pulling and the right pushing.
        /// </summary>
        public bool isRepulsionVariation = false;
        
        private Vacuum vacuum;
        private CameraController cc;
        private NewMovement nm;
        
        /// <summary>
        /// Counts down only on frames where a mode is active. At zero, every light enemy within 3
        /// units takes one shred hit that frame, and the timer is reset after the enemy loop,
        /// giving about 11 ticks per second.
        /// </summary>
        private float shredTickTimer = 0f;
        private const float ShredInterval = 0.09f;

        // Audio playback components
        private AudioSource aud;
        private AudioClip shredClip;
        private AudioClip launchClip;
        /// <summary>
        /// Time.time at which the current launch clip ends; a new whoosh plays only after it, so
        /// holding push against a heavy enemy does not stack clips.
        /// </summary>
        private float launchSoundEndTime = 0f;

        void Awake()
        {
            // While this is null, Update repeats the player and camera lookup every frame but
            // still carries on.
            vacuum = GetComponentInChildren<Vacuum>(true);
            
            // Added in code, so each instance has its own source for its one-shot clips.
            aud = gameObject.AddComponent<AudioSource>();
            aud.playOnAwake = false;
            aud.spatialBlend = 0.0f; // 2D local audio
            aud.volume = 0.75f;

            // Find matching clips once, or synthesize fallbacks
            shredClip = CleaningAudioHelper.GetOrCreateClip("splat", 0.15f, 400f, false);
            // Both clips are non-looping, so a synthesized fallback fades to silence over the
            // given length.
            launchClip = CleaningAudioHelper.GetOrCreateClip("whoosh", 0.35f, 520f, false);
        }

        void OnEnable()
        {
            // The player singleton may not exist yet here; Update retries the lookup.
            nm = MonoSingleton<NewMovement>.Instance;
            if (nm != null) cc = nm.cc;
        }

        void Update()
        {
            // The camera is taken from the player, so it can only be found once the player exists;
            // until both exist the frame is skipped.
            if (nm == null || cc == null || vacuum == null)
            {
                nm = MonoSingleton<NewMovement>.Instance;
                if (nm != null) cc = nm.cc;
                if (nm == null || cc == null) return;
            }

            if (OptionsManager.Instance != null)
            {
                // While paused or frozen there are no pushes and no damage, and the shred timer
                // keeps its value.
                if (OptionsManager.Instance.paused || OptionsManager.Instance.frozen) return;
            }
            
            InputManager im = MonoSingleton<InputManager>.Instance;
            if (im == null) return;
            
            bool lmbPressed = im.InputSource.Fire1.IsPressed;
            bool rmbPressed = im.InputSource.Fire2.IsPressed;

            // With no button held the shred timer does not advance, so it resumes from its old
            // value on the next press.
            if (!lmbPressed && !rmbPressed) return;

            // Pull needs its button held alone, while push only needs its own button, so holding
            // both pushes in either variation. Example, normal mode: left alone pulls, left plus
            // right pushes.
            bool isPulling = (!isRepulsionVariation && lmbPressed && !rmbPressed) || (isRepulsionVariation && rmbPressed && !lmbPressed);
            bool isPushing = (!isRepulsionVariation && rmbPressed) || (isRepulsionVariation && lmbPressed);

            if (!isPulling && !isPushing) return;

            shredTickTimer -= Time.deltaTime;

            // Missing config entries fall back to these defaults; range and cone are fixed.
            float pullPower = PluginConfig.VacuumPullStrength != null ? PluginConfig.VacuumPullStrength.value : 42.0f;
            float launchSpeed = PluginConfig.VacuumLaunchSpeed != null ? PluginConfig.VacuumLaunchSpeed.value : 55.0f;
            float rangeDist = 25.0f;
            float coneAngle = 36.0f;

            // The camera position acts as the mouth, so all aiming follows the view rather than
            // the weapon model.
            Vector3 mouth = cc.transform.position;
            Vector3 forward = cc.transform.forward;

            // ---------- Flying Soap Support ----------
            if (FlyingSoapProjectile.ActiveSoap != null && FlyingSoapProjectile.ActiveSoap.gameObject.activeInHierarchy)
            {
                FlyingSoapProjectile fsoap = FlyingSoapProjectile.ActiveSoap;
                Vector3 toFsoap = fsoap.transform.position - mouth;
                float sDist = toFsoap.magnitude;
                float sAng = Vector3.Angle(forward, toFsoap);

                // The soap gets a looser check than enemies: 30 units and 51 degrees instead of 25
                // and 36, and no wall ray.
                if (sDist <= rangeDist + 5f && sAng <= coneAngle + 15f)
                {
                    if (isPulling)
                    {
                        // Pulled toward a point 1.5 units ahead of the camera at 1.6 times pull
                        // power, and caught once within 2.2 units.
                        Vector3 sNho = mouth + (forward * 1.5f);
                        fsoap.PullTowards(sNho, pullPower * 1.6f);
                        if (sDist <= 2.2f) fsoap.CatchByPlayer();
                    }
                    else if (isPushing)
                    {
                        // A slight 0.05 upward tilt before normalizing, and 1.5 times the launch
                        // speed.
                        Vector3 sLaunch = (forward + Vector3.up * 0.05f).normalized;
                        fsoap.LaunchByVacuum(sLaunch, launchSpeed * 1.5f);
                    }
                }
            }

            // The sphere is centred 12.5 units ahead with radius 16.25, so it spans from 3.75
            // units behind the camera to 28.75 ahead. The exact range and cone test is done per
            // enemy below.
            Collider[] colliders = Physics.OverlapSphere(mouth + (forward * (rangeDist * 0.5f)), rangeDist * 0.65f, (int)LayerMaskDefaults.Get((LMD)3));

            // An enemy with several colliders shows up once per collider; this set handles each
            // enemy only once per frame.
            HashSet<EnemyIdentifier> processed = new HashSet<EnemyIdentifier>();
            // Only the nearest heavy enemy in the cone affects the player, and on a tie the first
            // one found is kept.
            EnemyIdentifier heavyTarget = null;
            float closestHeavyDist = float.MaxValue;
            Vector3 heavyPos = Vector3.zero;

            foreach (Collider col in colliders)
            {
                if (col == null) continue;

                EnemyIdentifier eid = col.GetComponentInParent<EnemyIdentifier>();
                if (eid == null || eid.dead || processed.Contains(eid)) continue;

                processed.Add(eid);

                Vector3 tPos = eid.transform.position;
                Vector3 toTPos = tPos - mouth;
                float dist = toTPos.magnitude;

                // Targets nearer than 0.3 units are skipped, which also keeps the angle and
                // direction from working on a near-zero vector.
                if (dist > rangeDist || dist < 0.3f) continue;

                float areaAngle = Vector3.Angle(forward, toTPos);
                if (areaAngle > coneAngle) continue;

                // Ray-traced wall protection
                if (Physics.Raycast(mouth, toTPos.normalized, out RaycastHit wallHit, dist, (int)LayerMaskDefaults.Get((LMD)1), QueryTriggerInteraction.Ignore))
                {
                    // A wall hit within 0.6 units of the target's position still counts as
                    // reaching it, so geometry the enemy touches does not block it; anything
                    // nearer blocks.
                    if (wallHit.distance < dist - 0.6f) continue;
                }

                // Heavy enemies are not moved; remember the closest one instead
                if (IsHeavyEnemy(eid))
                {
                    if (dist < closestHeavyDist)
                    {
                        closestHeavyDist = dist;
                        heavyTarget = eid;
                        heavyPos = tPos;
                    }
                }
                else
                {
                    if (isPulling)
                    {
                        // Aims at a point 1.5 units ahead of the mouth, not at the mouth itself.
                        Vector3 pullDir = (mouth + (forward * 1.5f) - tPos).normalized;
                        
                        // Uses the enemy's own Rigidbody, else the first one among its children;
                        // kinematic bodies are left alone.
                        Rigidbody rb = eid.GetComponent<Rigidbody>() ?? eid.GetComponentInChildren<Rigidbody>();
                        if (rb != null && !rb.isKinematic)
                        {
                            // Velocity eases toward the pull target at 110 units per second per
                            // second, with 1.5 of lift, so enemies accelerate rather than snap. At
                            // 60 fps that is about 1.83 per frame.
                            rb.velocity = Vector3.MoveTowards(rb.velocity, pullDir * pullPower + Vector3.up * 1.5f, Time.deltaTime * 110f);
                        }

                        NavMeshAgent nav = eid.GetComponent<NavMeshAgent>();
                        if (nav != null && nav.enabled)
                        {
                            // Agent-driven enemies are also displaced by pull power per second,
                            // scaled by frame time.
                            nav.Move(pullDir * pullPower * Time.deltaTime);
                        }

                        if (dist <= 3f)
                        {
                            if (shredTickTimer <= 0f)
                            {
                                float shredChunkDmg = 0.45f;
                                // At one 0.45 hit per 0.09 s the shred deals about 5 damage per
                                // second. The touched collider is the hit object and this object
                                // is the source.
                                eid.DeliverDamage(col.gameObject, pullDir * 4f, tPos, shredChunkDmg, false, 0f, base.gameObject);
                                
                                // Play splat sound
                                if (aud != null && shredClip != null)
                                {
                                    // A random pitch between 0.9 and 1.25 makes repeated splats
                                    // differ.
                                    aud.pitch = Random.Range(0.9f, 1.25f);
                                    aud.PlayOneShot(shredClip, 0.6f);
                                }
                            }
                        }
                    }
                    else if (isPushing)
                    {
                        // Tilted up by 0.18 before normalizing, so light enemies arc upward
                        // slightly.
                        Vector3 launchDir = (forward + Vector3.up * 0.18f).normalized;
                        
                        Rigidbody rb = eid.GetComponent<Rigidbody>() ?? eid.GetComponentInChildren<Rigidbody>();
                        if (rb != null && !rb.isKinematic)
                        {
                            // Velocity is set outright at 1.15 times launch speed, so each held
                            // frame overrides any current motion.
                            rb.velocity = launchDir * (launchSpeed * 1.15f);
                        }

                        NavMeshAgent nav = eid.GetComponent<NavMeshAgent>();
                        if (nav != null && nav.enabled)
                        {
                            nav.Move(launchDir * launchSpeed * Time.deltaTime);
                        }
                    }
                }
            }

            // The reset comes after the loop so every enemy inside 3 units shares the same tick;
            // resetting inside the loop would limit each tick to one enemy.
            if (shredTickTimer <= 0f)
            {
                shredTickTimer = ShredInterval;
            }

            if (heavyTarget != null && nm.rb != null)
            {
                if (isPulling)
                {
                    Vector3 heavyPullDir = (heavyPos - mouth).normalized;
                    // Pulling on a heavy enemy drags the player toward it instead, easing velocity
                    // at 130 per second toward 1.2 times pull power.
                    nm.rb.velocity = Vector3.MoveTowards(nm.rb.velocity, heavyPullDir * pullPower * 1.2f, Time.deltaTime * 130f);
                    
                    if (cc != null) cc.CameraShake(0.12f);
                }
                else if (isPushing)
                {
                    // Pushing on a heavy enemy launches the player backward with a 0.28 upward
                    // tilt at full launch speed, replacing their velocity on every held frame.
                    Vector3 blowDir = (-forward + Vector3.up * 0.28f).normalized;
                    nm.rb.velocity = blowDir * launchSpeed;

                    // Play whoosh immediate action
                    if (aud != null && launchClip != null && Time.time >= launchSoundEndTime)
                    {
                        launchSoundEndTime = Time.time + launchClip.length;
                        aud.pitch = 1.1f;
                        aud.PlayOneShot(launchClip, 0.7f);
                    }

                    if (cc != null) cc.CameraShake(0.4f);
                }
            }
        }

        /// <summary>
        /// An enemy counts as heavy if any of the three flags is set or its type is in the listed
        /// set; a null enemy is never heavy.
        /// </summary>
        public static bool IsHeavyEnemy(EnemyIdentifier eid)
        {
            if (eid == null) return false;

            if (eid.bigEnemy || eid.isBoss || eid.unbounceable)
                return true;

            // Additional enemy types treated as heavy
            switch (eid.enemyType)
            {
                case (EnemyType)0:
                case (EnemyType)2:
                case (EnemyType)4:
                case (EnemyType)5:
                case (EnemyType)7:
                case (EnemyType)8:
                case (EnemyType)9:
                case (EnemyType)11:
                case (EnemyType)16:
                case (EnemyType)17:
                case (EnemyType)18:
                case (EnemyType)19:
                case (EnemyType)22:
                case (EnemyType)26:
                case (EnemyType)27:
                case (EnemyType)28:
                case (EnemyType)29:
                case (EnemyType)30:
                case (EnemyType)32:
                case (EnemyType)33:
                case (EnemyType)34:
                case (EnemyType)35:
                case (EnemyType)37:
                case (EnemyType)39:
                    return true;
            }
            return false;
        }
    }
}
