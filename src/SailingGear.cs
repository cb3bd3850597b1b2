/*
 * Storm sailing gears: None is zero, Fourth and Fifth drive forward, and Reverse is negative.
 */
using System;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace LanbeNor;

internal enum SailingGear
{
  None    = 0,
  Fourth  = 4,
  Fifth   = 5,
  Reverse = -2
}
