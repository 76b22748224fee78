/*
 * Builds menu screens by hand, with TMP text labels, and checks how the ULTRASLOP difficulty hooks
 * into them. Ui creates a named object with an optional text and the wanted component, and
 * DifficultyButton makes a difficulty button with a label child. The first test waits two frames
 * for the custom button to appear and then picks between it and a standard one. The second test
 * turns ModSaveManager.UltraslopDifficultyActive on, checks the locked and relabelled panels and
 * the scene guard, then turns it off to check that everything is restored.
 */
using System.Linq;
using HarmonyLib;
using TMPro;
using UltraSlop.Patches;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Config = UltraSlop.PluginConfig;

namespace UltraSlop.Tests
{
    /// <summary>The custom difficulty: its button and title, the level and act screens, the scene guard.</summary>
    [Collection("Started plug-in")]
    public class DifficultyTests
    {
        private static T Ui<T>(string name, Transform parent, string text = null) where T : Component
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent);
            // The text is added before T, so the label already exists when T is attached.
            if (text != null) go.AddComponent<TMP_Text>().text = text;
            return go.AddComponent<T>();
        }

        private static DifficultySelectButton DifficultyButton(Transform list, int difficulty, string label)
        {
            var button = new GameObject(label);
            button.transform.SetParent(list);
            button.AddComponent<Button>();
            var select = button.AddComponent<DifficultySelectButton>();
            select.difficulty = difficulty;
            // The label is a child, which is where GetComponentInChildren finds the button's text.
            Ui<RectTransform>("Label", button.transform, label);
            return select;
        }

        [Fact]
        public void DifficultyScreen_GetsTheCustomButton_WhosePickSetsInsanityAndRetitles()
        {
            var list = new GameObject("Difficulties").transform;
            DifficultyButton(list, 2, "STANDARD");
            DifficultyButton(list, 4, "BRUTAL");
            DifficultyButton(list, 5, "MUST DIE");
            var title = new GameObject("Title").AddComponent<DifficultyTitle>();
            var titleText = title.gameObject.AddComponent<TMP_Text>();
            Traverse.Create(title).Field("txt2").SetValue(titleText);
            // Two frames give the screen time to add the custom button and hook the title.
            Level.Frames(2);

            // Exactly one button carries the marker. It uses difficulty 6, after the existing 2, 4
            // and 5, which brings the count to 4.
            var custom = list.GetComponentsInChildren<DifficultySelectButton>(true).Single(b => b.GetComponent<UltraslopDifficultyMarker>() != null);
            Assert.Equal(6, custom.difficulty);
            Assert.Equal("ULTRASLOP", custom.GetComponentInChildren<TMP_Text>().text);
            Assert.Equal(4, list.GetComponentsInChildren<DifficultySelectButton>(true).Length);

            // The preset is set to Hard first, so picking the custom button visibly switches it to
            // Insanity and retitles the screen.
            Config.Preset.value = DifficultyPreset.Hard;
            custom.SetDifficulty();
            Assert.True(UltraslopDifficultyManager.IsActive);
            Assert.Equal(DifficultyPreset.Insanity, Config.Preset.value);
            Assert.Equal("ULTRASLOP", titleText.text);

            // Picking STANDARD turns the difficulty off, and Check must then leave a STANDARD
            // title untouched.
            list.GetComponentsInChildren<DifficultySelectButton>().First(b => b.difficulty == 2).SetDifficulty();
            Assert.False(UltraslopDifficultyManager.IsActive);
            titleText.text = "STANDARD";
            title.Check();
            Assert.Equal("STANDARD", titleText.text);
            Object.Destroy(list.gameObject);
            Object.Destroy(title.gameObject);
        }

        [Fact]
        public void LevelAndActSelect_UnlockChallengeLevels_LockTheRest_AndRestoreWhenOff()
        {
            ModSaveManager.UltraslopDifficultyActive = true;
            try
            {
                var open = Ui<LevelSelectPanel>("Panel 1-4", null, "1-4: CLAIR DE LUNE");
                open.levelNumber = 4;
                var closed = Ui<LevelSelectPanel>("Panel 7-1", null, "7-1: GARDEN");
                closed.levelNumber = 25;
                open.Setup();
                closed.Setup();
                Assert.False(open.locked);                        // progress reads as complete inside Setup
                Assert.Equal(0, GameProgressSaver.GetProgress(0)); // and as the game's own outside it
                Assert.False(open.forceOff);
                // 7-1 has no challenge, so its panel is forced off and relabelled.
                Assert.True(closed.forceOff);
                Assert.Equal("NO CHALLENGE", closed.GetComponentInChildren<TMP_Text>().text);

                var layer = Ui<LayerSelect>("Layer 2", null, "LAYER 2: LUST");
                layer.layerNumber = 2;
                var layer6 = Ui<LayerSelect>("Layer 6", null, "LAYER 6: HERESY");
                layer6.layerNumber = 6;
                // Layer 2 must show the [RICOCHET] tag and layer 6 the [LOCKED] tag.
                layer.CheckScore();
                layer6.CheckScore();
                Assert.Contains("[RICOCHET]", layer.GetComponentInChildren<TMP_Text>().text);
                Assert.Contains("[LOCKED]", layer6.GetComponentInChildren<TMP_Text>().text);

                var act = Ui<MenuActSelect>("Prime", null, "PRIME SANCTUMS");
                act.primeLevels = true;
                // The prime sanctums act has no challenges, so it is forced off and relabelled.
                act.OnEnable();
                Assert.True(act.forceOff);
                Assert.Equal("NO CHALLENGES YET", act.GetComponentInChildren<TMP_Text>().text);

                // With the difficulty on, loading 5-1 lands on the Main Menu. The async load of
                // 3-2 goes through, and that scene maps to PlanetarySystem.
                SceneHelper.LoadScene("Level 5-1");
                Assert.Equal("Main Menu", SceneHelper.CurrentScene);
                SceneHelper.LoadSceneAsync("Level 3-2");
                Assert.Equal("Level 3-2", SceneHelper.CurrentScene);
                Assert.Equal(ChallengeMode.PlanetarySystem, UltraslopDifficultyManager.GetChallengeForCurrentScene());

                // With the difficulty off, rerunning CheckScore and OnEnable must restore the
                // original labels, and 5-1 must load normally.
                ModSaveManager.UltraslopDifficultyActive = false;
                closed.CheckScore();
                act.OnEnable();
                Assert.False(closed.forceOff);
                Assert.Equal("7-1: GARDEN", closed.GetComponentInChildren<TMP_Text>().text);
                Assert.Equal("PRIME SANCTUMS", act.GetComponentInChildren<TMP_Text>().text);
                SceneHelper.LoadScene("Level 5-1");
                Assert.Equal("Level 5-1", SceneHelper.CurrentScene);
            }
            finally { ModSaveManager.UltraslopDifficultyActive = false; SceneHelper.CurrentScene = ""; }
        }
    }
}
