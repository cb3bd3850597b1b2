/*
 * Adds a powered sailing mode to ships whose prefab has a positive reference speed, with forward
 * gears Fourth and Fifth and a Reverse gear. Engagement time, gear, phase time and initial speed
 * live on the ship's ZDO so every client sees them, while per-step physics bookkeeping lives in
 * fields. Throttle RPC prefixes shift gears, and the stop RPC disengages. Each CustomFixedUpdate
 * calls PrepareStep before the base step, CompleteStep after it and RestoreStep from a finalizer,
 * so steering and backward force edits last one step. The GetSailForce patch flags water contact
 * and drops wind force while driving.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace LanbeNor;

internal sealed class StormSailing : MonoBehaviour
{
  /// <summary>
  /// Stable hashes of fixed strings, so all clients address the same ZDO fields.
  /// </summary>
  private static readonly int StartedKey      =
    "evtetia.sysaro.tweaks.sailing-started".GetStableHashCode();

  private static readonly int InitialSpeedKey =
    "evtetia.sysaro.tweaks.sailing-initial-speed".GetStableHashCode();

  private static readonly int GearKey =
    "evtetia.sysaro.tweaks.sailing-gear".GetStableHashCode();

  private static readonly int PhaseKey =
    "evtetia.sysaro.tweaks.sailing-phase".GetStableHashCode();

  private Ship                 ship;
  private ZNetView             view;
  private Rigidbody            body;
  private float                referenceSpeed;
  private float                reverseReferenceSpeed;
  private bool                 longship;
  private float                waveHeight;
  private float                baseSteering;
  private float                baseBackwardForce;
  private float                beforeSpeed;
  private Vector3              direction;
  /// <summary>
  /// True while baseSteering and baseBackwardForce hold values that RestoreStep must write back to
  /// the ship.
  /// </summary>
  private bool                 prepared;
  /// <summary>
  /// driving and inWater are reset in each PrepareStep; inWater is then set by the GetSailForce
  /// patch during the base step.
  /// </summary>
  private bool                 driving;
  private bool                 inWater;
  private CollisionDetectionMode originalCollisionMode;
  /// <summary>
  /// Lets the original detection mode be saved once and restored once.
  /// </summary>
  private bool                 changedCollisionMode;
  private SailingStorm         storm;
  private SailingWave          wave;
  /// <summary>
  /// Set after a failed storm creation, so LateUpdate stops retrying.
  /// </summary>
  private bool                 visualFailed;

  /// <summary>
  /// Network time of the first engagement, stored as double bits; -1 when inactive or when the view
  /// is not valid.
  /// </summary>
  internal long Engagement =>
    view != null && view.IsValid()
      ? view.GetZDO().GetLong(StartedKey,
                              -1L)
      : -1L;

  internal bool Active => Engagement != -1L;

  /// <summary>
  /// Reads None when inactive, while LastGear keeps the stored gear and defaults to Fourth.
  /// </summary>
  internal SailingGear Gear => Active ? LastGear : SailingGear.None;

  private SailingGear LastGear =>
    view != null && view.IsValid()
      ? (SailingGear)view.GetZDO().GetInt(GearKey,
                                          (int)SailingGear.Fourth)
      : SailingGear.Fourth;

  internal SailingGearConfig Settings => Plugin.SailingConfig.For(LastGear);
  /// <summary>
  /// Falls back to the engagement time when no phase time has been stored.
  /// </summary>
  internal long              PhaseStarted =>
    view.GetZDO().GetLong(PhaseKey, Engagement);

  internal bool Reversing => LastGear == SailingGear.Reverse;

  private void Awake()
  {
    ship = GetComponent<Ship>();

    view = GetComponent<ZNetView>();

    body = GetComponent<Rigidbody>();

    var prefab = Utils.GetPrefabName(gameObject);

    referenceSpeed = SailingRules.ReferenceSpeed(prefab);
    reverseReferenceSpeed = SailingRules.ReverseReferenceSpeed(prefab);

    // Only this exact prefab name gets the stronger, out-of-water righting in CompleteStep.
    longship = prefab == "VikingShip";

    wave = SailingWave.Create(ship,
                              this);
  }

  internal void Enable(SailingGear gear = SailingGear.Fourth)
  {
    // Needs ownership, a real gear change, a speed setting matching the gear (Back for Reverse,
    // Full otherwise), a player aboard and CanSteer.
    if (!view.IsValid() || !view.IsOwner() ||
        Gear == gear ||
        ship.GetSpeedSetting() != (gear == SailingGear.Reverse
                                     ? Ship.Speed.Back
                                     : Ship.Speed.Full) ||
        !ship.HasPlayerOnboard() ||
        !SailingMead.CanSteer(ship))
      return;

    var zdo = view.GetZDO();

    wave.BeginRise(zdo,
                   gear);

    // Velocity along the flattened heading, negated in Reverse so motion in the gear's direction
    // is positive: 3 m/s backwards in Reverse stores 3.
    zdo.Set(InitialSpeedKey,
            Vector3.Dot(body.linearVelocity,
                        Vector3.ProjectOnPlane(transform.forward,
                                               Vector3.up).normalized) *
            (gear == SailingGear.Reverse
               ? -1f
               : 1f));

    // Times are stored as raw double bits; the -1L sentinel is a NaN bit pattern, so it cannot
    // equal a real time.
    var now = System.BitConverter.DoubleToInt64Bits(ZNet.instance.GetTimeSeconds());

    zdo.Set(GearKey,
            (int)gear);

    zdo.Set(PhaseKey,
            now);

    // Only the first engagement sets the start time, so shifting gears keeps it while the phase
    // time restarts.
    if (!Active)
      zdo.Set(StartedKey,
              now);
  }

  internal void Disable()
  {
    // The gear key is left in place, so Settings still reads the last gear while the wave fades.
    if (view.IsValid() && view.IsOwner() && Active)
    {
      wave.BeginFade(view.GetZDO());
      view.GetZDO().Set(StartedKey,
                        -1L);
    }
  }

  internal void PrepareStep(float dt,
                            ref float lastDepth)
  {
    driving = false;
    inWater = false;

    wave.Step();

    var position = ship.m_floatCollider.transform.position;
    var forward = ship.m_floatCollider.transform.forward * (ship.m_floatCollider.size.z / 2f);
    var right = ship.m_floatCollider.transform.right * (ship.m_floatCollider.size.x / 2f);

    // Averages the wave height at the centre of mass and at the four edge midpoints of the float
    // collider.
    var height = (wave.HeightAt(body.worldCenterOfMass) +
                  wave.HeightAt(position + forward) +
                  wave.HeightAt(position - forward) +
                  wave.HeightAt(position + right) +
                  wave.HeightAt(position - right)) / 5f;

    // Non-owners and kinematic bodies only track the wave height and undo any collision mode
    // change.
    if (!view.IsValid() || !view.IsOwner() || body.isKinematic)
    {
      waveHeight = height;
      RestoreCollisionMode();
      return;
    }

    if (Active)
    {
      // Leaves the mode when nobody is aboard, steering is not allowed, the speed setting no
      // longer matches the gear, or the ship is upside down.
      if (
        !ship.HasPlayerOnboard()                           ||
        !SailingMead.CanSteer(ship)                        ||
        ship.GetSpeedSetting() != (Reversing
                                     ? Ship.Speed.Back
                                     : Ship.Speed.Full) ||
        transform.up.y <= 0f)
        Disable();
    }

    driving = Active;
    // Subtracts any rise of the averaged wave since the last step from the base's last depth, and
    // ignores a fall: going from 1.0 to 1.2 lowers it by 0.2.
    lastDepth = lastDepth - Mathf.Max(0f, height - waveHeight);
    waveHeight = height;
    baseSteering = ship.m_stearVelForceFactor;
    baseBackwardForce = ship.m_backwardForce;
    prepared = true;

    if (!driving)
    {
      // Continuous detection stays on while the ship still coasts faster than the reference speed.
      if (Vector3.ProjectOnPlane(body.linearVelocity,
                                 Vector3.up).sqrMagnitude <=
          referenceSpeed * referenceSpeed)
        RestoreCollisionMode();

      return;
    }

    direction = Vector3.ProjectOnPlane(transform.forward,
                                       Vector3.up).normalized *
                (Reversing
                   ? -1f
                   : 1f);

    beforeSpeed = Vector3.Dot(body.linearVelocity,
                              direction);

    // Backward force is zeroed in Reverse, leaving the speed to CompleteStep.
    if (Reversing)
      ship.m_backwardForce = 0f;

    // Steering is scaled by reference speed over current speed once the ship is faster than the
    // reference. With reference 10, a speed of 20 halves it; at or below 10 it is unchanged.
    ship.m_stearVelForceFactor *=
      referenceSpeed / Mathf.Max(referenceSpeed,
                                 Mathf.Abs(beforeSpeed));

    if (!changedCollisionMode)
    {
      originalCollisionMode = body.collisionDetectionMode;
      body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
      changedCollisionMode = true;
    }
  }

  internal void CompleteStep(float dt)
  {
    if (!view.IsValid() || !view.IsOwner() || body.isKinematic)
      return;

    if (driving && inWater)
    {
      // The target is the gear's reference speed times its configured speed multiplier.
      var targetSpeed = (Reversing
                           ? reverseReferenceSpeed
                           : referenceSpeed) * Settings.SpeedMultiplier.Value;

      var nextSpeed = SailingRules.NextSpeed(beforeSpeed,
                                             view.GetZDO().GetFloat(InitialSpeedKey,
                                                                    0f),
                                             targetSpeed,
                                             Settings.AccelerationSeconds.Value,
                                             dt);

      // A velocity change equal to the gap between nextSpeed and the post-step speed along
      // direction leaves that component at exactly nextSpeed.
      body.AddForce(direction *
                    (nextSpeed - Vector3.Dot(body.linearVelocity,
                                             direction)),
                    ForceMode.VelocityChange);
    }

    var moving = Vector3.ProjectOnPlane(body.linearVelocity,
                                        Vector3.up).sqrMagnitude >
                 referenceSpeed * referenceSpeed;

    // The longship gets this righting even out of water, and at twice the strength.
    if (inWater || longship)
    {
      if ((driving || moving) && transform.up.y > 0f)
      {
        // The cross of the ship's up with world up turns it back upright, and horizontal angular
        // velocity is damped, leaving yaw untouched.
        var uprightTorque = Vector3.Cross(transform.up,
                                          Vector3.up);

        var dampingTorque = Vector3.ProjectOnPlane(body.angularVelocity,
                                                   Vector3.up);

        var stability = longship
                          ? 2f
                          : 1f;

        body.AddTorque((uprightTorque * 2f - dampingTorque * 5f) * stability,
                       ForceMode.Acceleration);
      }
    }
  }

  internal void RestoreStep()
  {
    if (prepared)
    {
      ship.m_stearVelForceFactor = baseSteering;
      ship.m_backwardForce = baseBackwardForce;
      prepared = false;
    }
  }

  private void RestoreCollisionMode()
  {
    if (changedCollisionMode)
    {
      body.collisionDetectionMode = originalCollisionMode;
      changedCollisionMode = false;
    }
  }

  /// <summary>
  /// Music ticks every frame. The storm visual is created on the first active frame when a graphics
  /// device exists, and is then toggled with the active state.
  /// </summary>
  private void LateUpdate()
  {
    var active = Active;
    Plugin.SailingMusic.Tick(ship,
                             active,
                             Time.deltaTime);

    if (active && storm == null && !visualFailed &&
        SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null)
      try
      {
        storm = SailingStorm.Create(ship);
      }
      catch (System.Exception exception)
      {
        visualFailed = true;
        Plugin.Log.LogError("Could not create sailing storm: " + exception);
      }

    if (storm == null)
      return;

    storm.gameObject.SetActive(active);
  }

  /// <summary>
  /// Restores the ship fields and collision mode, and destroys the storm and wave objects created
  /// for this ship.
  /// </summary>
  private void OnDestroy()
  {
    Plugin.SailingMusic?.Remove(ship);
    RestoreStep();

    if (body != null)
      RestoreCollisionMode();

    if (storm != null)
      Destroy(storm.gameObject);

    if (wave != null)
      Destroy(wave.gameObject);
  }

  [HarmonyPatch(typeof(Ship), nameof(Ship.Awake))]
  private static class Attach
  {
    /// <summary>
    /// Attaches only to ships with a valid network view and a positive reference speed.
    /// </summary>
    private static void Postfix(Ship __instance, ZNetView ___m_nview)
    {
      if (___m_nview != null && ___m_nview.IsValid() &&
          SailingRules.ReferenceSpeed(Utils.GetPrefabName(__instance.gameObject)) > 0f)
        __instance.gameObject.AddComponent<StormSailing>();
    }
  }

  [HarmonyPatch(typeof(Ship), nameof(Ship.RPC_Forward))]
  private static class ForwardThrottle
  {
    /// <summary>
    /// Returning false skips the base RPC. Forward from Reverse disengages. At Full speed it
    /// engages Fourth from None and Fifth otherwise, so a ship already in Fifth just has the press
    /// swallowed.
    /// </summary>
    private static bool Prefix(Ship __instance)
    {
      var sailing = __instance.GetComponent<StormSailing>();

      if (sailing == null || !__instance.IsOwner())
        return true;

      if (sailing.Gear == SailingGear.Reverse)
      {
        sailing.Disable();

        return false;
      }

      if (__instance.GetSpeedSetting() == Ship.Speed.Full)
      {
        sailing.Enable(sailing.Gear == SailingGear.None
                         ? SailingGear.Fourth
                         : SailingGear.Fifth);

        return false;
      }

      return true;
    }
  }

  [HarmonyPatch(typeof(Ship), nameof(Ship.RPC_Backward))]
  private static class BackwardThrottle
  {
    /// <summary>
    /// Backward steps Fifth to Fourth and Fourth to off, and from None at Back speed engages
    /// Reverse; a press while already in Reverse is swallowed.
    /// </summary>
    private static bool Prefix(Ship __instance)
    {
      var sailing = __instance.GetComponent<StormSailing>();

      if (sailing == null || !__instance.IsOwner())
        return true;

      if (sailing.Gear == SailingGear.Fifth)
      {
        sailing.Enable(SailingGear.Fourth);

        return false;
      }

      if (sailing.Gear == SailingGear.Fourth)
      {
        sailing.Disable();

        return false;
      }

      if (__instance.GetSpeedSetting() == Ship.Speed.Back)
      {
        sailing.Enable(SailingGear.Reverse);

        return false;
      }

      return true;
    }
  }

  [HarmonyPatch(typeof(Ship), nameof(Ship.RPC_Stop))]
  private static class Stop
  {
    private static void Prefix(Ship __instance)
    {
      __instance.GetComponent<StormSailing>()
                ?.Disable();
    }
  }

  [HarmonyPatch(typeof(Ship), nameof(Ship.CustomFixedUpdate))]
  private static class PhysicsStep
  {
    private static void Prefix(Ship   __instance,
                               float  fixedDeltaTime,
                               ref float     ___m_lastDepth,
                               out StormSailing __state)
    {
      __state = __instance.GetComponent<StormSailing>();
      __state?.PrepareStep(fixedDeltaTime,
                           ref ___m_lastDepth);
    }

    private static void Postfix(float        fixedDeltaTime,
                                StormSailing __state)
    {
      __state?.CompleteStep(fixedDeltaTime);
    }

    /// <summary>
    /// Runs even when the base step throws, restoring the ship fields, and passes the exception on
    /// unchanged.
    /// </summary>
    private static Exception Finalizer(Exception    __exception,
                                       StormSailing __state)
    {
      __state?.RestoreStep();

      return __exception;
    }
  }

  [HarmonyPatch(typeof(Ship), "UpdateWaterForce")]
  private static class WaveImpactDamage
  {
    /// <summary>
    /// Impact damage is scaled by the gear's multiplier only while the mode is active and owned;
    /// the finalizer restores the saved value even after an exception.
    /// </summary>
    private static void Prefix(Ship  __instance,
                               ref float ___m_waterImpactDamage,
                               out float? __state)
    {
      __state = null;
      var sailing = __instance.GetComponent<StormSailing>();

      if (sailing != null && sailing.Active && __instance.IsOwner())
      {
        __state = ___m_waterImpactDamage;

        ___m_waterImpactDamage *=
          __instance.GetComponent<StormSailing>().Settings.WaveDamageMultiplier.Value;
      }
    }

    private static Exception Finalizer(Exception __exception,
                                       ref float     ___m_waterImpactDamage,
                                       float?  __state)
    {
      if (__state.HasValue)
        ___m_waterImpactDamage = __state.Value;

      return __exception;
    }
  }

  [HarmonyPatch(typeof(Ship), nameof(Ship.GetSailForce))]
  private static class IgnoreWind
  {
    /// <summary>
    /// Any GetSailForce call marks the ship as in water for this step. While driving, the sail
    /// force, stored sail force and wind change velocity are zeroed and the base is skipped.
    /// </summary>
    private static bool Prefix(Ship    __instance,
                               ref Vector3 __result,
                               ref Vector3 ___m_sailForce,
                               ref Vector3 ___m_windChangeVelocity)
    {
      var sailing = __instance.GetComponent<StormSailing>();

      if (sailing == null)
        return true;

      sailing.inWater = true;

      if (!sailing.driving)
        return true;

      ___m_sailForce = ___m_windChangeVelocity = __result = Vector3.zero;

      return false;
    }
  }
}
