// Stand-in for the game's WaterVolume and Floating: a flat sea at the volume's height plus its surface offset,
// a normalized depth blended from four corner values, and the water level lookup by the volume containing a point.
using System.Collections.Generic;
using UnityEngine;

public partial class WaterVolume : MonoBehaviour
{
    public static List<WaterVolume> Instances { get; } = new List<WaterVolume>();
    private static readonly int s_waterTime = Shader.PropertyToID("_WaterTime"), s_depth = Shader.PropertyToID("_depth");

    public MeshRenderer m_waterSurface;
    public float m_surfaceOffset;
    // A fixed normalized depth when 0 or more; otherwise Depth blends m_normalizedDepth (corners -x-z, +x-z, -x+z, +x+z; 1 = deep).
    public float m_forceDepth = -1f;
    public float[] m_normalizedDepth = { 1f, 1f, 1f, 1f };
    public bool m_useGlobalWind = true;
    private BoxCollider m_collider;

    private void Awake() => m_collider = GetComponent<BoxCollider>();
    private void OnEnable() => Instances.Add(this);
    private void OnDisable() => Instances.Remove(this);
    private void Start() => UpdateMaterials();
    private void Update() => UpdateMaterials();

    // Feeds the surface material its animation time and depth corners.
    private void UpdateMaterials()
    {
        if (m_waterSurface == null || m_waterSurface.sharedMaterial == null)
            return;
        m_waterSurface.sharedMaterial.SetFloat(s_waterTime, Time.time);
        m_waterSurface.sharedMaterial.SetFloatArray(s_depth, m_normalizedDepth);
    }

    public float GetWaterSurface(Vector3 point, float waveFactor = 1f)
    {
        return transform.position.y + m_surfaceOffset;
    }

    public float Depth(Vector3 point)
    {
        if (m_forceDepth >= 0f)
            return m_forceDepth;
        Vector3 local = transform.InverseTransformPoint(point) - m_collider.center;
        float x = Mathf.Clamp01(local.x / m_collider.size.x + 0.5f), z = Mathf.Clamp01(local.z / m_collider.size.z + 0.5f);
        return Mathf.Lerp(Mathf.Lerp(m_normalizedDepth[0], m_normalizedDepth[1], x), Mathf.Lerp(m_normalizedDepth[2], m_normalizedDepth[3], x), z);
    }

    internal bool Contains(Vector3 point) => m_collider != null && m_collider.bounds.Contains(point);
}

public partial class Floating : MonoBehaviour
{
    // The surface of the water volume around p (the previous one first), or -10000 where there is no water.
    public static float GetWaterLevel(Vector3 p, ref WaterVolume previousAndOut)
    {
        if (previousAndOut != null && previousAndOut.Contains(p))
            return previousAndOut.GetWaterSurface(p);
        foreach (WaterVolume volume in WaterVolume.Instances)
            if (volume != null && volume.Contains(p))
            {
                previousAndOut = volume;
                return volume.GetWaterSurface(p);
            }
        return -10000f;
    }
}
