/*
 * Harmony patches that rework several weapons, handing state between patches through static
 * fields, so the order of game calls matters. Railcannon: the Update transpiler routes the fire
 * check through RailcannonChargeHelper; the RevolverBeam.Shoot prefix turns the helper's last
 * charge time into a ChargedRailcannonBeam tag and a damage multiplier; HitSomething and
 * Explosion.Start use that tag to spawn a blue wall explosion (variation 0) or enlarge the beam's
 * own explosion (variation 2). Coin tosses from gunVariation 1 revolvers cost money at once, are
 * counted for a deduction from the end-of-level or Cyber Grind total, or both. In the ricochet
 * challenge, the Revolver.Update postfix times how long Fire2 is held, the Shoot prefix converts
 * that into a ricochet count, the beam's Start prefix consumes it, and the PiercingShotCheck
 * prefix spawns each bounce as a cloned beam.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UltraSlop;
using UltraSlop.Patches;
using UnityEngine;

namespace UltraSlop.Patches
{
    // ─────────────────────────────────────────────────────────────
    // 1. RAILCANNON CHARGE SYSTEM (With Vanilla Variation A & C Separation)
    // ─────────────────────────────────────────────────────────────

    [HarmonyPatch]
    public static class RailcannonChargePatches
    {
        /// <summary>
        /// Explosions from TriggerWallExplosion whose particles are already shrunk;
        /// ExplosionStartPrefix removes each one when it starts, which skips a second shrink and
        /// keeps the set from growing.
        /// </summary>
        private static readonly HashSet<Explosion> WallExplosions = new HashSet<Explosion>();

        [HarmonyPatch(typeof(Railcannon), "Update")]
        [HarmonyTranspiler]
        public static IEnumerable<CodeInstruction> UpdateTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            // Every call to this getter in Railcannon.Update is swapped for CheckFire1. The
            // InputActionState is still on the stack when the call is reached, so the helper gets
            // that state first and the Railcannon second, and its result stands where the original
            // bool was.
            MethodInfo targetMethod = AccessTools.PropertyGetter(typeof(InputActionState), "WasPerformedThisFrame");
            MethodInfo replacementMethod = AccessTools.Method(typeof(RailcannonChargeHelper), nameof(RailcannonChargeHelper.CheckFire1));

            foreach (var instruction in instructions)
            {
                // Only the call instruction is replaced; all other instructions pass through
                // unchanged and in order.
                if (instruction.Calls(targetMethod))
                {
                    yield return new CodeInstruction(OpCodes.Ldarg_0); // this (Railcannon instance)
                    yield return new CodeInstruction(OpCodes.Call, replacementMethod);
                }
                else
                {
                    yield return instruction;
                }
            }
        }

        [HarmonyPatch(typeof(Railcannon), "OnDisable")]
        [HarmonyPrefix]
        public static void OnDisablePrefix(Railcannon __instance)
        {
            // Hands the railcannon to the helper each time it is disabled, before the original
            // OnDisable runs.
            RailcannonChargeHelper.ResetCharge(__instance);
        }

        [HarmonyPatch(typeof(RevolverBeam), "Shoot")]
        [HarmonyPrefix]
        public static void RevolverBeamShootPrefix(RevolverBeam __instance)
        {
            if (__instance == null) return;

            // Beams of any other type keep their vanilla behaviour and get no charge tag.
            if (__instance.beamType != BeamType.Railcannon && __instance.beamType != BeamType.MaliciousFace)
            {
                return;
            }

            // Zero or less means no charged shot is pending; the clear below also makes sure one
            // charge is applied to just one beam.
            if (RailcannonChargeHelper.LastFiredChargeTime <= 0f)
            {
                return;
            }

            float time = RailcannonChargeHelper.LastFiredChargeTime;
            int variation = RailcannonChargeHelper.LastFiredVariation;

            // The added component is the marker later patches look for with TryGetComponent to
            // tell charged beams apart.
            ChargedRailcannonBeam charged = __instance.gameObject.AddComponent<ChargedRailcannonBeam>();
            charged.chargeTime = time;
            charged.variation = variation;
            // ExplosionStartPrefix compares this frame number with the current frame to decide
            // whether an explosion still belongs to this beam.
            charged.firedFrame = Time.frameCount;

            // A missing config entry falls back to the built-in defaults, 0.25 and 1.5.
            float baseFrac = PluginConfig.RailcannonBaseDamageFraction != null ? PluginConfig.RailcannonBaseDamageFraction.value : 0.25f;
            float chargeMult = PluginConfig.RailcannonChargeDamageMultiplier != null ? PluginConfig.RailcannonChargeDamageMultiplier.value : 1.5f;
            // Worked example with the defaults: a 2 s charge gives 0.25 + 2 × 1.5 = 3.25, and a 3
            // s charge gives 0.25 + 4.5 = 4.75.
            charged.damageMultiplier = baseFrac + (time * chargeMult);
            
            // Applied in a prefix, so the original Shoot already deals the scaled damage.
            __instance.damage *= charged.damageMultiplier;

            // Clear master helper state immediately so subsequent beams or splits don't inherit the charge time!
            RailcannonChargeHelper.LastFiredChargeTime = 0f;

            // Publish this charged instance to helper so that children/explosions can check type
            RailcannonChargeHelper.CurrentFiringBeam = charged;
        }

        /// <summary>
        /// An uncharged shot clears CurrentFiringBeam. A charged beam stays published, because the
        /// explosions it spawns run Start after Shoot returns; ExplosionStartPrefix only takes it
        /// in the frame of the shot and the next.
        /// </summary>
        [HarmonyPatch(typeof(RevolverBeam), "Shoot")]
        [HarmonyPostfix]
        public static void RevolverBeamShootPostfix(RevolverBeam __instance)
        {
            if (__instance == null || !__instance.TryGetComponent<ChargedRailcannonBeam>(out _))
            {
                RailcannonChargeHelper.CurrentFiringBeam = null;
            }
        }

        [HarmonyPatch(typeof(RevolverBeam), "HitSomething")]
        [HarmonyPostfix]
        public static void HitSomethingPostfix(RevolverBeam __instance, PhysicsCastResult hit)
        {
            if (__instance == null) return;
            // Uncharged beams leave hit handling entirely to the original method.
            if (!__instance.TryGetComponent<ChargedRailcannonBeam>(out var charged))
            {
                return;
            }

            // Set once the charge and layer test pass, so each charged beam gets at most one
            // wall-explosion decision even if it hits several surfaces.
            if (charged.hasExploded)
            {
                return;
            }

            // A null entry leaves wall explosions on; only an explicit false turns them off.
            if (PluginConfig.RailcannonWallExplosion != null && !PluginConfig.RailcannonWallExplosion.value)
            {
                return;
            }

            // Wall explosions only spawn from variation A (Vanilla Standard) beams.
            // Variation C (Malicious Face), if not hit directly, does NOT summon a wall explosion.
            float minTime = PluginConfig.RailcannonWallExplosionChargeTime != null ? PluginConfig.RailcannonWallExplosionChargeTime.value : 3.0f;
            // Needs a charge at or above the threshold (3 s by default), a hit transform, and that
            // transform's layer matching the environment mask; enemy hits never qualify.
            if (charged.chargeTime >= minTime && hit.transform != null && LayerMaskDefaults.IsMatchingLayer(hit.transform.gameObject.layer, LMD.Environment))
            {
                // The flag is set before the variation check, so a variation 2 beam also stops
                // being tested on later hits even though it spawns nothing here.
                charged.hasExploded = true;

                // Variation 2 beams get their large red explosion in ExplosionStartPrefix instead.
                if (charged.variation == 0)
                {
                    // A zero hit point is treated as missing and the beam's own position is used.
                    Vector3 explosionPoint = hit.point != Vector3.zero ? hit.point : __instance.transform.position;
                    TriggerWallExplosion(charged, explosionPoint, __instance.sourceWeapon);
                }
            }
        }

        /// <summary>
        /// Clones the game's default explosion prefab at the hit point and retunes it into an
        /// electric blast scaled by the beam's charge multiplier.
        /// </summary>
        private static void TriggerWallExplosion(ChargedRailcannonBeam charged, Vector3 point, GameObject sourceWeapon)
        {
            var refs = MonoSingleton<DefaultReferenceManager>.Instance;
            // Without the reference manager nothing happens at all, not even the camera shake.
            if (refs == null) return;

            float blueRadius = PluginConfig.RailcannonBlueExplosionSize != null ? PluginConfig.RailcannonBlueExplosionSize.value : 10.5f;

            if (refs.explosion != null)
            {
                GameObject explosionObj = UnityEngine.Object.Instantiate(refs.explosion, point, Quaternion.identity);
                // Start runs only after this method returns, so the fields set below are the
                // values that Start and ExplosionStartPrefix see.
                explosionObj.SetActive(true);

                Explosion exp = explosionObj.GetComponentInChildren<Explosion>();
                if (exp != null)
                {
                    exp.explosionChunk = null; // Clear rubble so that it has no ground splashes!
                    exp.maxSize = blueRadius;
                    exp.speed = 45f;
                    exp.electric = true;
                    // Half the charge multiplier times 45, rounded: a 3 s charge with defaults
                    // gives 45 × 4.75 / 2 = 106.875, rounded to 107.
                    exp.damage = Mathf.RoundToInt(45f * (charged.damageMultiplier / 2f));
                    exp.sourceWeapon = sourceWeapon;
                }

                // Scale down blue particles by 65% (making them 35% of original size)
                foreach (Explosion e in explosionObj.GetComponentsInChildren<Explosion>(true)) WallExplosions.Add(e);
                // The shrink happens here once; the explosions registered in WallExplosions just
                // above skip the same shrink in ExplosionStartPrefix, so particles end at 0.35 of
                // their size, not 0.35 × 0.35.
                ParticleSystem[] particles = explosionObj.GetComponentsInChildren<ParticleSystem>(true);
                if (particles != null)
                {
                    foreach (var ps in particles)
                    {
                        if (ps == null) continue;
                        var main = ps.main;
                        // The main module writes through to the particle system, so changing the
                        // local copy is enough.
                        main.startSizeMultiplier *= 0.35f; 
                    }
                }
            }

            // Runs whether or not the prefab was available.
            if (MonoSingleton<CameraController>.Instance != null)
            {
                MonoSingleton<CameraController>.Instance.CameraShake(1.5f);
            }
        }

        [HarmonyPatch(typeof(Explosion), "Start")]
        [HarmonyPrefix]
        public static void ExplosionStartPrefix(Explosion __instance)
        {
            if (__instance == null) return;
            // True only for explosions made by TriggerWallExplosion; removing them here means each
            // is looked up once.
            bool alreadyScaled = WallExplosions.Remove(__instance);

            // Both checks are case-sensitive: "Railcannon" in the source weapon's GameObject name,
            // lowercase "railcannon" in the hitter string.
            bool isRailcannon = (__instance.sourceWeapon != null && __instance.sourceWeapon.name.Contains("Railcannon")) ||
                                (__instance.hitterWeapon != null && __instance.hitterWeapon.Contains("railcannon"));

            // Example: a beam fired in frame 100 still applies to explosions starting in frames
            // 100 and 101; in frame 102 the difference is 2 and the beam is ignored.
            var chargedBeam = RailcannonChargeHelper.CurrentFiringBeam;
            // The beam's own explosions start in the frame of its shot or the next.
            if (chargedBeam != null && Time.frameCount - chargedBeam.firedFrame > 1) chargedBeam = null;

            // Any railcannon explosion, or any explosion inside the beam's window, loses its
            // rubble chunk and gets shrunk particles; only the branch below changes size and
            // damage.
            if (isRailcannon || chargedBeam != null)
            {
                __instance.explosionChunk = null;

                float minTime = PluginConfig.RailcannonWallExplosionChargeTime != null ? PluginConfig.RailcannonWallExplosionChargeTime.value : 3.0f;

                // Only a variation 2 beam charged to the wall-explosion threshold enlarges the
                // explosion; weaker charges keep its size and damage.
                if (chargedBeam != null && chargedBeam.variation == 2 && chargedBeam.chargeTime >= minTime)
                {
                    float redRadius = PluginConfig.RailcannonRedExplosionSize != null ? PluginConfig.RailcannonRedExplosionSize.value : 24f;
                    // Example for the damage scaling below: with a 4.75 multiplier, a base damage
                    // of 50 becomes 50 × 2.375 = 118.75, rounded to 119.
                    __instance.maxSize = redRadius;
                    
                    // Scale the explosion damage by half of the charge damage multiplier
                    __instance.damage = Mathf.RoundToInt(__instance.damage * (chargedBeam.damageMultiplier / 2f));
                }

                ParticleSystem[] particles = __instance.GetComponentsInChildren<ParticleSystem>(true);
                // Wall explosions were shrunk when they were spawned, so they skip this pass.
                if (particles != null && !alreadyScaled)
                {
                    foreach (var ps in particles)
                    {
                        if (ps == null) continue;
                        var main = ps.main;
                        main.startSizeMultiplier *= 0.35f; 
                    }
                }
            }
        }
    }

// ─────────────────────────────────────────────────────────────
// 2. COIN TOSS LEVEL END DEDUCTION (End-of-Level & Cyber Grind)
// ─────────────────────────────────────────────────────────────

[HarmonyPatch(typeof(FinalRank), "SetInfo")]
public static class FinalRankSetInfoPatch
{
    /// <summary>
    /// Runs before SetInfo, so the results screen works with the reduced total.
    /// </summary>
    [HarmonyPrefix]
    public static void Prefix(FinalRank __instance)
    {
        if (__instance == null) return;
        // With no mode setting there is no deduction at all.
        if (PluginConfig.Mode == null) return;

        DeductionMode mode = PluginConfig.Mode.value;
        if (mode == DeductionMode.EndOfLevel || mode == DeductionMode.Both)
        {
            int costPerCoin = PluginConfig.CostPerCoin != null ? PluginConfig.CostPerCoin.value : 100;
            // Zero coins means no deduction and no log line.
            if (CoinTossTracker.CoinsTossedThisLevel > 0)
            {
                int origPoints = __instance.totalPoints;
                int tossDeduction = CoinTossTracker.CoinsTossedThisLevel * costPerCoin;
                // Clamped at zero: 7 coins at 100P each take 700P, so a 500P total becomes 0P, not
                // -200P.
                __instance.totalPoints = Mathf.Max(0, __instance.totalPoints - tossDeduction);

                Plugin.Log.LogInfo($"[EndOfLevel] Tossed {CoinTossTracker.CoinsTossedThisLevel} coins. Deducted {tossDeduction}P from level reward ({origPoints}P -> {__instance.totalPoints}P).");
            }
        }
    }
}

[HarmonyPatch(typeof(FinalCyberRank), "GameOver")]
public static class FinalCyberRankGameOverPatch
{
    /// <summary>
    /// Same deduction as for the level results, applied before the Cyber Grind GameOver runs.
    /// </summary>
    [HarmonyPrefix]
    public static void Prefix(FinalCyberRank __instance)
    {
        if (__instance == null) return;
        if (PluginConfig.Mode == null) return;

        DeductionMode mode = PluginConfig.Mode.value;
        if (mode == DeductionMode.EndOfLevel || mode == DeductionMode.Both)
        {
            int costPerCoin = PluginConfig.CostPerCoin != null ? PluginConfig.CostPerCoin.value : 100;
            if (CoinTossTracker.CoinsTossedThisLevel > 0)
            {
                int origPoints = __instance.totalPoints;
                int tossDeduction = CoinTossTracker.CoinsTossedThisLevel * costPerCoin;
                // Clamped at zero just like the level-end deduction.
                __instance.totalPoints = Mathf.Max(0, __instance.totalPoints - tossDeduction);

                Plugin.Log.LogInfo($"[CyberGrind] Tossed {CoinTossTracker.CoinsTossedThisLevel} coins. Deducted {tossDeduction}P from Cybergrind reward ({origPoints}P -> {__instance.totalPoints}P).");
            }
        }
    }
}

    // ─────────────────────────────────────────────────────────────
    // 3. COIN TOSS COST & BANKRUPTCY EXPLOSION
    // ─────────────────────────────────────────────────────────────

    [HarmonyPatch(typeof(Revolver), "ThrowCoin")]
    public static class RevolverThrowCoinPatch
    {
        /// <summary>
        /// Returning false skips the original ThrowCoin; every path that lets the throw go ahead
        /// returns true.
        /// </summary>
        [HarmonyPrefix]
        public static bool Prefix(Revolver __instance)
        {
            if (__instance == null) return true;
            // Only gunVariation 1 revolvers are charged for or counted.
            if (__instance.gunVariation != 1) return true;

            if (PluginConfig.Mode == null) return true;

            DeductionMode mode = PluginConfig.Mode.value;
            int costPerCoin = PluginConfig.CostPerCoin != null ? PluginConfig.CostPerCoin.value : 100;
            int currentMoney = GameProgressSaver.GetMoney();

            // In Instant or Both mode money is checked and spent per toss; in EndOfLevel mode this
            // block is skipped and the toss is only counted.
            if (mode == DeductionMode.Instant || mode == DeductionMode.Both)
            {
                // Example at 100P per coin: 80P is bankrupt, while exactly 100P pays and leaves
                // 0P.
                if (currentMoney < costPerCoin)
                {
                    Plugin.Log.LogInfo($"Player tried to toss coin with {currentMoney}P (cost: {costPerCoin}P). Bankrupt!");

                    WeaponCharges charges = MonoSingleton<WeaponCharges>.Instance;
                    if (charges != null)
                    {
                        // Gives back 100 charge, capped at 400.
                        charges.rev1charge = Mathf.Min(400f, charges.rev1charge + 100f);
                    }

                    __instance.InstaClick();

                    if (PluginConfig.ShowStyleToast != null && PluginConfig.ShowStyleToast.value && MonoSingleton<StyleHUD>.Instance != null)
                    {
                        MonoSingleton<StyleHUD>.Instance.AddPoints(0, PluginConfig.GetBrokeMessage(costPerCoin, currentMoney));
                    }

                    if (PluginConfig.BankruptExplosion != null && PluginConfig.BankruptExplosion.value)
                    {
                        var nm = MonoSingleton<NewMovement>.Instance;
                        BankruptExplosionHelper.Spawn(nm != null ? nm.transform.position : __instance.transform.position);
                    }

                    // Both bankrupt returns come before the tracker call, so a bankrupt toss is
                    // never counted toward the level-end deduction.
                    if (PluginConfig.PreventThrowIfBroke != null && PluginConfig.PreventThrowIfBroke.value)
                    {
                        return false;
                    }
                    else
                    {
                        // Without the prevent option, the broke player still throws the coin, for
                        // free.
                        return true;
                    }
                }
                else
                {
                    // The money is taken before the original ThrowCoin runs.
                    GameProgressSaver.AddMoney(-costPerCoin);

                    if (PluginConfig.ShowStyleToast != null && PluginConfig.ShowStyleToast.value && MonoSingleton<StyleHUD>.Instance != null)
                    {
                        MonoSingleton<StyleHUD>.Instance.AddPoints(0, PluginConfig.GetStyleToastText(costPerCoin));
                    }
                }
            }

            // Reached by every paid toss and by every toss in EndOfLevel mode.
            CoinTossTracker.OnCoinTossed();
            return true;
        }
    }

    // ─────────────────────────────────────────────────────────────
    // 4. SLAB REVOLVER RIGHT-CLICK RECOIL
    // ─────────────────────────────────────────────────────────────

    [HarmonyPatch(typeof(Revolver), "Shoot")]
    public static class SlabRevolverRmbRecoilPatch
    {
        /// <summary>
        /// Checks altVersion but not the gun variation, so any alt revolver's shotType 2 shot
        /// triggers the kick.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(Revolver __instance, int shotType)
        {
            if (__instance == null) return;
            if (!__instance.altVersion) return;

            // shotType 2 corresponds to ShotType.Alt or ShotType.Pierce
            if (shotType == 2)
            {
                // Runs after the original Shoot, so the shot fires before the player is thrown.
                ApplyRecoil();
            }
        }

        /// <summary>
        /// Replaces the player's velocity outright instead of adding to it, so any prior momentum
        /// is lost.
        /// </summary>
        public static void ApplyRecoil()
        {
            try
            {
                var nm = MonoSingleton<NewMovement>.Instance;
                var cc = MonoSingleton<CameraController>.Instance;
                if (nm != null && nm.rb != null && cc != null)
                {
                    Transform camTr = cc.transform;
                    // High backward force (38f for high jump) plus moderate upward thrust (4.5f) for a satisfying kick
                    Vector3 recoilVelocity = (-camTr.forward * 38f) + (Vector3.up * 4.5f);
                    nm.rb.velocity = recoilVelocity;

                    // Trigger a punchy camera shake
                    cc.CameraShake(0.85f);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed so the shot itself is unaffected; if the logger
                // is null, nothing is written.
                Plugin.Log?.LogWarning($"[SlabRevolverRmbRecoilPatch] Error applying recoil: {ex.Message}");
            }
        }
    }

    // ─────────────────────────────────────────────────────────────
    // 5. RICOCHET CHALLENGE ABILITIES (RED REVOLVER ALT)
    // ─────────────────────────────────────────────────────────────

    public static class RicochetChallengeHelper
    {
        /// <summary>
        /// Active if the challenge manager is running the Ricochet challenge or the config selects
        /// it; either source is enough.
        /// </summary>
        public static bool IsRicochetChallengeActive()
        {
            if (ChallengeManager.IsChallengeActive && ChallengeManager.CurrentChallenge == ChallengeMode.Ricochet)
            {
                return true;
            }
            if (PluginConfig.ActiveChallenge != null && PluginConfig.ActiveChallenge.value == ChallengeMode.Ricochet)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// One ricochet plus one for each full 0.35 s held: 0 s gives 1, 0.35 s gives 2, 1.1 s
        /// gives 1 + 3 = 4.
        /// </summary>
        public static int CalculateRicochets(float holdTime)
        {
            return 1 + Mathf.FloorToInt(holdTime / 0.35f);
        }
    }

    /// <summary>
    /// On-screen label that shows the ricochet count while a red revolver is charging; the update
    /// patch creates it and fills in its fields each frame.
    /// </summary>
    public class RicochetChargeIndicator : MonoBehaviour
    {
        public Revolver activeRevolver;
        public float currentHoldTime;
        public int currentRicochets = 1;
        private GUIStyle textStyle;

        public static RicochetChargeIndicator Instance { get; private set; }

        private void Awake()
        {
            // The newest instance replaces the static reference; the update patch creates one only
            // while Instance is null.
            Instance = this;
        }

        private void OnGUI()
        {
            if (!RicochetChallengeHelper.IsRicochetChallengeActive()) return;
            if (activeRevolver == null || activeRevolver.gunVariation != 2) return;
            // Taps shorter than 0.08 s show no label.
            if (currentHoldTime < 0.08f) return;

            if (textStyle == null)
            {
                // Built lazily here because GUI.skin can only be read inside OnGUI.
                textStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontSize = 22,
                    fontStyle = FontStyle.Bold
                };
            }

            // The Russian text is used only when the language setting is Russian; every other
            // setting gets English.
            string text = PluginConfig.Language != null && PluginConfig.Language.value == ModLanguage.Russian
                ? $"<color=#FF3333>◆</color> <color=#FFDD44>ОТСКОКИ: {currentRicochets}</color> <color=#FF3333>◆</color>"
                : $"<color=#FF3333>◆</color> <color=#FFDD44>RICOCHETS: {currentRicochets}</color> <color=#FF3333>◆</color>";

            float width = 320f;
            float height = 40f;
            float x = (Screen.width - width) / 2f;
            // Centred horizontally, 48 pixels below screen centre: on 1920×1080 that is x = 800, y
            // = 588.
            float y = (Screen.height / 2f) + 48f;

            // A lower depth draws on top of other OnGUI output.
            GUI.depth = -1000;
            GUI.Label(new Rect(x, y, width, height), text, textStyle);
        }
    }

    [HarmonyPatch(typeof(Revolver), "Update")]
    public static class RedRevolverRicochetUpdatePatch
    {
        /// <summary>
        /// Per revolver: HoldTimes is the current hold, LastReleasedCharge the most recent hold,
        /// LastReleasedTime when that was last refreshed; GetHoldTime reads all three.
        /// </summary>
        private static readonly Dictionary<Revolver, float> HoldTimes = new Dictionary<Revolver, float>();
        private static readonly Dictionary<Revolver, float> LastReleasedCharge = new Dictionary<Revolver, float>();
        private static readonly Dictionary<Revolver, float> LastReleasedTime = new Dictionary<Revolver, float>();

        /// <summary>
        /// Field references to private Revolver fields, built once and reused every frame.
        /// </summary>
        private static readonly AccessTools.FieldRef<Revolver, AudioSource> CeAudRef =
            AccessTools.FieldRefAccess<Revolver, AudioSource>("ceaud");

        private static readonly AccessTools.FieldRef<Revolver, Animator> AnimRef =
            AccessTools.FieldRefAccess<Revolver, Animator>("anim");

        [HarmonyPostfix]
        public static void Postfix(Revolver __instance)
        {
            // Only gunVariation 2 revolvers are tracked.
            if (__instance == null || __instance.gunVariation != 2) return;

            // Leaving the challenge drops this revolver's hold state and frees the indicator if it
            // was showing this revolver.
            if (!RicochetChallengeHelper.IsRicochetChallengeActive())
            {
                HoldTimes.Remove(__instance);
                LastReleasedCharge.Remove(__instance);
                LastReleasedTime.Remove(__instance);
                if (RicochetChargeIndicator.Instance != null && RicochetChargeIndicator.Instance.activeRevolver == __instance)
                {
                    RicochetChargeIndicator.Instance.currentHoldTime = 0f;
                    RicochetChargeIndicator.Instance.activeRevolver = null;
                }
                return;
            }

            // Allow charging immediately by ensuring rev2charge is at least 25%
            WeaponCharges charges = MonoSingleton<WeaponCharges>.Instance;
            if (charges != null)
            {
                // Raises the charge to at least 300 for the alt version and 100 otherwise, never
                // lowering a higher value.
                charges.rev2charge = Mathf.Max(charges.rev2charge, __instance.altVersion ? 300f : 100f);
            }

            // Ensure persistent HUD indicator is alive
            if (RicochetChargeIndicator.Instance == null)
            {
                // AddComponent runs Awake immediately, so Instance is set before the next
                // revolver's Update and only one indicator is made.
                var indicatorGO = new GameObject("RicochetChargeIndicator");
                indicatorGO.AddComponent<RicochetChargeIndicator>();
            }

            InputManager input = MonoSingleton<InputManager>.Instance;
            // Without input there is no hold tracking this frame, but the charge floor and
            // indicator above have already run.
            if (input == null || input.InputSource == null) return;

            bool isHolding = input.InputSource.Fire2.IsPressed;

            // Time counts only while Fire2 is pressed, the gun controller is activated and player
            // input is not locked; losing any of these counts as a release.
            if (isHolding &&
                __instance.gc != null && __instance.gc.activated &&
                (GameStateManager.Instance == null || !GameStateManager.Instance.PlayerInputLocked))
            {
                if (!HoldTimes.ContainsKey(__instance)) HoldTimes[__instance] = 0f;
                HoldTimes[__instance] += Time.deltaTime;
                float held = HoldTimes[__instance];
                int ricochets = RicochetChallengeHelper.CalculateRicochets(held);

                // The released values are refreshed every held frame, so a shot arriving after the
                // button comes up still finds the full hold.
                LastReleasedCharge[__instance] = held;
                LastReleasedTime[__instance] = Time.time;

                // Allow non-instant teleportation casting as soon as first ricochet is ready
                __instance.pierceShotCharge = Mathf.Max(__instance.pierceShotCharge, 25f);

                // Update persistent HUD indicator
                if (RicochetChargeIndicator.Instance != null)
                {
                    RicochetChargeIndicator.Instance.activeRevolver = __instance;
                    RicochetChargeIndicator.Instance.currentHoldTime = held;
                    RicochetChargeIndicator.Instance.currentRicochets = ricochets;
                }

                try
                {
                    AudioSource ceaud = CeAudRef.Invoke(__instance);
                    if (ceaud != null && ceaud.isPlaying)
                    {
                        // Pitch rises 0.35 per three ricochets from 0.6: 3 ricochets give 0.95, 12
                        // give 2.0, and from 10 onward the 4.0 cap applies.
                        ceaud.pitch = Mathf.Min(4f, 0.6f + (ricochets / 3f) * 0.35f);
                    }
                }
                catch { }

                Animator anim = AnimRef.Invoke(__instance);
                if (anim != null)
                {
                    // Three ricochets give a twirl speed of 1; from 15 ricochets it stays at the
                    // cap of 5.
                    anim.SetFloat("TwirlSpeed", Mathf.Min(5f, ricochets / 3f));
                }
            }
            else
            {
                // Grace period for in-flight release
                if (HoldTimes.ContainsKey(__instance))
                {
                    // On the first frame after release the hold moves into the released slot and
                    // HoldTimes drops its entry.
                    LastReleasedCharge[__instance] = HoldTimes[__instance];
                    LastReleasedTime[__instance] = Time.time;
                    HoldTimes.Remove(__instance);
                }
                else
                {
                    // A release older than 1.5 s expires, so a later shot does not pick it up.
                    if (LastReleasedTime.TryGetValue(__instance, out float rt) && (Time.time - rt > 1.50f))
                    {
                        LastReleasedCharge.Remove(__instance);
                        LastReleasedTime.Remove(__instance);
                    }
                }

                // Clear custom charging HUD indicator
                if (RicochetChargeIndicator.Instance != null && RicochetChargeIndicator.Instance.activeRevolver == __instance)
                {
                    RicochetChargeIndicator.Instance.currentHoldTime = 0f;
                    RicochetChargeIndicator.Instance.activeRevolver = null;
                }
            }
        }

        /// <summary>
        /// Returns the live hold if it is above zero, else a release from the last 1.5 s, else 0.
        /// Example: released at 2.0 s after a 0.8 s hold; a shot at 3.0 s gets 0.8, one at 3.6 s
        /// gets 0.
        /// </summary>
        public static float GetHoldTime(Revolver rev)
        {
            if (rev != null)
            {
                if (HoldTimes.TryGetValue(rev, out float holdTime) && holdTime > 0f)
                {
                    return holdTime;
                }
                if (LastReleasedCharge.TryGetValue(rev, out float relCharge) &&
                    LastReleasedTime.TryGetValue(rev, out float relTime) &&
                    (Time.time - relTime < 1.50f))
                {
                    return relCharge;
                }
            }
            return 0f;
        }

        /// <summary>
        /// Clears all three entries so one hold feeds only one shot, and frees the indicator if it
        /// was showing this revolver.
        /// </summary>
        public static void ResetHold(Revolver rev)
        {
            if (rev != null)
            {
                HoldTimes.Remove(rev);
                LastReleasedCharge.Remove(rev);
                LastReleasedTime.Remove(rev);
            }
            if (RicochetChargeIndicator.Instance != null && RicochetChargeIndicator.Instance.activeRevolver == rev)
            {
                RicochetChargeIndicator.Instance.currentHoldTime = 0f;
                RicochetChargeIndicator.Instance.activeRevolver = null;
            }
        }
    }

    [HarmonyPatch(typeof(Revolver), "Shoot")]
    public static class RedRevolverRicochetShootPatch
    {
        /// <summary>
        /// Hand-off from the shot to the beam it creates: RevolverBeamRicochetChallengePatch reads
        /// and clears these when the beam starts.
        /// </summary>
        public static int LastFiredShotType = 0;
        public static int LastFiredChargedRicochets = 0;
        public static bool LastFiredIsAlt = false;

        [HarmonyPrefix]
        public static void Prefix(Revolver __instance, int shotType)
        {
            // Only red revolvers during the ricochet challenge record a hand-off.
            if (__instance == null || __instance.gunVariation != 2) return;
            if (!RicochetChallengeHelper.IsRicochetChallengeActive()) return;

            LastFiredShotType = shotType;
            LastFiredIsAlt = __instance.altVersion;

            if (shotType == 2) // ShotType.Alt (Pierce)
            {
                // Read, then reset right away, so the same hold can't feed a second shot.
                float holdTime = RedRevolverRicochetUpdatePatch.GetHoldTime(__instance);
                int charged = RicochetChallengeHelper.CalculateRicochets(holdTime);
                LastFiredChargedRicochets = charged;

                RedRevolverRicochetUpdatePatch.ResetHold(__instance);

                // Award massive bonus style points if hold threshold was exceeded
                if (charged >= 4)
                {
                    // With four or more ricochets the bonus is ten style points each: 5 ricochets
                    // give 50.
                    if (MonoSingleton<StyleHUD>.Instance != null)
                    {
                        string label = PluginConfig.Language != null && PluginConfig.Language.value == ModLanguage.Russian
                            ? $"<color=#FF3333>+ {charged}X РИКОШЕТ</color>"
                            : $"<color=#FF3333>+ {charged}X RICOCHET</color>";
                        MonoSingleton<StyleHUD>.Instance.AddPoints(charged * 10, label);
                    }
                }
            }
            else
            {
                // Any non-alt shot hands off a single ricochet.
                LastFiredChargedRicochets = 1;
            }
        }
    }

    [HarmonyPatch(typeof(RevolverBeam), "Start")]
    public static class RevolverBeamRicochetChallengePatch
    {
        [HarmonyPrefix]
        public static void Prefix(RevolverBeam __instance)
        {
            // Runs before the beam's own Start, so the values set here are in place when the beam
            // starts.
            if (__instance == null) return;
            if (!RicochetChallengeHelper.IsRicochetChallengeActive()) return;
            if (__instance.gunVariation != 2) return; // Only Red Revolver

            // Treated as alt if the beam is already strongAlt, its source revolver is the alt
            // version, or it is a fresh beam (not a bounce child) and the last shot came from an
            // alt revolver.
            bool isAlt = __instance.strongAlt || (__instance.sourceWeapon != null && __instance.sourceWeapon.TryGetComponent<Revolver>(out var rev) && rev.altVersion) || (!__instance.noMuzzleflash && RedRevolverRicochetShootPatch.LastFiredIsAlt);

            // Make sure ricochet projectiles always pierce through enemies (go behind zombies!) rather than bouncing off them!
            __instance.bodiesPierced = 0;
            // Each target can be hit once per beam, and with the huge hitAmount below the beam
            // keeps piercing instead of stopping on a body.
            __instance.maxHitsPerTarget = 1;

            if (isAlt)
            {
                // Right-Click: Piercing teleporter beam
                __instance.strongAlt = true;
                // High pierce hits count to absolutely guarantee it penetrates multiple physical bodies behind the target
                __instance.hitAmount = 999999;
            }
            else
            {
                // Standard casting: ensure pierce count is very high so beam continues through enemies in the path
                __instance.hitAmount = Mathf.Max(__instance.hitAmount, 999999);
            }

            // Bounce children are created by SpawnNextBounce with noMuzzleflash set; they keep the
            // ricochet count they inherited and do not touch the hand-off.
            if (__instance.noMuzzleflash) return; // This is an actual child ricochet bounce!

            if (RedRevolverRicochetShootPatch.LastFiredShotType == 2)
            {
                int charged = RedRevolverRicochetShootPatch.LastFiredChargedRicochets;
                // A missing or zero count still gives at least one ricochet.
                if (charged <= 0) charged = 1;
                __instance.ricochetAmount = charged;
                __instance.hasBeenRicocheter = true;

                // Consume types
                RedRevolverRicochetShootPatch.LastFiredShotType = 0;
                // Clearing the hand-off stops a later beam from reusing it.
                RedRevolverRicochetShootPatch.LastFiredChargedRicochets = 0;
                RedRevolverRicochetShootPatch.LastFiredIsAlt = false;
            }
            else
            {
                // Clean cast: no ricochets allowed
                __instance.ricochetAmount = 1;
                // Plain casts always get a single ricochet.
                __instance.hasBeenRicocheter = true;

                // Consume type
                RedRevolverRicochetShootPatch.LastFiredIsAlt = false;
            }
        }
    }

    [HarmonyPatch(typeof(RevolverBeam), "PiercingShotCheck")]
    public static class RevolverBeamPiercingShotCheckPatch
    {
        private static readonly AccessTools.FieldRef<RevolverBeam, int> EnemiesPiercedRef =
            AccessTools.FieldRefAccess<RevolverBeam, int>("enemiesPierced");

        private static readonly AccessTools.FieldRef<RevolverBeam, bool> FadeOutRef =
            AccessTools.FieldRefAccess<RevolverBeam, bool>("fadeOut");

        /// <summary>
        /// Takes over only when the beam missed and still has ricochets left; otherwise the
        /// original check runs unchanged.
        /// </summary>
        [HarmonyPrefix]
        public static bool Prefix(RevolverBeam __instance)
        {
            if (__instance == null) return true;
            if (!RicochetChallengeHelper.IsRicochetChallengeActive()) return true;
            if (__instance.gunVariation != 2) return true;

            // A miss means enemiesPierced has reached the number of hits on the beam's hit list.
            bool missedShot = EnemiesPiercedRef.Invoke(__instance) >= __instance.hitList.Count;
            if (missedShot && __instance.ricochetAmount > 0)
            {
                // Trigger custom ricochet-specific bounce
                SpawnNextBounce(__instance);
                // The original PiercingShotCheck is skipped so its own bounce handling does not
                // also run.
                return false; // Intercept and replace the base bounce logic
            }
            return true;
        }

        /// <summary>
        /// Finds where the beam ended, picks a new direction, and clones the parent as the next
        /// bounce carrying one fewer ricochet.
        /// </summary>
        private static void SpawnNextBounce(RevolverBeam parent)
        {
            Vector3 bounceOrigin = Vector3.zero;
            LineRenderer lr = parent.GetComponent<LineRenderer>();
            if (lr != null && lr.positionCount > 1)
            {
                // The line's last point is taken as where the beam ended.
                bounceOrigin = lr.GetPosition(lr.positionCount - 1);
            }
            // A zero point counts as missing, so the bounce starts 10 units along the beam's
            // forward instead.
            if (bounceOrigin == Vector3.zero)
            {
                bounceOrigin = parent.transform.position + parent.transform.forward * 10f;
            }

            Vector3 bounceDir = Vector3.zero;
            float minEnemyDist = float.MaxValue;
            // Aims at the nearest living enemy within 80 units; enemies within 1 unit are skipped
            // so the bounce does not aim at whatever it just reached.
            Collider[] colliders = Physics.OverlapSphere(bounceOrigin, 80f, LayerMaskDefaults.Get(LMD.Enemies));
            if (colliders != null)
            {
                foreach (var col in colliders)
                {
                    if (col == null) continue;
                    EnemyIdentifier eid = col.GetComponentInParent<EnemyIdentifier>();
                    if (eid != null && !eid.dead)
                    {
                        Vector3 toEnemy = eid.transform.position - bounceOrigin;
                        float dist = toEnemy.magnitude;
                        if (dist > 1.0f && dist < minEnemyDist)
                        {
                            minEnemyDist = dist;
                            bounceDir = toEnemy.normalized;
                        }
                    }
                }
            }

            if (bounceDir == Vector3.zero)
            {
                // Reflecting across the up normal only flips the vertical part: forward
                // (0.6,-0.8,0) becomes (0.6,0.8,0).
                Vector3 reflected = Vector3.Reflect(parent.transform.forward, Vector3.up);
                // A flat shot such as (1,0,0) reflects to itself (dot 1 > 0.99), so the direction
                // is instead turned 60–120 degrees sideways with up to 25 degrees of random pitch.
                if (reflected == Vector3.zero || Vector3.Dot(reflected, parent.transform.forward) > 0.99f)
                {
                    reflected = Quaternion.Euler(
                        UnityEngine.Random.Range(-25f, 25f),
                        UnityEngine.Random.Range(60f, 120f),
                        0f
                    ) * parent.transform.forward;
                }
                bounceDir = reflected.normalized;
            }

            // Marks the parent as finished: it fades out and counts as having processed its whole
            // hit list.
            FadeOutRef.Invoke(parent) = true;
            EnemiesPiercedRef.Invoke(parent) = parent.hitList.Count;

            GameObject go = UnityEngine.Object.Instantiate(parent.gameObject, bounceOrigin, Quaternion.LookRotation(bounceDir));
            go.transform.forward = bounceDir;

            RevolverBeam child = go.GetComponent<RevolverBeam>();
            // Set after cloning so the child does not start faded like the parent it was copied
            // from.
            FadeOutRef.Invoke(child) = false;

            child.noMuzzleflash = true;
            child.alternateStartPoint = Vector3.zero;
            child.aimAssist = true;
            child.intentionalRicochet = true;
            // Cleared so the bounce can hit enemies the parent already hit.
            child.hitEids.Clear();
            child.bodiesPierced = 0;
            child.maxHitsPerTarget = 1;
            child.hitAmount = 999999; // Allow child to pierce onward instead of bouncing off enemies

            if (parent.strongAlt)
            {
                child.strongAlt = true;
            }

            // The parent loses one ricochet and the child copies the new count: a parent at 3
            // gives a child at 2, and at 0 the check above falls back to the original method.
            parent.ricochetAmount--;
            child.ricochetAmount = parent.ricochetAmount;

            if (parent.ricochetSound != null)
            {
                GameObject snd = UnityEngine.Object.Instantiate(parent.ricochetSound, bounceOrigin, Quaternion.identity);
                snd.SetActive(false);
                // Kept inactive and handed to DelayedActivationManager with a 0.05 s delay,
                // alongside the beam below.
                MonoSingleton<DelayedActivationManager>.Instance.Add(snd, 0.05f);
            }

            go.SetActive(false);
            // The clone stays inactive until the manager activates it, so its Start and the Start
            // prefix above run only then.
            MonoSingleton<DelayedActivationManager>.Instance.Add(go, 0.05f);
        }
    }
}
