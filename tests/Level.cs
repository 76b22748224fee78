using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace UltraSlop.Tests
{
    /// <summary>A level as the game lays it out: the player with its weapons, fists and camera.</summary>
    public static class Level
    {
        public static NewMovement Player => MonoSingleton<NewMovement>.Instance;
        public static GunControl Guns => MonoSingleton<GunControl>.Instance;
        public static FistControl Fists => MonoSingleton<FistControl>.Instance;

        /// <summary>Loads the named scene with the player in it; objects a test made stay.</summary>
        public static void Enter(string scene = "Level 1-1")
        {
            SceneHelper.CurrentScene = scene;
            if (Player != null) return;
            var player = new GameObject("Player");
            player.AddComponent<Rigidbody>();
            NewMovement nm = player.AddComponent<NewMovement>();
            nm.rb = player.GetComponent<Rigidbody>();
            var cam = new GameObject("Main Camera");
            cam.transform.SetParent(player.transform);
            nm.cc = cam.AddComponent<CameraController>();
            nm.cc.cam = cam.AddComponent<Camera>();
            cam.tag = "MainCamera";
            new GameObject("GunControl").AddComponent<GunControl>().transform.SetParent(cam.transform);
            new GameObject("FistControl").AddComponent<FistControl>().transform.SetParent(cam.transform);
            new GameObject("GunSetter").AddComponent<GunSetter>();
            new GameObject("WeaponCharges").AddComponent<WeaponCharges>();
            new GameObject("StyleHUD").AddComponent<StyleHUD>();
            new GameObject("HUD").AddComponent<HudMessageReceiver>();
            EngineLoop.Step();
        }

        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++) EngineLoop.Step();
        }

        /// <summary>Errors the frames log while the action runs.</summary>
        public static List<Exception> Errors(Action action)
        {
            var errors = new List<Exception>();
            Action<Exception> add = errors.Add;
            EngineLoop.OnError += add;
            try { action(); } finally { EngineLoop.OnError -= add; }
            return errors;
        }
    }
}
