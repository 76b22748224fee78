/*
 * Runs a throwable soap weapon. While the soap is GunControl's current weapon, a primary-fire
 * press either throws the soap, spawning a FlyingSoapProjectile from the camera, or plays an empty
 * click. The held or thrown state lives in the static HasSoap, which every instance shares and
 * which ReturnSoap resets. CurrentController tracks the most recently awoken or enabled instance,
 * so ReturnSoap can refresh that instance's visuals and play a catch sound. The visibility of
 * soapVisual always follows HasSoap through UpdateVisuals.
 */
using UnityEngine;

namespace UltraSlop
{
    public class CleanerSoapController : MonoBehaviour
    {
        public static CleanerSoapController? CurrentController { get; private set; }
        public static CleanerSoapController? Instance => CurrentController;
        public static bool HasSoap { get; set; } = true;
        /// <summary>
        /// Reads and writes the static flag, so setting it on one instance changes it for all
        /// instances.
        /// </summary>
        public bool hasSoap { get => HasSoap; set => HasSoap = value; }
        
        public GameObject? soapVisual;

        private AudioSource? audioSource;
        private AudioClip? throwClip;
        private AudioClip? emptyClickClip;
        private AudioClip? catchClip;

        private float throwCooldown = 0f;
        private GunControl? gc;

        /// <summary>
        /// Also true when no GunControl has been cached, in which case only the object's active
        /// state counts.
        /// </summary>
        public bool IsSoapCurrentlyHeld => gameObject.activeInHierarchy && (gc == null || gc.currentWeapon == gameObject);

        /// <summary>
        /// Creates this object's own AudioSource and fetches its three clips once, so the sound
        /// calls later only play them.
        /// </summary>
        private void Awake()
        {
            CurrentController = this;

            // Set up local audio source
            audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.playOnAwake = false;
            // A spatialBlend of zero makes playback fully 2D, so volume does not depend on
            // distance from the listener.
            audioSource.spatialBlend = 0f;
            audioSource.volume = 0.85f;

            // Pre-generate audio clips
            throwClip = CleaningAudioHelper.GetOrCreateClip("whoosh", 0.2f, 480f, false);
            emptyClickClip = CleaningAudioHelper.GetOrCreateClip("click", 0.08f, 1100f, false);
            catchClip = CleaningAudioHelper.GetOrCreateClip("pop", 0.2f, 720f, false);
        }

        private void OnEnable()
        {
            CurrentController = this;
            // GunControl is cached on enable; Update fetches it again if this is still null.
            gc = MonoSingleton<GunControl>.Instance;
            UpdateVisuals();
        }

        public static void ReturnSoap()
        {
            HasSoap = true;
            if (CurrentController != null)
            {
                CurrentController.OnSoapReturned();
            }
        }

        public void UpdateVisuals()
        {
            if (soapVisual != null)
            {
                // Both the object's active state and each child renderer are toggled, so the soap
                // stays hidden even if the object is reactivated elsewhere.
                soapVisual.SetActive(HasSoap);
                foreach (Renderer r in soapVisual.GetComponentsInChildren<Renderer>(true))
                {
                    r.enabled = HasSoap;
                }
            }
        }

        public void OnSoapReturned()
        {
            HasSoap = true;
            UpdateVisuals();
            if (audioSource != null && catchClip != null)
            {
                audioSource.pitch = UnityEngine.Random.Range(1.1f, 1.3f);
                audioSource.PlayOneShot(catchClip, 0.9f);
            }
        }

        private void Update()
        {
            if (MonoSingleton<OptionsManager>.Instance != null)
            {
                // Returning before the cooldown tick means the cooldown does not count down while
                // the game is paused or frozen.
                if (MonoSingleton<OptionsManager>.Instance.paused || MonoSingleton<OptionsManager>.Instance.frozen) return;
            }

            if (throwCooldown > 0f)
            {
                throwCooldown -= Time.deltaTime;
            }

            // 1) Verify we are equipped
            if (gc == null) gc = MonoSingleton<GunControl>.Instance;
            if (gc != null)
            {
                // When this is not the held weapon, the cooldown still ticks, but automatic
                // regaining and input handling are skipped.
                if (gc.currentWeapon != gameObject)
                {
                    return; // We are not currently the active weapon
                }
            }

            // 2) Automatically regain soap if flying soap projectile has returned/been destroyed
            if (!HasSoap && FlyingSoapProjectile.ActiveSoap == null)
            {
                // Update regains the soap on any held frame where no soap projectile is active, so
                // only the projectile's presence keeps the soap in the thrown state.
                HasSoap = true;
                UpdateVisuals();
            }

            // Safeguard: ensure visuals match HasSoap
            if (soapVisual != null && soapVisual.activeSelf != HasSoap)
            {
                UpdateVisuals();
            }

            // 3) Handle primary fire input
            InputManager im = MonoSingleton<InputManager>.Instance;
            bool fire1Pressed = false;
            if (im != null && im.InputSource != null && im.InputSource.Fire1.WasPerformedThisFrame)
            {
                fire1Pressed = true;
            }

            // For example, a throw sets the cooldown to 0.35 s, unpaused frames subtract their
            // deltaTime, and the next throw is accepted once the value reaches zero or below. An
            // empty click does not start a cooldown.
            if (fire1Pressed && throwCooldown <= 0f)
            {
                if (HasSoap)
                {
                    throwCooldown = 0.35f;
                    ThrowSoap();
                }
                else
                {
                    if (audioSource != null && emptyClickClip != null)
                    {
                        audioSource.pitch = 0.85f;
                        audioSource.PlayOneShot(emptyClickClip, 0.6f);
                    }
                }
            }
        }

        private void ThrowSoap()
        {
            // HasSoap is cleared before the projectile spawns, and from then on the regain check
            // in Update depends on FlyingSoapProjectile.ActiveSoap.
            HasSoap = false;
            UpdateVisuals();

            // Play throwing sound
            if (audioSource != null && throwClip != null)
            {
                audioSource.pitch = UnityEngine.Random.Range(0.95f, 1.15f);
                audioSource.PlayOneShot(throwClip, 0.85f);
            }

            // Spawn flying soap projectile
            CameraController cc = MonoSingleton<CameraController>.Instance;
            // Falls back to Camera.main when no CameraController instance exists.
            Vector3 origin = cc != null ? cc.transform.position : UnityEngine.Camera.main.transform.position;
            Vector3 dir = cc != null ? cc.transform.forward : UnityEngine.Camera.main.transform.forward;

            // The soap spawns 0.75 units ahead along the view direction and 0.15 units below the
            // camera.
            Vector3 spawnPos = origin + dir * 0.75f - Vector3.up * 0.15f;

            // Uses the configured values when the config entries exist, and otherwise defaults to
            // a speed of 55 and a damage of 4.5.
            float speed = PluginConfig.SoapSpeed != null ? PluginConfig.SoapSpeed.value : 55.0f;
            float damage = PluginConfig.SoapDamage != null ? PluginConfig.SoapDamage.value : 4.5f;
            FlyingSoapProjectile.Spawn(spawnPos, dir, speed, damage);
        }
    }
}
