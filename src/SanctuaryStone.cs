/*
 * MonoBehaviour on each placed stone that maintains an EffectArea typed PlayerBase and NoMonsters,
 * plus a bubble sized to it. The growth state lives in the network object's ZDO as start radius,
 * target radius and start time, and only the owner writes it. Each loaded instance recomputes the
 * radius from that state every half second and resizes a trigger sphere and the bubble. Players
 * set a new target through a text prompt; it is sent as an RPC that the owner accepts only from
 * someone within 10 m.
 */
using HarmonyLib;
using System;
using System.Globalization;
using UnityEngine;

namespace LanbeNor;

internal sealed class SanctuaryStone : MonoBehaviour, Hoverable, Interactable, TextReceiver {
  private const string RadiusRpc = "evtetia.sysaro.tweaks.sanctuary-radius";
  private static readonly int StartKey = "evtetia.sysaro.tweaks.sanctuary-start".GetStableHashCode();
  private static readonly int TargetKey = "evtetia.sysaro.tweaks.sanctuary-target".GetStableHashCode();
  /// <summary>
  /// The start time is stored as the raw bits of a double in a long. -1 marks the value as unset,
  /// and as a bit pattern -1 is a NaN, so no real time can collide with it.
  /// </summary>
  private static readonly int EpochKey = "evtetia.sysaro.tweaks.sanctuary-epoch".GetStableHashCode();
  /// <summary>
  /// Delegates that call EffectArea's non-public OnDestroy and Awake on a given instance. They
  /// serve as the unregister and register halves of the pair tracked by registered.
  /// </summary>
  private static readonly Action<EffectArea> RemoveArea = AccessTools.MethodDelegate<Action<EffectArea>>(
    AccessTools.DeclaredMethod(typeof(EffectArea), "OnDestroy"), null, true);
  private static readonly Action<EffectArea> RegisterArea = AccessTools.MethodDelegate<Action<EffectArea>>(
    AccessTools.DeclaredMethod(typeof(EffectArea), "Awake"), null, true);

  private ZNetView view;
  private EffectArea area;
  private SphereCollider sphere;
  private GameObject bubble;
  /// <summary>
  /// -1 never equals a valid radius, so the first ApplyRadius always applies the size.
  /// </summary>
  private float appliedRadius = -1;
  private bool registered;
  private bool initialized;
  private float nextUpdate;

  private void Awake() {
    view = GetComponent<ZNetView>();
    // The view can be invalid at this point, so Update and each entry point retry Initialize.
    Initialize();
  }

  /// <summary>
  /// Returns false until the view is valid and registers the RPC handler once. The owner seeds a
  /// stone that has no growth record with start 0, target min(InitialRadius, MaximumRadius) and the
  /// current time; for example, settings of 50 and 200 give a target of 50.
  /// </summary>
  private bool Initialize() {
    if (view == null || !view.IsValid()) return false;
    if (!initialized) {
      view.Register<float>(RadiusRpc, SetRadius);
      initialized = true;
    }
    var zdo = view.GetZDO();
    if (view.IsOwner() && zdo.GetLong(EpochKey, -1) == -1) Write(new(
      0, Mathf.Min(Plugin.SanctuaryConfig.InitialRadius.Value, Plugin.SanctuaryConfig.MaximumRadius.Value), ZNet.instance.GetTimeSeconds()));
    return true;
  }

  private SanctuaryGrowth Growth() {
    var zdo = view.GetZDO();
    var epoch = zdo.GetLong(EpochKey, -1);
    // An unset record yields (0, 0, 0), whose radius is 0.
    return epoch == -1 ? new SanctuaryGrowth(0, 0, 0) : new(zdo.GetFloat(StartKey), zdo.GetFloat(TargetKey), BitConverter.Int64BitsToDouble(epoch));
  }

  private void Write(SanctuaryGrowth growth) {
    var zdo = view.GetZDO();
    zdo.Set(StartKey, growth.StartRadius);
    zdo.Set(TargetKey, growth.TargetRadius);
    zdo.Set(EpochKey, BitConverter.DoubleToInt64Bits(growth.StartedAt));
  }

  /// <summary>
  /// Falls back to 1800 s when the environment manager is absent.
  /// </summary>
  private static float DayLength => EnvMan.instance == null ? 1800 : EnvMan.instance.m_dayLengthSec;

  private void Update() {
    // Limits the work to once per half second of real time; SetRadius resets nextUpdate so that a
    // change is applied on the next frame.
    if (Time.realtimeSinceStartup < nextUpdate) return;
    nextUpdate = Time.realtimeSinceStartup + .5f;
    // Any failure removes the area and hides the bubble, and the throttle delays the next attempt
    // by half a second.
    try {
      if (Initialize()) ApplyRadius(Growth().Radius(ZNet.instance.GetTimeSeconds(), DayLength, Plugin.SanctuaryConfig.MaximumRadius.Value));
    } catch (Exception exception) { ClearArea(); Plugin.Log.LogWarning("Could not update Sanctuary Stone: " + exception.Message); }
  }

