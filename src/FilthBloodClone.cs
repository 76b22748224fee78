using System.Collections.Generic;
using UnityEngine;

namespace UltraSlop
{
    /// <summary>Marks a Filth raised from blood, so the mod's enemy cleanup finds it.</summary>
    public class FilthBloodClone : MonoBehaviour
    {
    }

    /// <summary>
    /// The blood pools that have raised a Filth; each pool raises one. ClearAllPools empties the
    /// record, as the mod's enemy cleanup does on restart and checkpoints.
    /// </summary>
    public static class FilthBloodRevivalManager
    {
        private static readonly HashSet<int> usedPools = new HashSet<int>();

        public static void ClearAllPools()
        {
            usedPools.Clear();
        }
    }
}
