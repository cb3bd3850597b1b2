/*
 * Renders the wave as a grid mesh on a child of the wave object, rebuilt every LateUpdate. Create
 * keeps the object inactive until Initialize succeeds and destroys it on failure. Each frame it
 * recopies the material of the game water under the wave centre when that material changes, and
 * samples the patched height at every grid point in world space. The mesh is shown only where some
 * point rises noticeably, and the component destroys itself once the wave is gone or flat.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace LanbeNor;

/// <summary>
/// Optional renderer for the carrying-wave volume.
///
/// The generated mesh copies the level and material of whatever game water is beneath the
/// carrying volume, while the copied water material instance follows the independently moving
/// wave. Every vertex uses the same <see cref="SailingWaveRules.Height" /> offset that the
/// patched water surface reports.
/// </summary>
internal sealed class SailingWaveVisual : MonoBehaviour
{
    private const int Columns = 41;
    private const int Rows = 65;

    private static readonly int UseGlobalWind = Shader.PropertyToID("_UseGlobalWind");
    private static readonly int WaterTime = Shader.PropertyToID("_WaterTime");
    private static readonly int Depth = Shader.PropertyToID("_depth");
    private static readonly int DepthTransform = Shader.PropertyToID("_MainTex_ST");
    private static readonly int IsLod = Shader.PropertyToID("_IsLod");
    private static readonly float[] EncodedDepth = { 0, 0, 1, 1 };

    /// <summary>
    /// 41 by 65 points span Width across and Length along, about 2.25 and 2.34 units apart.
    /// </summary>
    private readonly Vector3[] vertices = new Vector3[Columns * Rows];
    private readonly Vector2[] uv = new Vector2[Columns * Rows];
    /// <summary>
    /// Surface level per game volume, rebuilt within each frame.
    /// </summary>
    private readonly Dictionary<WaterVolume, float> seaLevels = new();

    private SailingWave wave;
    private Mesh mesh;
    private MeshRenderer surface;
    private Material material;
    private Material sourceMaterial;

    internal static SailingWaveVisual Create(SailingWave wave)
    {
        GameObject go = new("Sysaro carrying wave surface");
        // Kept inactive so LateUpdate cannot run before Initialize has set the mesh and renderer.
        go.SetActive(false);
        go.transform.SetParent(wave.transform, false);
        SailingWaveVisual visual = go.AddComponent<SailingWaveVisual>();
        try
        {
            visual.Initialize(wave);
            go.SetActive(true);
            return visual;
        }
        catch
        {
            Destroy(go);
            throw;
        }
    }

    private void Initialize(SailingWave source)
    {
        wave = source;
        mesh = new Mesh { name = "Sysaro carrying wave" };
        mesh.MarkDynamic();
        // Two triangles per cell: 40 by 64 cells give 2560 quads and 15360 indices.
        int[] triangles = new int[(Columns - 1) * (Rows - 1) * 6];
        int number = 0;
        for (int row = 0; row < Rows - 1; row++)
            for (int column = 0; column < Columns - 1; column++)
            {
                int first = (row * Columns) + column;
                triangles[number++] = first;
                triangles[number++] = first + Columns;
                triangles[number++] = first + 1;
                triangles[number++] = first + 1;
                triangles[number++] = first + Columns;
                triangles[number++] = first + Columns + 1;
            }

        // Vertices are assigned before triangles because Unity rejects indices beyond the current
        // vertex count; LateUpdate fills in the real positions.
        mesh.vertices = vertices;
        mesh.triangles = triangles;
        Vector4[] tangents = new Vector4[vertices.Length];
        for (int n = 0; n < tangents.Length; n++) tangents[n] = new Vector4(1, 0, 0, -1);
        mesh.tangents = tangents;

        gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
        surface = gameObject.AddComponent<MeshRenderer>();
        surface.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        // Starts hidden until LateUpdate has written real heights.
        surface.enabled = false;
    }

    private void LateUpdate()
    {
        // A flat or destroyed wave removes this visual; SailingWave.Step builds a new one when the
        // wave rises again.
        if (wave == null || !wave.Visible)
        {
            surface.enabled = false;
            Destroy(gameObject);
            return;
        }

        WaterVolume nativeVolume = wave.NativeVolumeAt(wave.Center);
        MeshRenderer nativeSurface = nativeVolume != null ? nativeVolume.m_waterSurface : null;
        // Without game water under the centre there is no material to copy, so the surface is
        // hidden for this frame.
        if (nativeSurface == null || nativeSurface.sharedMaterial == null)
        {
            surface.enabled = false;
            return;
        }

        // The copy is refreshed only when the source material changes, and the properties below
        // are reapplied because CopyPropertiesFromMaterial overwrites them.
        if (sourceMaterial != nativeSurface.sharedMaterial)
        {
            sourceMaterial = nativeSurface.sharedMaterial;
            if (material == null)
            {
                material = new Material(sourceMaterial) { name = "Sysaro carrying wave water" };
                surface.sharedMaterial = material;
            }
            else
            {
                material.CopyPropertiesFromMaterial(sourceMaterial);
            }
            material.SetFloat(UseGlobalWind, 1f);
            material.SetFloatArray(Depth, EncodedDepth);
            material.SetVector(DepthTransform, new Vector4(1f, 1f, 0f, 0f));
            material.SetFloat(IsLod, 0f);
            gameObject.layer = nativeSurface.gameObject.layer;
            surface.receiveShadows = nativeSurface.receiveShadows;
        }
        // Water time is copied every frame so the surface animation stays in step with the game
        // water.
        material.SetFloat(WaterTime, sourceMaterial.GetFloat(WaterTime));

        Vector3 position = wave.Center;
        Quaternion rotation = Quaternion.LookRotation(wave.Forward, Vector3.up);
        Vector3 scale = nativeSurface.transform.lossyScale;
        Vector3 localScale = new(Mathf.Max(.001f, Mathf.Abs(scale.x)), 1, Mathf.Max(.001f, Mathf.Abs(scale.z)));
        // The object has no rotation and takes the game surface's horizontal scale; vertices are
        // world offsets divided by that scale, so the heading enters only through worldPoint.
        transform.SetPositionAndRotation(position, Quaternion.identity);
        transform.localScale = localScale;
        seaLevels.Clear();
        bool visible = false;
        for (int row = 0; row < Rows; row++)
        {
            // Runs from -75 on the first row to +75 on the last; across runs from -45 to +45.
            float fore = ((row / (float)(Rows - 1)) - .5f) * SailingWaveRules.Length;
            for (int column = 0; column < Columns; column++)
            {
                float across = ((column / (float)(Columns - 1)) - .5f) * SailingWaveRules.Width;
                Vector3 worldPoint = position + (rotation * new Vector3(across, 0, fore));
                // Combined offset of all waves, matching what GetWaterSurface reports at that
                // point.
                float height = wave.HeightAt(worldPoint);
                WaterVolume worldWater = wave.NativeVolumeAt(worldPoint);
                float sea = position.y;
                float waveFactor = 0;
                if (worldWater != null)
                {
                    if (!seaLevels.TryGetValue(worldWater, out sea))
                    {
                        sea = worldWater.transform.position.y + worldWater.m_surfaceOffset;
                        seaLevels.Add(worldWater, sea);
                    }
                    // The second UV coordinate follows the game volume's depth only when that
                    // volume uses global wind; otherwise it is 0.
                    waveFactor = worldWater.m_useGlobalWind ? worldWater.Depth(worldPoint) : 0;
                }
                else height = 0;

                visible |= height > .015f;
                // Below height 0.05 the vertex is lowered by up to 0.015; height 0.025 lowers it
                // by 0.0075, so flat parts sit just under the game surface.
                float shore = .015f * (1f - Mathf.Clamp01(height / .05f));
                int number = (row * Columns) + column;
                vertices[number] = new Vector3(
                    (worldPoint.x - position.x) / localScale.x,
                    sea + height - shore - position.y,
                    (worldPoint.z - position.z) / localScale.z);
                uv[number] = new Vector2(column / (float)(Columns - 1), 1f - waveFactor);
            }
        }
        mesh.vertices = vertices;
        mesh.uv = uv;
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        Bounds bounds = mesh.bounds;
        // Enlarges the bounds height by 40 beyond the sampled vertices.
        bounds.Expand(new Vector3(0, 40, 0));
        mesh.bounds = bounds;
        surface.enabled = visible;
    }

    private void OnDestroy()
    {
        // Frees the mesh and material instances this component created.
        if (mesh != null) Destroy(mesh);
        if (material != null) Destroy(material);
    }
}
