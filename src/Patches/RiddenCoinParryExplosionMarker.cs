/*
 * Marks the explosion of a parried ridden coin. directNerfApplied records that the explosion already
 * carries the lower enemy multiplier, so the boss damage patch does not reduce it again.
 */
using UnityEngine;

namespace UltraSlop.Patches
{
    public class RiddenCoinParryExplosionMarker : MonoBehaviour
    {
        public bool directNerfApplied;
    }
}
