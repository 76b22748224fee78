/*
 * MonoBehaviour carrying one public flag, isFirstGabriel, which defaults to false.
 */
using UnityEngine;
using HarmonyLib;

namespace UltraSlop.Patches
{
    public class GabrielArenaBeamMarker : MonoBehaviour
    {
        public bool isFirstGabriel = false;
    }
}
