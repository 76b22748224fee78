/*
 * Chooses the Virtue insignia beam pattern and applies the effect of a beam trigger touching
 * something. GetActiveMode maps the difficulty preset to a VirtueBeamMode, reading the per-attack
 * setting only under Custom, and GetRotations turns that mode into a fixed set of beam
 * orientations. HandleTrigger is the shared hit handler: it stops on parried or already-hit
 * insignias and lets an unshot coin parry the beam. Otherwise it damages the player or, for an
 * enemy-targeted insignia, the target enemy. hasHitTarget is set on the first damaging hit, so
 * each insignia deals damage once.
 */
using System;
using HarmonyLib;
using UnityEngine;
using Object = System.Object;

namespace UltraSlop.Patches
{
    public static class VirtueAttackHelper
    {
        /// <summary>
        /// Assigning through this ref writes the insignia's private flag; HandleTrigger checks it
        /// first and sets it before applying damage.
        /// </summary>
        public static readonly AccessTools.FieldRef<VirtueInsignia, bool> HasHitTargetRef = 
            AccessTools.FieldRefAccess<VirtueInsignia, bool>("hasHitTarget");
        public static readonly AccessTools.FieldRef<VirtueInsignia, bool> ActivatingRef = 
            AccessTools.FieldRefAccess<VirtueInsignia, bool>("activating");
        public static readonly AccessTools.FieldRef<VirtueInsignia, SpriteRenderer[]> SpritesRef = 
            AccessTools.FieldRefAccess<VirtueInsignia, SpriteRenderer[]>("sprites");

        private static readonly Quaternion[] CrossRotations = new[]
        {
            Quaternion.Euler(0f, 0f, 90f),
            Quaternion.Euler(90f, 0f, 0f),
        };

        /// <summary>
        /// Holds eight rotations: the two cross rotations, the same rotation about Z turned ±45°
        /// about Y, and the same four arrangement built from 45° tilts instead of 90°.
        /// </summary>
        private static readonly Quaternion[] StarRotations = new[]
        {
            Quaternion.Euler(0f, 0f, 90f),
            Quaternion.Euler(90f, 0f, 0f),
            Quaternion.Euler(0f, 45f, 0f) * Quaternion.Euler(0f, 0f, 90f),
            Quaternion.Euler(0f, -45f, 0f) * Quaternion.Euler(0f, 0f, 90f),
            Quaternion.Euler(0f, 0f, 45f),
            Quaternion.Euler(45f, 0f, 0f),
            Quaternion.Euler(0f, 45f, 0f) * Quaternion.Euler(0f, 0f, 45f),
            Quaternion.Euler(0f, -45f, 0f) * Quaternion.Euler(0f, 0f, 45f),
        };

        /// <summary>
        /// Falls back to Star when the preset entry is missing, when the preset is not listed, or
        /// when Custom has no VirtueBeamAttack entry.
        /// </summary>
        public static VirtueBeamMode GetActiveMode()
        {
            if (PluginConfig.Preset != null)
            {
                switch (PluginConfig.Preset.value)
                {
                    case DifficultyPreset.VanillaPlus:
                        return VirtueBeamMode.Default;
                    case DifficultyPreset.Hard:
                        return VirtueBeamMode.Cross;
                    case DifficultyPreset.Insanity:
                        return VirtueBeamMode.Star;
                    case DifficultyPreset.Custom:
                        if (PluginConfig.VirtueBeamAttack != null) return PluginConfig.VirtueBeamAttack.value;
                        break;
                }
            }
            return VirtueBeamMode.Star;
        }

        /// <summary>
        /// Returns null for Default and any unlisted mode, so callers must handle a null array.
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

        public static void HandleTrigger(VirtueInsignia insignia, Collider other)
        {
            if (insignia == null || insignia.target == null) return;

            // Check parry status (guard if missing at runtime)
            var starCtrl = insignia.GetComponent<VirtueStarAttackController>();
            if (starCtrl != null && starCtrl.isParried) return;

            if (HasHitTargetRef(insignia)) return;

            // Coin parry check FIRST: if beam hits a coin that has not been shot, it direct-parries
            Coin coin = other.GetComponentInParent<Coin>();
            if (coin != null && !coin.shot)
            {
                VirtueCoinParryHelper.ParryWithCoin(coin, insignia);
                return;
            }

            // Fallback sweep: if beam hits player, first check CoinTracker for nearby coins within 12u
            if (insignia.target.isPlayer)
            {
                if (other.gameObject.CompareTag("Player"))
                {
                    CoinTracker ct = MonoSingleton<CoinTracker>.Instance;
                    if (ct != null && ct.revolverCoinsList != null)
                    {
                        // The first qualifying coin in list order wins; distance is measured from
                        // the insignia, not from the player.
                        for (int i = 0; i < ct.revolverCoinsList.Count; i++)
                        {
                            Coin c = ct.revolverCoinsList[i];
                            if (c != null && !c.shot && c.gameObject.activeInHierarchy)
                            {
                                if (Vector3.Distance(c.transform.position, insignia.transform.position) <= 12f)
                                {
                                    VirtueCoinParryHelper.ParryWithCoin(c, insignia);
                                    return;
                                }
                            }
                        }
                    }

                    // No coin found: standard damage
                    HasHitTargetRef(insignia) = true;
                    // Platformer players are burned; other players are launched and then hurt.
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
                // Friendly fire: hit target enemy
                EnemyIdentifier eid = other.GetComponent<EnemyIdentifier>();
                if (eid == null)
                {
                    EnemyIdentifierIdentifier eidIden = other.GetComponent<EnemyIdentifierIdentifier>();
                    if (eidIden != null) eid = eidIden.eid;
                }

                // Only the insignia's own target enemy is affected; colliders of other enemies are
                // ignored.
                if (eid != null && eid == insignia.target.enemyIdentifier)
                {
                    Rigidbody rigidbody;
                    // Without a Rigidbody on this collider, hasHitTarget stays false, so a later
                    // trigger on another of the target's colliders can still land the hit.
                    if (other.TryGetComponent<Rigidbody>(out rigidbody))
                    {
                        HasHitTargetRef(insignia) = true;
                        rigidbody.AddExplosionForce(1000f, insignia.transform.position, 10f);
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
}
