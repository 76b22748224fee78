/*
 * Shows custom HUD icons for the mod's weapons in place of the game's. A weapon counts as custom
 * if it carries one of the mod's controller components (or a Washer or Vacuum anywhere below it)
 * or if its name contains the matching word. The icon patch draws custom icons through
 * UpdateCustomIcon and skips the original update for them. The HUD patch rewrites the sprite
 * arguments of every UpdateImage call, so the custom icon wins whoever calls it, and then recolors
 * the slot and glow images for soap and pill. Checks run in a fixed order (joint first, pill
 * last), so a weapon that matches several gets the earliest one that has a loaded sprite.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace UltraSlop
{
    [HarmonyPatch(typeof(WeaponIcon), "UpdateIcon")]
    public static class CustomWeaponIconPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(WeaponIcon __instance)
        {
            // Returning false here also skips the original update when there is no icon object to
            // work on.
            if (__instance == null || __instance.gameObject == null) return false;
            GameObject gameobject = __instance.gameObject;
            if (gameobject.GetComponent<JointWeaponController>() != null || gameobject.name.Contains("Joint") || 
                gameobject.GetComponent<PillWeaponController>() != null || gameobject.name.Contains("Pill") ||
                gameobject.GetComponent<CleanerSoapController>() != null || gameobject.name.Contains("Soap") || 
                gameobject.GetComponent<CleanerFishingRodController>() != null || gameobject.name.Contains("Fishing") || 
                gameobject.GetComponentInChildren<Washer>(true) != null || gameobject.name.Contains("Washer") || 
                gameobject.GetComponentInChildren<Vacuum>(true) != null || gameobject.name.Contains("Vacuum"))
            {
                // The icon is drawn from the icon's own object here, while the postfix below draws
                // it again from the weapon currently held.
                UpdateCustomIcon(gameobject);
                return false; // Skip vanilla processing
            }
            // A missing descriptor also skips the original update instead of letting it run
            // without one.
            if (__instance.weaponDescriptor == null) return false;
            return true; // Continue vanilla processing
        }

        [HarmonyPostfix]
        public static void Postfix(WeaponIcon __instance)
        {
            // Harmony runs postfixes even when the prefix skipped the original. This redraw
            // therefore follows every icon update and uses the held weapon, not the icon's object.
            var gc = MonoSingleton<GunControl>.Instance;
            if (gc == null || gc.currentWeapon == null) return;
            UpdateCustomIcon(gc.currentWeapon);
        }

        /// <summary>
        /// Each branch returns only after a sprite has been drawn. If a helper returns a null
        /// sprite, control falls through to the later checks, and if nothing matches, the HUD is
        /// left unchanged.
        /// </summary>
        public static void UpdateCustomIcon(GameObject curW)
        {
            if (curW == null || MonoSingleton<WeaponHUD>.Instance == null) return;

            // Joint Shotgun
            if (curW.GetComponent<JointWeaponController>() != null || curW.name.Contains("Joint"))
            {
                Sprite jointIcon = JointIconHelper.GetJointIcon();
                Sprite glowIcon = JointIconHelper.GetJointGlowIcon();
                // The number passed after the sprites is the same variation value that the HUD
                // patch's prefix receives and rewrites.
                if (jointIcon != null) { MonoSingleton<WeaponHUD>.Instance.UpdateImage(jointIcon, glowIcon, 1); return; }
            }

            // Soap & Fishing Rod
            if (curW.GetComponent<CleanerSoapController>() != null || curW.name.Contains("Soap"))
            {
                Sprite soapIcon = CleanerWeaponIconHelper.GetSoapIcon();
                Sprite glow = CleanerWeaponIconHelper.GetSoapGlowIcon();
                if (soapIcon != null) { MonoSingleton<WeaponHUD>.Instance.UpdateImage(soapIcon, glow, 2); return; }
            }
            if (curW.GetComponent<CleanerFishingRodController>() != null || curW.name.Contains("Fishing"))
            {
                Sprite rodIcon = CleanerWeaponIconHelper.GetFishingRodIcon();
                Sprite glow = CleanerWeaponIconHelper.GetFishingRodGlowIcon();
                if (rodIcon != null) { MonoSingleton<WeaponHUD>.Instance.UpdateImage(rodIcon, glow, 1); return; }
            }

            // Washer
            if (curW.GetComponentInChildren<Washer>(true) != null || curW.name.Contains("Washer"))
            {
                Sprite washerIcon = CleanerWeaponIconHelper.GetWasherIcon();
                Sprite glow = CleanerWeaponIconHelper.GetWasherGlowIcon();
                if (washerIcon != null) { MonoSingleton<WeaponHUD>.Instance.UpdateImage(washerIcon, glow, 0); return; }
            }

            // Vacuum
            if (curW.GetComponentInChildren<Vacuum>(true) != null || curW.name.Contains("Vacuum"))
            {
                Sprite vacIcon = CleanerWeaponIconHelper.GetVacuumIcon();
                Sprite glow = CleanerWeaponIconHelper.GetVacuumGlowIcon();
                // This always passes 2, but the HUD prefix changes it to 1 for weapons whose name
                // contains "Repulsion".
                if (vacIcon != null) { MonoSingleton<WeaponHUD>.Instance.UpdateImage(vacIcon, glow, 2); return; }
            }

            // Pill
            if (curW.GetComponent<PillWeaponController>() != null || curW.name.Contains("Pill"))
            {
                Sprite pillIcon = CleanerWeaponIconHelper.GetPillIcon();
                Sprite glow = CleanerWeaponIconHelper.GetPillGlowIcon();
                if (pillIcon != null) { MonoSingleton<WeaponHUD>.Instance.UpdateImage(pillIcon, glow, 0); return; }
            }
        }
    }

    // Backup patch to ensure HUD UpdateImage override drops vanilla images
    [HarmonyPatch(typeof(WeaponHUD), "UpdateImage")]
    public static class CustomWeaponHUDUpdateImagePatch
    {
        [HarmonyPrefix]
        public static void Prefix(ref Sprite icon, ref Sprite glowIcon, ref int variation)
        {
            var gc = MonoSingleton<GunControl>.Instance;
            if (gc == null || gc.currentWeapon == null) return;
            GameObject curW = gc.currentWeapon;

            // Each condition also requires a loaded sprite. If the joint sprite is missing, a
            // joint weapon is then tested against the later branches and may fall through to none.
            if ((curW.GetComponent<JointWeaponController>() != null || curW.name.Contains("Joint")) && JointIconHelper.GetJointIcon() != null)
            {
                icon = JointIconHelper.GetJointIcon();
                glowIcon = JointIconHelper.GetJointGlowIcon();
                variation = 1;
            }
            else if ((curW.GetComponent<CleanerSoapController>() != null || curW.name.Contains("Soap")) && CleanerWeaponIconHelper.GetSoapIcon() != null)
            {
                icon = CleanerWeaponIconHelper.GetSoapIcon();
                glowIcon = CleanerWeaponIconHelper.GetSoapGlowIcon();
                variation = 2;
            }
            else if ((curW.GetComponent<CleanerFishingRodController>() != null || curW.name.Contains("Fishing")) && CleanerWeaponIconHelper.GetFishingRodIcon() != null)
            {
                icon = CleanerWeaponIconHelper.GetFishingRodIcon();
                glowIcon = CleanerWeaponIconHelper.GetFishingRodGlowIcon();
                variation = 1;
            }
            else if ((curW.GetComponentInChildren<Washer>(true) != null || curW.name.Contains("Washer")) && CleanerWeaponIconHelper.GetWasherIcon() != null)
            {
                icon = CleanerWeaponIconHelper.GetWasherIcon();
                glowIcon = CleanerWeaponIconHelper.GetWasherGlowIcon();
                variation = 0;
            }
            else if ((curW.GetComponentInChildren<Vacuum>(true) != null || curW.name.Contains("Vacuum")) && CleanerWeaponIconHelper.GetVacuumIcon() != null)
            {
                icon = CleanerWeaponIconHelper.GetVacuumIcon();
                glowIcon = CleanerWeaponIconHelper.GetVacuumGlowIcon();
                // The only branch whose variation depends on the weapon: for example "Vacuum
                // Repulsion" gives 1 and a plain vacuum gives 2.
                variation = curW.name.Contains("Repulsion") ? 1 : 2;
            }
            else if ((curW.GetComponent<PillWeaponController>() != null || curW.name.Contains("Pill")) && CleanerWeaponIconHelper.GetPillIcon() != null)
            {
                icon = CleanerWeaponIconHelper.GetPillIcon();
                glowIcon = CleanerWeaponIconHelper.GetPillGlowIcon();
                variation = 0;
            }
        }

        [HarmonyPostfix]
        public static void Postfix(WeaponHUD __instance)
        {
            var gc = MonoSingleton<GunControl>.Instance;
            if (gc == null || gc.currentWeapon == null || __instance == null) return;
            GameObject curW = gc.currentWeapon;

            // The soap and pill checks are separate ifs, not else-ifs. A weapon matching both is
            // colored twice and ends with the pill colors.
            if (curW.GetComponent<CleanerSoapController>() != null || curW.name.Contains("Soap"))
            {
                Image slotImg = __instance.GetComponent<Image>();
                if (slotImg != null) slotImg.color = Color.white;

                if (__instance.transform.childCount > 0)
                {
                    // The glow is taken to be the Image on the HUD object's first child, and it is
                    // tinted only when that child exists.
                    Image glowImg = __instance.transform.GetChild(0).GetComponent<Image>();
                    if (glowImg != null)
                    {
                        glowImg.color = new Color(0.2f, 0.75f, 1.0f, 0.8f);
                    }
                }
            }
            if (curW.GetComponent<PillWeaponController>() != null || curW.name.Contains("Pill"))
            {
                Image slotImg = __instance.GetComponent<Image>();
                if (slotImg != null) slotImg.color = Color.white;

                if (__instance.transform.childCount > 0)
                {
                    Image glowImg = __instance.transform.GetChild(0).GetComponent<Image>();
                    if (glowImg != null)
                    {
                        glowImg.color = new Color(0.2f, 0.85f, 1.0f, 0.85f);
                    }
                }
            }
        }
    }
}
