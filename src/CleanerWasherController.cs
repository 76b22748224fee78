/*
 * Turns the washer into a short-range cutting beam and keeps its spray visuals aligned with the
 * camera's aim. Update runs while the washer's part is playing or the fire button is held. On each
 * 0.08-second tick it sphere-casts forward, damages every enemy it reaches with a clear line,
 * heals the player at close range and keeps a saw loop running while something is hit. LateUpdate
 * turns off the washer's own camera-view correction and places the spray object at the active
 * nozzle, pointed at whatever the camera looks at. OnDisable stops both the loop and the washer's
 * part.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;

namespace UltraSlop
{
    public class CleanerWasherController : MonoBehaviour
    {
        private Washer washer;
        private GameObject sprayObj;
        private CameraController cc;
        private NewMovement nm;
        
        /// <summary>
        /// Looked up once by name through reflection, so the nozzle list and current mode can be
        /// read whether public or not. Either may be null if the field is absent, which LateUpdate
        /// tolerates.
        /// </summary>
        private static readonly FieldInfo fWasherNozzles = typeof(Washer).GetField("nozzles", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        private static readonly FieldInfo fWasherNozzleMode = typeof(Washer).GetField("nozzleMode", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        /// <summary>
        /// Damage, healing and the saw loop only change on ticks, about 12.5 per second; frames
        /// between ticks return early.
        /// </summary>
        private float tickTimer = 0f;
        private const float TickInterval = 0.08f;

        // Audio links
        private AudioSource sawAudio;
        private AudioClip sawBuzzClip;
        private AudioClip fleshSliceClip;

        void Awake()
        {
            washer = GetComponentInChildren<Washer>(true);
            
            if (washer != null)
            {
                sprayObj = washer.gameObject;
                
                // Disable the vanilla camera view correction
                if (washer.correctCameraView != null)
                {
                    // Switched off here and again in LateUpdate whenever it is found enabled.
                    washer.correctCameraView.enabled = false;
                    washer.correctCameraView.canModifyTarget = false;
                }
            }
            
            // Configure real-time physical playback sources
            sawAudio = gameObject.AddComponent<AudioSource>();
            sawAudio.playOnAwake = false;
            // Looping source for the saw buzz; the one-shot slice sounds also go through it
            // without stopping the loop.
            sawAudio.loop = true;
            sawAudio.spatialBlend = 0.0f; // local 2D UI sound for consistent hearing everywhere
            sawAudio.volume = 0.65f;

            sawBuzzClip = CleaningAudioHelper.GetOrCreateClip("saw", 1.2f, 650f, true);
            fleshSliceClip = CleaningAudioHelper.GetOrCreateClip("splat", 0.15f, 480f, false);
            
            sawAudio.clip = sawBuzzClip;
        }

        void OnEnable()
        {
            nm = MonoSingleton<NewMovement>.Instance;
            if (nm != null) cc = nm.cc;
        }

        void Update()
        {
            if (nm == null || cc == null || washer == null)
            {
                nm = MonoSingleton<NewMovement>.Instance;
                if (nm != null) cc = nm.cc;
                // A missing washer also stops Update here, since the firing check reads its part.
                if (nm == null || cc == null || washer == null) return;
            }
            if (OptionsManager.Instance != null)
            {
                if (OptionsManager.Instance.paused || OptionsManager.Instance.frozen)
                {
                    // Pausing stops the loop so it does not keep buzzing while paused.
                    if (sawAudio != null && sawAudio.isPlaying) sawAudio.Stop();
                    return;
                }
            }

            bool isFiring = false;

            // Check physical part play state which mirrors native games execution state
            if (washer.part != null && washer.part.isPlaying)
            {
                isFiring = true;
            }
            else
            {
                InputManager im = MonoSingleton<InputManager>.Instance;
                if (im != null && im.InputSource.Fire1.IsPressed)
                {
                    isFiring = true;
                }
            }

            if (!isFiring)
            {
                if (sawAudio != null && sawAudio.isPlaying) sawAudio.Stop();
                return;
            }

            tickTimer -= Time.deltaTime;
            // The timer only counts down while firing, so a partly spent interval carries over to
            // the next press.
            if (tickTimer > 0f) return;

            tickTimer = TickInterval;

            float chainRange = PluginConfig.WasherChainsawRange != null ? PluginConfig.WasherChainsawRange.value : 12.0f;
            float chainDmg = PluginConfig.WasherChainsawDamage != null ? PluginConfig.WasherChainsawDamage.value : 0.35f;

            Vector3 mouth = cc.transform.position;
            Vector3 forward = cc.transform.forward;

            // Leverage high precision SphereCast path collection
            float castRadius = 1.15f; // Broad active cutting volume
            // Sweeps a 1.15-radius sphere from the camera along its forward up to chain range,
            // ignoring triggers; each hit comes back with its distance and point.
            RaycastHit[] hits = Physics.SphereCastAll(mouth, castRadius, forward, chainRange, (int)LayerMaskDefaults.Get((LMD)3), QueryTriggerInteraction.Ignore);

            if (hits == null || hits.Length == 0)
            {
                if (sawAudio != null && sawAudio.isPlaying) sawAudio.Stop();
                return;
            }

            // An enemy is marked processed only after it passes the wall check. That way a blocked
            // collider does not stop another collider of the same enemy from being hit.
            HashSet<EnemyIdentifier> processed = new HashSet<EnemyIdentifier>();
            bool hitAtLeastOneConcrete = false;

            foreach (RaycastHit hit in hits)
            {
                if (hit.collider == null) continue;

                EnemyIdentifier eid = hit.collider.GetComponentInParent<EnemyIdentifier>();
                if (eid == null || eid.dead || processed.Contains(eid)) continue;

                // A hit that already overlaps at the start reports a zero point, so the mouth is used.
                Vector3 hitPoint = (hit.distance <= 0f && hit.point == Vector3.zero) ? mouth : hit.point;

                // Shielded background safety check
                if (Physics.Raycast(mouth, (hitPoint - mouth).normalized, out RaycastHit wallHit, hit.distance, (int)LayerMaskDefaults.Get((LMD)1), QueryTriggerInteraction.Ignore))
                {
                    // The tolerance is 0.5 units: a wall nearer than that short of the hit
                    // distance blocks the hit.
                    if (wallHit.distance < hit.distance - 0.5f) continue;
                }

                processed.Add(eid);
                hitAtLeastOneConcrete = true;

                if (eid.enemyType == (EnemyType)6)
                {
                    // Instantly destroy
                    eid.InstaKill();
                }
                else
                {
                    Vector3 dir = forward * 3.5f;
                    // Chain damage per tick with a forward push of 3.5; at the default 0.35 that
                    // is about 4.4 damage per second.
                    eid.DeliverDamage(hit.collider.gameObject, dir, hitPoint, chainDmg, false, 0f, gameObject, false, false);
                    
                    // Heal the player when sawing at close range
                    if (Vector3.Distance(mouth, hitPoint) <= 8.5f && nm != null && nm.hp < 100)
                    {
                        // Example: the default damage of 0.35 gives RoundToInt(3.5) = 4 health per
                        // tick, and small values still heal at least 1.
                        int healAmount = Mathf.Max(1, Mathf.RoundToInt(chainDmg * 10f));
                        nm.GetHealth(healAmount, false, false, true);
                    }

                    // Play slicing sound fx
                    if (fleshSliceClip != null && sawAudio != null)
                    {
                        sawAudio.PlayOneShot(fleshSliceClip, 0.4f);
                    }

                    // Shake strength reuses the tick interval of 0.08, applied once per enemy hit
                    // this tick.
                    cc.CameraShake(TickInterval);
                }
            }

            // Route custom chainsaw loop buzzing audio
            if (hitAtLeastOneConcrete)
            {
                // The loop runs only while the current tick hits something, and is checked again
                // on the next tick.
                if (sawAudio != null && !sawAudio.isPlaying) sawAudio.Play();
            }
            else
            {
                if (sawAudio != null && sawAudio.isPlaying) sawAudio.Stop();
            }
        }

        /// <summary>
        /// Runs after every Update call in the frame, so the spray pose written here is the one
        /// rendered unless something later changes it.
        /// </summary>
        void LateUpdate()
        {
            if (washer == null) return;

            // The washer's own object serves as the spray object; this restores the reference if
            // it was lost.
            if (sprayObj == null) sprayObj = washer.gameObject;
            if (sprayObj == null) return;

            if (cc == null)
            {
                if (nm == null) nm = MonoSingleton<NewMovement>.Instance;
                if (nm != null) cc = nm.cc;
                if (cc == null) return;
            }

            // Continuously guarantee the original bouncing visual mismatch script cannot trigger
            if (washer.correctCameraView != null && washer.correctCameraView.enabled)
            {
                washer.correctCameraView.enabled = false;
                washer.correctCameraView.canModifyTarget = false;
            }

            // Perfectly zero-out raycasted origin trajectories to lock spray nozzle exactly to visual barrel tip
            Transform activeNozzle = null;
            GameObject[] nozzles = fWasherNozzles?.GetValue(washer) as GameObject[];
            // The mode indexes the nozzle array. A missing field, a null entry or an out-of-range
            // mode falls back to this object's position.
            int mode = (int)(fWasherNozzleMode?.GetValue(washer) ?? 0);
            if (nozzles != null && mode >= 0 && mode < nozzles.Length)
            {
                GameObject activeNozzleGo = nozzles[mode];
                if (activeNozzleGo != null) activeNozzle = activeNozzleGo.transform;
            }
            Vector3 origin = (activeNozzle != null) ? activeNozzle.position : transform.position;
            
            Vector3 mouth = cc.transform.position;
            Vector3 forward = cc.transform.forward;

            // Perform raw geometry coordinate trace against terrain or distant surface to straighten hydraulic aiming
            Vector3 targetPos;
            int envMask = (int)LayerMaskDefaults.Get((LMD)3);
            
            // Aims at the first surface the camera ray hits within 100 units, or else at a point
            // 100 units ahead, so the offset nozzle sprays toward the centre of the view.
            if (Physics.Raycast(mouth, forward, out RaycastHit killHit, 100f, envMask, QueryTriggerInteraction.Ignore))
            {
                targetPos = killHit.point;
            }
            else
            {
                targetPos = mouth + (forward * 100f);
            }

            Vector3 dir = (targetPos - origin).normalized;
            // Skipped when the nozzle sits on the target, because LookRotation needs a non-zero
            // direction.
            if (dir.sqrMagnitude > 0.0001f)
            {
                sprayObj.transform.position = origin;
                sprayObj.transform.rotation = Quaternion.LookRotation(dir);
            }
        }

        void OnDisable()
        {
            // Switching away stops the saw loop so it does not keep playing after this is
            // disabled.
            if (sawAudio != null && sawAudio.isPlaying) sawAudio.Stop();

            // Safeguard: Stop the vanilla spray if the player switches to another weapon
            if (washer != null && washer.part != null && washer.part.isPlaying)
            {
                washer.part.Stop();
            }
        }
    }
}
