/*
 * Builds cleaning-themed weapons and lets the player ride thrown revolver coins. Each Setup method
 * gets a visual from CleaningModelHelper and attaches the game's Washer or Vacuum component, or a
 * cleaner controller, with particle systems, audio sources and generated clips; non-public fields
 * are filled through reflection handles cached once per class. CoinRider mounts the player on a
 * fast coin in Update, pins the player to it in LateUpdate, and dismounts on jump, slide, coin
 * loss or a hammer hit, which flings the player and relaunches a coin. While mounted, collisions
 * between the player and that coin are ignored. CoinFlightTracker supplies the flight time that
 * mounting requires, and CoinTossTracker rolls per-level toss counts back to a checkpoint
 * snapshot.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltraSlop
{
    /// <summary>
    /// Stateless apart from the reflection handles, so the setup methods can be called in any order
    /// and as often as needed; each call creates new objects, materials and components.
    /// </summary>
    public static class CleaningWeaponFactory
    {
        /// <summary>
        /// GetField returns null when a field of that name does not exist, and every SetValue below
        /// goes through ?., so a missing field is skipped without error and the component keeps its
        /// own value.
        /// </summary>
        private static FieldInfo fWasherClick = typeof(Washer).GetField("click", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        private static FieldInfo fWasherTriggerOn = typeof(Washer).GetField("triggerOn", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        private static FieldInfo fWasherTriggerOff = typeof(Washer).GetField("triggerOff", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        private static FieldInfo fWasherNozzles = typeof(Washer).GetField("nozzles", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        private static FieldInfo fWasherMusicStarted = typeof(Washer).GetField("musicStarted", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// Vacuum handles, resolved the same way as the Washer ones above and equally tolerant of a
        /// field that cannot be found.
        /// </summary>
        private static FieldInfo fVacSuckPoint = typeof(Vacuum).GetField("_suckPoint", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        private static FieldInfo fVacSuckBox = typeof(Vacuum).GetField("_suckBox", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        private static FieldInfo fVacConsumeSound = typeof(Vacuum).GetField("_consumeSound", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        private static FieldInfo fVacSuckSound = typeof(Vacuum).GetField("_suckSound", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        private static FieldInfo fVacSuckSystem = typeof(Vacuum).GetField("_suckSystem", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        private static FieldInfo fVacBlowSystem = typeof(Vacuum).GetField("_blowSystem", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        private static FieldInfo fVacSuckStart = typeof(Vacuum).GetField("suckStartSound", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        private static FieldInfo fVacSuckLoop = typeof(Vacuum).GetField("suckLoopSound", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        private static FieldInfo fVacSuckStop = typeof(Vacuum).GetField("suckStopSound", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        private static FieldInfo fVacSuckStuck = typeof(Vacuum).GetField("suckStuckSound", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        private static FieldInfo fVacSuckStuckLoop = typeof(Vacuum).GetField("suckStuckLoopSound", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        private static FieldInfo fVacBlowStart = typeof(Vacuum).GetField("blowStartSound", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        private static FieldInfo fVacBlowLoop = typeof(Vacuum).GetField("blowLoopSound", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        private static FieldInfo fVacBlowStop = typeof(Vacuum).GetField("blowStopSound", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        private static FieldInfo fVacMusicStarted = typeof(Vacuum).GetField("musicStarted", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// Builds the spray nozzle under weaponObj; the visual and its nozzle children come from
        /// the hand bone.
        /// </summary>
        public static void SetupWasherWeapon(GameObject weaponObj, Transform handBone, Shader shader)
        {
            GameObject visual = CleaningModelHelper.CreateWasherVisual(handBone, shader);
            // FindDeepChild searches by name below the visual; a nozzle that is not found becomes
            // null here and blocks the nozzle assignment at the end.
            GameObject nozzle1 = CleaningModelHelper.FindDeepChild(visual.transform, "Nozzle1")?.gameObject;
            GameObject nozzle2 = CleaningModelHelper.FindDeepChild(visual.transform, "Nozzle2")?.gameObject;
            GameObject nozzle3 = CleaningModelHelper.FindDeepChild(visual.transform, "Nozzle3")?.gameObject;

            // The spray is parented to weaponObj, not to the visual, so its offset is in weapon
            // space; the 90 degree yaw turns the emitter's forward axis toward local +x.
            GameObject sprayObj = new GameObject("Spray");
            sprayObj.transform.SetParent(weaponObj.transform, false);
            sprayObj.transform.localPosition = new Vector3(0.14f, 0.04f, 0f);
            sprayObj.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
            sprayObj.transform.localScale = Vector3.one;

            // Non-spatial looping source; it is only configured here, and nothing in this method
            // starts it.
            AudioSource audioSource = sprayObj.AddComponent<AudioSource>();
            audioSource.playOnAwake = false;
            audioSource.loop = true;
            audioSource.spatialBlend = 0f;
            audioSource.volume = 0.75f;
            audioSource.clip = CleaningAudioHelper.GetOrCreateClip("water", 1.5f, 220f, isLoop: true);

            // AddComponent<ParticleSystem> also adds a ParticleSystemRenderer, which is why the
            // GetComponent call further down normally finds one.
            ParticleSystem particleSystem = sprayObj.AddComponent<ParticleSystem>();
            // Particle modules are struct views, but Unity writes each property assignment
            // straight through to the system, so editing the local copy is enough.
            ParticleSystem.MainModule m = particleSystem.main;
            m.playOnAwake = false;
            m.loop = true;
            m.startLifetime = 0.5f;
            m.startSpeed = 100f;
            m.startSize = 0.09f;
            m.startColor = new Color(0.6f, 0.85f, 1f, 0.7f);
            // World simulation space keeps emitted droplets on their path when the weapon or
            // camera turns after they leave the nozzle.
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            // At 1000 particles per second with a 0.5 s lifetime about 500 are alive at once, well
            // under this cap of 1200.
            m.maxParticles = 1200;

            ParticleSystem.EmissionModule e = particleSystem.emission;
            e.rateOverTime = 1000f;

            ParticleSystem.ShapeModule s = particleSystem.shape;
            s.shapeType = ParticleSystemShapeType.Cone;
            s.angle = 11f;
            s.radius = 0.04f;

            // World collision sends OnParticleCollision messages to whatever is hit; bounce 0 and
            // lifetimeLoss 1 make a droplet die on its first contact.
            ParticleSystem.CollisionModule col = particleSystem.collision;
            col.enabled = true;
            col.type = ParticleSystemCollisionType.World;
            col.sendCollisionMessages = true;
            col.collidesWith = LayerMaskDefaults.Get(LMD.Environment | LMD.Enemies);
            col.bounce = 0f;
            col.lifetimeLoss = 1f;

            ParticleSystemRenderer renderer = sprayObj.GetComponent<ParticleSystemRenderer>();
            if (renderer != null)
            {
                // Falls back to the Standard shader when the unlit particle shader cannot be found
                // by name.
                renderer.material = new Material(Shader.Find("Particles/Standard Unlit") ?? Shader.Find("Standard"));
                renderer.material.color = new Color(0.65f, 0.9f, 1f, 0.65f);
            }

            // Created disabled and handed to the Washer, which holds it through correctCameraView.
            CorrectCameraView viewControl = sprayObj.AddComponent<CorrectCameraView>();
            viewControl.targetObject = sprayObj.transform;
            viewControl.canModifyTarget = false;
            viewControl.enabled = false;

            Washer washer = sprayObj.AddComponent<Washer>();
            washer.part = particleSystem;
            washer.correctCameraView = viewControl;

            // The three click clips differ only in length and the third argument, so each trigger
            // sound gets its own clip.
            AudioClip clickClip = CleaningAudioHelper.GetOrCreateClip("click", 0.08f, 1200f, false);
            AudioClip triggerOnClip = CleaningAudioHelper.GetOrCreateClip("click", 0.1f, 900f, false);
            AudioClip triggerOffClip = CleaningAudioHelper.GetOrCreateClip("click", 0.1f, 750f, false);

            fWasherClick?.SetValue(washer, clickClip);
            fWasherTriggerOn?.SetValue(washer, triggerOnClip);
            fWasherTriggerOff?.SetValue(washer, triggerOffClip);
            fWasherMusicStarted?.SetValue(washer, true);

            // The nozzle array is written only when all three children were found; otherwise the
            // Washer's field is left unchanged.
            if (nozzle1 != null && nozzle2 != null && nozzle3 != null)
            {
                fWasherNozzles?.SetValue(washer, new GameObject[] { nozzle1, nozzle2, nozzle3 });
            }
        }

        /// <summary>
        /// The repulsion flag changes only the particle colours; all geometry, audio and field
        /// wiring is the same for both variants.
        /// </summary>
        public static void SetupVacuumWeapon(GameObject weaponObj, Transform handBone, Shader shader, bool isRepulsionVariation = false)
        {
            GameObject visual = CleaningModelHelper.CreateVacuumVisual(handBone, shader);
            // Logic is parented to the visual, with the same 90 degree yaw as the washer spray, so
            // the children's local +z points out of the nozzle.
            GameObject logicRoot = new GameObject("VacuumLogic");
            logicRoot.transform.SetParent(visual.transform, false);
            logicRoot.transform.localPosition = new Vector3(0.18f, 0.04f, 0f);
            logicRoot.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);

            GameObject suckPointObj = new GameObject("Succ Point");
            suckPointObj.transform.SetParent(logicRoot.transform, false);
            suckPointObj.transform.localPosition = new Vector3(0f, 0f, 0.2f);

            // The 7-unit-deep trigger box centred 3.5 units ahead spans local z 0 to 7, starting
            // at the logic root and reaching out in front of it.
            GameObject suckZoneObj = new GameObject("Succ Zone");
            suckZoneObj.transform.SetParent(logicRoot.transform, false);
            suckZoneObj.transform.localPosition = new Vector3(0f, 0f, 3.5f);
            var suckBox = suckZoneObj.AddComponent<BoxCollider>();
            suckBox.size = new Vector3(3.0f, 3.0f, 7.0f);
            suckBox.isTrigger = true;

            // Two sources share the logic root: this one is given no clip here and is handed to
            // the Vacuum, while the second carries the consume splat.
            AudioSource suckAudio = logicRoot.AddComponent<AudioSource>();
            suckAudio.playOnAwake = false;
            suckAudio.loop = false;
            suckAudio.spatialBlend = 0f;
            suckAudio.volume = 0.8f;

            AudioSource consumeAudio = logicRoot.AddComponent<AudioSource>();
            consumeAudio.playOnAwake = false;
            consumeAudio.loop = false;
            consumeAudio.spatialBlend = 0f;
            consumeAudio.volume = 0.85f;
            consumeAudio.clip = CleaningAudioHelper.GetOrCreateClip("splat", 0.3f, 300f, false);

            GameObject suckSysObj = new GameObject("SuckSystem");
            suckSysObj.transform.SetParent(logicRoot.transform, false);
            suckSysObj.transform.localPosition = new Vector3(0f, 0f, 2f);
            ParticleSystem suckSys = suckSysObj.AddComponent<ParticleSystem>();
            var mainSuck = suckSys.main;
            mainSuck.playOnAwake = false;
            mainSuck.loop = true;
            mainSuck.startLifetime = 0.3f;
            // A negative start speed sends particles backwards along their emission direction, so
            // emitting 2 units out makes them drift back toward the nozzle, about 4.5 units over
            // the 0.3 s lifetime.
            mainSuck.startSpeed = -15f;
            mainSuck.startSize = 0.12f;
            mainSuck.startColor = isRepulsionVariation ? new Color(1f, 0.45f, 0.2f, 0.7f) : new Color(0.9f, 0.9f, 0.95f, 0.5f);

            ParticleSystemRenderer suckR = suckSysObj.GetComponent<ParticleSystemRenderer>();
            if (suckR != null)
            {
                suckR.material = new Material(Shader.Find("Particles/Standard Unlit") ?? Shader.Find("Standard"));
            }

            // The blow stream starts 0.8 units out and travels outward at 35 units per second,
            // about 8.75 units in its 0.25 s lifetime.
            GameObject blowSysObj = new GameObject("BlowSystem");
            blowSysObj.transform.SetParent(logicRoot.transform, false);
            blowSysObj.transform.localPosition = new Vector3(0f, 0f, 0.8f);
            ParticleSystem blowSys = blowSysObj.AddComponent<ParticleSystem>();
            var mainBlow = blowSys.main;
            mainBlow.playOnAwake = false;
            mainBlow.loop = true;
            mainBlow.startLifetime = 0.25f;
            mainBlow.startSpeed = 35f;
            mainBlow.startSize = 0.18f;
            mainBlow.startColor = isRepulsionVariation ? new Color(1f, 0.35f, 0.15f, 0.85f) : new Color(0.85f, 0.95f, 1f, 0.6f);

            ParticleSystemRenderer blowR = blowSysObj.GetComponent<ParticleSystemRenderer>();
            if (blowR != null)
            {
                blowR.material = new Material(Shader.Find("Particles/Standard Unlit") ?? Shader.Find("Standard"));
            }

            // The Vacuum is added only after every object it references exists, and the fields
            // below are set right after.
            Vacuum vacuum = logicRoot.AddComponent<Vacuum>();

            AudioClip suckStartClip = CleaningAudioHelper.GetOrCreateClip("wind", 0.4f, 400f, false);
            AudioClip suckLoopClip = CleaningAudioHelper.GetOrCreateClip("wind", 1.5f, 350f, true);
            AudioClip suckStopClip = CleaningAudioHelper.GetOrCreateClip("wind", 0.4f, 250f, false);
            AudioClip suckStuckClip = CleaningAudioHelper.GetOrCreateClip("splat", 0.3f, 500f, false);
            AudioClip suckStuckLoopClip = CleaningAudioHelper.GetOrCreateClip("wind", 1.5f, 500f, true);
            AudioClip blowStartClip = CleaningAudioHelper.GetOrCreateClip("whoosh", 0.3f, 450f, false);
            AudioClip blowLoopClip = CleaningAudioHelper.GetOrCreateClip("whoosh", 1.5f, 420f, true);
            AudioClip blowStopClip = CleaningAudioHelper.GetOrCreateClip("whoosh", 0.3f, 300f, false);

            // Wires the suck point, trigger box, both audio sources, both particle systems and the
            // generated clips into the Vacuum's non-public fields.
            fVacSuckPoint?.SetValue(vacuum, suckPointObj.transform);
            fVacSuckBox?.SetValue(vacuum, suckBox);
            fVacSuckSound?.SetValue(vacuum, suckAudio);
            fVacConsumeSound?.SetValue(vacuum, consumeAudio);
            fVacSuckSystem?.SetValue(vacuum, suckSys);
            fVacBlowSystem?.SetValue(vacuum, blowSys);
            fVacSuckStart?.SetValue(vacuum, suckStartClip);
            fVacSuckLoop?.SetValue(vacuum, suckLoopClip);
            fVacSuckStop?.SetValue(vacuum, suckStopClip);
            fVacSuckStuck?.SetValue(vacuum, suckStuckClip);
            fVacSuckStuckLoop?.SetValue(vacuum, suckStuckLoopClip);
            fVacBlowStart?.SetValue(vacuum, blowStartClip);
            fVacBlowLoop?.SetValue(vacuum, blowLoopClip);
            fVacBlowStop?.SetValue(vacuum, blowStopClip);
            fVacMusicStarted?.SetValue(vacuum, true);
        }

        /// <summary>
        /// The rod tip transform is returned by the helper through the out parameter and handed to
        /// the controller together with the line.
        /// </summary>
        public static void SetupFishingRodWeapon(GameObject weaponObj, Transform handBone, Shader shader)
        {
            GameObject visual = CleaningModelHelper.CreateFishingRodVisual(handBone, shader, out Transform rodTip);
            // A two-point world-space line that starts disabled; this method gives it no
            // positions, only visual styling.
            LineRenderer line = visual.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = 2;
            line.enabled = false;

            CleaningModelHelper.ApplyWhiplashLineVisual(line);

            var controller = weaponObj.AddComponent<CleanerFishingRodController>();
            controller.rodTip = rodTip;
            controller.lineRenderer = line;
        }

        /// <summary>
        /// The soap visual is stored on the controller so it can reach the object built from the
        /// hand bone.
        /// </summary>
        public static void SetupSoapWeapon(GameObject weaponObj, Transform handBone, Shader shader)
        {
            GameObject visual = CleaningModelHelper.CreateSoapVisual(handBone, shader);
            var controller = weaponObj.AddComponent<CleanerSoapController>();
            controller.soapVisual = visual;
        }
    }

    /// <summary>
    /// Spawn time is stamped in Awake; HitCoinWithHammer resets it to restart the count for a
    /// relaunched coin.
    /// </summary>
    public class CoinFlightTracker : MonoBehaviour
    {
        public float spawnTime;

        private void Awake()
        {
            spawnTime = Time.time;
        }

        /// <summary>
        /// Elapsed seconds since spawnTime, read by CheckProximityMount to enforce the minimum
        /// flight time.
        /// </summary>
        public float FlightTime => Time.time - spawnTime;
    }

    /// <summary>
    /// Added to a coin the first time it is mounted; only its presence is checked in the shown
    /// code.
    /// </summary>
    public class RiddenCoinMarker : MonoBehaviour
    {
        public bool wasRidden = true;
    }

    /// <summary>
    /// Lives on the object carrying NewMovement. Riding lasts while CurrentCoin is non-null, and
    /// every exit goes through Dismount so collisions and cooldowns are restored.
    /// </summary>
    public class CoinRider : MonoBehaviour
    {
        private NewMovement nm;
        private CameraController cc;
        /// <summary>
        /// Counts down every Update and blocks proximity mounting while above zero; it is set to
        /// 0.4 on mount, 0.5 on dismount and 0.8 after a hammer hit.
        /// </summary>
        private float mountCooldown;
        private Coin lastRiddenCoin;
        /// <summary>
        /// Starts well in the past so the one-second re-mount block on lastRiddenCoin cannot fire
        /// before any real dismount.
        /// </summary>
        private float lastDismountTime = -10f;
        /// <summary>
        /// Fallback radius when the config entry is missing.
        /// </summary>
        public const float MountRadius = 1.8f;

        public static CoinRider Instance { get; private set; }
        public Coin CurrentCoin { get; private set; }
        public bool IsRiding => CurrentCoin != null;
        public Coin LastRiddenCoin => lastRiddenCoin;

        private void Awake()
        {
            // Whichever instance woke last becomes the static Instance.
            Instance = this;
            nm = GetComponent<NewMovement>();
            if (nm != null)
            {
                cc = nm.cc;
            }
        }

        private void Update()
        {
            // The cooldown may go slightly negative; only the comparison with zero matters.
            if (mountCooldown > 0f) mountCooldown -= Time.deltaTime;

            // Turning the feature off mid-ride dismounts with zero velocity, which leaves the
            // player's current velocity untouched.
            if (PluginConfig.CoinRiding == null || !PluginConfig.CoinRiding.value)
            {
                if (IsRiding) Dismount(Vector3.zero);
                return;
            }

            if (nm == null) return;

            // Clear leftover ground and slope check locks while not riding a rocket
            if (nm.ridingRocket == null)
            {
                // Each loop calls StopForceOff repeatedly until the forcedOff counter reads zero.
                if (nm.gc != null && nm.gc.forcedOff > 0)
                {
                    while (nm.gc.forcedOff > 0) nm.gc.StopForceOff();
                }
                if (nm.slopeCheck != null && nm.slopeCheck.forcedOff > 0)
                {
                    while (nm.slopeCheck.forcedOff > 0) nm.slopeCheck.StopForceOff();
                }
            }

            if (IsRiding)
            {
                // Dismount if the coin was shot
                if (CurrentCoin != null && (CurrentCoin.shot || CurrentCoin.shotByEnemy))
                {
                    // The ridden coin's explosion is disarmed before leaving it.
                    var expl = CurrentCoin.GetComponent<RiddenCoinExplosion>();
                    if (expl != null) expl.Disarm();

                    // The player leaves with the coin's velocity, or keeps their own when the coin
                    // has no rigidbody.
                    var velocity = (CurrentCoin.rb != null) ? CurrentCoin.rb.velocity : (nm.rb != null ? nm.rb.velocity : Vector3.zero);
                    Dismount(velocity);
                    return;
                }

                // Speed below about 1.41 units per second (squared magnitude under 2) counts as
                // the coin having stopped, which also ends the ride.
                if (CurrentCoin == null || !CurrentCoin.gameObject.activeInHierarchy || CurrentCoin.rb == null || CurrentCoin.rb.velocity.sqrMagnitude < 2f)
                {
                    var velocity = (CurrentCoin != null && CurrentCoin.rb != null) ? CurrentCoin.rb.velocity : (nm.rb != null ? nm.rb.velocity : Vector3.zero);
                    Dismount(velocity);
                    return;
                }

                bool jump = false;
                bool slide = false;

                // Input read failures are swallowed and treated as no press this frame.
                try
                {
                    var source = MonoSingleton<InputManager>.Instance?.InputSource;
                    if (source != null)
                    {
                        jump = source.Jump.WasPerformedThisFrame;
                        slide = source.Slide.WasPerformedThisFrame;
                    }
                }
                catch { }

                // Jump wins over slide in the same frame. Example: coin moving at (10,0,0) and
                // player facing (0,0,1) gives an exit velocity of (10,18,8).
                if (jump)
                {
                    var velocity = ((CurrentCoin.rb != null) ? CurrentCoin.rb.velocity : Vector3.zero) +
                                   Vector3.up * 18f +
                                   nm.transform.forward * 8f;
                    Dismount(velocity);
                    return;
                }

                // Slide adds 14 along the player's forward to the coin's velocity, with no upward
                // boost.
                if (slide)
                {
                    var velocity = ((CurrentCoin.rb != null) ? CurrentCoin.rb.velocity : Vector3.zero) +
                                   nm.transform.forward * 14f;
                    Dismount(velocity);
                    return;
                }
            }
            else
            {
                // Proximity mounting is tried only while not riding and after the cooldown has run
                // out.
                if (mountCooldown <= 0f)
                {
                    CheckProximityMount();
                }
            }
        }

        /// <summary>
        /// Runs after Update each frame, so it overrides the movement for that frame and keeps the
        /// player glued to the coin.
        /// </summary>
        private void LateUpdate()
        {
            if (!IsRiding || CurrentCoin == null || nm == null) return;

            // A shot, inactive or bodiless coin ends the ride here without changing the player's
            // velocity.
            if (CurrentCoin.shot || !CurrentCoin.gameObject.activeInHierarchy || CurrentCoin.rb == null)
            {
                Dismount(Vector3.zero);
                return;
            }

            // The player stands 1.15 units above the coin; both transform and rigidbody position
            // are set, and velocity matches the coin's so physics between frames stays in step.
            Vector3 rideOffset = Vector3.up * (float)1.15;
            Vector3 target = CurrentCoin.transform.position + rideOffset;
            nm.transform.position = target;

            if (nm.rb != null)
            {
                nm.rb.position = target;
                nm.rb.velocity = CurrentCoin.rb.velocity;
            }
        }

        /// <summary>
        /// Mounts the first coin in the tracker's list that passes every filter, then stops
        /// searching.
        /// </summary>
        private void CheckProximityMount()
        {
            CoinTracker tracker = MonoSingleton<CoinTracker>.Instance;
            if (tracker == null || tracker.revolverCoinsList == null) return;

            // The player centre is taken 1.1 units above the transform position.
            Vector3 playerCenter = nm.transform.position + Vector3.up * 1.1f;

            foreach (var c in tracker.revolverCoinsList)
            {
                if (c == null || c.shot || !c.gameObject.activeInHierarchy || c.rb == null) continue;

                // Coins slower than 2 units per second (squared magnitude under 4) are ignored.
                if (c.rb.velocity.sqrMagnitude < 4f) continue;

                var flightTracker = c.GetComponent<CoinFlightTracker>();
                // A coin without a flight tracker counts as zero flight time, so it fails any
                // positive minimum; the default minimum is 0.5 s.
                float flightTime = flightTracker != null ? flightTracker.FlightTime : 0f;
                float minFlight = PluginConfig.CoinMinFlightTime != null ? PluginConfig.CoinMinFlightTime.value : 0.5f;
                if (flightTime < minFlight) continue;

                // The coin just left cannot be re-mounted until one second after the dismount.
                if (c == lastRiddenCoin && (Time.time - lastDismountTime) < 1f) continue;

                Vector3 coinPos = c.transform.position;
                float mountRadius = PluginConfig.CoinMountRadius != null ? PluginConfig.CoinMountRadius.value : MountRadius;
                float dist3d = Vector3.Distance(playerCenter, coinPos);
                float distXZ = Vector2.Distance(new Vector2(playerCenter.x, playerCenter.z), new Vector2(coinPos.x, coinPos.z));
                float distY = Mathf.Abs(coinPos.y - playerCenter.y);

                // A sphere or cylinder test: with radius 1.8 the cylinder is 1.53 wide and reaches
                // 1.98 up or down. A coin 1.5 across and 1.5 above is 2.12 away in 3D, so the
                // sphere fails but the cylinder mounts it.
                if (dist3d <= mountRadius || (distXZ <= mountRadius * 0.85f && distY <= mountRadius * 1.1f))
                {
                    MountCoin(c);
                    return;
                }
            }
        }

        /// <summary>
        /// Public entry point as well as the target of proximity mounting; a shot coin or a missing
        /// NewMovement is refused.
        /// </summary>
        public void MountCoin(Coin coin)
        {
            if (coin == null || coin.shot || nm == null) return;

            CurrentCoin = coin;
            mountCooldown = 0.4f;

            if (coin.GetComponent<RiddenCoinMarker>() == null)
            {
                coin.gameObject.AddComponent<RiddenCoinMarker>();
            }
            coin.doubled = true;
            if (coin.GetComponent<RiddenCoinExplosion>() == null)
            {
                coin.gameObject.AddComponent<RiddenCoinExplosion>();
            }

            if (nm.playerCollider != null)
            {
                // Collisions between the player collider and every coin collider are ignored, so
                // being pinned onto the coin does not push the two apart.
                Collider[] coinCols = coin.GetComponentsInChildren<Collider>();
                foreach (var cCol in coinCols)
                {
                    if (cCol != null)
                    {
                        Physics.IgnoreCollision(nm.playerCollider, cCol, true);
                    }
                }
            }

            if (cc != null)
            {
                cc.CameraShake(0.25f);
            }
        }

        /// <summary>
        /// Records the coin and time for the re-mount block, restores the collisions that MountCoin
        /// turned off, and clears the ride.
        /// </summary>
        public void Dismount(Vector3 exitVelocity)
        {
            if (!IsRiding) return;

            lastRiddenCoin = CurrentCoin;
            lastDismountTime = Time.time;

            if (CurrentCoin != null && nm != null && nm.playerCollider != null)
            {
                Collider[] coinCols = CurrentCoin.GetComponentsInChildren<Collider>();
                foreach (var cCol in coinCols)
                {
                    if (cCol != null)
                    {
                        Physics.IgnoreCollision(nm.playerCollider, cCol, false);
                    }
                }
            }

            CurrentCoin = null;
            mountCooldown = 0.5f;

            // Only a velocity with squared magnitude above 0.1 is applied, so dismounting with
            // Vector3.zero keeps the player's existing motion.
            if (nm != null && exitVelocity.sqrMagnitude > 0.1f)
            {
                if (nm.rb != null)
                {
                    nm.rb.velocity = exitVelocity;
                }
            }
        }

        /// <summary>
        /// Does nothing unless a coin is being ridden.
        /// </summary>
        public void HitCoinWithHammer(ShotgunHammer hammer)
        {
            if (!IsRiding || CurrentCoin == null) return;

            Coin hitCoin = CurrentCoin;

            // 1. Disarm the ridden coin's explosion timer
            var riddenExpl = hitCoin.GetComponent<RiddenCoinExplosion>();
            if (riddenExpl != null)
            {
                riddenExpl.Disarm();
                // The component is removed after disarming; a later MountCoin on this coin would
                // add a fresh one.
                UnityEngine.Object.Destroy(riddenExpl);
            }

            // 2. Get hammer direction
            Vector3 hammerDir = Vector3.forward;
            // Aim direction falls back from this rider's camera to the singleton camera, then to
            // the player's forward, and finally to world forward.
            if (cc != null)
            {
                hammerDir = cc.transform.forward;
            }
            else if (MonoSingleton<CameraController>.Instance != null)
            {
                hammerDir = MonoSingleton<CameraController>.Instance.transform.forward;
            }
            else if (nm != null)
            {
                hammerDir = nm.transform.forward;
            }

            // 3. Dismount immediately and send player flying!
            float speedPower = 50f;
            // Launch speed starts at 50 and grows by 12 per hammer tier read through Traverse;
            // tier 2 gives 74. A failed read leaves it at 50.
            if (hammer != null)
            {
                try
                {
                    int tier = HarmonyLib.Traverse.Create(hammer).Field<int>("tier").Value;
                    speedPower += tier * 12f;
                }
                catch { }
            }
            
            // The player goes 14 up and 7 back against the aim; aiming level north gives
            // (0,14,-7).
            Vector3 playerFlingVelocity = (Vector3.up * 14f) - (hammerDir * 7f);
            Dismount(playerFlingVelocity);
            // Set after Dismount so it replaces the 0.5 cooldown that Dismount sets.
            mountCooldown = 0.8f;

            // 4. Add buffs
            if (MonoSingleton<TimeController>.Instance != null)
            {
                MonoSingleton<TimeController>.Instance.ParryFlash();
            }

            if (cc != null)
            {
                cc.CameraShake(0.6f);
            }

            if (nm != null)
            {
                nm.FullStamina();
            }

            // 5. Mark the hit coin as speed-checked and punch-deflect it
            try
            {
                // The private flag is set and shot is cleared before DelayedPunchflection is
                // called; a failure is logged and the rest of the method still runs.
                HarmonyLib.Traverse.Create(hitCoin).Field<bool>("checkingSpeed").Value = true;
                hitCoin.shot = false;
                hitCoin.DelayedPunchflection();
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning($"[UltraSlop] Error during coin DelayedPunchflection: {e}");
            }

            // 6. Find next latest thrown coin
            Coin nextRiddenCoin = null;
            CoinTracker tracker = MonoSingleton<CoinTracker>.Instance;
            if (tracker != null && tracker.revolverCoinsList != null)
            {
                // Scans from the end of the list, so it picks the most recently added active coin
                // other than the one just hit.
                for (int i = tracker.revolverCoinsList.Count - 1; i >= 0; i--)
                {
                    var coinCandidate = tracker.revolverCoinsList[i];
                    if (coinCandidate != null && coinCandidate != hitCoin && coinCandidate.gameObject.activeInHierarchy)
                    {
                        nextRiddenCoin = coinCandidate;
                        break;
                    }
                }
            }

            // 7. Launch the next coin along the hammer direction, or the hit coin if there is none
            float coinLaunchSpeed = speedPower;
            
            if (nextRiddenCoin != null)
            {
                // Disarm the next coin's explosion
                var newRiddenExpl = nextRiddenCoin.GetComponent<RiddenCoinExplosion>();
                if (newRiddenExpl != null)
                {
                    newRiddenExpl.Disarm();
                    UnityEngine.Object.Destroy(newRiddenExpl);
                }

                // Restart flight timer for rideability
                var trackerComp = nextRiddenCoin.GetComponent<CoinFlightTracker>();
                if (trackerComp != null)
                {
                    // Resetting spawnTime brings FlightTime back to zero, so the coin must fly the
                    // minimum time again before it can be mounted.
                    trackerComp.spawnTime = Time.time;
                }

                if (nextRiddenCoin.rb != null)
                {
                    nextRiddenCoin.rb.isKinematic = false;
                    // The next coin is launched, not mounted: at tier 0 it gets 50 along the aim
                    // plus 6 up, with physics and gravity turned on.
                    nextRiddenCoin.rb.velocity = (hammerDir * coinLaunchSpeed) + (Vector3.up * 6f);
                    nextRiddenCoin.rb.useGravity = true;
                }
            }
            else 
            {
                // Launch the hit coin away
                if (hitCoin != null && hitCoin.rb != null && hitCoin.gameObject.activeInHierarchy)
                {
                    // With no other coin available, the hit coin itself is sent off along the same
                    // launch velocity.
                    hitCoin.rb.isKinematic = false;
                    hitCoin.rb.velocity = (hammerDir * coinLaunchSpeed) + (Vector3.up * 6f);
                    hitCoin.rb.useGravity = true;
                }
            }
        }

        /// <summary>
        /// Disabling or destroying the rider while mounted dismounts it, so the ignored collisions
        /// are restored.
        /// </summary>
        private void OnDisable()
        {
            if (IsRiding) Dismount(Vector3.zero);
        }

        private void OnDestroy()
        {
            if (IsRiding) Dismount(Vector3.zero);
        }
    }

    /// <summary>
    /// Static counters that survive scene objects, so nothing here resets them automatically;
    /// callers must invoke Reset.
    /// </summary>
    public static class CoinTossTracker
    {
        public static int CoinsTossedThisLevel { get; set; }
        public static int CoinsAtCheckpoint { get; set; }

        public static void Reset()
        {
            CoinsTossedThisLevel = 0;
            CoinsAtCheckpoint = 0;
        }

        public static void OnCoinTossed()
        {
            CoinsTossedThisLevel++;
        }

        /// <summary>
        /// Snapshots the current toss count as the checkpoint value.
        /// </summary>
        public static void OnCheckpointSaved()
        {
            CoinsAtCheckpoint = CoinsTossedThisLevel;
        }

        /// <summary>
        /// Rolls back tosses made since the checkpoint: 5 at the checkpoint and 3 more tossed gives
        /// 8, and respawning returns it to 5.
        /// </summary>
        public static void OnCheckpointRespawn()
        {
            CoinsTossedThisLevel = CoinsAtCheckpoint;
        }
    }
}
