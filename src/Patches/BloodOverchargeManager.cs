/*
 * Gives weapons a short recharge boost when healing arrives at full health. Two prefixes detect
 * this, one on blood splatter contact and one on GetHealth, and both read hp before the heal
 * lands. Each calls OnFullHpBloodReceived, which lengthens a shared static timer and grants an
 * instant charge refund. While the timer runs, postfixes on WeaponCharges, Revolver and Nailgun
 * add extra recharge each frame, scaled by Multiplier − 1. The timer only falls when Update is
 * called, and Reset clears it.
 */
using HarmonyLib;
using UnityEngine;

namespace UltraSlop.Patches
{
    public static class BloodOverchargeManager
    {
        /// <summary>
        /// Upper bound for the timer, however much healing stacks.
        /// </summary>
        private const float MaxBoostDuration = 2f;
        private static float _boostTimer;

        /// <summary>
        /// Missing config counts as enabled.
        /// </summary>
        public static bool IsEnabled => PluginConfig.BloodOverchargeEnabled == null || PluginConfig.BloodOverchargeEnabled.value;

        public static float Multiplier
        {
            get
            {
                // Missing config gives 2.5, and configured values below 1 are raised to 1. This
                // keeps the extra factor used everywhere from going negative; at exactly 1, every
                // boost adds nothing.
                if (PluginConfig.BloodOverchargeMultiplier == null) return 2.5f;
                return Mathf.Max(1f, PluginConfig.BloodOverchargeMultiplier.value);
            }
        }

        public static bool IsBoostActive => IsEnabled && _boostTimer > 0f;

        public static void Reset()
        {
            _boostTimer = 0f;
        }

        public static void Update()
        {
            if (_boostTimer > 0f)
            {
                _boostTimer = Mathf.Max(0f, _boostTimer - Time.deltaTime);
            }
        }

        public static void OnFullHpBloodReceived(int healthAmount)
        {
            if (!IsEnabled || healthAmount <= 0) return;

            // Boost length starts at 0.25 s and grows 0.04 s per hp, saturating at 25 hp (1.25 s).
            // Example: a 10 hp heal on an idle timer gives boostFromHp = 0.65 and timer = min(2,
            // 0.65 + 0.1625) = 0.8125 s. A second 10 hp heal then gives 0.8125 + 0.1625 = 0.975 s.
            float boostFromHp = Mathf.Clamp(0.25f + healthAmount * 0.04f, 0.25f, 1.25f);
            _boostTimer = Mathf.Min(MaxBoostDuration, Mathf.Max(_boostTimer, boostFromHp) + boostFromHp * 0.25f);

            WeaponCharges charges = MonoSingleton<WeaponCharges>.Instance;
            if (charges != null)
            {
                float extraMultiplier = Mathf.Max(0f, Multiplier - 1f);
                // Example with Multiplier 2.5 (extra 1.5) and a 10 hp heal: refund = 10 × 0.12 ×
                // 1.5 = 1.8. That adds 7.2 revolver charge, 2.7 nail ammo and 0.27 saws, each
                // capped. Heals above 25 hp refund as if they were 25.
                float refundAmount = Mathf.Clamp(healthAmount, 1, 25) * 0.12f * extraMultiplier;

                if (charges.rev1charge < 400f)
                {
                    charges.rev1charge = Mathf.Min(400f, charges.rev1charge + refundAmount * 4f);
                }

                if (charges.naiAmmo < 100f)
                {
                    charges.naiAmmo = Mathf.Min(100f, charges.naiAmmo + refundAmount * 1.5f);
                }

                if (charges.naiSaws < 10f)
                {
                    charges.naiSaws = Mathf.Min(10f, charges.naiSaws + refundAmount * 0.15f);
                }
            }
        }
    }

    [HarmonyPatch(typeof(Bloodsplatter), "Collide")]
    public static class BloodsplatterCollideBloodOverchargePatch
    {
        /// <summary>
        /// Private fields are read through field references built once per type.
        /// </summary>
        private static readonly AccessTools.FieldRef<Bloodsplatter, bool> ReadyRef =
            AccessTools.FieldRefAccess<Bloodsplatter, bool>("ready");
        private static readonly AccessTools.FieldRef<Bloodsplatter, int> HpAmountRef =
            AccessTools.FieldRefAccess<Bloodsplatter, int>("hpAmount");

        [HarmonyPrefix]
        public static void Prefix(Bloodsplatter __instance, Collider other)
        {
            if (__instance == null || other == null) return;
            // Splatters that are not yet ready, or that carry no health, are ignored.
            if (!ReadyRef(__instance)) return;

            int healthAmount = HpAmountRef(__instance);
            if (healthAmount <= 0) return;

            // The hit counts if the collider is tagged Player or sits under a NewMovement. The hp
            // test below, however, uses the singleton player.
            bool affectsPlayer = other.gameObject.CompareTag("Player") ||
                other.GetComponentInParent<NewMovement>() != null;
            if (!affectsPlayer) return;

            NewMovement nm = MonoSingleton<NewMovement>.Instance;
            // As a prefix, this reads hp before any heal from this collision, so only splatters
            // that arrive at full health count.
            if (nm != null && !nm.dead && nm.hp >= 100)
            {
                BloodOverchargeManager.OnFullHpBloodReceived(healthAmount);
            }
        }
    }

