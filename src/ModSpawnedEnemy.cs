/*
 * Removes its GameObject from ModEnemyTracker when the object is destroyed.
 */
using UnityEngine;

namespace UltraSlop
{
    public class ModSpawnedEnemy : MonoBehaviour
    {
        private void OnDestroy()
        {
            ModEnemyTracker.UnregisterEnemy(gameObject);
        }
    }
}
