/*
 * Shared logic for Virtue insignia beams. It chooses a beam shape from the difficulty preset,
 * gives the extra rotations for cross and star shapes, and resolves what a beam touches: a coin
 * parry, a player hit or a hit on the insignia's own enemy target. Private insignia fields are
 * reached through Harmony field references, including the hasHitTarget latch that lets each
 * insignia land one hit. VirtueBeamTriggerProxy sends triggers from added beam objects to the
 * helper and then to the insignia. RedirectedBeamLifetime narrows a beam and then destroys it.
 */
using HarmonyLib;
using UltrapainDifficulty;
using UnityEngine;

namespace UltraSlop.Patches
{
    public static class VirtueAttackHelper
    {
        /// <summary>
        /// The field references allow both reading and assigning the private insignia fields.
        /// HandleTrigger uses hasHitTarget to latch a single hit.
        /// </summary>
        public static readonly AccessTools.FieldRef<VirtueInsignia, bool> HasHitTargetRef =
            AccessTools.FieldRefAccess<VirtueInsignia, bool>("hasHitTarget");
        public static readonly AccessTools.FieldRef<VirtueInsignia, bool> ActivatingRef =
            AccessTools.FieldRefAccess<VirtueInsignia, bool>("activating");
        public static readonly AccessTools.FieldRef<VirtueInsignia, SpriteRenderer[]> SpritesRef =
            AccessTools.FieldRefAccess<VirtueInsignia, SpriteRenderer[]>("sprites");

        /// <summary>
        /// Two turns: 90° about Z and 90° about X.
        /// </summary>
        private static readonly Quaternion[] CrossRotations = new Quaternion[]
        {
            Quaternion.Euler(0f, 0f, 90f),
            Quaternion.Euler(90f, 0f, 0f)
        };

        /// <summary>
        /// Eight turns: the two cross turns, their ±45° yawed copies, and the same four set at a
        /// 45° tilt instead of 90°.
        /// </summary>
        private static readonly Quaternion[] StarRotations = new Quaternion[]
        {
            Quaternion.Euler(0f, 0f, 90f),
            Quaternion.Euler(90f, 0f, 0f),
            Quaternion.Euler(0f, 45f, 0f) * Quaternion.Euler(0f, 0f, 90f),
            Quaternion.Euler(0f, -45f, 0f) * Quaternion.Euler(0f, 0f, 90f),
            Quaternion.Euler(0f, 0f, 45f),
            Quaternion.Euler(45f, 0f, 0f),
            Quaternion.Euler(0f, 45f, 0f) * Quaternion.Euler(0f, 0f, 45f),
            Quaternion.Euler(0f, -45f, 0f) * Quaternion.Euler(0f, 0f, 45f)
        };

