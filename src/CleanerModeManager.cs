/*
 * Swaps the player's GunControl loadout for a set of cleaning tools and later puts the original
 * loadout back. EnterCleanerMode first copies the current slots and allWeapons lists into static
 * fields and hides the original weapons. It then empties GunControl's lists, builds five rigs
 * through CreateCleanerWeapon and registers them in slots 0 to 3, as far as those slots exist,
 * before forcing the washer as the held weapon. CreateCleanerWeapon clones the first saved weapon
 * as its template, so the snapshot must be taken before it runs. ExitCleanerMode destroys the
 * rigs, rebuilds the slots from the snapshot while skipping destroyed objects, and always clears
 * the snapshot and IsActive afterwards.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltraSlop
{
    public static class CleanerModeManager
    {
        /// <summary>
        /// Set to true only as the last step of a successful EnterCleanerMode; cleared by
        /// ExitCleanerMode and by the recovery path when the washer rig has vanished.
        /// </summary>
        public static bool IsActive { get; private set; } = false;

        // Saved rig lists
        private static List<List<GameObject>> savedSlots = new List<List<GameObject>>();
        /// <summary>
        /// Together with savedSlots, this holds references to the original weapon objects between
        /// enter and exit. The originals are deactivated, not destroyed, and ExitCleanerMode
        /// rebuilds GunControl's lists from these two lists before clearing them.
        /// </summary>
        private static List<GameObject> savedAllWeapons = new List<GameObject>();

        // Active custom weapon rigs
        private static GameObject activeWasher = null;
        private static GameObject activeVacuum = null;
        private static GameObject activeVacuumRepel = null;
        private static GameObject activeFishingRod = null;
        private static GameObject activeSoap = null;

        public static GameObject ActiveWasher => activeWasher;
        public static GameObject ActiveVacuum => activeVacuum;
        /// <summary>
        /// The implicit bool conversion of a UnityEngine.Object is false once the object is
        /// destroyed, so a rig torn down by a scene change counts as absent here even though the
        /// field still holds a reference.
        /// </summary>
        public static bool HasActiveWeapons => activeWasher != null && activeWasher && activeVacuum != null && activeVacuum;

        public static void EnterCleanerMode(MonoBehaviour runner = null)
        {
            // Recovery: If IsActive is true but our custom weapons are missing (due to scene cleanup or mod reset),
            // reset our state and allow re-entering cleaner mode.
            if (IsActive)
            {
                // Only the washer is checked. When it is destroyed, the old snapshot is discarded
                // rather than restored, and the next snapshot below is taken from whatever
                // GunControl holds at that moment.
                if (activeWasher == null || !activeWasher)
                {
                    IsActive = false;
                    savedSlots.Clear();
                    savedAllWeapons.Clear();
                }
            }

            if (IsActive) return;

            GunControl gc = MonoSingleton<GunControl>.Instance;
            // At least two slots are required because slots[0] and slots[1] receive rigs
            // unconditionally further down.
            if (gc == null || gc.slots == null || gc.slots.Count < 2)
            {
                Debug.LogWarning("[UltraSlop] Cannot enter cleaner mode: GunControl not ready.");
                return;
            }

            // 1. Save original slots
            savedSlots.Clear();
            for (int i = 0; i < gc.slots.Count; i++)
            {
                // Each slot is copied into a new list, so clearing gc.slots below does not also
                // empty the snapshot.
                savedSlots.Add(new List<GameObject>(gc.slots[i]));
            }
            savedAllWeapons = new List<GameObject>(gc.allWeapons);

            // Disable currently held weapon
            if (gc.currentWeapon != null)
            {
                gc.currentWeapon.SetActive(false);
                // Clearing currentWeapon means GunControl no longer points at a deactivated
                // original while the lists are being rebuilt.
                gc.currentWeapon = null;
            }

            // Deactivate all original weapons
            foreach (GameObject w in savedAllWeapons)
            {
                if (w != null) w.SetActive(false);
            }

            // Clear slots
            for (int i = 0; i < gc.slots.Count; i++)
            {
                // The existing list objects are emptied rather than replaced, so anything else
                // holding GunControl's lists sees the new contents.
                gc.slots[i].Clear();
            }
            gc.allWeapons.Clear();

            // 2. Instantiate custom Washer & Vacuum
            activeWasher = CleanerModeManager.CreateCleanerWeapon(gc, "Washer Weapon", 0); // Weapon Kind 0
            // These calls must follow the snapshot above, because CreateCleanerWeapon uses
            // savedSlots[0][0] as its clone template. Every rig starts inactive under GunControl's
            // transform.
            activeVacuum = CleanerModeManager.CreateCleanerWeapon(gc, "Vacuum - Suction", 1); // Weapon Kind 1 (suction)
            activeVacuumRepel = CleanerModeManager.CreateCleanerWeapon(gc, "Vacuum - Repulsion", 2); // Weapon Kind 2 (repulsion)
            activeFishingRod = CleanerModeManager.CreateCleanerWeapon(gc, "Fishing Rod", 3); // Weapon Kind 3
            activeSoap = CleanerModeManager.CreateCleanerWeapon(gc, "Soap Weapon", 4); // Weapon Kind 4 (Fight Club Soap)

            // Ensure all identifiers have delay = 0.
            WeaponIdentifier wi1 = activeWasher.GetComponent<WeaponIdentifier>() ?? activeWasher.AddComponent<WeaponIdentifier>();
            WeaponIdentifier wi2 = activeVacuum.GetComponent<WeaponIdentifier>() ?? activeVacuum.AddComponent<WeaponIdentifier>();
            WeaponIdentifier wi3 = activeVacuumRepel.GetComponent<WeaponIdentifier>() ?? activeVacuumRepel.AddComponent<WeaponIdentifier>();
            WeaponIdentifier wi4 = activeFishingRod.GetComponent<WeaponIdentifier>() ?? activeFishingRod.AddComponent<WeaponIdentifier>();
            WeaponIdentifier wi5 = activeSoap.GetComponent<WeaponIdentifier>() ?? activeSoap.AddComponent<WeaponIdentifier>();
            // CreateCleanerWeapon already adds an identifier and sets its delay to zero; these
            // lines set the same value again for each rig.
            wi1.delay = 0f;
            wi2.delay = 0f;
            wi3.delay = 0f;
            wi4.delay = 0f;
            wi5.delay = 0f;

            // The resulting layout is slot 0 holding the washer, and slot 1 holding two
            // variations: suction at index 0 and repulsion at index 1.
            gc.slots[0].Add(activeWasher);
            gc.allWeapons.Add(activeWasher);

            gc.slots[1].Add(activeVacuum);
            gc.slots[1].Add(activeVacuumRepel);
            gc.allWeapons.Add(activeVacuum);
            gc.allWeapons.Add(activeVacuumRepel);

            // With only two slots, the fishing rod and soap rigs are still created and parented to
            // GunControl, but they are never added to any slot or to allWeapons.
            if (gc.slots.Count > 2)
            {
                gc.slots[2].Add(activeFishingRod);
                gc.allWeapons.Add(activeFishingRod);
            }
            if (gc.slots.Count > 3)
            {
                gc.slots[3].Add(activeSoap);
                gc.allWeapons.Add(activeSoap);
            }

            gc.noWeapons = false;
            // Slot 0, variation 0 is the washer, which matches the weapon activated just below.
            gc.currentSlotIndex = 0;
            gc.currentVariationIndex = 0;

            if (activeWasher != null)
            {
                activeWasher.SetActive(true);
                gc.currentWeapon = activeWasher;
            }

            // 3. Update weapon cycle immediately
            try
            {
                // Exceptions from ForceWeapon are swallowed silently, whereas exceptions from
                // UpdateWeaponList are logged as warnings.
                gc.ForceWeapon(activeWasher, true);
            }
            catch {}

            try
            {
                gc.UpdateWeaponList(false);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[UltraSlop] Suppressed external mod warning in EnterCleanerMode: " + e.Message);
            }

            // Because this runs last, any early return above leaves the mode inactive.
            IsActive = true;
        }

        /// <summary>
        /// Returns the first GameObject among GunControl's children, inactive ones included, that
        /// carries a CleanerSoapController. If none exists, it builds a fresh soap rig that is
        /// added to no slot and is not stored in activeSoap. Outside cleaner mode the saved lists
        /// are empty, so that rig's template becomes GunControl's first child.
        /// </summary>
        public static GameObject GetOrInstantiateSoap(GunControl gc)
        {
            if (gc == null) return null;
            
            foreach (var soapComp in gc.GetComponentsInChildren<CleanerSoapController>(true))
            {
                if (soapComp != null && soapComp.gameObject != null)
                {
                    return soapComp.gameObject;
                }
            }
            
            GameObject newSoapWeapon = CleanerModeManager.CreateCleanerWeapon(gc, "Soap Weapon", 4);
            if (newSoapWeapon != null)
            {
                WeaponIdentifier wi = newSoapWeapon.GetComponent<WeaponIdentifier>() ?? newSoapWeapon.AddComponent<WeaponIdentifier>();
                wi.delay = 0f;
            }
            return newSoapWeapon;
        }
        /// <summary>
        /// The template is chosen in this order: the first weapon of saved slot 0, then the first
        /// saved weapon overall, then GunControl's first child, and finally a bare new GameObject.
        /// For example, if saved slot 0 is empty but savedAllWeapons holds a shotgun, the shotgun
        /// is cloned.
        /// </summary>
        private static GameObject CreateCleanerWeapon(GunControl gc, string name, int weaponKind)
        {
            // 1. Use the first saved weapon as the template for the new rig
            GameObject golden = null;
            if (savedSlots.Count > 0 && savedSlots[0].Count > 0) golden = savedSlots[0][0];
            else if (savedAllWeapons.Count > 0) golden = savedAllWeapons[0];
            else if (gc != null && gc.transform.childCount > 0) golden = gc.transform.GetChild(0).gameObject;

            GameObject clone;
            // This stays null when there is no template or the template has no renderer with a
            // material, and the factory then receives null.
            Shader gameShader = null;

            // 2. Clone the template and strip its original behaviour and visuals
            if (golden != null)
            {
                // Source a shader from the template (shading and outlines will match game campaign materials)
                Renderer sourceRenderer = golden.GetComponentInChildren<Renderer>(true);
                if (sourceRenderer != null && sourceRenderer.sharedMaterial != null)
                {
                    gameShader = sourceRenderer.sharedMaterial.shader;
                }

                // Instantiate copies the template's whole hierarchy, including its components,
                // under GunControl.
                clone = UnityEngine.Object.Instantiate(golden, gc.transform);
                foreach (MonoBehaviour m in clone.GetComponents<MonoBehaviour>())
                {
                    // Only the five stock weapon behaviours are disabled; any other MonoBehaviour
                    // on the clone's root stays enabled.
                    if (m is Revolver || m is Shotgun || m is Nailgun || m is Railcannon || m is RocketLauncher)
                    {
                        m.enabled = false;
                    }
                }
                
                // Renderers are disabled, not removed, so the template's meshes remain in the
                // hierarchy but stay invisible.
                foreach (Renderer r in clone.GetComponentsInChildren<Renderer>(true))
                {
                    r.enabled = false;
                }
                foreach (Light l in clone.GetComponentsInChildren<Light>(true))
                {
                    l.enabled = false;
                }
                foreach (ParticleSystem p in clone.GetComponentsInChildren<ParticleSystem>(true))
                {
                    p.Stop();
                    p.gameObject.SetActive(false);
                }
                foreach (Canvas c in clone.GetComponentsInChildren<Canvas>(true))
                {
                    c.enabled = false;
                    c.gameObject.SetActive(false);
                }
                foreach (CanvasRenderer cr in clone.GetComponentsInChildren<CanvasRenderer>(true))
                {
                    cr.gameObject.SetActive(false);
                }
                foreach (UnityEngine.UI.Graphic gfx in clone.GetComponentsInChildren<UnityEngine.UI.Graphic>(true))
                {
                    gfx.enabled = false;
                    gfx.gameObject.SetActive(false);
                }
                foreach (Transform t in clone.GetComponentsInChildren<Transform>(true))
                {
                    if (t != null)
                    {
                        // Matching is a lowercase substring test on each object's name. For
                        // example, a child named "ChargeBar" becomes "chargebar", contains
                        // "charge", and is deactivated.
                        string tName = t.name.ToLower();
                        if (tName.Contains("canvas") || tName.Contains("monitor") || tName.Contains("screen") || tName.Contains("coin") || tName.Contains("charge"))
                        {
                            t.gameObject.SetActive(false);
                        }
                    }
                }
            }
            else
            {
                clone = new GameObject(name);
                // Passing false for worldPositionStays keeps the empty object's default local
                // position, so it sits at GunControl's origin.
                clone.transform.SetParent(gc.transform, false);
            }

            clone.name = name;
            // Rigs are returned inactive; EnterCleanerMode activates only the washer.
            clone.SetActive(false);

            // 3. Setup components for the weapon
            Transform hand = CleaningModelHelper.FindDeepChild(clone.transform, "Hand");

            // Factory visuals attach to a "Hand" child found anywhere in the clone when one
            // exists, and to the clone's root otherwise.
            Transform visualsParent = hand ?? clone.transform;

            // Kinds 0 to 2 receive both factory setup and a controller component here, while kinds
            // 3 and 4 receive only factory setup. Any other kind receives neither.
            if (weaponKind == 0)
            {
                CleaningWeaponFactory.SetupWasherWeapon(clone, visualsParent, gameShader);
                clone.AddComponent<CleanerWasherController>();
            }
            else if (weaponKind == 1 || weaponKind == 2)
            {
                bool isRepulsion = (weaponKind == 2);
                CleaningWeaponFactory.SetupVacuumWeapon(clone, visualsParent, gameShader, isRepulsion);
                // Suction and repulsion share the same vacuum setup and controller and differ only
                // by the isRepulsion flag.
                clone.AddComponent<CleanerVacuumController>().isRepulsionVariation = isRepulsion;
            }
            else if (weaponKind == 3)
            {
                CleaningWeaponFactory.SetupFishingRodWeapon(clone, visualsParent, gameShader);
            }
            else if (weaponKind == 4)
            {
                CleaningWeaponFactory.SetupSoapWeapon(clone, visualsParent, gameShader);
            }

            // 4. Setup WeaponIdentifier
            WeaponIdentifier wi = clone.GetComponent<WeaponIdentifier>();
            if (wi == null)
            {
                wi = clone.AddComponent<WeaponIdentifier>();
            }
            wi.delay = 0f;

            // Setup WeaponIcon for HUD display
            WeaponIcon icon = clone.GetComponent<WeaponIcon>() ?? clone.AddComponent<WeaponIcon>();
            try
            {
                // Any exception in this block is swallowed, and the icon then keeps whatever
                // descriptor it already had. A kind outside 0 to 4 gets a descriptor with all
                // fields left at their defaults.
                WeaponDescriptor newDesc = ScriptableObject.CreateInstance<WeaponDescriptor>();
                if (weaponKind == 0)
                {
                    newDesc.weaponName = "Power Washer";
                    newDesc.icon = CleanerWeaponIconHelper.GetWasherIcon();
                    newDesc.glowIcon = CleanerWeaponIconHelper.GetWasherGlowIcon();
                    newDesc.variationColor = WeaponVariant.BlueVariant;
                }
                else if (weaponKind == 1)
                {
                    newDesc.weaponName = "Vacuum (Suction)";
                    newDesc.icon = CleanerWeaponIconHelper.GetVacuumIcon();
                    newDesc.glowIcon = CleanerWeaponIconHelper.GetVacuumGlowIcon();
                    newDesc.variationColor = WeaponVariant.RedVariant;
                }
                else if (weaponKind == 2)
                {
                    newDesc.weaponName = "Vacuum (Blow)";
                    newDesc.icon = CleanerWeaponIconHelper.GetVacuumIcon();
                    newDesc.glowIcon = CleanerWeaponIconHelper.GetVacuumGlowIcon();
                    newDesc.variationColor = WeaponVariant.GreenVariant;
                }
                else if (weaponKind == 3)
                {
                    newDesc.weaponName = "Fishing Rod";
                    newDesc.icon = CleanerWeaponIconHelper.GetFishingRodIcon();
                    newDesc.glowIcon = CleanerWeaponIconHelper.GetFishingRodGlowIcon();
                    newDesc.variationColor = WeaponVariant.GreenVariant;
                }
                else if (weaponKind == 4)
                {
                    newDesc.weaponName = "Fight Club Soap";
                    newDesc.icon = CleanerWeaponIconHelper.GetSoapIcon();
                    newDesc.glowIcon = CleanerWeaponIconHelper.GetSoapGlowIcon();
                    newDesc.variationColor = WeaponVariant.RedVariant;
                }
                icon.weaponDescriptor = newDesc;
            }
            catch {}

            return clone;
        }

        /// <summary>
        /// Passing force bypasses the Roomba challenge guard below.
        /// </summary>
        public static void ExitCleanerMode(bool force = false)
        {
            if (!IsActive) return;

            // During the Roomba challenge, a non-forced exit is ignored for as long as the washer
            // rig is still alive.
            if (!force && ChallengeManager.CurrentChallenge == ChallengeMode.Roomba)
            {
                if (activeWasher != null && activeWasher)
                {
                    return;
                }
            }

            // IsActive is cleared before teardown and cleared again in finally, so it ends up
            // false even when restoring throws.
            IsActive = false;

            try
            {
                // Destroy active weapons
                if (activeWasher != null)
                {
                    // Destroy takes effect later in the frame, but the field is nulled immediately
                    // so the manager no longer refers to the rig.
                    UnityEngine.Object.Destroy(activeWasher);
                    activeWasher = null;
                }
                if (activeVacuum != null)
                {
                    UnityEngine.Object.Destroy(activeVacuum);
                    activeVacuum = null;
                }
                if (activeVacuumRepel != null)
                {
                    UnityEngine.Object.Destroy(activeVacuumRepel);
                    activeVacuumRepel = null;
                }
                if (activeFishingRod != null)
                {
                    UnityEngine.Object.Destroy(activeFishingRod);
                    activeFishingRod = null;
                }
                if (activeSoap != null)
                {
                    UnityEngine.Object.Destroy(activeSoap);
                    activeSoap = null;
                }

                // Clear any active soap projectiles
                FlyingSoapProjectile.DestroyActive();

                GunControl gc = MonoSingleton<GunControl>.Instance;
                if (gc != null)
                {
                    // Restore saved slots
                    if (gc.slots != null)
                    {
                        for (int i = 0; i < gc.slots.Count; i++)
                        {
                            if (gc.slots[i] != null)
                            {
                                gc.slots[i].Clear();
                                // Slots beyond the snapshot's count are left empty, and saved
                                // objects that have since been destroyed are skipped.
                                if (i < savedSlots.Count && savedSlots[i] != null)
                                {
                                    foreach (GameObject w in savedSlots[i])
                                    {
                                        if (w != null && w)
                                        {
                                            gc.slots[i].Add(w);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    if (gc.allWeapons != null)
                    {
                        gc.allWeapons.Clear();
                        foreach (GameObject w in savedAllWeapons)
                        {
                            if (w != null && w)
                            {
                                gc.allWeapons.Add(w);
                            }
                        }
                        // noWeapons becomes true when none of the saved weapons survived.
                        gc.noWeapons = gc.allWeapons.Count == 0;
                    }

                    // Select safe weapon
                    GameObject safeWeapon = null;
                    // Slots are scanned in order and the first live weapon is chosen. For example,
                    // with slot 0 empty and slot 1 holding a destroyed object followed by a
                    // shotgun, the shotgun is picked.
                    if (gc.slots != null && gc.slots.Count > 0)
                    {
                        for (int i = 0; i < gc.slots.Count; i++)
                        {
                            if (gc.slots[i] != null && gc.slots[i].Count > 0)
                            {
                                foreach (GameObject w in gc.slots[i])
                                {
                                    if (w != null && w)
                                    {
                                        safeWeapon = w;
                                        break;
                                    }
                                }
                                if (safeWeapon != null) break;
                            }
                        }
                    }

                    // When no live weapon exists, ForceWeapon is skipped and only the weapon list
                    // is refreshed.
                    if (safeWeapon != null)
                    {
                        gc.ForceWeapon(safeWeapon, true);
                    }

                    gc.UpdateWeaponList(false);
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[UltraSlop] Error in ExitCleanerMode: {ex}");
            }
            finally
            {
                // The snapshot is cleared whether or not restoring succeeded, so a later
                // EnterCleanerMode always starts from a fresh copy.
                savedSlots.Clear();
                savedAllWeapons.Clear();
                IsActive = false;
            }
        }
    }
}
