/*
 * Places a water volume near one ship and raises the game's water surface around it while the
 * ship's StormSailing component is active, then fades it out. Height, heading angle and
 * shallow-water fade are snapshotted into the ship's ZDO by BeginRise and BeginFade, and the
 * Current properties ease from those snapshots by elapsed network time. Step runs each frame: it
 * recentres the wave on nearby game water found by RefreshWater and adds or removes the
 * WaterVolume and its trigger. Harmony patches add the largest offset among all live waves to
 * every water-surface query, and keep the wave's own volume out of native surface and material
 * setup.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace LanbeNor;

/// <summary>
/// A transient water volume beneath one sailing ship, rising and fading with its sailing state.
/// </summary>
[HarmonyPatch]
internal sealed class SailingWave : MonoBehaviour
{
    /// <summary>
    /// ZDO keys for the snapshot taken by BeginRise; while sailing, the Current properties ease
    /// from these values toward the configured targets.
    /// </summary>
    private static readonly int RiseHeightKey =
        "evtetia.sysaro.tweaks.wave-rise-height".GetStableHashCode();
    private static readonly int RiseAngleKey =
        "evtetia.sysaro.tweaks.wave-rise-angle".GetStableHashCode();
    private static readonly int RiseShoreFadeKey =
        "evtetia.sysaro.tweaks.wave-rise-shore-fade".GetStableHashCode();
    /// <summary>
    /// ZDO keys for BeginFade's snapshot; the start time is stored as the raw bits of a double in a
    /// long, and -1 means no fade was recorded.
    /// </summary>
    private static readonly int FadeStartedKey =
        "evtetia.sysaro.tweaks.wave-fade-started".GetStableHashCode();
    private static readonly int FadeHeightKey =
        "evtetia.sysaro.tweaks.wave-fade-height".GetStableHashCode();
    private static readonly int FadeAngleKey =
        "evtetia.sysaro.tweaks.wave-fade-angle".GetStableHashCode();
    private static readonly int FadeShoreFadeKey =
        "evtetia.sysaro.tweaks.wave-fade-shore-fade".GetStableHashCode();
    /// <summary>
    /// Half the diagonal of the wave footprint plus a margin, so game water overlapping the rotated
    /// footprint is found: sqrt(90² + 150²) / 2 + 16 = 87.46 + 16, about 103.5.
    /// </summary>
    private static readonly float WaterRadius = (float)Math.Sqrt(
        SailingWaveRules.Width * SailingWaveRules.Width +
        SailingWaveRules.Length * SailingWaveRules.Length) / 2 + 16;
    /// <summary>
    /// Every live wave, added in Awake and removed in OnDestroy; OffsetAt takes the maximum over
    /// this list, so overlapping waves do not add up.
    /// </summary>
    private static readonly List<SailingWave> waves = new();

    /// <summary>
    /// Game volumes whose collider bounds overlapped the search square at the last refresh, paired
    /// with the bounds captured then.
    /// </summary>
    private readonly List<KeyValuePair<WaterVolume, Bounds>> nativeWater = new();

    private Ship ship;
    private StormSailing sailing;
    private ZNetView view;
    private WaterVolume volume;
    private BoxCollider trigger;
    private SailingWaveVisual visual;
    private Vector3 cachedCenter;
    /// <summary>
    /// Unscaled time after which RefreshWater rescans even if the centre has barely moved.
    /// </summary>
    private float refreshAt;
    /// <summary>
    /// Height from the last Step; LocalHeightAt reads this cached value rather than recomputing it
    /// from the ZDO.
    /// </summary>
    private float amplitude;
    private float shoreFade;

    internal Vector3 Center { get; private set; }
    internal Vector3 Forward { get; private set; } = Vector3.forward;
    internal bool Visible => amplitude > 0;

    /// <summary>
    /// While sailing, eases from the BeginRise height to the configured WaveHeight over
    /// AccelerationSeconds since the phase start; otherwise eases from the BeginFade height to zero
    /// over FadeSeconds. Returns zero when the ship is gone or inactive, when the network view is
    /// invalid, or when no fade time was stored.
    /// </summary>
    private float CurrentHeight
    {
        get
        {
            if (ship == null || !ship.gameObject.activeInHierarchy || view == null ||
                !view.IsValid() || ZNet.instance == null) return 0f;
            ZDO data = view.GetZDO();
            double now = ZNet.instance.GetTimeSeconds();
            if (sailing.Active)
                return SailingWaveRules.Transition(
                    data.GetFloat(RiseHeightKey), sailing.Settings.WaveHeight.Value,
                    now - BitConverter.Int64BitsToDouble(sailing.PhaseStarted),
                    sailing.Settings.AccelerationSeconds.Value);

            long stopped = data.GetLong(FadeStartedKey, -1);
            return stopped == -1 ? 0f : SailingWaveRules.Fade(
                data.GetFloat(FadeHeightKey),
                now - BitConverter.Int64BitsToDouble(stopped));
        }
    }

    /// <summary>
    /// Degrees the wave is turned from the ship's horizontal heading: it eases toward 180 when
    /// reversing and toward 0 otherwise, and holds the BeginFade angle while not sailing.
    /// </summary>
    private float CurrentAngle
    {
        get
        {
            if (view == null || !view.IsValid() || ZNet.instance == null) return 0f;
            ZDO data = view.GetZDO();
            if (!sailing.Active) return data.GetFloat(FadeAngleKey);
            return SailingWaveRules.Transition(
                data.GetFloat(RiseAngleKey), sailing.Reversing ? 180f : 0f,
                ZNet.instance.GetTimeSeconds() - BitConverter.Int64BitsToDouble(sailing.PhaseStarted),
                sailing.Settings.AccelerationSeconds.Value);
        }
    }

    /// <summary>
    /// Weight of the shallow-water reduction: 1 when the gear's ShallowWaterFade setting is on and
    /// 0 when off. Missing ZDO values default to that setting.
    /// </summary>
    private float CurrentShoreFade
    {
        get
        {
            if (view == null || !view.IsValid() || ZNet.instance == null) return 0f;
            ZDO data = view.GetZDO();
            float initial = sailing.Settings.ShallowWaterFade.Value ? 1f : 0f;
            if (!sailing.Active) return data.GetFloat(FadeShoreFadeKey, initial);
            return SailingWaveRules.Transition(
                data.GetFloat(RiseShoreFadeKey, initial), initial,
                ZNet.instance.GetTimeSeconds() - BitConverter.Int64BitsToDouble(sailing.PhaseStarted),
                sailing.Settings.AccelerationSeconds.Value);
        }
    }

    /// <summary>
    /// The wave gets its own GameObject, not parented to the ship, and one Step runs at once so its
    /// position and volume are set before the first Update.
    /// </summary>
    internal static SailingWave Create(Ship ship, StormSailing sailing)
    {
        SailingWave wave = new GameObject("Sysaro carrying wave").AddComponent<SailingWave>();
        wave.ship = ship;
        wave.sailing = sailing;
        wave.view = ship.GetComponent<ZNetView>();
        wave.Step();
        return wave;
    }

    private void Awake() => waves.Add(this);

    /// <summary>
    /// Stores the present values as the start of a rise, so a rise that begins mid-fade continues
    /// from the current height. When the wave is flat, the angle and shore fade start at the new
    /// gear's targets instead of stale values.
    /// </summary>
    internal void BeginRise(ZDO data, SailingGear gear)
    {
        float height = CurrentHeight;
        float angle = CurrentAngle;
        float shore = CurrentShoreFade;
        data.Set(RiseHeightKey, height);
        data.Set(RiseAngleKey, height > 0
            ? angle : (gear == SailingGear.Reverse ? 180f : 0f));
        data.Set(RiseShoreFadeKey, height > 0
            ? shore : (Plugin.SailingConfig.For(gear).ShallowWaterFade.Value ? 1f : 0f));
    }

    /// <summary>
    /// Freezes height, angle and shore fade together with the current network time, so the fade
    /// starts exactly where the wave stood.
    /// </summary>
    internal void BeginFade(ZDO data)
    {
        data.Set(FadeHeightKey, CurrentHeight);
        data.Set(FadeAngleKey, CurrentAngle);
        data.Set(FadeShoreFadeKey, CurrentShoreFade);
        data.Set(FadeStartedKey, BitConverter.DoubleToInt64Bits(ZNet.instance.GetTimeSeconds()));
    }

    private void Update() => Step();

    internal void Step()
    {
        if (ship == null) return;
        amplitude = CurrentHeight;
        shoreFade = CurrentShoreFade;
        // Flattened ship heading; if its squared length is 0.01 or less, the previous Forward is
        // kept rather than normalizing a near-zero vector.
        Vector3 horizontal = Vector3.ProjectOnPlane(ship.transform.forward, Vector3.up);
        if (horizontal.sqrMagnitude > .01f)
            Forward = Quaternion.AngleAxis(CurrentAngle, Vector3.up) * horizontal.normalized;
        // The centre sits 18.75 units back along Forward; at angle 180 Forward points astern, so
        // the centre lands ahead of the bow.
        Center = ship.transform.position - (Forward * 18.75f);
        // Must run before the lookup below, because NativeVolumeAt searches only the cached list.
        RefreshWater();
        WaterVolume ocean = NativeVolumeAt(Center);
        // Height follows the surface level of the game water under the centre, or a fixed 30 when
        // none is found.
        Center = new Vector3(Center.x,
            ocean != null ? ocean.transform.position.y + ocean.m_surfaceOffset : 30f,
            Center.z);
        transform.SetPositionAndRotation(Center, Quaternion.LookRotation(Forward, Vector3.up));

        // The volume exists only while the wave has height and lies over game water; otherwise its
        // components are destroyed and the object stops acting as water.
        if (amplitude > 0 && ocean != null)
        {
            // Created on first need on the wave's own object, which is how the patches recognise
            // it through GetComponent<SailingWave>.
            if (volume == null)
            {
                gameObject.layer = LayerMask.NameToLayer("WaterVolume");
                trigger = gameObject.AddComponent<BoxCollider>();
                trigger.isTrigger = true;
                volume = gameObject.AddComponent<WaterVolume>();
                volume.m_forceDepth = 1f;
                volume.m_useGlobalWind = false;
            }
            // The trigger stays tall enough for the full configured wave height.
            float visualHeight = Mathf.Max(amplitude, sailing.Settings.WaveHeight.Value);
            // Resized only when the height changes. With WaveHeight 6 the box is 90 by 46 by 150
            // and centred 7 up, so it spans from 16 below to 30 above the surface.
            if (trigger.size.y != visualHeight + 40)
            {
                trigger.center = new Vector3(0f, visualHeight / 2f + 4f, 0f);
                trigger.size = new Vector3(90f, visualHeight + 40f, 150f);
            }
            // No visual is built on the Null graphics device used when running without graphics.
            if (visual == null && SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
                visual = SailingWaveVisual.Create(this);
        }
        else if (volume != null)
        {
            Destroy(volume);
            Destroy(trigger);
            volume = null;
            trigger = null;
        }
    }

    /// <summary>
    /// Rescans WaterVolume.Instances at most every 0.25 s, unless the centre moved 16 units or more
    /// or the list is empty. It keeps game volumes whose collider bounds overlap a square of side 2
    /// × WaterRadius around the centre.
    /// </summary>
    private void RefreshWater()
    {
        if (Time.unscaledTime < refreshAt && (Center - cachedCenter).sqrMagnitude < 16f * 16f
            && nativeWater.Count > 0) return;
        refreshAt = Time.unscaledTime + .25f;
        cachedCenter = Center;
        nativeWater.Clear();
        foreach (WaterVolume native in WaterVolume.Instances)
        {
            // Wave volumes are skipped so a wave never takes another wave's volume as its base
            // water.
            if (native == null || native.GetComponent<SailingWave>() != null) continue;
            Collider c = native.GetComponent<Collider>();
            if (c == null) continue;
            Bounds b = c.bounds;
            if (b.min.x < Center.x + WaterRadius && b.max.x > Center.x - WaterRadius &&
                b.min.z < Center.z + WaterRadius && b.max.z > Center.z - WaterRadius)
                nativeWater.Add(new KeyValuePair<WaterVolume, Bounds>(native, b));
        }
    }

    /// <summary>
    /// Returns the first cached volume whose bounds contain the point in x and z, ignoring height;
    /// destroyed entries are skipped, and null means none.
    /// </summary>
    internal WaterVolume NativeVolumeAt(Vector3 point)
    {
        foreach (KeyValuePair<WaterVolume, Bounds> entry in nativeWater)
        {
            Bounds bounds = entry.Value;
            if (entry.Key != null && point.x >= bounds.min.x && point.x <= bounds.max.x &&
                point.z >= bounds.min.z && point.z <= bounds.max.z) return entry.Key;
        }
        return null;
    }

    /// <summary>
    /// Reads the game surface through the unpatched GetWaterSurface with wave factor 1, or returns
    /// -10000 for no water, which the Surface postfix leaves without an offset.
    /// </summary>
    internal float BaseWaterAt(Vector3 point)
    {
        WaterVolume nativeWater = NativeVolumeAt(point);
        return nativeWater == null ? -10000f : OriginalSurface(nativeWater, point, 1f);
    }

    /// <summary>
    /// Projects the point onto the across axis (Forward turned 90° about up) and the along axis,
    /// then applies the footprint shape. A point with no game water under it gets zero; with shore
    /// fade 1 and ShallowFactor 0.5, the height is halved.
    /// </summary>
    private float LocalHeightAt(Vector3 point)
    {
        if (amplitude <= 0 || ship == null || !ship.gameObject.activeInHierarchy) return 0f;
        Vector3 local = point - Center;
        float across = Vector3.Dot(local, new Vector3(Forward.z, 0, -Forward.x));
        float along = Vector3.Dot(local, Forward);
        float height = SailingWaveRules.Height(across, along, amplitude);
        if (height <= 0) return 0;
        WaterVolume nativeWater = NativeVolumeAt(point);
        return nativeWater == null ? 0 : (shoreFade <= 0 ? height : height *
            Mathf.Lerp(1f, SailingWaveRules.ShallowFactor(nativeWater.Depth(point)), shoreFade));
    }

    internal float HeightAt(Vector3 point) => OffsetAt(point);

    /// <summary>
    /// Maximum over all live waves and never below zero, so waves do not stack.
    /// </summary>
    private static float OffsetAt(Vector3 point)
    {
        float height = 0;
        foreach (SailingWave wave in waves)
            if (wave != null) height = Mathf.Max(height, wave.LocalHeightAt(point));
        return height;
    }

    private void OnDestroy()
    {
        waves.Remove(this);
        if (visual != null) Destroy(visual.gameObject);
    }

    [HarmonyPatch(typeof(WaterVolume), nameof(WaterVolume.GetWaterSurface))]
    private static class Surface
    {
        /// <summary>
        /// For the wave's own volume the result is replaced by the game water beneath it. Any
        /// result above -10000 then gets the wave offset, so game water near a wave rises too.
        /// </summary>
        private static void Postfix(WaterVolume __instance, Vector3 point, ref float __result)
        {
            SailingWave wave = __instance.GetComponent<SailingWave>();
            if (wave != null) __result = wave.BaseWaterAt(point);
            if (__result > -10000f) __result += OffsetAt(point);
        }
    }

    [HarmonyPatch(typeof(WaterVolume), "Start")]
    private static class NativeSurfaceSetup
    {
        // The wave's own volume skips native surface setup; SailingWaveVisual follows the
        // native source instead.
        private static bool Prefix(WaterVolume __instance)
            => __instance.GetComponent<SailingWave>() == null;
    }

    [HarmonyPatch(typeof(WaterVolume), "UpdateMaterials")]
    private static class NativeMaterialUpdate
    {
        /// <summary>
        /// Returning false skips the game's material update for the wave's own volume; game volumes
        /// run it as usual.
        /// </summary>
        private static bool Prefix(WaterVolume __instance)
            => __instance.GetComponent<SailingWave>() == null;
    }

    /// <summary>
    /// Harmony replaces this body with a copy of the unpatched GetWaterSurface, so BaseWaterAt
    /// reads the game surface without the postfix adding offsets; NoInlining keeps calls going to
    /// the rewritten method.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    [HarmonyReversePatch]
    [HarmonyPatch(typeof(WaterVolume), nameof(WaterVolume.GetWaterSurface))]
    private static float OriginalSurface(WaterVolume instance, Vector3 point, float waveFactor)
    {
        throw new NotSupportedException("Harmony reverse patch not installed.");
    }
}
