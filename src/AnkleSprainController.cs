/*
 * Adds a random sprain penalty to slam landings: OnSlamStarted marks a pending slam and
 * CheckSlamLanding consumes it, checking for nearby colliders on layers 10 or 11 or belonging to
 * an enemy, then rolling a configured percentage. A successful roll starts one coroutine that
 * deals up to 5 damage without killing, runs a slowed-pitch tumble with camera roll when an enemy
 * or obstacle was found, and then a stun that cancels horizontal velocity for the configured
 * duration. The flags IsSlamming, IsSprained and IsTumbling block re-entry while a sprain runs.
 * ResetSprain, OnDisable and OnDestroy all go through Cleanup, which restores pitch, camera tilt
 * and control state.
 */
using System;
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace UltraSlop;

public class AnkleSprainController : MonoBehaviour
{
    /// <summary>
    /// Set by the most recent Awake; OnDisable and OnDestroy clear it only while it still points at
    /// this component, so a newer instance is not unset.
    /// </summary>
    public static AnkleSprainController Instance { get; private set; }
    
    // Status flags
    public bool IsSprained { get; private set; }
    public bool IsTumbling { get; private set; }
    /// <summary>
    /// Unlike the other flags, this setter is public, so other code can raise or clear the slam
    /// state directly.
    /// </summary>
    public bool IsSlamming { get; set; }

    private NewMovement nm;
    private Rigidbody rb;
    private CameraController cc;
    /// <summary>
    /// Handle of the running SprainRoutine, or null when none runs; TriggerSprain and ResetSprain
    /// use it to stop the routine.
    /// </summary>
    private Coroutine sprainCoroutine;

    private void Awake()
    {
        Instance = this;
        IsSprained = false;
        IsTumbling = false;
        IsSlamming = false;
        // rb and cc are taken from the movement component; without one they stay null, and
        // TriggerSprain refuses to start.
        nm = GetComponent<NewMovement>();
        if (nm != null)
        {
            rb = nm.rb;
            cc = nm.cc;
        }
    }

    private void Update()
    {
        // Safety check: reset if player is dead
        if (nm != null && (nm.dead || nm.hp <= 0))
        {
            if (IsSprained || IsTumbling || IsSlamming)
            {
                ResetSprain();
            }
            return;
        }

        // If slamming and not falling anymore, check landing
        if (IsSlamming && nm != null && !nm.falling)
        {
            if (nm.gc == null || !nm.gc.onGround)
            {
                IsSlamming = false;
            }
        }
    }

    public void OnSlamStarted()
    {
        // A slam that starts during a sprain or tumble is ignored, so it can never chain into a
        // second sprain.
        if (IsSprained || IsTumbling) return;
        IsSlamming = true;
    }

