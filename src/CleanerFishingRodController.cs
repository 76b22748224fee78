/*
 * Reads fire and cancel input on unpaused frames, casts a single hook from the camera toward the
 * aimed point, and draws a two-point line from the rod tip to the active hook. Only one hook is
 * tracked in activeHook: casting again or reeling in despawns the old one first, and the hook
 * reports its own destruction through OnHookDestroyed so the field is cleared. The looping whip
 * sound starts at cast and is stopped by the hook when it lands, despawns or is destroyed.
 * Disabling the rod despawns any hook and hides the line.
 */
using UnityEngine;

namespace UltraSlop;

public class CleanerFishingRodController : MonoBehaviour
{
    public Transform rodTip;

    public LineRenderer lineRenderer;

    public CleanerFishingHook activeHook;

    private AudioSource audioSource;

    private AudioSource flightAudioSource;

    private AudioClip castSnapClip;

    private AudioClip flightClip;

    private AudioClip reelClip;

    private float cooldownTimer;

    private const float CastCooldown = 0.35f;

    private CameraController cc;

    private GunControl gc;

    public bool IsRodCurrentlyHeld
    {
        get
        {
            // True only while the rod object is active and is the current weapon; if no GunControl
            // was found, being active is enough. The hook checks this each frame to decide whether
            // to keep drilling.
            return base.gameObject.activeInHierarchy && (gc == null || gc.currentWeapon == base.gameObject);
        }
    }

    public Vector3 RodTipPosition
    {
        get
        {
            if (!(rodTip != null))
            {
                // With no rodTip assigned, the line starts 1.5 units in front of the rod's own
                // transform.
                return base.transform.position + base.transform.forward * 1.5f;
            }
            return rodTip.position;
        }
    }

    private void Awake()
    {
        // 2D AudioSource mounted directly on rod model
        audioSource = base.gameObject.AddComponent<AudioSource>();
        audioSource.playOnAwake = false;
        audioSource.spatialBlend = 0f;
        audioSource.volume = 0.8f;

        // Dedicated looping flight whip source
        flightAudioSource = base.gameObject.AddComponent<AudioSource>();
        flightAudioSource.playOnAwake = false;
        flightAudioSource.spatialBlend = 0f;
        flightAudioSource.volume = 0.75f;
        flightAudioSource.loop = true;

        // Initialize procedural SFX clips
        castSnapClip = CleaningAudioHelper.CreateShortSnapClip("FishingCastSnap", 0.08f);
        flightClip = CleaningAudioHelper.GetOrCreateClip("whip", 0.4f, 580f, true);
        reelClip = CleaningAudioHelper.GetOrCreateClip("click", 0.15f, 950f, false);
    }

    private void OnEnable()
    {
        gc = MonoSingleton<GunControl>.Instance;

        if (MonoSingleton<NewMovement>.Instance != null)
        {
            cc = MonoSingleton<NewMovement>.Instance.cc;
        }

        // Ensure line renderer gets instant playable visual
        if (lineRenderer != null)
        {
            CleaningModelHelper.ApplyWhiplashLineVisual(lineRenderer);
        }
    }

    private void OnDisable()
    {
        // Despawn on the hook calls OnHookDestroyed back while activeHook still points to it,
        // which also stops sound and clears the field before the explicit null below.
        StopFlightSound();
        if (activeHook != null)
        {
            activeHook.Despawn();
            activeHook = null;
        }
        if (lineRenderer != null)
        {
            lineRenderer.enabled = false;
        }
    }

    private void Update()
    {
        // Respect game pause state
        if (MonoSingleton<OptionsManager>.Instance != null)
        {
            if (MonoSingleton<OptionsManager>.Instance.paused || MonoSingleton<OptionsManager>.Instance.frozen)
            {
                return;
            }
        }

        // Singletons may not exist yet when OnEnable ran, so both references are retried every
        // frame until found.
        if (gc == null)
        {
            gc = MonoSingleton<GunControl>.Instance;
        }
        if (cc == null && MonoSingleton<NewMovement>.Instance != null)
        {
            cc = MonoSingleton<NewMovement>.Instance.cc;
        }

        // Tick down cooldown timer
        if (cooldownTimer > 0f)
        {
            cooldownTimer -= Time.deltaTime;
        }

        bool firePressed = false;
        bool cancelPressed = false;

        // Input checks using the SDK InputManager singleton InputSource
        InputManager im = MonoSingleton<InputManager>.Instance;
        if (im != null && im.InputSource != null)
        {
            // Because IsPressed also counts, holding the button recasts every time the cooldown
            // expires; with the 0.35 s cooldown that is about three casts per second, each
            // replacing the previous hook.
            if (im.InputSource.Fire1.WasPerformedThisFrame || im.InputSource.Fire1.IsPressed)
            {
                firePressed = true;
            }
            if (im.InputSource.Fire2.WasPerformedThisFrame || im.InputSource.Fire2.IsPressed)
            {
                cancelPressed = true;
            }
        }

        // Trigger cast on LMB with cooldown to prevent lag/spam crashes
        if (firePressed && cooldownTimer <= 0f)
        {
            // The cooldown is armed before casting, so even a cast that misses everything waits
            // the full interval.
            cooldownTimer = CastCooldown;
            CastHook();
        }

        // Reel in on RMB (or cancel in flight/stuck in wall)
        if (cancelPressed && activeHook != null)
        {
            ReelIn();
        }
    }

