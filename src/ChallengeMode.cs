/*
 * Declares the challenge mode values; None is first and equals zero.
 */
using UnityEngine;
using UltraSlop.Patches;

namespace UltraSlop
{
    public enum ChallengeMode { None, Roomba, CoinDing, Ricochet, PlanetarySystem, Hippie, Lidar }
}
