// The start: does what the loader does for the plug-in. It creates the Plugin component, so Awake
// runs (settings, managers, saved data, patches), drives a few frames, and prints the plug-in's log.
using System;
using BepInEx.Logging;
using UnityEngine;

var host = new GameObject("BepInEx_Manager");
host.AddComponent<UltraSlop.Plugin>();
for (int frame = 0; frame < 10; frame++) EngineLoop.Step();
