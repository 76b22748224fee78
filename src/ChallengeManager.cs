/*
 * Keeps the player's weapons and arm matched to the selected challenge mode during gameplay
 * scenes. UpdateChallengeWatchdog compares the live slots against the rules in IsLoadoutCorrect.
 * It calls ApplyActiveChallenge when they differ or when a request was queued through
 * NeedsChallengeApplied, the only static state kept here. ApplyActiveChallenge hands Roomba to
 * CleanerModeManager and sends every other mode to its own builder, which finds or instantiates
 * weapon objects under the GunControl, empties all slots, fills the chosen ones, rebuilds the
 * weapon lists and forces one weapon active. Leaving all challenges goes through
 * OnChallengeChanged to RestoreVanillaLoadout, which resets per-mode state and lets GunSetter
 * rebuild the normal arsenal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.AsyncOperations;
using HarmonyLib;

namespace UltraSlop
{
    public static class ChallengeManager
    {
        /// <summary>
        /// While the ULTRASLOP difficulty is on, the current scene's layer gives the challenge.
        /// Otherwise the menu's does, and a null config entry is treated as no challenge.
        /// </summary>
        public static bool IsChallengeActive => CurrentChallenge != ChallengeMode.None;
        /// <summary>
        /// Recomputed on every read rather than cached, so methods that branch on it several times
        /// copy it into a local first.
        /// </summary>
        public static ChallengeMode CurrentChallenge => Patches.UltraslopDifficultyManager.IsActive ? Patches.UltraslopDifficultyManager.GetChallengeForCurrentScene() : PluginConfig.ActiveChallenge == null ? ChallengeMode.None : PluginConfig.ActiveChallenge.value;
        /// <summary>
        /// One-shot request flag: set only by QueueChallengeApplication and cleared by the watchdog
        /// just before it applies, so a queued request forces one apply even when IsLoadoutCorrect
        /// would pass.
        /// </summary>
        public static bool NeedsChallengeApplied { get; set; } = false;

        public static void QueueChallengeApplication()
        {
            // When no challenge is active the request is dropped, not remembered for a later mode.
            if (IsChallengeActive) NeedsChallengeApplied = true;
        }

        public static void CheckQueuedChallenge()
        {
            // The GunControl singleton may be null here; the watchdog returns early in that case.
            UpdateChallengeWatchdog(MonoSingleton<GunControl>.Instance);
        }

        public static void UpdateChallengeWatchdog(GunControl gc)
        {
            // Menu, intro and bootstrap scenes hold no player loadout, so nothing is enforced
            // there; OnChallengeChanged and ApplyActiveChallenge repeat the same three-scene
            // check.
            if (!IsChallengeActive || SceneHelper.CurrentScene == "Main Menu" || SceneHelper.CurrentScene == "Intro" || SceneHelper.CurrentScene == "Bootstrap") return;
            NewMovement nm = MonoSingleton<NewMovement>.Instance;
            GunSetter gs = MonoSingleton<GunSetter>.Instance;
            // ApplyActiveChallenge also returns without doing anything when any of these is
            // missing, so bailing here keeps a queued flag from being cleared by an apply that
            // could not run.
            if (gc == null || gc.slots == null || nm == null || gs == null) return;

            // IsChallengeActive already checked this, but the value is recomputed per read, so it
            // is read once more into a local before use.
            ChallengeMode active = CurrentChallenge;
            if (active == ChallengeMode.None) return;

            // Enforce correct loadout if needed OR if the loadout is incorrect
            if (NeedsChallengeApplied || !IsLoadoutCorrect(gc, active))
            {
                // Clearing the flag first means a queued request causes at most one forced apply;
                // later reapplies come only from IsLoadoutCorrect failing on a later pass.
                NeedsChallengeApplied = false;
                ApplyActiveChallenge();
            }

            // Safeguard: Ensure no rogue weapon is active in the GunControl hierarchy
            if (gc.currentWeapon != null && gc.currentWeapon.activeSelf)
            {
                // The weapon helpers below parent new weapons directly under gc.transform, so any
                // active direct child other than currentWeapon is switched off on every pass.
                foreach (Transform child in gc.transform)
                {
                    if (child != null && child.gameObject != gc.currentWeapon && child.gameObject.activeSelf)
                    {
                        child.gameObject.SetActive(false);
                    }
                }
            }
        }

        /// <summary>
        /// Read-only check that returns false for a null GunControl or slot list, and otherwise
        /// tests each slot's contents by component type and variation fields. Example: CoinDing
        /// with slots[0] holding two Revolvers of gunVariation 1 and all other slots empty returns
        /// true; one extra object in slots[3] makes it false.
        /// </summary>
        public static bool IsLoadoutCorrect(GunControl gc, ChallengeMode challenge)
        {
            if (gc == null || gc.slots == null) return false;
            switch (challenge)
            {
                case ChallengeMode.Roomba:
                    // Roomba correctness rests on CleanerModeManager's own state plus slot 0
                    // containing its active washer; the other slots are not inspected.
                    if (!CleanerModeManager.IsActive || !CleanerModeManager.HasActiveWeapons) return false;
                    if (gc.slots.Count == 0 || gc.slots[0] == null || !gc.slots[0].Contains(CleanerModeManager.ActiveWasher)) return false;
                    return true;
                case ChallengeMode.CoinDing:
                    // Slot 0 must be non-empty and every other slot empty or null, and each entry
                    // in slot 0 must be a Revolver with gunVariation 1.
                    if (gc.slots.Count == 0 || gc.slots[0] == null || gc.slots[0].Count == 0) return false;
                    for (int i = 1; i < gc.slots.Count; i++)
                        if (gc.slots[i] != null && gc.slots[i].Count > 0) return false;
                    foreach (GameObject go in gc.slots[0])
                    {
                        if (go == null) return false;
                        Revolver r = go.GetComponent<Revolver>();
                        if (r == null || r.gunVariation != 1) return false;
                    }
                    return true;
                case ChallengeMode.Ricochet:
                    // The first three slots must each be filled, in order with variation 2
                    // revolvers, variation 0 shotguns or hammers, and soap controllers; slots from
                    // index 3 on must be empty.
                    if (gc.slots.Count < 3) return false;
                    if (gc.slots[0] == null || gc.slots[0].Count == 0) return false;
                    if (gc.slots[1] == null || gc.slots[1].Count == 0) return false;
                    if (gc.slots[2] == null || gc.slots[2].Count == 0) return false;
                    for (int i = 3; i < gc.slots.Count; i++)
                        if (gc.slots[i] != null && gc.slots[i].Count > 0) return false;
                    foreach (GameObject go in gc.slots[0])
                    {
                        if (go == null) return false;
                        Revolver r = go.GetComponent<Revolver>();
                        if (r == null || r.gunVariation != 2) return false;
                    }
                    foreach (GameObject go in gc.slots[1])
                    {
                        if (go == null) return false;
                        Shotgun sh = go.GetComponent<Shotgun>();
                        ShotgunHammer sh2 = go.GetComponent<ShotgunHammer>();
                        // An entry passes with either a Shotgun or a ShotgunHammer component, and
                        // each component present must have variation 0.
                        if (sh == null && sh2 == null) return false;
                        if (sh != null && sh.variation != 0) return false;
                        if (sh2 != null && sh2.variation != 0) return false;
                    }
                    foreach (GameObject go in gc.slots[2])
                    {
                        if (go == null) return false;
                        if (go.GetComponent<CleanerSoapController>() == null) return false;
                    }
                    return true;
                case ChallengeMode.PlanetarySystem:
                    // Only index 2 may hold anything, and every entry there must be a variation 0
                    // Nailgun with altVersion set.
                    if (gc.slots.Count < 3) return false;
                    if (gc.slots[2] == null || gc.slots[2].Count == 0) return false;
                    for (int i = 0; i < gc.slots.Count; i++)
                        if (i != 2 && gc.slots[i] != null && gc.slots[i].Count > 0) return false;
                    foreach (GameObject go in gc.slots[2])
                    {
                        if (go == null) return false;
                        Nailgun n = go.GetComponent<Nailgun>();
                        if (n == null || n.variation != 0 || !n.altVersion) return false;
                    }
                    FistControl fcChk = MonoSingleton<FistControl>.Instance;
                    // A missing FistControl or current punch passes; the check fails only when a
                    // punch exists and is not the Heavy type.
                    if (fcChk != null && fcChk.currentPunch != null && fcChk.currentPunch.type != FistType.Heavy) return false;
                    return true;
                case ChallengeMode.Hippie:
                    // Four filled slots are required, holding only the joint, pill, vodka and
                    // mushroom controllers in that order, with every slot from index 4 empty.
                    if (gc.slots.Count < 4) return false;
                    if (gc.slots[0] == null || gc.slots[0].Count == 0) return false;
                    if (gc.slots[1] == null || gc.slots[1].Count == 0) return false;
                    if (gc.slots[2] == null || gc.slots[2].Count == 0) return false;
                    if (gc.slots[3] == null || gc.slots[3].Count == 0) return false;
                    for (int i = 4; i < gc.slots.Count; i++)
                        if (gc.slots[i] != null && gc.slots[i].Count > 0) return false;
                    foreach (GameObject go in gc.slots[0])
                        if (go == null || go.GetComponent<JointWeaponController>() == null) return false;
                    foreach (GameObject go in gc.slots[1])
                        if (go == null || go.GetComponent<PillWeaponController>() == null) return false;
                    foreach (GameObject go in gc.slots[2])
                        if (go == null || go.GetComponent<VodkaWeaponController>() == null) return false;
                    foreach (GameObject go in gc.slots[3])
                        if (go == null || go.GetComponent<MushroomWeaponController>() == null) return false;
                    return true;
                case ChallengeMode.Lidar:
                    // Guns are not checked for Lidar; only the equipped punch must be recognised
                    // by LidarArmController, and a missing FistControl or punch counts as correct.
                    FistControl fistCtl = MonoSingleton<FistControl>.Instance;
                    if (fistCtl != null && fistCtl.currentPunch != null && !LidarArmController.IsLidarArm(fistCtl.currentPunch)) return false;
                    return true;
                default:
                    // None and any mode without a case count as correct, so the watchdog never
                    // reapplies for them on this check alone.
                    return true;
            }
        }

        /// <summary>
        /// None restores the vanilla loadout and stops. Every mode except Hippie resets the hippie
        /// trip, so switching into Hippie keeps an ongoing trip. Every mode except Lidar turns the
        /// lidar effect off before the new loadout is applied.
        /// </summary>
        public static void OnChallengeChanged(ChallengeMode newVal)
        {
            if (SceneHelper.CurrentScene == "Main Menu" || SceneHelper.CurrentScene == "Intro" || SceneHelper.CurrentScene == "Bootstrap") return;
            switch (newVal)
            {
                case ChallengeMode.None:
                    RestoreVanillaLoadout();
                    return;
                case ChallengeMode.Hippie:
                    break;
                default:
                    if (HippieTripManager.Instance != null) HippieTripManager.Instance.ResetTrip();
                    break;
            }
            if (newVal != ChallengeMode.Lidar)
                LidarChallengeEffect.Deactivate();
            // Applies whatever CurrentChallenge reports at this moment, not newVal itself.
            ApplyActiveChallenge();
        }

        /// <summary>
        /// Guarantees six non-null slot lists and that gc.slots holds slot1 to slot6 as the very
        /// same list objects in order, so writes through either path reach the same list. A rebuild
        /// happens when slots has fewer than six entries or any of the first six differs by
        /// reference, and the weapon lists are then recomputed. Example: a slots list with four
        /// entries is cleared and refilled with all six. A list longer than six whose first six
        /// entries already match is left as it is.
        /// </summary>
        public static void EnsureAllSlots(GunControl gc)
        {
            if (gc == null) return;
            if (gc.slot1 == null) gc.slot1 = new List<GameObject>();
            if (gc.slot2 == null) gc.slot2 = new List<GameObject>();
            if (gc.slot3 == null) gc.slot3 = new List<GameObject>();
            if (gc.slot4 == null) gc.slot4 = new List<GameObject>();
            if (gc.slot5 == null) gc.slot5 = new List<GameObject>();
            if (gc.slot6 == null) gc.slot6 = new List<GameObject>();
            if (gc.slots == null) gc.slots = new List<List<GameObject>>();
            // Because && binds tighter than ||, this reads as fewer than six entries, or any of
            // the first six entries not being its matching slotN list.
            if (gc.slots.Count < 6 || (gc.slots.Count >= 1 && gc.slots[0] != gc.slot1 || gc.slots.Count >= 2 && gc.slots[1] != gc.slot2 || gc.slots.Count >= 3 && gc.slots[2] != gc.slot3 || gc.slots.Count >= 4 && gc.slots[3] != gc.slot4 || gc.slots.Count >= 5 && gc.slots[4] != gc.slot5 || gc.slots.Count >= 6 && gc.slots[5] != gc.slot6))
            {
                gc.slots.Clear();
                gc.slots.Add(gc.slot1);
                gc.slots.Add(gc.slot2);
                gc.slots.Add(gc.slot3);
                gc.slots.Add(gc.slot4);
                gc.slots.Add(gc.slot5);
                gc.slots.Add(gc.slot6);
                SafeUpdateWeaponList(gc);
            }
        }

        /// <summary>
        /// Steps run in a fixed order: leave cleaner mode, reset the hippie, mushroom, lidar and
        /// pill state, rebuild guns through GunSetter, then reset the fists. An exception at any
        /// step is logged and the remaining steps are skipped.
        /// </summary>
        public static void RestoreVanillaLoadout()
        {
            try
            {
                if (CleanerModeManager.IsActive)
                    CleanerModeManager.ExitCleanerMode(true);
                if (HippieTripManager.Instance != null) HippieTripManager.Instance.ResetTrip();
                if (MushroomSpeedManager.Instance != null) MushroomSpeedManager.Instance.ResetBoost();
                LidarChallengeEffect.Deactivate();
                LidarHighlight.ClearAll();
                PillWeaponController.ResetPillState();
                GunControl gc = MonoSingleton<GunControl>.Instance;
                GunSetter gs = MonoSingleton<GunSetter>.Instance;
                // EnsureAllSlots runs on both sides of ResetWeapons: first so the reset sees six
                // valid slot lists, then to repeat the check on what the reset left, before
                // SafeUpdateWeaponList recomputes allWeapons and slotDict from the current slots.
                if (gc != null) EnsureAllSlots(gc);
                if (gs != null) gs.ResetWeapons(false);
                if (gc != null)
                {
                    EnsureAllSlots(gc);
                    SafeUpdateWeaponList(gc);
                }
                FistControl fc = MonoSingleton<FistControl>.Instance;
                if (fc != null) fc.ResetFists();
            }
            catch (Exception e)
            {
                Debug.LogError($"[UltraSlop] Error restoring vanilla loadout: {e}");
            }
        }

        /// <summary>
        /// Builds the loadout for CurrentChallenge. None only leaves cleaner mode, and that branch
        /// runs before the scene check, so it also acts in menu scenes. Roomba enters cleaner mode
        /// when needed. Every other mode first leaves cleaner mode and then runs its builder inside
        /// a try, so an error is logged instead of reaching the watchdog.
        /// </summary>
        public static void ApplyActiveChallenge()
        {
            ChallengeMode active = CurrentChallenge;
            if (active == ChallengeMode.None)
            {
                if (CleanerModeManager.IsActive)
                {
                    CleanerModeManager.ExitCleanerMode(true);
                }
                return;
            }
            if (SceneHelper.CurrentScene == "Main Menu" || SceneHelper.CurrentScene == "Intro" || SceneHelper.CurrentScene == "Bootstrap") return;
            NewMovement nm = MonoSingleton<NewMovement>.Instance;
            GunControl gc = MonoSingleton<GunControl>.Instance;
            GunSetter gs = MonoSingleton<GunSetter>.Instance;
            // Without these singletons nothing is applied and nothing is logged.
            if (nm == null || gc == null || gs == null) return;
            if (active != ChallengeMode.Roomba)
            {
                if (CleanerModeManager.IsActive)
                {
                    CleanerModeManager.ExitCleanerMode(true);
                }
                try
                {
                    switch (active)
                    {
                        case ChallengeMode.CoinDing:
                            ApplyCoinDing(gc, gs);
                            break;
                        case ChallengeMode.Ricochet:
                            ApplyRicochet(gc, gs);
                            break;
                        case ChallengeMode.PlanetarySystem:
                            FistControl fist = MonoSingleton<FistControl>.Instance;
                            ApplyPlanetarySystem(gc, gs, fist);
                            break;
                        case ChallengeMode.Hippie:
                            ApplyHippie(gc, gs);
                            break;
                        case ChallengeMode.Lidar:
                            FistControl fistLidar = MonoSingleton<FistControl>.Instance;
                            ApplyLidar(fistLidar);
                            break;
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError($"[UltraSlop] Error applying challenge {active}: {e}");
                }
            }
            else
            {
                // Repeated watchdog passes do not call EnterCleanerMode again while cleaner mode
                // is active and reports weapons.
                if (!CleanerModeManager.IsActive || !CleanerModeManager.HasActiveWeapons)
                {
                    CleanerModeManager.EnterCleanerMode(null);
                }
            }
        }

        /// <summary>
        /// Guns are left untouched; the lidar effect is turned on and, when a FistControl exists,
        /// the lidar arm is injected and arm index 3 is forced.
        /// </summary>
        private static void ApplyLidar(FistControl fc)
        {
            LidarChallengeEffect.Activate();
            if (fc != null)
            {
                LidarArmController.InjectLidarArm(fc);
                fc.ForceArm(3, false);
            }
        }

        /// <summary>
        /// Slot 0 gets the gunVariation 1 revolver in its normal and alt forms. Either one may fail
        /// to load, and the mode aborts only when both do; in that case the existing slots stay
        /// untouched, because ClearAllSlots runs after this check.
        /// </summary>
        private static void ApplyCoinDing(GunControl gc, GunSetter gs)
        {
            GameObject lead = GetOrInstantiateRevolver(gc, gs.revolverRicochet, 1, false);
            GameObject star = GetOrInstantiateRevolver(gc, gs.revolverRicochet, 1, true);
            if (lead == null && star == null)
            {
                Debug.LogWarning("[UltraSlop] Failed to load Marksman revolvers for CoinDing challenge.");
                return;
            }
            ClearAllSlots(gc);
            if (lead != null) gc.slots[0].Add(lead);
            if (star != null) gc.slots[0].Add(star);

            // The weapon already held is kept when it is one of the new pair, so a reapply from
            // the watchdog does not switch weapons on the player; otherwise the normal form is
            // chosen, or the alt form if the normal one failed.
            GameObject springTarget = lead != null ? lead : star;
            if (gc.currentWeapon != null)
            {
                if (gc.currentWeapon == lead || gc.currentWeapon == star) springTarget = gc.currentWeapon;
            }

            // The order of steps matters: noWeapons is cleared, other children are hidden and
            // currentWeapon is recorded, the lists are rebuilt from slots, and only then is
            // ForceWeapon called, once slots, allWeapons and slotDict already include the target.
            // Exceptions from ForceWeapon are logged as warnings.
            gc.noWeapons = false;
            DeactivateAllExcept(gc, springTarget);
            SafeUpdateWeaponList(gc);
            if (springTarget != null)
            {
                try { gc.ForceWeapon(springTarget, true); }
                catch (Exception e) { Debug.LogWarning($"[UltraSlop] Suppressed ForceWeapon warning in CoinDing: {e.Message}"); }
            }
        }

        /// <summary>
        /// Three slots are filled: variation 2 revolvers, the variation 0 shotgun (normal) and
        /// hammer (alt), and the soap from CleanerModeManager. Nothing aborts here; a missing piece
        /// is simply left out, IsLoadoutCorrect then fails, and the watchdog reapplies on each
        /// later pass.
        /// </summary>
        private static void ApplyRicochet(GunControl gc, GunSetter gs)
        {
            GameObject rev1 = GetOrInstantiateRevolver(gc, gs.revolverTwirl, 2, false);
            GameObject rev2 = GetOrInstantiateRevolver(gc, gs.revolverTwirl, 2, true);
            GameObject sh1 = GetOrInstantiateShotgun(gc, gs.shotgunGrenade, 0, false);
            GameObject sh2 = GetOrInstantiateShotgun(gc, gs.shotgunGrenade, 0, true);
            GameObject soap = CleanerModeManager.GetOrInstantiateSoap(gc);
            ClearAllSlots(gc);
            if (rev1 != null) gc.slots[0].Add(rev1);
            if (rev2 != null) gc.slots[0].Add(rev2);
            if (sh1 != null && gc.slots.Count > 1) gc.slots[1].Add(sh1);
            if (sh2 != null && gc.slots.Count > 1) gc.slots[1].Add(sh2);
            if (soap != null && gc.slots.Count > 2) gc.slots[2].Add(soap);

            // The fallback order for the weapon to hold is first revolver, then first shotgun,
            // then soap; a current weapon from any of the five overrides it below.
            GameObject springTarget = rev1 ?? sh1 ?? soap;
            if (gc.currentWeapon != null)
            {
                if (gc.currentWeapon == rev1 || gc.currentWeapon == rev2 || gc.currentWeapon == sh1 || gc.currentWeapon == sh2 || gc.currentWeapon == soap)
                    springTarget = gc.currentWeapon;
            }

            gc.noWeapons = false;
            DeactivateAllExcept(gc, springTarget);
            SafeUpdateWeaponList(gc);
            if (springTarget != null)
            {
                try { gc.ForceWeapon(springTarget, true); }
                catch (Exception e) { Debug.LogWarning($"[UltraSlop] Suppressed ForceWeapon warning in Ricochet: {e.Message}"); }
            }
        }

        /// <summary>
        /// The red arm (index 1) is secured first, then slot index 2 receives a single variation 0
        /// alt nailgun and all other slots are emptied.
        /// </summary>
        private static void ApplyPlanetarySystem(GunControl gc, GunSetter gs, FistControl fc)
        {
            if (fc != null)
            {
                // 1. Try to force the standard unlock of the red arm (slot 1)
                if (!fc.ForceArm(1))
                {
                    // 2. Fallback: If the standard unlock fails, manually instantiate the red arm (slot 1)
                    try
                    {
                        // Both fields are read by name through Harmony's Traverse; a List is a
                        // reference type, so adding to these lists changes the FistControl's own
                        // state. A missing field throws, and the catch below logs it.
                        List<int> spawnedArmNums = Traverse.Create(fc).Field("spawnedArmNums").GetValue<List<int>>();
                        List<GameObject> spawnedArms = Traverse.Create(fc).Field("spawnedArms").GetValue<List<GameObject>>();
                        if (spawnedArmNums != null && spawnedArms != null)
                        {
                            if (!spawnedArmNums.Contains(1))
                            {
                                if (fc.redArm != null)
                                {
                                    // The new arm is parented under the FistControl and added to
                                    // both lists together, and ForceArm(1) is then tried again.
                                    GameObject arm = UnityEngine.Object.Instantiate<GameObject>(fc.redArm.ToAsset(), fc.transform);
                                    arm.SetActive(false);
                                    spawnedArms.Add(arm);
                                    spawnedArmNums.Add(1);
                                    fc.ForceArm(1);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Debug.LogWarning($"[UltraSlop] Knuckleblaster unlock fallback warning: {e.Message}");
                    }
                }
            }

            // The sawblade is sought in the nailMagnet references; GetOrInstantiateSawblade may
            // return null, which leaves every slot empty.
            GameObject sawblade = GetOrInstantiateSawblade(gc, gs.nailMagnet);

            ClearAllSlots(gc);
            // Only index 2, the third slot, is filled, which matches what IsLoadoutCorrect expects
            // for this mode.
            if (sawblade != null && gc.slots.Count > 2) gc.slots[2].Add(sawblade);

            GameObject springTarget = sawblade;
            gc.noWeapons = false;
            DeactivateAllExcept(gc, springTarget);
            SafeUpdateWeaponList(gc);
            if (springTarget != null)
            {
                try { gc.ForceWeapon(springTarget, true); }
                catch (Exception e) { Debug.LogWarning($"[UltraSlop] Suppressed ForceWeapon warning in PlanetarySystem: {e.Message}"); }
            }
        }

        /// <summary>
        /// The four custom weapons come from HippieWeaponFactory. Only the joint is required; the
        /// others are added when present, and a missing one makes IsLoadoutCorrect fail, so the
        /// watchdog retries. This builder writes through slot1 to slot6 and rebuilds gc.slots from
        /// them, so both paths share the same lists.
        /// </summary>
        private static void ApplyHippie(GunControl gc, GunSetter gs)
        {
            GameObject joint = HippieWeaponFactory.GetOrInstantiateJoint(gc);
            GameObject pill = HippieWeaponFactory.GetOrInstantiatePill(gc);
            GameObject vodka = HippieWeaponFactory.GetOrInstantiateVodka(gc);
            GameObject mushroom = HippieWeaponFactory.GetOrInstantiateMushroom(gc);

            if (joint == null)
            {
                Debug.LogWarning("[UltraSlop] Failed to create Joint weapon for Hippie challenge.");
                return;
            }

            ClearAllSlots(gc);
            if (gc.slot1 == null) gc.slot1 = new List<GameObject>();
            if (gc.slot2 == null) gc.slot2 = new List<GameObject>();
            if (gc.slot3 == null) gc.slot3 = new List<GameObject>();
            if (gc.slot4 == null) gc.slot4 = new List<GameObject>();
            if (gc.slot5 == null) gc.slot5 = new List<GameObject>();
            if (gc.slot6 == null) gc.slot6 = new List<GameObject>();
            gc.slot1.Clear(); gc.slot1.Add(joint);
            gc.slot2.Clear(); if (pill != null) gc.slot2.Add(pill);
            gc.slot3.Clear(); if (vodka != null) gc.slot3.Add(vodka);
            gc.slot4.Clear(); if (mushroom != null) gc.slot4.Add(mushroom);
            gc.slot5.Clear();
            gc.slot6.Clear();
            if (gc.slots != null)
            {
                gc.slots.Clear();
                gc.slots.Add(gc.slot1);
                gc.slots.Add(gc.slot2);
                gc.slots.Add(gc.slot3);
                gc.slots.Add(gc.slot4);
                gc.slots.Add(gc.slot5);
                gc.slots.Add(gc.slot6);
            }
            // SafeUpdateWeaponList below clears allWeapons and rebuilds it from the slots, so the
            // list it leaves depends only on the slot contents.
            if (gc.allWeapons != null)
            {
                gc.allWeapons.Add(joint);
                if (pill != null) gc.allWeapons.Add(pill);
                if (vodka != null) gc.allWeapons.Add(vodka);
                if (mushroom != null) gc.allWeapons.Add(mushroom);
            }

            // The joint is held by default unless the current weapon is already one of the four.
            GameObject targetWeapon = joint;
            if (gc.currentWeapon != null)
            {
                if (gc.currentWeapon == pill || gc.currentWeapon == joint || gc.currentWeapon == vodka || gc.currentWeapon == mushroom)
                {
                    targetWeapon = gc.currentWeapon;
                }
            }

            gc.noWeapons = false;
            DeactivateAllExcept(gc, targetWeapon);
            SafeUpdateWeaponList(gc);

            if (targetWeapon != null)
            {
                try
                {
                    gc.ForceWeapon(targetWeapon, true);
                }
                catch (Exception e)
                {
                    Debug.LogWarning($"[UltraSlop] Suppressed ForceWeapon warning in Hippie: {e.Message}");
                }
            }
        }

        /// <summary>
        /// Empties every slot list through both slotN and gc.slots, plus allWeapons. The list
        /// objects themselves are kept, and weapon objects are neither destroyed nor unparented, so
        /// the GetComponentsInChildren lookups can still find and reuse them. The GunControl must
        /// not be null; callers pass one that ApplyActiveChallenge already checked.
        /// </summary>
        private static void ClearAllSlots(GunControl gc)
        {
            if (gc.slot1 != null) gc.slot1.Clear();
            if (gc.slot2 != null) gc.slot2.Clear();
            if (gc.slot3 != null) gc.slot3.Clear();
            if (gc.slot4 != null) gc.slot4.Clear();
            if (gc.slot5 != null) gc.slot5.Clear();
            if (gc.slot6 != null) gc.slot6.Clear();
            if (gc.slots != null)
            {
                for (int i = 0; i < gc.slots.Count; i++)
                {
                    gc.slots[i]?.Clear();
                }
            }
            if (gc.allWeapons != null) gc.allWeapons.Clear();
        }

        /// <summary>
        /// Recomputes allWeapons in slot order and slotDict from each weapon to its zero-based slot
        /// index, then calls the game's UpdateWeaponList. Each half has its own try, so a failure
        /// in the manual pass does not stop the game's update. Example: slots [[a,b],[],[c]] gives
        /// allWeapons [a,b,c] and slotDict a→0, b→0, c→2; a weapon listed in two slots appears
        /// twice and maps to the later slot.
        /// </summary>
        private static void SafeUpdateWeaponList(GunControl gc)
        {
            if (gc == null) return;
            try
            {
                if (gc.allWeapons != null) gc.allWeapons.Clear();
                if (gc.slotDict != null) gc.slotDict.Clear();
                if (gc.slots != null)
                {
                    for (int i = 0; i < gc.slots.Count; i++)
                    {
                        if (gc.slots[i] != null)
                        {
                            for (int j = 0; j < gc.slots[i].Count; j++)
                            {
                                GameObject go = gc.slots[i][j];
                                if (go != null)
                                {
                                    gc.allWeapons.Add(go);
                                    if (gc.slotDict != null) gc.slotDict[go] = i;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[UltraSlop] Manual slot calculation warning: {e.Message}");
            }

            try
            {
                gc.UpdateWeaponList(false);
            }
            catch (Exception hookError)
            {
                // Suppress third-party mod hook exceptions
                Debug.LogWarning($"[UltraSlop] Suppressed external mod error in UpdateWeaponList: {hookError.Message}");
            }
        }

        /// <summary>
        /// Hides every direct child except keepActive, then activates it and records it as
        /// currentWeapon, with currentSlotIndex one-based and currentVariationIndex as its position
        /// within the slot. Example: keepActive at slots[2][1] gives currentSlotIndex 3 and
        /// currentVariationIndex 1. A weapon in no slot leaves both indices unchanged, and a null
        /// keepActive hides everything and leaves currentWeapon as it was.
        /// </summary>
        public static void DeactivateAllExcept(GunControl gc, GameObject keepActive)
        {
            if (gc == null) return;
            foreach (Transform child in gc.transform)
            {
                if (child != null && child.gameObject != keepActive && child.gameObject.activeSelf)
                    child.gameObject.SetActive(false);
            }
            if (keepActive != null)
            {
                keepActive.SetActive(true);

                gc.currentWeapon = keepActive;
                if (gc.slots != null)
                {
                    for (int i = 0; i < gc.slots.Count; i++)
                    {
                        if (gc.slots[i] != null && gc.slots[i].Contains(keepActive))
                        {
                            gc.currentSlotIndex = i + 1;
                            gc.currentVariationIndex = gc.slots[i].IndexOf(keepActive);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// An existing revolver child, inactive ones included, with matching gunVariation and
        /// altVersion is reused before anything is loaded. Otherwise refs[0] is instantiated for
        /// the normal form or refs[1] for the alt form, parented under gc, given the prefab's name
        /// in place of Unity's "(Clone)" name, and left inactive. A missing reference or a load
        /// failure returns null.
        /// </summary>
        private static GameObject GetOrInstantiateRevolver(GunControl gc, AssetReference[] refs, int variation, bool alt)
        {
            Revolver[] revs = gc.GetComponentsInChildren<Revolver>(true);
            foreach (Revolver r in revs)
                if (r.gunVariation == variation && r.altVersion == alt) return r.gameObject;
            int idx = alt ? 1 : 0;
            if (refs != null && refs.Length > idx && refs[idx] != null)
            {
                try
                {
                    GameObject prefab = refs[idx].ToAsset();
                    if (prefab != null)
                    {
                        GameObject go = UnityEngine.Object.Instantiate(prefab, gc.transform);
                        go.name = prefab.name;
                        go.SetActive(false);
                        return go;
                    }
                }
                catch (Exception e) { Debug.LogWarning($"[UltraSlop] Failed to load revolver asset: {e.Message}"); }
            }
            return null;
        }

        /// <summary>
        /// The normal form is matched by its Shotgun component and the alt form by its
        /// ShotgunHammer component, comparing variation only; loading otherwise follows the
        /// revolver helper, using refs[0] or refs[1].
        /// </summary>
        private static GameObject GetOrInstantiateShotgun(GunControl gc, AssetReference[] refs, int variation, bool alt)
        {
            if (!alt)
            {
                Shotgun[] shs = gc.GetComponentsInChildren<Shotgun>(true);
                foreach (Shotgun s in shs)
                    if (s.variation == variation) return s.gameObject;
            }
            else
            {
                ShotgunHammer[] shhs = gc.GetComponentsInChildren<ShotgunHammer>(true);
                foreach (ShotgunHammer sh in shhs)
                    if (sh.variation == variation) return sh.gameObject;
            }
            int idx = alt ? 1 : 0;
            if (refs != null && refs.Length > idx && refs[idx] != null)
            {
                try
                {
                    GameObject prefab = refs[idx].ToAsset();
                    if (prefab != null)
                    {
                        GameObject go = UnityEngine.Object.Instantiate(prefab, gc.transform);
                        go.name = prefab.name;
                        go.SetActive(false);
                        return go;
                    }
                }
                catch (Exception e) { Debug.LogWarning($"[UltraSlop] Failed to load shotgun asset: {e.Message}"); }
            }
            return null;
        }

        /// <summary>
        /// There are three stages: reuse a child Nailgun with variation 0 and altVersion set, else
        /// try refs[1], else scan every reference for a prefab whose Nailgun matches. Errors in the
        /// scan are swallowed and that reference is skipped.
        /// </summary>
        private static GameObject GetOrInstantiateSawblade(GunControl gc, AssetReference[] refs)
        {
            Nailgun[] nails = gc.GetComponentsInChildren<Nailgun>(true);
            foreach (Nailgun n in nails)
                if (n.variation == 0 && n.altVersion) return n.gameObject;
            if (refs != null && refs.Length > 1 && refs[1] != null)
            {
                try
                {
                    GameObject prefab = refs[1].ToAsset();
                    if (prefab != null)
                    {
                        GameObject go = UnityEngine.Object.Instantiate(prefab, gc.transform);
                        go.name = prefab.name;
                        go.SetActive(false);
                        return go;
                    }
                }
                catch (Exception e) { Debug.LogWarning($"[UltraSlop] Failed to load sawblade asset from refs[1]: {e.Message}"); }
            }
            if (refs != null)
            {
                Nailgun n = null;
                for (int i = 0; i < refs.Length; i++)
                {
                    if (refs[i] != null)
                    {
                        try
                        {
                            GameObject prefab = refs[i].ToAsset();
                            // TryGetComponent writes into the local n, which is then tested for
                            // the same variation 0 and altVersion conditions used above.
                            if (prefab != null && prefab.TryGetComponent(out n) && n.variation == 0 && n.altVersion)
                            {
                                GameObject go = UnityEngine.Object.Instantiate(prefab, gc.transform);
                                go.name = prefab.name;
                                go.SetActive(false);
                                return go;
                            }
                        }
                        catch { }
                    }
                }
            }
            return null;
        }


        /// <summary>
        /// Copies the held revolver's charge to the other revolvers of the same variation in slot
        /// 0, so the normal and alt forms share one charge. CoinDing copies the coinCharge field by
        /// name and also writes it to WeaponCharges.rev1charge; Ricochet copies pierceCharge
        /// directly. Failures are ignored, and other modes do nothing.
        /// </summary>
        public static void SyncWeaponChargesBeforeSwitch(GunControl gc)
        {
            if (gc == null || gc.currentWeapon == null) return;
            ChallengeMode active = CurrentChallenge;

            // Sync charges for CoinDing and Ricochet challenges
            switch (active)
            {
                case ChallengeMode.CoinDing:
                    Revolver curRev = gc.currentWeapon.GetComponent<Revolver>();
                    if (curRev != null && curRev.gunVariation == 1)
                    {
                        if (gc.slots != null && gc.slots.Count > 0)
                        {
                            foreach (GameObject go in gc.slots[0])
                            {
                                if (go != null && go != gc.currentWeapon)
                                {
                                    Revolver otherRev = go.GetComponent<Revolver>();
                                    if (otherRev != null && otherRev.gunVariation == 1)
                                    {
                                        try
                                        {
                                            // If the field cannot be read or written, the
                                            // exception is caught and only that copy is skipped.
                                            float charge = Traverse.Create(curRev).Field("coinCharge").GetValue<float>();
                                            Traverse.Create(otherRev).Field("coinCharge").SetValue(charge);
                                            if (MonoSingleton<WeaponCharges>.Instance != null)
                                                MonoSingleton<WeaponCharges>.Instance.rev1charge = charge;
                                        }
                                        catch { }
                                    }
                                }
                            }
                        }
                    }
                    break;
                case ChallengeMode.Ricochet:
                    Revolver curRevRic = gc.currentWeapon.GetComponent<Revolver>();
                    if (curRevRic != null && curRevRic.gunVariation == 2)
                    {
                        if (gc.slots != null && gc.slots.Count > 0)
                        {
                            foreach (GameObject go in gc.slots[0])
                            {
                                if (go != null && go != gc.currentWeapon)
                                {
                                    Revolver otherRevRic = go.GetComponent<Revolver>();
                                    if (otherRevRic != null && otherRevRic.gunVariation == 2)
                                    {
                                        try
                                        {
                                            otherRevRic.pierceCharge = curRevRic.pierceCharge;
                                        }
                                        catch { }
                                    }
                                }
                            }
                        }
                    }
                    break;
            }
        }

    }
}