    private void LateUpdate()
    {
        if (lineRenderer != null)
        {
            // The gameObject test uses Unity's overloaded null check, catching a hook destroyed
            // this frame before its callback cleared activeHook.
            if (activeHook != null && activeHook.gameObject != null)
            {
                lineRenderer.enabled = true;
                lineRenderer.positionCount = 2;
                lineRenderer.SetPosition(0, RodTipPosition);
                lineRenderer.SetPosition(1, activeHook.transform.position);
            }
            else
            {
                lineRenderer.enabled = false;
            }
        }
    }

    private void CastHook()
    {
        // If there's already an active hook, detach and destroy it first
        if (activeHook != null)
        {
            // Clearing the field right away matters because Destroy is deferred; the new hook
            // assigned below must not be confused with the old one.
            activeHook.Despawn();
            activeHook = null;
        }

        // Camera aim origin & forward vector
        Vector3 camPos = cc != null ? cc.transform.position : base.transform.position;
        Vector3 camFwd = cc != null ? cc.transform.forward : base.transform.forward;

        // Raycast forward to find where we are aiming
        Vector3 targetPoint;
        LayerMask mask = LayerMaskDefaults.Get(LMD.EnemiesAndEnvironment);
        // Aim is taken from the camera, not the rod; a miss uses a point 100 units straight ahead.
        if (Physics.Raycast(camPos, camFwd, out var hit, 100f, mask, QueryTriggerInteraction.Ignore))
        {
            targetPoint = hit.point;
        }
        else
        {
            targetPoint = camPos + camFwd * 100f;
        }

        // Start position offset slightly forward so it doesn't block camera box
        Vector3 startPos = camPos + camFwd * 0.6f;
        // Direction runs from the launch point to the aimed point, so the hook converges on what
        // the crosshair hits instead of flying parallel to the camera ray.
        Vector3 launchDir = (targetPoint - startPos).normalized;

        // Create the hook game object
        GameObject hookObj = new GameObject("CleanerFishingHook");
        hookObj.transform.position = startPos;
        hookObj.transform.rotation = Quaternion.LookRotation(launchDir);

        // Visual child mesh at exact asset offsets!
        GameObject visual = new GameObject("HookVisual");
        visual.transform.SetParent(hookObj.transform, false);
        visual.transform.localPosition = new Vector3(-0.0475f, 0.0839f, 0.5231f);
        visual.transform.localRotation = Quaternion.identity;
        visual.transform.localScale = Vector3.one;

        // Attach mesh and material
        Mesh hookMesh = CleaningModelHelper.GetRodHookMesh();
        MeshFilter mf = visual.AddComponent<MeshFilter>();
        mf.sharedMesh = hookMesh;

        MeshRenderer mr = visual.AddComponent<MeshRenderer>();
        mr.sharedMaterial = CleaningModelHelper.GetHookMaterial();

        // No colliders are added to the hook so it never collides with the player's body

        // Add the hook controller
        activeHook = hookObj.AddComponent<CleanerFishingHook>();
        // Falls back to 85 units per second when the config entry is missing.
        float speed = PluginConfig.FishingRodHookSpeed != null ? PluginConfig.FishingRodHookSpeed.value : 85f;
        // Launch resets the hook's flags and flight timer and sets its initial velocity; gravity
        // and collision are then handled by the hook's own Update.
        activeHook.Launch(this, startPos, launchDir, speed);

        // Enable line render
        if (lineRenderer != null)
        {
            CleaningModelHelper.ApplyWhiplashLineVisual(lineRenderer);
            lineRenderer.enabled = true;
            // The second point starts at the launch position for this frame; LateUpdate then
            // follows the hook's transform.
            lineRenderer.SetPosition(0, RodTipPosition);
            lineRenderer.SetPosition(1, startPos);
        }

        // Play procedural cast snap
        if (castSnapClip != null && audioSource != null)
        {
            audioSource.PlayOneShot(castSnapClip, 0.7f);
        }

        // Play continuous whip flight loop
        if (flightClip != null && flightAudioSource != null)
        {
            // Clip and loop are set again on each cast, and Play restarts the loop from the
            // beginning if it was still running.
            flightAudioSource.clip = flightClip;
            flightAudioSource.loop = true;
            flightAudioSource.Play();
        }
    }

    public void StopFlightSound()
    {
        if (flightAudioSource != null && flightAudioSource.isPlaying)
        {
            flightAudioSource.Stop();
        }
    }

    public void ReelIn()
    {
        StopFlightSound();
        if (activeHook != null)
        {
            activeHook.Despawn();
            activeHook = null;
        }

        // Play retraction reel click sound
        if (reelClip != null && audioSource != null)
        {
            audioSource.PlayOneShot(reelClip, 0.7f);
        }
    }

    public void OnHookDestroyed(CleanerFishingHook hook)
    {
        StopFlightSound();
        // Only a hook that is still the active one clears the field, so an older hook destroyed
        // late cannot drop a newer cast.
        if (activeHook == hook)
        {
            activeHook = null;
        }
    }
}
