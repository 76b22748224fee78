/*
 * Both prefixes take the scene name by ref and return void, so the original SceneHelper loader
 * always runs afterwards, either with the caller's name unchanged or with it swapped for the menu.
 * Nothing happens while the special difficulty is inactive.
 */
using HarmonyLib;

namespace UltraSlop.Patches
{
    /// <summary>
    /// Hard-blocks regular level transitions in ULTRASLOP difficulty.
    /// When ULTRASLOP is active, any scene load that is not allowed
    /// gets rewired to the Main Menu instead.
    /// </summary>
    [HarmonyPatch(typeof(SceneHelper))]
    public static class SceneHelperUltraslopGuardPatch
    {
        [HarmonyPrefix]
        [HarmonyPatch("LoadScene")]
        public static void LoadScenePrefix(ref string sceneName)
        {
            if (!UltraslopDifficultyManager.IsActive) return;
            if (UltraslopDifficultyManager.IsSceneAllowed(sceneName)) return;
            Plugin.Log?.LogInfo($"[UltraSlop] Blocking level '{sceneName}' in ULTRASLOP difficulty (no challenge assigned yet); returning to Main Menu.");
            // Only the argument is replaced. The load itself still goes ahead, which keeps the
            // caller's own follow-up code running normally.
            sceneName = "Main Menu";
        }

        [HarmonyPrefix]
        [HarmonyPatch("LoadSceneAsync")]
        public static void LoadSceneAsyncPrefix(ref string sceneName)
        {
            if (!UltraslopDifficultyManager.IsActive) return;
            if (UltraslopDifficultyManager.IsSceneAllowed(sceneName)) return;
            Plugin.Log?.LogInfo($"[UltraSlop] Blocking async level '{sceneName}' in ULTRASLOP difficulty (no challenge assigned yet); returning to Main Menu.");
            sceneName = "Main Menu";
        }
    }
}
