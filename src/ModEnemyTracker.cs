using System;
using System.Collections.Generic;
using UnityEngine;

namespace UltraSlop
{
    public static class ModEnemyTracker
    {
        private static readonly HashSet<GameObject> _spawnedEnemies = new HashSet<GameObject>();

        // Call this immediately after creating an enemy
        public static void RegisterEnemy(GameObject enemyObj)
        {
            if (enemyObj == null) return;

            _spawnedEnemies.Add(enemyObj);

            // Mark it with a component so the fallback search in ClearAllModEnemies finds it
            if (enemyObj.GetComponent<ModSpawnedEnemy>() == null)
            {
                enemyObj.AddComponent<ModSpawnedEnemy>();
            }
        }

        // Stop tracking an enemy
        public static void UnregisterEnemy(GameObject enemyObj)
        {
            if (enemyObj != null)
            {
                _spawnedEnemies.Remove(enemyObj);
            }
        }

        // Destroys every tracked or marked mod enemy
        public static void ClearAllModEnemies()
        {
            if (_spawnedEnemies.Count > 0)
            {
                List<GameObject> enemiesToClear = new List<GameObject>(_spawnedEnemies);
                _spawnedEnemies.Clear(); // Clear the list first to prevent recursion issues

                foreach (var enemy in enemiesToClear)
                {
                    if (enemy != null)
                    {
                        DestroyEnemyCleanly(enemy);
                    }
                }
            }

            // Fallback explicit search: Try to find FilthBloodClone and other mod enemies
            try
            {
                FilthBloodClone[] clones = UnityEngine.Object.FindObjectsOfType<FilthBloodClone>();
                if (clones != null)
                {
                    foreach (var clone in clones)
                    {
                        if (clone != null && clone.gameObject != null)
                        {
                            DestroyEnemyCleanly(clone.gameObject);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[UltraSlop] Error finding FilthBloodClones: {ex.Message}");
            }

            // Fallback explicit search: Try to find other mod spawned enemies by component
            try
            {
                MauriceTracker[] ops = UnityEngine.Object.FindObjectsOfType<MauriceTracker>();
                if (ops != null)
                {
                    foreach (var mini in ops)
                    {
                        if (mini != null && mini.generation > 0 && mini.gameObject != null)
                        {
                            DestroyEnemyCleanly(mini.gameObject);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[UltraSlop] Error finding Mini Maurices: {ex.Message}");
            }

            // Fallback for everything else with the generic marker
            try
            {
                ModSpawnedEnemy[] generics = UnityEngine.Object.FindObjectsOfType<ModSpawnedEnemy>();
                if (generics != null)
                {
                    foreach (var g in generics)
                    {
                        if (g != null && g.gameObject != null)
                        {
                            DestroyEnemyCleanly(g.gameObject);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[UltraSlop] Error finding ModSpawnedEnemies: {ex.Message}");
            }

            // Also clear any blocked blood registry entries
            try
            {
                FilthBloodRevivalManager.ClearAllPools();
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[UltraSlop] Error clearing Filth blood pools: {ex.Message}");
            }
        }

        public static void DestroyEnemyCleanly(GameObject obj)
        {
            if (obj == null) return;

            // 1. Kill game logic
            try
            {
                // Disable the GameObject immediately to stop its Update() logic
                obj.SetActive(false);

                // The object is already inactive, so the lookups include inactive objects.
                EnemyIdentifier eid = obj.GetComponentInChildren<EnemyIdentifier>(true) ?? obj.GetComponentInParent<EnemyIdentifier>(true);
                if (eid != null)
                {
                    // Explicitly disable mini-boss split logic so children do not respawn
                    MauriceTracker tracker = obj.GetComponent<MauriceTracker>() ?? obj.GetComponentInChildren<MauriceTracker>(true);
                    if (tracker != null)
                    {
                        tracker.splitsRemaining = 0;
                        tracker.hasSplit = true;
                    }

                    eid.dontCountAsKills = true;
                    eid.dead = true;

                    if (MonoSingleton<EnemyTracker>.Instance != null)
                    {
                        MonoSingleton<EnemyTracker>.Instance.RemoveEnemy(eid);
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[UltraSlop] Error during DestroyEnemyCleanly on {obj.name}: {ex.Message}");
            }

            // 2. Destruct the visuals
            try
            {
                UnityEngine.Object.Destroy(obj);
            }
            catch
            {
                // Object is likely already destroyed
            }
        }
    }
}
