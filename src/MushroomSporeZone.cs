/*
 * Creates a temporary poison cloud at a world position that damages enemies inside a 5.5-unit
 * sphere for ten seconds. Spawn sets the position before adding the component, so Awake plays the
 * synthesized gas burst and adds the trigger collider at that spot. BuildVisuals then adds a
 * disarmed clone of the game's toxic cloud, when it can find one, plus procedural particles.
 * Update pulses damage every 0.35 seconds of scaled time and destroys the object after
 * MaxDuration. OnDestroy frees the material and the clip created here.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Reflection;

namespace UltraSlop
{
    public class MushroomSporeZone : MonoBehaviour
    {
        public static void Spawn(Vector3 position)
        {
            GameObject zone = new GameObject("Mushroom_SporeZone");
            zone.transform.position = position;
            zone.AddComponent<MushroomSporeZone>().BuildVisuals();
        }

        /// <summary>
        /// Both timers advance by scaled Time.deltaTime, so slow motion stretches the zone's life
        /// and its damage pulses.
        /// </summary>
        private float lifeTime = 0f;
        private const float MaxDuration = 10f;
        private float damageTimer = 0f;
        private const float DamageInterval = 0.35f;
        private const float SphereRadius = 5.5f;

        /// <summary>
        /// Holds a cooldown set when an enemy is hit in a pulse; an enemy with an entry is skipped
        /// by later hits until the entry expires.
        /// </summary>
        private readonly Dictionary<EnemyIdentifier, float> enemyCooldowns = new Dictionary<EnemyIdentifier, float>();
        private AudioSource audioSource;
        private ParticleSystem sporeParticles;
        private Material sporeMaterial;
        private AudioClip gasClip;

        private void Awake()
        {
            // Audio
            audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.playOnAwake = false;
            // Mostly positional audio, with falloff configured between 3 and 25 units.
            audioSource.spatialBlend = 0.85f;
            audioSource.minDistance = 3f;
            audioSource.maxDistance = 25f;

            AudioClip gas = CreateGasBurstClip();
            // Only the clip generated here is owned by the zone; the shared fallback clip is not.
            if (gas != null && gas.name == "Gas_Burst") gasClip = gas;
            if (gas != null)
            {
                audioSource.PlayOneShot(gas, 0.7f);
            }

            // Collider
            SphereCollider col = gameObject.AddComponent<SphereCollider>();
            col.isTrigger = true;
            col.radius = SphereRadius;
        }

        private void BuildVisuals()
        {
            bool usedVanilla = false;
            try
            {
                // Reflection lookup of Minotaur toxicCloud prefab
                GameObject mino = MonoSingleton<DefaultReferenceManager>.Instance?.minotaur;
                if (mino != null)
                {
                    Minotaur m = mino.GetComponent<Minotaur>();
                    if (m != null)
                    {
                        FieldInfo field = typeof(Minotaur).GetField("toxicCloud", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        var val = field?.GetValue(m);
                        GameObject vanillaSpore = val as GameObject;

                        if (vanillaSpore != null)
                        {
                            // The clone is parented to the zone, so it is destroyed along with the
                            // zone when the lifetime ends.
                            GameObject clone = Instantiate(vanillaSpore, transform.position, Quaternion.identity);
                            clone.transform.SetParent(transform, true);
                            clone.transform.localScale = Vector3.one * 1.5f;

                            // Disable any hurt colliders and AI scripts inside clone
                            Collider[] cloneCols = clone.GetComponentsInChildren<Collider>(true);
                            // Every collider, including those on inactive children, is disabled,
                            // so the clone has no physical or trigger presence.
                            foreach (var c in cloneCols) c.enabled = false;

                            MonoBehaviour[] cloneScripts = clone.GetComponentsInChildren<MonoBehaviour>(true);
                            foreach (var s in cloneScripts)
                            {
                                // Scripts are matched by lowercase type name: any behaviour whose
                                // name contains damage, touch, hurt, toxic or hazard is switched
                                // off, and other scripts keep running.
                                string sName = s.GetType().Name.ToLower();
                                if (sName.Contains("damage") ||
                                    sName.Contains("touch") ||
                                    sName.Contains("hurt") ||
                                    sName.Contains("toxic") ||
                                    sName.Contains("hazard"))
                                {
                                    s.enabled = false;
                                }
                            }

                            AudioSource[] cloneAudio = clone.GetComponentsInChildren<AudioSource>(true);
                            foreach (var a in cloneAudio) a.volume *= 0.3f;

                            usedVanilla = true;
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                // An exception anywhere in the reflection or cloning leaves usedVanilla false, so
                // the procedural cloud is built at full density.
                Debug.LogWarning("[UltraSlop] Fallback to procedural spore cloud: " + e.Message);
            }

            // Procedural spore particles
            GameObject psGO = new GameObject("SporeParticles");
            psGO.transform.SetParent(transform, false);
            sporeParticles = psGO.AddComponent<ParticleSystem>();

            var main = sporeParticles.main;
            // The particle system runs once for MaxDuration in world space, so particles already
            // emitted stay where they spawned.
            main.duration = MaxDuration;
            main.loop = false;
            main.startLifetime = 2.2f;
            main.startSpeed = 1.2f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.6f, 1.8f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.25f, 0.95f, 0.25f, 0.45f),
                new Color(0.70f, 0.95f, 0.15f, 0.55f)
            );
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            var emission = sporeParticles.emission;
            emission.rateOverTime = usedVanilla ? 20f : 50f; // Lighter emission if overlapping vanilla cloud

            var shape = sporeParticles.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            // Particles spawn within 90 percent of the damage radius, about 4.95 units.
            shape.radius = SphereRadius * 0.9f;

            var velocity = sporeParticles.velocityOverLifetime;
            velocity.enabled = true;
            velocity.orbitalY = 1.1f;

            var pRenderer = psGO.GetComponent<ParticleSystemRenderer>();
            // Shader.Find returns null for a shader it cannot find, so the chain tries each name
            // in turn.
            Material pMat = new Material(Shader.Find("Particles/Standard Unlit") ??
                                       Shader.Find("Legacy Shaders/Particles/Alpha Blended Premultiply") ??
                                       Shader.Find("Legacy Shaders/Particles/Additive") ??
                                       Shader.Find("Standard"));
            pMat.color = new Color(0.35f, 1f, 0.35f, 0.5f);
            pRenderer.material = pMat;
            sporeMaterial = pMat;

            sporeParticles.Play();
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            lifeTime += dt;
            damageTimer += dt;

            // Keys are copied first because removing from the dictionary while enumerating it
            // would throw.
            List<EnemyIdentifier> keys = new List<EnemyIdentifier>(enemyCooldowns.Keys);
            foreach (var e in keys)
            {
                enemyCooldowns[e] -= dt;
                if (enemyCooldowns[e] <= 0f) enemyCooldowns.Remove(e);
            }

            // The timer resets to zero rather than subtracting the interval. Any frame overshoot
            // is dropped, so pulses land slightly later than every 0.35 seconds.
            if (damageTimer >= DamageInterval)
            {
                damageTimer = 0f;
                DamageEnemiesInSporeZone();
            }

            if (lifeTime >= MaxDuration)
            {
                Destroy(gameObject);
            }
        }

        private void OnDestroy()
        {
            if (sporeMaterial != null) Destroy(sporeMaterial);
            if (gasClip != null) Destroy(gasClip);
        }

        private void DamageEnemiesInSporeZone()
        {
            int mask = (int)LayerMaskDefaults.Get(LMD.Enemies);
            // QueryTriggerInteraction.Ignore skips trigger colliders, and the mask limits hits to
            // the enemy layers.
            Collider[] colliders = Physics.OverlapSphere(transform.position, SphereRadius, mask, QueryTriggerInteraction.Ignore);
            if (colliders == null || colliders.Length == 0) return;

            foreach (var hit in colliders)
            {
                if (hit == null) continue;
                EnemyIdentifier eid = hit.GetComponentInParent<EnemyIdentifier>();
                if (eid == null || eid.dead) continue;
                // An enemy with several colliders appears several times in the overlap, and the
                // cooldown entry added on its first hit makes the rest skip. The entry equals the
                // interval and ticks down in step with the pulse timer, so it has normally expired
                // by the next pulse.
                if (enemyCooldowns.ContainsKey(eid)) continue;

                // Add cooldown
                enemyCooldowns[eid] = DamageInterval;

                // Deal minor poison damage
                GameObject target = hit.gameObject ?? eid.gameObject;
                // Each hit deals 2 damage at the hit collider's position, with a small upward
                // force vector.
                eid.DeliverDamage(
                    target,
                    Vector3.up * 1.5f,
                    target.transform.position,
                    2f, // small damage
                    false, 0f,
                    gameObject,
                    false,
                    false
                );

                // Style feedback
                if (MonoSingleton<StyleHUD>.Instance != null)
                {
                    // Each damaged enemy adds 12 style points. The label is the Russian text when
                    // the language config is Russian, otherwise the English one.
                    string txt = PluginConfig.Language != null && PluginConfig.Language.value == ModLanguage.Russian ?
                        "<color=#00FF44>ОТРАВЛЕНИЕ СПОРАМИ</color>" : "<color=#00FF44>SPORE POISON</color>";
                    MonoSingleton<StyleHUD>.Instance.AddPoints(12, txt, null, null, -1, "", "");
                }
            }
        }

        private static AudioClip CreateGasBurstClip()
        {
            try
            {
                int sampleRate = 44100;
                float duration = 0.45f;
                // At 44100 Hz, 0.45 seconds gives about 19845 mono samples.
                int sampleCount = Mathf.Max(1, (int)(sampleRate * duration));
                float[] samples = new float[sampleCount];

                for (int i = 0; i < sampleCount; i++)
                {
                    float t = (float)i / sampleRate;
                    // The envelope is half a sine wave: zero at the start, peaking at 0.225
                    // seconds and falling back near zero at the end.
                    float env = Mathf.Sin(t / duration * Mathf.PI);
                    float v1 = Mathf.Sin(t * 180f * 2f * Mathf.PI) * 0.4f;
                    float v2 = Mathf.Sin(t * 310f * 2f * Mathf.PI) * 0.25f;
                    float noise = Mathf.Sin(t * 540f * 2f * Mathf.PI) * 0.15f;
                    // The tones at 180, 310 and 540 Hz have weights summing to 0.8, so samples
                    // stay within plus or minus 0.8.
                    samples[i] = (v1 + v2 + noise) * env;
                }

                AudioClip clip = AudioClip.Create("Gas_Burst", sampleCount, 1, sampleRate, false);
                clip.SetData(samples, 0);
                return clip;
            }
            catch
            {
                // On any failure the shared whoosh clip is returned instead; Awake recognizes it
                // by name and does not destroy it.
                return CleaningAudioHelper.GetOrCreateClip("whoosh", 0.3f, 250f, false);
            }
        }
    }
}