    [HarmonyPatch(typeof(NewMovement), nameof(NewMovement.GetHealth))]
    public static class NewMovementGetHealthBloodOverchargePatch
    {
        [HarmonyPrefix]
        public static void Prefix(NewMovement __instance, int health)
        {
            if (__instance == null || __instance.dead || health <= 0) return;
            // Also checked before the heal is applied, so a heal that merely brings hp up to 100
            // starts no boost.
            if (__instance.hp >= 100)
            {
                BloodOverchargeManager.OnFullHpBloodReceived(health);
            }
        }
    }

    [HarmonyPatch(typeof(WeaponCharges), "Update")]
    public static class WeaponChargesBloodOverchargePatch
    {
        [HarmonyPostfix]
        public static void Postfix(WeaponCharges __instance)
        {
            if (__instance == null || !BloodOverchargeManager.IsBoostActive) return;

            float extraMultiplier = Mathf.Max(0f, BloodOverchargeManager.Multiplier - 1f);
            if (extraMultiplier <= 0f) return;

            // Per-second rates with extra 1.5: revolver charge 37.5, nail ammo 22.5 (skipped when
            // naiAmmoDontCharge is set), heatsinks and saw heatsinks 0.1875 each, saws 1.05. Each
            // stops at its cap.
            float bonusDelta = Time.deltaTime * extraMultiplier;

            if (__instance.rev1charge < 400f)
            {
                __instance.rev1charge = Mathf.Min(400f, __instance.rev1charge + 25f * bonusDelta);
            }

            if (!__instance.naiAmmoDontCharge && __instance.naiAmmo < 100f)
            {
                __instance.naiAmmo = Mathf.Min(100f, __instance.naiAmmo + 15f * bonusDelta);
            }

            if (__instance.naiHeatsinks < 2f)
            {
                __instance.naiHeatsinks = Mathf.Min(2f, __instance.naiHeatsinks + 0.125f * bonusDelta);
            }

            if (__instance.naiSaws < 10f)
            {
                __instance.naiSaws = Mathf.Min(10f, __instance.naiSaws + 0.7f * bonusDelta);
            }

            if (__instance.naiSawHeatsinks < 1f)
            {
                __instance.naiSawHeatsinks = Mathf.Min(1f, __instance.naiSawHeatsinks + 0.125f * bonusDelta);
            }
        }
    }

    [HarmonyPatch(typeof(Revolver), "Update")]
    public static class RevolverBloodOverchargePatch
    {
        private static readonly AccessTools.FieldRef<Revolver, float> ShootChargeRef =
            AccessTools.FieldRefAccess<Revolver, float>("shootCharge");
        private static readonly AccessTools.FieldRef<Revolver, float> CoinChargeRef =
            AccessTools.FieldRefAccess<Revolver, float>("coinCharge");
        private static readonly System.Reflection.MethodInfo CheckCoinChargesMethod =
            AccessTools.Method(typeof(Revolver), "CheckCoinCharges");

        [HarmonyPostfix]
        public static void Postfix(Revolver __instance)
        {
            if (__instance == null || !BloodOverchargeManager.IsBoostActive) return;

            float extraMultiplier = Mathf.Max(0f, BloodOverchargeManager.Multiplier - 1f);
            if (extraMultiplier <= 0f) return;

            ref float shootCharge = ref ShootChargeRef(__instance);
            if (shootCharge < 1f)
            {
                // The altVersion revolver gains at rate 1 and others at rate 2, times the extra
                // factor, capped at 1.
                float gainRate = __instance.altVersion ? 1f : 2f;
                shootCharge = Mathf.Min(1f, shootCharge + Time.deltaTime * gainRate * extraMultiplier);
            }

            if (__instance.gunVariation == 1)
            {
                WeaponCharges charges = MonoSingleton<WeaponCharges>.Instance;
                ref float coinCharge = ref CoinChargeRef(__instance);
                // For gunVariation 1, the larger of the revolver's own coin charge and the shared
                // rev1charge is advanced, then written to both so they stay equal.
                float currentCharge = charges != null ? Mathf.Max(coinCharge, charges.rev1charge) : coinCharge;
                currentCharge = Mathf.Clamp(currentCharge + 25f * Time.deltaTime * extraMultiplier, 0f, 400f);

                // The write-back and the reflective CheckCoinCharges call happen only when the
                // value moved by more than 0.001, so nothing further happens once the charge sits
                // at 400. If the method was not found, the call is skipped.
                if (Mathf.Abs(currentCharge - coinCharge) > 0.001f)
                {
                    coinCharge = currentCharge;
                    if (charges != null)
                    {
                        charges.rev1charge = currentCharge;
                    }
                    CheckCoinChargesMethod?.Invoke(__instance, null);
                }
            }
        }
    }

    [HarmonyPatch(typeof(Nailgun), "Update")]
    public static class NailgunBloodOverchargePatch
    {
        private static readonly AccessTools.FieldRef<Nailgun, float> FireCooldownRef =
            AccessTools.FieldRefAccess<Nailgun, float>("fireCooldown");

        [HarmonyPostfix]
        public static void Postfix(Nailgun __instance)
        {
            if (__instance == null || !BloodOverchargeManager.IsBoostActive) return;

            float extraMultiplier = Mathf.Max(0f, BloodOverchargeManager.Multiplier - 1f);
            if (extraMultiplier <= 0f) return;

            ref float fireCooldown = ref FireCooldownRef(__instance);
            if (fireCooldown > 0f)
            {
                // With extra 1.5, this removes an additional 1.5 s of cooldown per second of game
                // time, never going below 0.
                fireCooldown = Mathf.Max(0f, fireCooldown - Time.deltaTime * extraMultiplier);
            }
        }
    }
}
