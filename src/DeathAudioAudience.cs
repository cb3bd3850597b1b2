/*
 * Names two audiences for death audio: the dying player alone, or nearby players.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;

namespace LanbeNor;

internal enum DeathAudioAudience
{
  DyingPlayerOnly,
  NearbyPlayers
}