    public void CheckSlamLanding(NewMovement movement)
    {
        // The flag is cleared before the feature toggle is read, so a slam is consumed even when
        // the mechanic is turned off.
        if (!IsSlamming || IsSprained || IsTumbling) return;

        IsSlamming = false;

        // Check feature toggle
        if (PluginConfig.AnkleSprainMechanic == null || !PluginConfig.AnkleSprainMechanic.value) return;

        bool hitEnemyOrObstacle = false;

        // 1. Ground check colliders
        GroundCheck[] groundChecks = movement.GetComponentsInChildren<GroundCheck>();
        if (groundChecks != null)
        {
            foreach (var gc in groundChecks)
            {
                if (gc != null && gc.cols != null)
                {
                    foreach (var col in gc.cols)
                    {
                        if (col != null && col.gameObject != movement.gameObject)
                        {
                            int layer = col.gameObject.layer;
                            // A collider counts if its layer is 10 or 11, or if it or a parent
                            // carries an EnemyIdentifier; the player's own object is skipped.
                            if (layer == 10 || layer == 11 || col.GetComponentInParent<EnemyIdentifier>() != null)
                            {
                                hitEnemyOrObstacle = true;
                                break;
                            }
                        }
                    }
                }
                // Leaves the outer loop as well once the inner loop found a match.
                if (hitEnemyOrObstacle) break;
            }
        }

        // 2. Fallback OverlapSphere
        if (!hitEnemyOrObstacle)
        {
            // Fallback sphere of radius 2.5 centred half a unit below the player; it catches
            // anything in range, whether or not it was actually landed on.
            Vector3 center = movement.transform.position + Vector3.down * 0.5f;
            float radius = 2.5f;
            Collider[] cols = Physics.OverlapSphere(center, radius);
            
            foreach (var col in cols)
            {
                if (col != null && col.gameObject != movement.gameObject)
                {
                    int layer = col.gameObject.layer;
                    if (layer == 10 || layer == 11 || col.GetComponentInParent<EnemyIdentifier>() != null)
                    {
                        hitEnemyOrObstacle = true;
                        break;
                    }
                }
            }
        }

        // Determine chance percentage
        int chance = hitEnemyOrObstacle 
            ? (PluginConfig.AnkleSprainEnemyChance != null ? PluginConfig.AnkleSprainEnemyChance.value : 12)
            : (PluginConfig.AnkleSprainBaseChance != null ? PluginConfig.AnkleSprainBaseChance.value : 5);

        // Random.Range(0, 100) returns 0 to 99, so a chance of 5 succeeds on 5 of 100 values and
        // 100 or more always succeeds. Missing config entries fall back to 12 near an enemy or
        // obstacle and 5 otherwise, and 0 or less returns early.
        if (chance <= 0) return;

        if (UnityEngine.Random.Range(0, 100) < chance)
        {
            // Stun length in seconds, 2.5 when the config entry is missing.
            float duration = PluginConfig.AnkleSprainDuration != null ? PluginConfig.AnkleSprainDuration.value : 2.5f;
            TriggerSprain(duration, hitEnemyOrObstacle);
        }
    }

    public void TriggerSprain(float duration, bool hitEnemy)
    {
        // Refuses while a sprain or tumble is active or when no movement component was found.
        if (IsSprained || IsTumbling || nm == null) return;

        if (sprainCoroutine != null)
        {
            StopCoroutine(sprainCoroutine);
        }
        sprainCoroutine = StartCoroutine(SprainRoutine(duration, hitEnemy));
    }

    /// <summary>
    /// Runs damage, then the optional tumble, then the stun; yielding a nested IEnumerator makes
    /// Unity finish the inner routine before continuing. The handle is cleared only on normal
    /// completion.
    /// </summary>
    private IEnumerator SprainRoutine(float duration, bool hitEnemy)
    {
        // 1. Subtract 5 HP (visual and game effect)
        ApplyFiveDamage();

        // 2. Tumble phase if enemy was hit
        if (hitEnemy)
        {
            yield return TumblePhase();
        }

        // 3. Stun phase
        yield return StunPhase(duration, hitEnemy);

        sprainCoroutine = null;
    }

    /// <summary>
    /// Never lowers hp below 1: at hp 20 it deals 5, at hp 3 it deals 2 and leaves 1, and at hp 1
    /// it only plays FakeHurt.
    /// </summary>
    private void ApplyFiveDamage()
    {
        if (nm == null) return;

        if (nm.hp > 5)
        {
            nm.GetHurt(5, false, 1f, false, false, 0.35f, false);
        }
        else if (nm.hp > 1)
        {
            int dmg = nm.hp - 1;
            nm.GetHurt(dmg, false, 1f, false, false, 0.35f, false);
        }
        else
        {
            nm.FakeHurt(false);
        }
    }

