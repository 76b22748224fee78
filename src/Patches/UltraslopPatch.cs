/*
 * Adds the ULTRASLOP tier to the game's difficulty menu and adjusts the level, layer and act menus
 * while it is active, all through Harmony patches. On a BRUTAL or MUST DIE button's Start, the
 * BRUTAL button is cloned once, tagged with difficulty 6 and a marker, positioned, and restyled.
 * Clicking the clone sets the mod flag, applies the Insanity preset and lets the game's own
 * SetDifficulty run as BRUTAL. Each prefix/postfix pair passes the real difficulty through
 * Harmony's __state. The level, layer and act patches wrap the game's setup methods with the
 * shared counter _levelSelectUnlockScope, which changes what GetProgress returns. Afterwards they
 * lock or tag entries through UltraslopDifficultyManager and keep the original state in added
 * cache components so it can be restored.
 */
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UltraSlop.Patches
{
    // --- Difficulty selection: create ULTRASLOP button and special-case index 6 ---
    [HarmonyPatch(typeof(DifficultySelectButton))]
    public static class DifficultySelectButtonUltraslopPatch
    {
        /// <summary>
        /// Values of DifficultySelectButton.difficulty: 6 lies past the game's own tiers, and the
        /// shown code assigns it only to the clone made in EnsureUltraslopButton.
        /// </summary>
        private const int DifficultyStandard = 2;
        private const int DifficultyBrutal = 4;
        private const int DifficultyMustDie = 5;
        private const int DifficultyUltraslop = 6;

        /// <summary>
        /// Runs before the game's Start. __state carries the real value to StartPostfix, and a null
        /// instance stores 2, although the postfix returns before using it in that case.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch("Start")]
        public static void StartPrefix(DifficultySelectButton __instance, out int __state)
        {
            __state = __instance != null ? __instance.difficulty : DifficultyStandard;

            // ULTRASLOP (6) is a custom mod state, not a valid value
            // for DifficultySelectButton.difficulty. Temporarily spoof it
            // to BRUTAL (4) so game logic doesn't choke, while keeping
            // ULTRASLOP as the source of truth.
            if (__instance != null && __instance.difficulty == DifficultyUltraslop)
            {
                __instance.difficulty = DifficultyBrutal;
            }
        }

        /// <summary>
        /// Runs after the game's Start on every difficulty button. The value is restored before the
        /// checks below because they compare the real difficulty. For example, the clone's Start
        /// has the prefix read 6 and write 4, the game runs as BRUTAL, and the restore brings back
        /// 6, so the clone is restyled and does not try to create another clone.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch("Start")]
        public static void StartPostfix(DifficultySelectButton __instance, int __state)
        {
            if (__instance == null)
            {
                return;
            }

            // Restore the real difficulty.
            __instance.difficulty = __state;

            // 1) Create the ULTRASLOP button next to the existing BRUTAL/MUST DIE buttons.
            if (__instance.difficulty == DifficultyBrutal || __instance.difficulty == DifficultyMustDie)
            {
                // Both BRUTAL and MUST DIE call this, but EnsureUltraslopButton returns early once
                // a marker exists in the container, so each container gets at most one clone.
                EnsureUltraslopButton(__instance);
            }

            // 2) Force our custom label on the ULTRASLOP button.
            if (__instance.difficulty == DifficultyUltraslop)
            {
                // Applies the label again after the game's Start ran on the clone as if it were
                // BRUTAL.
                ApplyUltraslopButtonVisuals(__instance.gameObject);
            }
            else if (__instance.difficulty == DifficultyBrutal && UltraslopDifficultyManager.IsActive)
            {
                // Hide the star marker on the BRUTAL button while ULTRASLOP is active.
                SetSelectedStar(__instance.gameObject, false);
            }
        }

        /// <summary>
        /// Every click writes the mod flag. Clicking the clone sets it, and clicking any other
        /// button clears it before the game's SetDifficulty runs, so the DifficultyTitle refresh in
        /// the postfix sees the new state.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch("SetDifficulty")]
        public static void SetDifficultyPrefix(DifficultySelectButton __instance, out int __state)
        {
            __state = __instance != null ? __instance.difficulty : DifficultyStandard;

            if (__instance == null)
            {
                return;
            }

            if (__instance.difficulty == DifficultyUltraslop)
            {
                // Clicking the ULTRASLOP button: mark mod as active, force
                // Insanity modifier preset, and reroute to BRUTAL so the
                // game's own SetDifficulty sets the BRUTAL difficulty.
                ModSaveManager.UltraslopDifficultyActive = true;
                // Without the config entry the flag is still set but no preset is applied.
                // Otherwise the stored config value and the applied preset both become Insanity.
                if (PluginConfig.Preset != null)
                {
                    PluginConfig.Preset.value = DifficultyPreset.Insanity;
                    PluginConfig.ApplyPreset(DifficultyPreset.Insanity);
                }
                // The game's SetDifficulty now sees 4, and SetDifficultyPostfix writes 6 back from
                // __state.
                __instance.difficulty = DifficultyBrutal;
            }
            else
            {
                // Any other manual difficulty pick clears the mod flag
                // so state resets to vanilla.
                ModSaveManager.UltraslopDifficultyActive = false;
            }
        }

        /// <summary>
        /// Restores the difficulty from __state, then makes every active DifficultyTitle run Check
        /// again so DifficultyTitleUltraslopPatch can relabel or leave it.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch("SetDifficulty")]
        public static void SetDifficultyPostfix(DifficultySelectButton __instance, int __state)
        {
            if (__instance != null)
            {
                __instance.difficulty = __state;
            }

            // Re-invoke DifficultyTitle.Check() so our patched Postfix
            // refreshes the label on every DifficultyTitle component.
            if (TitleCheckMethod != null)
            {
                // FindObjectsOfType without an argument returns only active objects, so inactive
                // titles keep their old text until their own Check runs.
                var titles = Object.FindObjectsOfType<DifficultyTitle>();
                for (int i = 0; i < titles.Length; i++)
                {
                    if (titles[i] != null)
                    {
                        // Check takes no arguments, so null is passed. Harmony's postfix on Check
                        // runs as part of this call.
                        TitleCheckMethod.Invoke(titles[i], null);
                    }
                }
            }
        }

        // Find descendant TMP whose text contains "*" and set its active state.
        // Used to hide BRUTAL's star marker when ULTRASLOP is the active difficulty.
        private static void SetSelectedStar(GameObject btnObj, bool show)
        {
            // Deactivates, or reactivates, the GameObject of every descendant TMP text whose
            // string contains "*".
            if (btnObj == null)
            {
                return;
            }

            // Inactive children are included so a star hidden earlier can be found again.
            var texts = btnObj.GetComponentsInChildren<TMP_Text>(true);
            for (int i = 0; i < texts.Length; i++)
            {
                if (texts[i] != null && texts[i].text != null && texts[i].text.Contains("*"))
                {
                    texts[i].gameObject.SetActive(show);
                }
            }
        }

        // Apply ULTRASLOP label/color to a cloned difficulty button.
        private static void ApplyUltraslopButtonVisuals(GameObject btnObj)
        {
            // Restyles any button object in place; it is called on a new clone and again from the
            // clone's own StartPostfix.
            if (btnObj == null)
            {
                return;
            }

            // The clone copies BRUTAL's interactable state, so it is forced on here.
            var btn = btnObj.GetComponent<Button>();
            if (btn != null)
            {
                btn.interactable = true;
            }

            var texts = btnObj.GetComponentsInChildren<TMP_Text>(true);
            for (int i = 0; i < texts.Length; i++)
            {
                if (texts[i] == null) continue;

                // A null text is treated as empty, so it is neither a star nor a title match, and
                // it becomes the secondary line unless it is the first text.
                string currentText = texts[i].text ?? string.Empty;
                string upper = currentText.ToUpperInvariant();

                // Show the star marker on the ULTRASLOP clone only while ULTRASLOP is active.
                if (currentText.Contains("*"))
                {
                    // A star text's visibility follows the active flag, and the text itself is
                    // never rewritten.
                    texts[i].gameObject.SetActive(UltraslopDifficultyManager.IsActive);
                    continue;
                }

                // The first text found, which includes one on btnObj itself, and any text naming
                // BRUTAL or ULTRASLOP become the gold title. Every other non-star text becomes
                // "4-4". For example, texts ["BRUTAL", "*", "hint"] end up as "ULTRASLOP", a star
                // shown only while active, and "4-4".
                if (upper.Contains("BRUTAL") || upper.Contains("ULTRASLOP") || i == 0)
                {
                    texts[i].text = "ULTRASLOP";
                    texts[i].color = new Color(1f, 0.85f, 0.2f, 1f);  // bright gold
                }
                else
                {
                    texts[i].text = "4-4";
                    texts[i].color = new Color(0.85f, 0.72f, 0.3f, 0.9f);  // secondary gold
                }
            }

            var img = btnObj.GetComponent<Image>();
            if (img != null)
            {
                // Dark brown-gold background tint on the button's own Image, if it has one.
                img.color = new Color(0.32f, 0.22f, 0.04f, 0.95f);
            }
        }

        // Clone the BRUTAL button into the shared difficulty container,
        // shift subsequent elements below it, and set its difficulty state.
        private static void EnsureUltraslopButton(DifficultySelectButton sourceBtn)
        {
            // Starts from the button's direct parent and widens to the list container below.
            Transform container = sourceBtn.transform.parent;
            if (container == null)
            {
                return;
            }

            // Climb up while the direct parent holds too few difficulty
            // buttons to be the full list container.
            if (container.parent != null && container.GetComponentsInChildren<DifficultySelectButton>(true).Length <= 2)
            {
                container = container.parent;
            }
            // Two independent climbs, first when the level holds at most 2 buttons and then when
            // it holds at most 3. For example, a row holding only BRUTAL and MUST DIE (2) climbs
            // one level. If that level holds 3 buttons, it climbs once more. The root is never
            // passed.
            if (container.parent != null && container.GetComponentsInChildren<DifficultySelectButton>(true).Length <= 3)
            {
                container = container.parent;
            }

            // Already integrated?
            if (container.GetComponentInChildren<UltraslopDifficultyMarker>(true) != null)
            {
                // The marker added to the clone is what makes repeated Start calls from either
                // button do nothing here.
                return;
            }

            // When several buttons share a value, the last one found in depth-first order is kept.
            // omegaBtn holds the MUST DIE button.
            DifficultySelectButton brutalBtn = null;
            DifficultySelectButton omegaBtn = null;
            var allBtns = container.GetComponentsInChildren<DifficultySelectButton>(true);
            for (int i = 0; i < allBtns.Length; i++)
            {
                if (allBtns[i] == null) continue;
                if (allBtns[i].difficulty == DifficultyBrutal)
                {
                    brutalBtn = allBtns[i];
                }
                else if (allBtns[i].difficulty == DifficultyMustDie)
                {
                    omegaBtn = allBtns[i];
                }
            }

            // Without a BRUTAL button there is nothing to clone, so no button is created.
            if (brutalBtn == null)
            {
                return;
            }

            // Anchor on the MUST DIE button; without one, look for a
            // "MUST DIE" text and climb to its element in the button list.
            Transform mustDieSectionHeader = (omegaBtn != null) ? omegaBtn.transform : null;
            if (mustDieSectionHeader == null)
            {
                var allTexts = container.GetComponentsInChildren<TMP_Text>(true);
                for (int i = 0; i < allTexts.Length; i++)
                {
                    if (allTexts[i] != null && allTexts[i].text != null
                        && allTexts[i].text.ToUpperInvariant().Contains("MUST DIE"))
                    {
                        // Climbs from the MUST DIE text until its parent is BRUTAL's parent, the
                        // container, or the root, so the anchor is that text's list-level element.
                        Transform candidate = allTexts[i].transform;
                        while (candidate.parent != null && candidate.parent != brutalBtn.transform.parent && candidate.parent != container)
                        {
                            candidate = candidate.parent;
                        }
                        mustDieSectionHeader = candidate;
                        break;
                    }
                }
            }

            // Instantiate directly into the button's actual container.
            Transform insertParent = (mustDieSectionHeader != null && mustDieSectionHeader.parent != null)
                ? mustDieSectionHeader.parent
                : brutalBtn.transform.parent;

            // The copy keeps BRUTAL's DifficultySelectButton with difficulty 4. Unity runs the
            // clone's Start later, so setting 6 below happens before StartPrefix reads it.
            GameObject btnObj = Object.Instantiate(brutalBtn.gameObject, insertParent);
            btnObj.name = "UltraSlopDifficultyButton";
            // The marker is found by the early-return check above on later calls.
            btnObj.AddComponent<UltraslopDifficultyMarker>();

            var ultraslopBtn = btnObj.GetComponent<DifficultySelectButton>();
            if (ultraslopBtn != null)
            {
                ultraslopBtn.difficulty = DifficultyUltraslop;
            }

            // Place immediately after MUST DIE when possible;
            // otherwise fall back to right after BRUTAL.
            if (mustDieSectionHeader != null && mustDieSectionHeader.parent == insertParent)
            {
                // Sibling order only matters for layout-driven containers. The manual branch below
                // also sets the position.
                btnObj.transform.SetSiblingIndex(mustDieSectionHeader.GetSiblingIndex() + 1);
            }
            else
            {
                btnObj.transform.SetSiblingIndex(brutalBtn.transform.GetSiblingIndex() + 1);
            }

            // Shift siblings below the new ULTRASLOP slot down by about
            // one button height so nothing renders through ULTRASLOP.
            var containerLg = insertParent.GetComponent<LayoutGroup>();
            // Both RectTransforms fall back: mustDieRt uses BRUTAL's rect without an anchor, and
            // omegaRt is always BRUTAL's rect.
            var ultraRt = btnObj.GetComponent<RectTransform>();
            RectTransform mustDieRt = (mustDieSectionHeader != null) ? mustDieSectionHeader.GetComponent<RectTransform>() : null;
            if (mustDieRt == null)
            {
                mustDieRt = brutalBtn.GetComponent<RectTransform>();
            }
            RectTransform omegaRt = brutalBtn.GetComponent<RectTransform>();

            // Layout fix for containers positioned manually via RectTransform
            if (containerLg == null || !containerLg.enabled)
            {
                // Manual layout: deltaY is one row step. When MUST DIE shares BRUTAL's parent, it
                // is their y difference, for example -120 - (-60) = -60. Otherwise it is -(height
                // + 6), for example a 50-unit rect gives -56. A step smaller than 10 in size is
                // replaced by -56.
                if (mustDieRt != null && ultraRt != null)
                {
                    float deltaY = (mustDieSectionHeader != null && omegaRt != null && mustDieSectionHeader.parent == brutalBtn.transform.parent)
                        ? (mustDieRt.anchoredPosition.y - omegaRt.anchoredPosition.y)
                        : -(mustDieRt.rect.height + 6f);
                    if (Mathf.Abs(deltaY) < 10f) deltaY = -56f;

                    // The clone sits one step below the anchor, for example -120 + (-60) = -180.
                    Vector2 newUltraPos = mustDieRt.anchoredPosition + new Vector2(0f, deltaY);
                    ultraRt.anchoredPosition = newUltraPos;

                    // Shift remaining UI elements in container (like "FURTHER ADJUSTED")
                    var panelRects = container.GetComponentsInChildren<RectTransform>(true);
                    for (int pr = 0; pr < panelRects.Length; pr++)
                    {
                        var rt = panelRects[pr];
                        if (rt == null || rt == ultraRt || rt == mustDieRt || rt == omegaRt) continue;
                        if (rt.IsChildOf(ultraRt)) continue;
                        if (rt.GetComponent<DifficultySelectButton>() != null) continue;
                        if (rt.parent != insertParent) continue;

                        if (rt.anchoredPosition.y <= mustDieRt.anchoredPosition.y
                            && Mathf.Abs(rt.anchoredPosition.y - newUltraPos.y) < Mathf.Abs(deltaY) * 1.2f)
                        {
                            rt.anchoredPosition += new Vector2(0f, deltaY);
                        }
                    }
                }
            }
            else if (containerLg != null && containerLg.enabled)
            {
                // Layout-group branch: the group positions the clone by sibling index. Without a
                // ContentSizeFitter, the container is grown by the clone's height + 6, or by 56
                // when that height is 10 or less, so the extra row fits.
                var containerRt = insertParent.GetComponent<RectTransform>();
                var fitter = insertParent.GetComponent<ContentSizeFitter>();
                if (containerRt != null && fitter == null && ultraRt != null)
                {
                    float h = ultraRt.rect.height > 10f ? ultraRt.rect.height + 6f : 56f;
                    containerRt.sizeDelta += new Vector2(0f, h);
                }

                // The container and its parent are rebuilt now instead of at the next layout pass.
                // A non-RectTransform parent is passed as null.
                LayoutRebuilder.ForceRebuildLayoutImmediate(insertParent as RectTransform);
                if (insertParent.parent is RectTransform grandRt)
                {
                    LayoutRebuilder.ForceRebuildLayoutImmediate(grandRt);
                }
            }

            // Move the "FURTHER ADJUSTED" header down to make room.
            if (container != null)
            {
                // Runs after either branch, searching the whole container. Only the first text
                // containing FURTHER ADJUSTED is moved, by 38 units down.
                var allTextsInContainer = container.GetComponentsInChildren<TMP_Text>(true);
                for (int i = 0; i < allTextsInContainer.Length; i++)
                {
                    var tx = allTextsInContainer[i];
                    if (tx != null && tx.text != null
                        && tx.text.ToUpperInvariant().Contains("FURTHER ADJUSTED"))
                    {
                        var rt = tx.GetComponent<RectTransform>();
                        if (rt != null)
                        {
                            rt.anchoredPosition += new Vector2(0f, -38f);
                        }
                        break;
                    }
                }
            }

            // Clear any cloned EventTrigger handlers on the new button.
            var evTrigger = btnObj.GetComponent<EventTrigger>();
            if (evTrigger != null)
            {
                evTrigger.triggers.Clear();
            }

            // Styles the clone now, and its own StartPostfix styles it again once its Start runs.
            ApplyUltraslopButtonVisuals(btnObj);
            btnObj.SetActive(true);

            Plugin.Log?.LogInfo($"[UltraSlop] Created ULTRASLOP difficulty button under '{insertParent.name}'.");
        }

        // Reflection handle for DifficultyTitle.Check() so it can be re-invoked.
        private static readonly MethodInfo TitleCheckMethod =
            AccessTools.Method(typeof(DifficultyTitle), "Check");
    }

    // --- Difficulty title: show ULTRASLOP when active ---
    [HarmonyPatch(typeof(DifficultyTitle), "Check")]
    public static class DifficultyTitleUltraslopPatch
    {
        // Cached FieldRef for the private txt2 TMP_Text field.
        private static readonly AccessTools.FieldRef<DifficultyTitle, TMP_Text> Txt2Ref =
            AccessTools.FieldRefAccess<DifficultyTitle, TMP_Text>("txt2");

        /// <summary>
        /// Runs after every DifficultyTitle.Check. While the mode is off the game's text is left as
        /// is, otherwise the label is overridden.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(DifficultyTitle __instance)
        {
            if (__instance == null || !UltraslopDifficultyManager.IsActive)
            {
                return;
            }

            // The lines flag picks the dashed form of the label.
            string ultraslopLabel = __instance.lines ? "-- ULTRASLOP --" : "ULTRASLOP";

            // Prefer the cached field ref, fall back to a component lookup
            // only if the field is null.
            TMP_Text txt = Txt2Ref(__instance) ?? __instance.GetComponent<TMP_Text>();
            if (txt != null)
            {
                txt.text = ultraslopLabel;
                txt.color = new Color(1f, 0.85f, 0.2f, 1f);
            }

            // Also update a legacy UI.Text on the same object.
            var legacyText = __instance.GetComponent<Text>();
            if (legacyText != null)
            {
                legacyText.text = ultraslopLabel;
            }
        }
    }

    // --- Level progress check: report full progress while level select is set up with ULTRASLOP active ---
    [HarmonyPatch(typeof(GameProgressSaver), "GetProgress")]
    public static class GameProgressSaverUltraslopPatch
    {
        /// <summary>
        /// The result becomes 19 only while the mode is active and at least one wrapped menu method
        /// is running. Any other GetProgress call returns the game's value unchanged.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(ref int __result)
        {
            if (UltraslopDifficultyManager.IsActive && UltraslopDifficultyManager._levelSelectUnlockScope > 0)
            {
                __result = 19;
            }
        }
    }

    // --- Level select panels: lock levels without a challenge when ULTRASLOP is active ---
    [HarmonyPatch(typeof(LevelSelectPanel))]
    public static class LevelSelectPanelUltraslopPatch
    {
        // Reflection handle for LevelSelectPanel.Setup() so it can be re-invoked.
        private static readonly MethodInfo SetupMethod =
            AccessTools.Method(typeof(LevelSelectPanel), "Setup");

        /// <summary>
        /// Opens the scope for the game's Setup, so GetProgress calls made inside it see the
        /// override.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch("Setup")]
        public static void SetupPrefix()
        {
            UltraslopDifficultyManager._levelSelectUnlockScope++;
        }

        [HarmonyPostfix]
        [HarmonyPatch("Setup")]
        public static void SetupPostfix(LevelSelectPanel __instance)
        {
            // Closes the scope with a floor of 0, so an unmatched postfix never makes it negative.
            // For example, Setup calling CheckScore goes 1, 2, 1, 0.
            UltraslopDifficultyManager._levelSelectUnlockScope = Mathf.Max(0, UltraslopDifficultyManager._levelSelectUnlockScope - 1);
            ApplyPanelState(__instance);
        }

        /// <summary>
        /// Same scope bracket around CheckScore, followed by the same panel update.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch("CheckScore")]
        public static void CheckScorePrefix()
        {
            UltraslopDifficultyManager._levelSelectUnlockScope++;
        }

        [HarmonyPostfix]
        [HarmonyPatch("CheckScore")]
        public static void CheckScorePostfix(LevelSelectPanel __instance)
        {
            UltraslopDifficultyManager._levelSelectUnlockScope = Mathf.Max(0, UltraslopDifficultyManager._levelSelectUnlockScope - 1);
            ApplyPanelState(__instance);
        }

        /// <summary>
        /// Has three outcomes: restore when the mode is off, lock when the manager rejects the
        /// panel, and unlock otherwise. Each one reads or writes the cache component kept on the
        /// panel.
        /// </summary>
        private static void ApplyPanelState(LevelSelectPanel panel)
        {
            if (panel == null)
            {
                return;
            }

            var cache = panel.GetComponent<UltraslopLevelPanelCache>();

            // Mode off: only panels this code locked are restored. Buttons are set interactable,
            // and text, color and sprite are restored only when a snapshot exists.
            if (!UltraslopDifficultyManager.IsActive)
            {
                // Restore original state if we previously modified it
                if (cache != null && cache.modifiedByUltraslop)
                {
                    cache.modifiedByUltraslop = false;
                    panel.forceOff = cache.originalForceOff;

                    var buttons = panel.GetComponentsInChildren<Button>(true);
                    for (int i = 0; i < buttons.Length; i++)
                    {
                        if (buttons[i] != null)
                        {
                            buttons[i].interactable = true;
                        }
                    }

                    var txt = panel.GetComponentInChildren<TMP_Text>(true);
                    if (txt != null && !string.IsNullOrEmpty(cache.originalText))
                    {
                        txt.text = cache.originalText;
                        txt.color = cache.originalColor;
                    }

                    var img = panel.GetComponent<Image>();
                    if (img != null && cache.originalSprite != null)
                    {
                        img.sprite = cache.originalSprite;
                    }

                    // Let the game set the panel up again from the real progress.
                    SetupMethod?.Invoke(panel, null);
                }
                return;
            }

            // Cache original state if not already cached
            if (cache == null)
            {
                // The cache component is added once and then stays on the panel.
                cache = panel.gameObject.AddComponent<UltraslopLevelPanelCache>();
            }
            // A fresh snapshot is taken only while the panel is not locked, so the NO CHALLENGE
            // text and locked sprite are never saved as originals.
            if (!cache.modifiedByUltraslop)
            {
                cache.originalForceOff = panel.forceOff;

                var txt = panel.GetComponentInChildren<TMP_Text>(true);
                // A title equal to "X-X:" is not captured, so any earlier snapshot stays or none
                // is kept, and the restores above then leave the text alone.
                if (txt != null && txt.text != "X-X:")
                {
                    cache.originalText = txt.text;
                    cache.originalColor = txt.color;
                }

                var img = panel.GetComponent<Image>();
                if (img != null)
                {
                    cache.originalSprite = img.sprite;
                }
            }

            // Whether this panel has a challenge is decided entirely by
            // UltraslopDifficultyManager.
            bool isAllowed = UltraslopDifficultyManager.IsPanelAllowed(panel);

            if (!isAllowed)
            {
                cache.modifiedByUltraslop = true;
                // Locking sets forceOff, disables every button on the panel and its children, and
                // relabels the first TMP text.
                panel.forceOff = true;

                var buttons = panel.GetComponentsInChildren<Button>(true);
                for (int i = 0; i < buttons.Length; i++)
                {
                    if (buttons[i] != null)
                    {
                        buttons[i].interactable = false;
                    }
                }

                // Overlay NO CHALLENGE on locked levels
                var lockedText = panel.GetComponentInChildren<TMP_Text>(true);
                if (lockedText != null)
                {
                    // The label language follows the config, and English is used when the entry is
                    // missing.
                    bool isPlayRu = PluginConfig.Language != null && PluginConfig.Language.value == ModLanguage.Russian;
                    lockedText.text = isPlayRu ? "НЕТ ЧЕЛЛЕНДЖА" : "NO CHALLENGE";
                    lockedText.color = new Color(0.55f, 0.55f, 0.55f, 0.85f);
                }

                var lockedImg = panel.GetComponent<Image>();
                if (lockedImg != null && panel.lockedSprite != null)
                {
                    // The panel's own locked sprite is used, and the image is left as is if none
                    // is set.
                    lockedImg.sprite = panel.lockedSprite;
                }
            }
            else
            {
                // Allowed panels always get forceOff false and all buttons enabled, not the cached
                // values. Text and sprite are restored only if the panel was locked before.
                panel.forceOff = false;

                var buttons = panel.GetComponentsInChildren<Button>(true);
                for (int i = 0; i < buttons.Length; i++)
                {
                    if (buttons[i] != null)
                    {
                        buttons[i].interactable = true;
                    }
                }

                if (cache.modifiedByUltraslop)
                {
                    cache.modifiedByUltraslop = false;

                    var txt = panel.GetComponentInChildren<TMP_Text>(true);
                    if (txt != null && !string.IsNullOrEmpty(cache.originalText))
                    {
                        txt.text = cache.originalText;
                        txt.color = cache.originalColor;
                    }

                    var img = panel.GetComponent<Image>();
                    if (img != null && cache.originalSprite != null)
                    {
                        img.sprite = cache.originalSprite;
                    }
                }
            }
        }
    }

    // --- Layer select panels (LayerSelect): lock layers when ULTRASLOP is active ---
    [HarmonyPatch(typeof(LayerSelect))]
    public static class LayerSelectUltraslopPatch
    {
        // Reflection handle for LayerSelect.Setup() so it can be re-invoked.
        private static readonly MethodInfo SetupMethod =
            AccessTools.Method(typeof(LayerSelect), "Setup");

        /// <summary>
        /// Same scope bracket and update as for level panels, applied to layer entries.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch("Setup")]
        public static void SetupPrefix()
        {
            UltraslopDifficultyManager._levelSelectUnlockScope++;
        }

        [HarmonyPostfix]
        [HarmonyPatch("Setup")]
        public static void SetupPostfix(LayerSelect __instance)
        {
            UltraslopDifficultyManager._levelSelectUnlockScope = Mathf.Max(0, UltraslopDifficultyManager._levelSelectUnlockScope - 1);
            ApplyLayerState(__instance);
        }

        [HarmonyPrefix]
        [HarmonyPatch("CheckScore")]
        public static void CheckScorePrefix()
        {
            UltraslopDifficultyManager._levelSelectUnlockScope++;
        }

        [HarmonyPostfix]
        [HarmonyPatch("CheckScore")]
        public static void CheckScorePostfix(LayerSelect __instance)
        {
            UltraslopDifficultyManager._levelSelectUnlockScope = Mathf.Max(0, UltraslopDifficultyManager._levelSelectUnlockScope - 1);
            ApplyLayerState(__instance);
        }

        /// <summary>
        /// Unlike the level panel cache, this one captures the title and button state only when it
        /// is created, and sets the modified flag on every active pass.
        /// </summary>
        private static void ApplyLayerState(LayerSelect ls)
        {
            if (ls == null)
            {
                return;
            }

            // The button is searched on the entry first, then in its children, including inactive
            // ones.
            var btn = ls.GetComponent<Button>() ?? ls.GetComponentInChildren<Button>(true);

            // Find the title text component (not the rankText component)
            var title = FindLayerTitleText(ls);

            var cache = ls.GetComponent<UltraslopLayerCache>();

            if (!UltraslopDifficultyManager.IsActive)
            {
                // Restore original state if we previously modified it
                if (cache != null && cache.modifiedByUltraslop)
                {
                    // Mode off: the cached title is restored in plain white, and the button gets
                    // back its cached interactable state.
                    cache.modifiedByUltraslop = false;
                    if (title != null && !string.IsNullOrEmpty(cache.originalText))
                    {
                        title.text = cache.originalText;
                        title.color = Color.white;
                    }
                    if (btn != null)
                    {
                        btn.interactable = cache.originalInteractable;
                    }

                    // The cache was taken while progress read as full, so the game sets the layer
                    // up again from the real progress.
                    SetupMethod?.Invoke(ls, null);
                }
                return;
            }

            // Cache original state if not already cached
            if (cache == null)
            {
                cache = ls.gameObject.AddComponent<UltraslopLayerCache>();
                cache.originalText = title != null ? title.text : string.Empty;
                // An entry with no button records true.
                cache.originalInteractable = btn == null || btn.interactable;
            }
            cache.modifiedByUltraslop = true;

            // Both the lock and the tag are decided by layer number alone.
            bool isAllowedUltraslop = UltraslopDifficultyManager.IsLayerNumberAllowed(ls.layerNumber);

            if (btn != null)
            {
                btn.interactable = isAllowedUltraslop;
            }

            if (title != null)
            {
                if (isAllowedUltraslop)
                {
                    string challengeShort = UltraslopDifficultyManager.GetChallengeShortLabel(ls.layerNumber);
                    if (!string.IsNullOrEmpty(challengeShort))
                    {
                        // Tags are always built from the cached text, so repeated calls replace
                        // the tag instead of stacking it. For example, an original "LAYER 1" with
                        // label X becomes "LAYER 1 <color=#FFD700>[X]</color>".
                        title.text = cache.originalText + " <color=#FFD700>[" + challengeShort + "]</color>";
                        title.color = Color.white;
                    }
                    else
                    {
                        title.text = cache.originalText;
                        title.color = Color.white;
                    }
                }
                else
                {
                    bool isPlayRu = PluginConfig.Language != null && PluginConfig.Language.value == ModLanguage.Russian;
                    // Locked layers keep their title with a grey LOCKED tag and are grayed out,
                    // and the button was disabled above.
                    title.text = isPlayRu
                        ? cache.originalText + " <color=#888888>[ЗАКРЫТО]</color>"
                        : cache.originalText + " <color=#888888>[LOCKED]</color>";
                    title.color = new Color(0.6f, 0.6f, 0.6f, 0.85f);
                }
            }
        }

        // Helper to find the main title text element of a LayerSelect
        // (excludes rankText)
        private static TMP_Text FindLayerTitleText(LayerSelect ls)
        {
            // Returns the first TMP text in depth-first order that is not rankText, including
            // inactive ones, or null when rankText is the only one.
            var texts = ls.GetComponentsInChildren<TMP_Text>(true);
            for (int i = 0; i < texts.Length; i++)
            {
                if (texts[i] != null && texts[i] != ls.rankText)
                {
                    return texts[i];
                }
            }
            return null;
        }
    }

    // --- Act select buttons: disable acts without any challenge when ULTRASLOP is active ---
    [HarmonyPatch(typeof(MenuActSelect), "OnEnable")]
    public static class MenuActSelectUltraslopPatch
    {
        /// <summary>
        /// Reads the act's private text field, with a fallback to the first child TMP text.
        /// </summary>
        private static readonly AccessTools.FieldRef<MenuActSelect, TMP_Text> TextRef =
            AccessTools.FieldRefAccess<MenuActSelect, TMP_Text>("text");

        // Reflection handle for MenuActSelect.OnEnable() so it can be re-invoked.
        private static readonly MethodInfo OnEnableMethod =
            AccessTools.Method(typeof(MenuActSelect), "OnEnable");

        [HarmonyPrefix]
        public static void Prefix()
        {
            // Scopes OnEnable the same way as the panel hooks, so progress queries during it see
            // the override.
            UltraslopDifficultyManager._levelSelectUnlockScope++;
        }

        [HarmonyPostfix]
        public static void Postfix(MenuActSelect __instance)
        {
            UltraslopDifficultyManager._levelSelectUnlockScope = Mathf.Max(0, UltraslopDifficultyManager._levelSelectUnlockScope - 1);
            if (__instance == null)
            {
                return;
            }

            var btn = __instance.GetComponent<Button>() ?? __instance.GetComponentInChildren<Button>(true);
            var text = TextRef(__instance) ?? __instance.GetComponentInChildren<TMP_Text>(true);

            var cache = __instance.GetComponent<UltraslopActCache>();

            // Mode off: forceOff, button state and text are restored from the cache, but only for
            // acts this code locked.
            if (!UltraslopDifficultyManager.IsActive)
            {
                if (cache != null && cache.modifiedByUltraslop)
                {
                    cache.modifiedByUltraslop = false;
                    __instance.forceOff = cache.originalForceOff;
                    if (btn != null)
                    {
                        btn.interactable = cache.originalInteractable;
                    }
                    if (text != null && !string.IsNullOrEmpty(cache.originalText))
                    {
                        text.text = cache.originalText;
                    }

                    // Let the game recompute the act from the real progress.
                    OnEnableMethod?.Invoke(__instance, null);
                }
                return;
            }

            // Cache original state if not already cached
            if (cache == null)
            {
                // Originals are captured once, on the first active pass.
                cache = __instance.gameObject.AddComponent<UltraslopActCache>();
                cache.originalForceOff = __instance.forceOff;
                cache.originalText = text != null ? text.text : string.Empty;
                cache.originalInteractable = btn == null || btn.interactable;
            }

            // Prime levels and acts requiring 20+ levels have no challenge;
            // otherwise the act is locked when none of its panels is allowed.
            bool noChallenges = __instance.primeLevels || __instance.requiredLevels >= 20;
            // Otherwise the act locks only when it has level panels and none of them is allowed.
            // An act with no panels under it stays open.
            if (!noChallenges && __instance.transform != null)
            {
                var panels = __instance.GetComponentsInChildren<LevelSelectPanel>(true);
                if (panels != null && panels.Length != 0)
                {
                    bool anyAllowed = false;
                    for (int i = 0; i < panels.Length; i++)
                    {
                        if (panels[i] != null && UltraslopDifficultyManager.IsPanelAllowed(panels[i]))
                        {
                            anyAllowed = true;
                            break;
                        }
                    }
                    if (!anyAllowed)
                    {
                        noChallenges = true;
                    }
                }
            }

            // Locking sets forceOff, disables the button and replaces the label.
            if (noChallenges)
            {
                cache.modifiedByUltraslop = true;
                __instance.forceOff = true;
                if (btn != null)
                {
                    btn.interactable = false;
                }
                if (text != null)
                {
                    bool isPlayRu = PluginConfig.Language != null && PluginConfig.Language.value == ModLanguage.Russian;
                    text.text = isPlayRu ? "НЕТ ЧЕЛЛЕНДЖЕЙ" : "NO CHALLENGES YET";
                }
            }
            else if (cache.modifiedByUltraslop)
            {
                cache.modifiedByUltraslop = false;
                __instance.forceOff = false;
                if (btn != null)
                {
                    btn.interactable = true;
                }
                if (text != null && !string.IsNullOrEmpty(cache.originalText))
                {
                    text.text = cache.originalText;
                }
            }
        }
    }
}