  private void ApplyRadius(float radius) {
    // The object is built inactive so that EffectArea's Awake runs only on activation, after the
    // collider and type are set. It is then undone at once, so the area starts unregistered with
    // registered false.
    if (area == null) {
      var gameObject = new GameObject("Sanctuary avoidance");
      gameObject.SetActive(false);
      gameObject.layer = LayerMask.NameToLayer("character_trigger");
      gameObject.transform.SetParent(transform, false);
      sphere = gameObject.AddComponent<SphereCollider>();
      sphere.radius = 0;
      sphere.enabled = false;
      area = gameObject.AddComponent<EffectArea>();
      area.m_type = EffectArea.Type.PlayerBase | EffectArea.Type.NoMonsters;
      gameObject.SetActive(true);
      RemoveArea(area);
    }
    // The resize happens while the area is unregistered. It is registered again only when the
    // radius is positive and this component is active and enabled.
    if (radius != appliedRadius) {
      if (registered) { RemoveArea(area); registered = false; }
      sphere.radius = radius;
      sphere.enabled = radius > 0 && isActiveAndEnabled;
      if (sphere.enabled) { RegisterArea(area); registered = true; }
      appliedRadius = radius;
    }
    // The bubble is created on demand once LoadBubble has succeeded, and is skipped on a null
    // graphics device, where nothing is rendered.
    if (bubble == null && Plugin.Sanctuary.BubbleMesh != null && SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null) {
      bubble = new GameObject("Sanctuary bubble");
      bubble.transform.SetParent(transform, false);
      bubble.AddComponent<MeshFilter>().sharedMesh = Plugin.Sanctuary.BubbleMesh;
      bubble.AddComponent<MeshRenderer>().sharedMaterial = Plugin.Sanctuary.BubbleMaterial;
    }
    if (bubble != null) {
      // The scale is twice the radius, so a 25 m radius gives a scale of 50 on each axis.
      bubble.transform.localScale = Vector3.one * (2 * radius);
      bubble.SetActive(radius > 0 && isActiveAndEnabled);
    }
  }

  /// <summary>
  /// Resetting appliedRadius to -1 forces the next ApplyRadius to resize and re-register the area.
  /// </summary>
  private void ClearArea() {
    if (registered && area != null) { RemoveArea(area); registered = false; }
    if (sphere != null) sphere.enabled = false;
    appliedRadius = -1;
    if (bubble != null) bubble.SetActive(false);
  }

  private void OnDisable() => ClearArea();
  private void OnDestroy() => ClearArea();

  public string GetHoverName() => "Sanctuary Stone";
  public float GetHoverOffset() => 1;
  /// <summary>
  /// Shows the current radius over the effective target, for example "Radius: 25.0 / 50.0 m", with
  /// the target capped by the current maximum.
  /// </summary>
  public string GetHoverText() {
    if (!Initialize()) return GetHoverName();
    var growth = Growth();
    var maximum = Plugin.SanctuaryConfig.MaximumRadius.Value;
    var now = ZNet.instance.GetTimeSeconds();
    return Localization.instance.Localize(GetHoverName() + "\nRadius: " + growth.Radius(now, DayLength, maximum).ToString("0.0", CultureInfo.CurrentCulture) + " / "
      + Mathf.Min(growth.TargetRadius, maximum).ToString("0.0", CultureInfo.CurrentCulture) + " m\n[<color=yellow><b>$KEY_Use</b></color>] Set radius");
  }

  public bool Interact(Humanoid user, bool hold, bool alt) {
    // Hold presses are ignored, so the prompt opens once per press.
    if (hold || !Initialize() || TextInput.instance == null) return false;
    TextInput.instance.RequestText(this, "Sanctuary radius (m, max " + Plugin.SanctuaryConfig.MaximumRadius.Value.ToString("0.#", CultureInfo.CurrentCulture) + ")", 12);
    return true;
  }

  public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
  /// <summary>
  /// Prefills the prompt with the effective target.
  /// </summary>
  public string GetText() => Initialize() ? Mathf.Min(Growth().TargetRadius, Plugin.SanctuaryConfig.MaximumRadius.Value).ToString("0.##", CultureInfo.CurrentCulture) : string.Empty;
  /// <summary>
  /// The parsed value is sent as an RPC, and SetRadius discards it on any peer that is not the
  /// owner.
  /// </summary>
  public void SetText(string text) { if (Initialize() && TryRadius(text, out var radius)) view.InvokeRPC(RadiusRpc, radius); }

  /// <summary>
  /// Tries the current culture first, then the invariant culture: under a comma-decimal culture,
  /// "12.5" fails the first parse and succeeds on the second. Non-finite and negative results are
  /// rejected.
  /// </summary>
  internal static bool TryRadius(string text, out float radius) =>
    (float.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out radius) || float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out radius))
      && !float.IsNaN(radius) && !float.IsInfinity(radius) && radius >= 0;

  private void SetRadius(long sender, float radius) {
    if (!view.IsOwner() || float.IsNaN(radius) || float.IsInfinity(radius) || radius < 0) return;
    // Accepts the request only when the sender owns a player object within 10 m, since the squared
    // distance is compared with 100.
    var nearby = Player.GetAllPlayers().Exists(player => {
      var playerView = player.GetComponent<ZNetView>();
      return playerView != null && playerView.IsValid() && playerView.GetZDO().GetOwner() == sender
        && (player.transform.position - transform.position).sqrMagnitude <= 100;
    });
    if (!nearby || !Initialize()) return;
    // Retarget keeps the record unchanged for the same effective target, so rewriting it preserves
    // progress.
    Write(Growth().Retarget(radius, ZNet.instance.GetTimeSeconds(), DayLength, Plugin.SanctuaryConfig.MaximumRadius.Value));
    nextUpdate = 0;
  }
}