    private IEnumerator TumblePhase()
    {
        IsTumbling = true;

        // Lock player movement
        if (nm != null)
        {
            nm.boost = false;
            // boostLeft is not public, so it is zeroed through Harmony's Traverse reflection
            // together with boost to cancel an ongoing dash.
            Traverse.Create(nm).Field<float>("boostLeft").Value = 0f;
            nm.sliding = false;
            // 1.5 seconds of hurt invincibility outlasts the 0.85-second tumble.
            nm.hurtInvincibility = 1.5f;
            
            // Visual and audio FX
            if (nm.oilSlideEffect != null)
            {
                nm.oilSlideEffect.Play();
            }
            
            // Play wind whoosh audio via Traverse
            AudioSource audWoosh = Traverse.Create(nm).Field<AudioSource>("audWoosh")?.Value;
            if (audWoosh != null)
            {
                audWoosh.Play();
            }
        }

        // Set slow-motion slide
        if (MonoSingleton<TimeController>.Instance != null)
        {
            // controlPitch is turned off while pitch is 0.65 and turned back on after the loop; if
            // the routine is stopped, Cleanup restores both.
            MonoSingleton<TimeController>.Instance.controlPitch = false;
            MonoSingleton<TimeController>.Instance.SetAllPitch(0.65f);
        }

        // Add StyleHUD point
        if (MonoSingleton<StyleHUD>.Instance != null)
        {
            string pointText = PluginConfig.Language != null && PluginConfig.Language.value == ModLanguage.Russian 
                ? "<color=#FF3300>ПОДСКОЛЬЗНУЛСЯ!</color>" 
                : "<color=#FF3300>SLIPPED!</color>";
            MonoSingleton<StyleHUD>.Instance.AddPoints(75, pointText);
        }

        // Launch into the air sideways and back
        Vector3 tumbleVel = -transform.forward * 18f + transform.right * UnityEngine.Random.Range(-9f, 9f) + Vector3.up * 1.5f;
        if (rb != null)
        {
            // Replaces the current velocity: 18 units backwards, up to 9 to either side, and 1.5
            // upwards.
            rb.velocity = tumbleVel;
        }

        // Tilt camera rolling
        float targetTilt = UnityEngine.Random.Range(35f, 50f) * (UnityEngine.Random.value > 0.5f ? 1f : -1f);
        float elapsed = 0f;
        float tumbleDuration = 0.85f;

        // Uses unscaled time, so the tumble lasts 0.85 real seconds whatever the time scale.
        while (elapsed < tumbleDuration)
        {
            elapsed += Time.unscaledDeltaTime;
            float t = Mathf.Clamp01(elapsed / tumbleDuration);

            // Tilt camera smoothly
            if (cc != null)
            {
                // Sin(t·π) goes 0 to 1 to 0, so with a 40° target the roll peaks at 40° around
                // 0.425 s and returns near 0 at the end.
                cc.tiltRotationZ = Mathf.Lerp(0f, targetTilt, Mathf.Sin(t * Mathf.PI));
                cc.CameraShake(0.35f);
            }

            yield return null;
        }

        if (cc != null)
        {
            // Forces exact zero, since the last frame's sine can leave a small residual roll.
            cc.tiltRotationZ = 0f;
        }

        // Restore time pitch
        if (MonoSingleton<TimeController>.Instance != null)
        {
            MonoSingleton<TimeController>.Instance.SetAllPitch(1f);
            MonoSingleton<TimeController>.Instance.controlPitch = true;
        }

        IsTumbling = false;
    }

