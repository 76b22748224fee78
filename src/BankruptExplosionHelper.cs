/*
 * Spawns a large explosion at a position. The prefab comes from DefaultReferenceManager, or else
 * from any Grenade found in the scene, and every Explosion in the spawned hierarchy is set to 100
 * damage, full reach and hitting all subjects. If no prefab is found, the player takes 100 damage
 * directly instead. In both cases a style label is added, and any exception is logged rather than
 * thrown.
 */
using System;
using UnityEngine;

namespace UltraSlop;

public static class BankruptExplosionHelper
{
    public static void Spawn(Vector3 pos)
    {
        try
        {
            // Retrieve super explosion prefab from reference manager or Grenade component
            GameObject superExplPrefab = null;
            if (MonoSingleton<DefaultReferenceManager>.Instance != null)
            {
                superExplPrefab = MonoSingleton<DefaultReferenceManager>.Instance.superExplosion;
            }

            if (superExplPrefab == null)
            {
                // A scene-wide search, used only when the reference manager has no prefab; it
                // finds one only while a grenade exists.
                Grenade activeGrenade = UnityEngine.Object.FindObjectOfType<Grenade>();
                if (activeGrenade != null)
                {
                    superExplPrefab = activeGrenade.superExplosion;
                }
            }

            if (superExplPrefab != null)
            {
                GameObject instance = UnityEngine.Object.Instantiate(superExplPrefab, pos, Quaternion.identity);
                Explosion[] explosions = instance.GetComponentsInChildren<Explosion>();
                foreach (var expl in explosions)
                {
                    // The overrides are written on the spawned copy, so the prefab itself is
                    // untouched.
                    expl.damage = 100;
                    expl.playerDamageOverride = 100;
                    expl.maxSize = 100f;
                    expl.speed = 120f;
                    expl.canHit = AffectedSubjects.All;
                    expl.friendlyFire = true;
                    expl.enemy = true;
                    expl.unblockable = true;
                }
            }
            else
            {
                // Fallback: hurt the player directly if the prefab is missing
                if (MonoSingleton<NewMovement>.Instance != null)
                {
                    MonoSingleton<NewMovement>.Instance.GetHurt(100, true);
                }
            }

            // Add StyleHUD text for massive explosion
            if (MonoSingleton<StyleHUD>.Instance != null)
            {
                string reason = PluginConfig.Language != null && PluginConfig.Language.value == ModLanguage.Russian 
                    ? "<color=#FFD700>ВЗРЫВ МОНЕТКИ</color>" 
                    : "<color=#FFD700>COIN EXPLOSION</color>";
                // Zero points, so only the label appears in the style feed.
                MonoSingleton<StyleHUD>.Instance.AddPoints(0, reason);
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Error spawning bankrupt explosion: {e}");
        }
    }
}
