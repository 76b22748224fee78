/*
 * An empty component whose presence on an object serves as a marker.
 */
using UnityEngine;

namespace UltraSlop.Patches
{
    public class UltraslopDifficultyMarker : MonoBehaviour
    {
    }
}
