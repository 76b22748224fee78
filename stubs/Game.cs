// Stand-in for the game's own types that the plug-in reaches (the first-person shooter's assembly):
// fields and methods with the names and signatures the plug-in uses, private ones included where
// it reaches them by name. Plain data and simple behaviour, enough for the plug-in's code to run.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>The game's singleton base: Instance is the live component of type T, set in Awake.</summary>
public class MonoSingleton<T> : MonoBehaviour where T : MonoSingleton<T>
{
    private static T _instance;
    public static T Instance
    {
        get
        {
            if (_instance == null) _instance = FindObjectOfType<T>();
            return _instance;
        }
        set => _instance = value;
    }
    protected virtual void Awake() { if (_instance == null) _instance = (T)this; }
}

public class GunControl : MonoSingleton<GunControl> { }
public class GunSetter : MonoSingleton<GunSetter> { }
public class FistControl : MonoSingleton<FistControl> { }
public class NewMovement : MonoSingleton<NewMovement> { }
public class EnemyIdentifier : MonoBehaviour { }
public class ZombieProjectiles : MonoBehaviour { }
public class Turret : MonoBehaviour { }
public class ShopZone : MonoBehaviour { }