        /// <summary>
        /// True when the insignia never had a parent and has neither a drone nor another parent, or
        /// when its parent drone's EnemyIdentifier is dead.
        /// </summary>
        public static bool IsDeathInsignia(VirtueInsignia insignia)
        {
            if (insignia == null) return false;
            if (!insignia.hadParent && insignia.parentDrone == null && insignia.otherParent == null)
            {
                return true;
            }
            if (insignia.parentDrone != null)
            {
                EnemyIdentifier eid = insignia.parentDrone.GetComponent<EnemyIdentifier>();
                if (eid != null && eid.dead)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Death insignias and insignias marked with GabrielArenaBeamMarker always get Default.
        /// Otherwise the preset decides. Star is the fallback when the preset setting is missing,
        /// the preset is unmatched, or Custom has no beam setting.
        /// </summary>
        public static VirtueBeamMode GetActiveMode(VirtueInsignia insignia = null)
        {
            if (insignia != null && (IsDeathInsignia(insignia) || insignia.GetComponent<GabrielArenaBeamMarker>() != null))
            {
                return VirtueBeamMode.Default;
            }

            if (PluginConfig.Preset != null)
            {
                switch (PluginConfig.Preset.value)
                {
                    case DifficultyPreset.VanillaPlus: return VirtueBeamMode.Default;
                    case DifficultyPreset.Hard: return VirtueBeamMode.Cross;
                    case DifficultyPreset.Insanity: return VirtueBeamMode.Star;
                    case DifficultyPreset.Custom:
                        if (PluginConfig.VirtueBeamAttack != null)
                        {
                            return PluginConfig.VirtueBeamAttack.value;
                        }
                        break;
                }
            }
            return VirtueBeamMode.Star;
        }

        /// <summary>
        /// Default and any unlisted mode return null, so callers must check for null.
        /// </summary>
        public static Quaternion[] GetRotations(VirtueBeamMode mode)
        {
            switch (mode)
            {
                case VirtueBeamMode.Cross: return CrossRotations;
                case VirtueBeamMode.Star: return StarRotations;
                default: return null;
            }
        }

        /// <summary>
        /// Checks run in order. A parried star attack and an already-latched insignia do nothing.
        /// An unshot coin that touches the beam parries it. For a player target, any active unshot
        /// revolver coin within 12 units of the insignia parries in the player's place; otherwise
        /// the latch is set and the player is burned (platformer mode) or launched and hurt. For an
        /// enemy target, only the insignia's own target with a Rigidbody on the hit collider is
        /// hurt.
        /// </summary>
        public static void HandleTrigger(VirtueInsignia insignia, Collider other)
        {
            if (insignia == null || insignia.target == null) return;

            VirtueStarAttackController starController = insignia.GetComponent<VirtueStarAttackController>();
            if (starController != null && starController.isParried) return;
            if (HasHitTargetRef(insignia)) return;

            Coin coin = other.GetComponentInParent<Coin>();
            if (coin != null && !coin.shot)
            {
                VirtueCoinParryHelper.ParryWithCoin(coin, insignia);
                return;
            }

            if (insignia.target.isPlayer)
            {
                if (other.gameObject.CompareTag("Player"))
                {
                    CoinTracker tracker = MonoSingleton<CoinTracker>.Instance;
                    if (tracker != null && tracker.revolverCoinsList != null)
                    {
                        for (int i = 0; i < tracker.revolverCoinsList.Count; i++)
                        {
                            Coin c = tracker.revolverCoinsList[i];
                            if (c != null && !c.shot && c.gameObject.activeInHierarchy && Vector3.Distance(c.transform.position, insignia.transform.position) <= 12f)
                            {
                                VirtueCoinParryHelper.ParryWithCoin(c, insignia);
                                return;
                            }
                        }
                    }

                    // The latch is set before damage so that later triggers from this insignia are
                    // ignored.
                    HasHitTargetRef(insignia) = true;
                    if (MonoSingleton<PlayerTracker>.Instance.playerType == PlayerType.Platformer)
                    {
                        MonoSingleton<PlatformerMovement>.Instance.Burn(false);
                    }
                    else
                    {
                        MonoSingleton<NewMovement>.Instance.LaunchFromPoint(MonoSingleton<NewMovement>.Instance.transform.position, 200f, 5f);
                        MonoSingleton<NewMovement>.Instance.GetHurt(insignia.damage, true, 1f, false, false, 0.35f, false);
                    }
                }
            }
            else
            {
                EnemyIdentifier eid = other.GetComponent<EnemyIdentifier>();
                if (eid == null)
                {
                    // Limb colliders may carry only an EnemyIdentifierIdentifier that points at
                    // the owning enemy.
                    EnemyIdentifierIdentifier eidId = other.GetComponent<EnemyIdentifierIdentifier>();
                    if (eidId != null)
                    {
                        eid = eidId.eid;
                    }
                }

                if (eid != null && eid == insignia.target.enemyIdentifier)
                {
                    if (other.TryGetComponent(out Rigidbody rb))
                    {
                        HasHitTargetRef(insignia) = true;
                        rb.AddExplosionForce(1000f, insignia.transform.position, 10f);
                        eid.SimpleDamage(insignia.damage);

                        Flammable flammable = other.GetComponent<Flammable>();
                        if (flammable != null && !flammable.playerOnly)
                        {
                            flammable.Burn(10f, false);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Runs the helper and then forwards the same trigger to the insignia's own OnTriggerEnter.
    /// DontRequireReceiver keeps a missing handler from raising an error.
    /// </summary>
    public class VirtueBeamTriggerProxy : MonoBehaviour
    {
        public VirtueInsignia insignia;

        private void OnTriggerEnter(Collider other)
        {
            if (insignia == null) return;
            VirtueAttackHelper.HandleTrigger(insignia, other);
            insignia.SendMessage("OnTriggerEnter", other, SendMessageOptions.DontRequireReceiver);
        }
    }

    /// <summary>
    /// X and Z scale follow cos(t·π/2) while Y stays fixed. With the 0.75 s default, at 0.375 s t
    /// is 0.5 and the width is about 0.707 of the original. The object is destroyed once t reaches
    /// 1.
    /// </summary>
    public class RedirectedBeamLifetime : MonoBehaviour
    {
        public float duration = 0.75f;
        private float timer = 0f;
        private Vector3 initialScale;

        private void Start()
        {
            // The scale is captured in Start, so a scale set before the first frame becomes the
            // baseline.
            initialScale = transform.localScale;
        }

        private void Update()
        {
            timer += Time.deltaTime;
            float t = timer / duration;
            if (t >= 1f)
            {
                Destroy(gameObject);
                return;
            }
            float scaleFactor = Mathf.Cos(t * Mathf.PI * 0.5f);
            transform.localScale = new Vector3(initialScale.x * scaleFactor, initialScale.y, initialScale.z * scaleFactor);
        }
    }
}