    private IEnumerator StunPhase(float duration, bool hitEnemy)
    {
        IsSprained = true;

        // Damp movement
        if (rb != null)
        {
            // Zeroes horizontal motion and any upward speed, while a downward speed is kept.
            rb.velocity = new Vector3(0f, Mathf.Min(0f, rb.velocity.y), 0f);
        }

        if (nm != null)
        {
            nm.sliding = false;
            nm.boost = false;
            Traverse.Create(nm).Field<float>("boostLeft").Value = 0f;
        }

        if (!hitEnemy)
        {
            // Falling forward sprained ankle
            if (cc != null)
            {
                cc.CameraShake(0.6f);
            }

            // Play hurt sound via Traverse if no enemy hit
            AudioSource hurtAud = Traverse.Create(nm).Field<AudioSource>("hurtAud")?.Value;
            if (hurtAud != null && hurtAud.clip != null)
            {
                float originalPitch = hurtAud.pitch;
                hurtAud.pitch = 0.8f; // low pitch for pain
                // The pitch is lowered only around this one-shot and restored straight afterwards.
                AudioSourceExtensions.PlayOneShot(hurtAud, hurtAud.clip, true);
                hurtAud.pitch = originalPitch;
            }

            // Add StyleHUD point
            if (MonoSingleton<StyleHUD>.Instance != null)
            {
                string pointText = PluginConfig.Language != null && PluginConfig.Language.value == ModLanguage.Russian 
                    ? "<color=#FF6600>ПОДВЕРНУЛ ЛОДЫЖКУ!</color>" 
                    : "<color=#FF6600>SPRAINED ANKLE!</color>";
                MonoSingleton<StyleHUD>.Instance.AddPoints(75, pointText);
            }
        }
        else
        {
            // Hit an enemy, play pained sound
            AudioSource hurtAud = Traverse.Create(nm).Field<AudioSource>("hurtAud")?.Value;
            if (hurtAud != null && hurtAud.clip != null)
            {
                float originalPitch = hurtAud.pitch;
                hurtAud.pitch = 0.85f;
                AudioSourceExtensions.PlayOneShot(hurtAud, hurtAud.clip, true);
                hurtAud.pitch = originalPitch;
            }
        }

        float elapsed = 0f;
        // Counts scaled deltaTime, unlike the tumble, so slow motion lengthens the stun in real
        // time.
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;

            // Suppress player input / actions
            if (nm != null)
            {
                nm.sliding = false;
                nm.boost = false;
            }

            // Don't lock velocity while the hook arm is pulling
            bool isPulling = MonoSingleton<HookArm>.Instance != null && MonoSingleton<HookArm>.Instance.beingPulled;

            // Force player to stop moving
            if (rb != null && !isPulling)
            {
                // Each frame cancels horizontal velocity and keeps vertical, except while the hook
                // arm is pulling the player.
                rb.velocity = new Vector3(0f, rb.velocity.y, 0f);
            }

            yield return null;
        }

        IsSprained = false;
    }

    /// <summary>
    /// Stops the routine in whatever phase it is in; Cleanup then undoes state the tumble may have
    /// left, such as lowered pitch or camera roll.
    /// </summary>
    public void ResetSprain()
    {
        if (sprainCoroutine != null)
        {
            StopCoroutine(sprainCoroutine);
            sprainCoroutine = null;
        }
        IsSprained = false;
        IsTumbling = false;
        IsSlamming = false;

        Cleanup();
    }

    private void OnDisable()
    {
        Cleanup();
        if (Instance == this)
        {
            Instance = null;
        }
    }

    private void OnDestroy()
    {
        Cleanup();
        if (Instance == this)
        {
            Instance = null;
        }
    }

    /// <summary>
    /// Each restore step has its own try, so one failing call does not skip the rest. For a dead
    /// player, movement, camera, weapons, fists and the shader globals are left alone, while
    /// rotation constraints, tilt and pitch are always reset.
    /// </summary>
    private void Cleanup()
    {
        bool dead = nm != null && (nm.dead || nm.hp <= 0);
        try
        {
            if (rb != null)
            {
                rb.constraints = RigidbodyConstraints.FreezeRotation;
            }
        }
        catch { }

        try
        {
            if (cc != null)
            {
                cc.tiltRotationZ = 0f;
                if (!dead) cc.activated = true;
            }
        }
        catch { }

        try
        {
            if (nm != null && !dead)
            {
                nm.activated = true;
            }
        }
        catch { }

        try
        {
            if (!dead && MonoSingleton<GunControl>.Instance != null)
            {
                MonoSingleton<GunControl>.Instance.YesWeapon();
            }
        }
        catch { }

        try
        {
            if (!dead && MonoSingleton<FistControl>.Instance != null)
            {
                MonoSingleton<FistControl>.Instance.YesFist();
            }
        }
        catch { }

        try
        {
            if (MonoSingleton<TimeController>.Instance != null)
            {
                MonoSingleton<TimeController>.Instance.SetAllPitch(1f);
                MonoSingleton<TimeController>.Instance.controlPitch = true;
            }
        }
        catch { }

        try
        {
            if (!dead)
            {
                // The global shader floats _Deathness and _Sharpness are zeroed only while the
                // player is alive.
                Shader.SetGlobalFloat("_Deathness", 0f);
                Shader.SetGlobalFloat("_Sharpness", 0f);
            }
        }
        catch { }

        IsSprained = false;
        IsTumbling = false;
        IsSlamming = false;
    }
}
