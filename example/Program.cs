// The start: plays the host's part and no more. The BepInEx stand-in loads Jotunn, ZenMap and LanbeNor from this
// folder, the game stand-in boots, a few frames run, then the game quits and the plugins are destroyed.
using System;
using System.IO;
using BepInEx.Bootstrap;
using UnityEngine;

Chainloader.Start(AppContext.BaseDirectory);
HostBoot.Start(Path.Combine(Path.GetTempPath(), "LanbeNor-example"));
EngineLoop.Frames(10, 0.02f);
Application.Quit();
