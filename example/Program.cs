// The host's part and no more, on the stand-ins, as BepInEx and Unity do it: set the loader's paths
// (the managed folder holds the stand-in game's Assembly-CSharp.dll), create the plugin's object,
// add the plugin (Awake), run some frames (Update) and destroy it (OnDestroy). The stand-in is not
// the game build the plugin supports, so the plugin refuses it and says so.
using System;
using System.IO;
using BepInEx;
using UnityEngine;

Paths.ManagedPath = AppContext.BaseDirectory;
Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
GameObject manager = new GameObject("BepInEx_Manager");
manager.AddComponent<ScavlandGunnerDirector.Plugin>();
for (int frame = 0; frame < 60; frame++) PlayerLoop.Frame();
UnityEngine.Object.Destroy(manager);
