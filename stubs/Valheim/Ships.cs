// Stand-in for the game's Ship and ShipControlls: throttle steps through the speed settings and a plain
// physics step (float on the water, sail and rowing force, water drag) on the Rigidbody, moved by its velocity.
using System.Collections.Generic;
using UnityEngine;

public partial interface IMonoUpdater
{
    void CustomFixedUpdate(float fixedDeltaTime);
}

public partial class Ship : MonoBehaviour, IMonoUpdater
{
    public enum Speed { Stop, Back, Slow, Half, Full }

    public static List<IMonoUpdater> Instances { get; } = new List<IMonoUpdater>();
    private static readonly int s_health = "health".GetStableHashCode();

    public ShipControlls m_shipControlls;
    public BoxCollider m_floatCollider;
    public GameObject m_mastObject;
    // Buoyancy spring and vertical damping (per second), and the height above water where floating stops.
    public float m_force = 9f, m_damping = 6f, m_disableLevel = 0.5f;
    // Sideways drag (per second) and quadratic forward drag; sail and rowing accelerations (m/s²).
    public float m_dampingSideway = 2f, m_dampingForward = 0.03f, m_sailForceFactor = 3f, m_backwardForce = 0.3f;
    public float m_stearVelForceFactor = 0.1f;
    // A plunge faster than this (m/s) deals m_waterImpactDamage to the hull, at most once per interval.
    public float m_minWaterImpactForce = 2.5f, m_minWaterImpactInterval = 2f, m_waterImpactDamage = 10f, m_health = 1000f;
    // Players aboard (the game fills it from its onboard trigger; the host adds them).
    public readonly List<Player> m_players = new List<Player>();

    private ZNetView m_nview;
    private Rigidbody m_body;
    private Speed m_speed;
    private float m_lastDepth = -9999f, m_sinceWaterImpact = 999f;
    private Vector3 m_sailForce, m_windChangeVelocity;
    private readonly WaterVolume[] m_previousWater = new WaterVolume[5];

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
    }

    private void OnEnable() => Instances.Add(this);
    private void OnDisable() => Instances.Remove(this);

    public void RPC_Forward(long sender)
    {
        m_speed = m_speed switch { Speed.Back => Speed.Stop, Speed.Stop => Speed.Slow, Speed.Slow => Speed.Half, _ => Speed.Full };
    }

    public void RPC_Backward(long sender)
    {
        m_speed = m_speed switch { Speed.Full => Speed.Half, Speed.Half => Speed.Slow, Speed.Slow => Speed.Stop, _ => Speed.Back };
    }

    public void RPC_Stop(long sender)
    {
        m_speed = Speed.Stop;
    }

    public Speed GetSpeedSetting() => m_speed;
    public bool IsOwner() => m_nview.IsValid() && m_nview.IsOwner();
    public bool HasPlayerOnboard() => m_players.Count > 0;
    public bool IsPlayerInBoat(long playerID) => m_players.Exists(player => player != null && player.GetPlayerID() == playerID);

    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (!IsOwner() || m_body.isKinematic)
            return;
        m_sinceWaterImpact += fixedDeltaTime;
        // Water level averaged over the centre of mass and the float collider's four edges.
        Transform hull = m_floatCollider.transform;
        Vector3 ahead = hull.forward * (m_floatCollider.size.z / 2f), side = hull.right * (m_floatCollider.size.x / 2f);
        Vector3[] points = { m_body.worldCenterOfMass, hull.position + ahead, hull.position - ahead, hull.position + side, hull.position - side };
        float water = 0f;
        for (int i = 0; i < points.Length; i++)
            water += Floating.GetWaterLevel(points[i], ref m_previousWater[i]) / points.Length;
        float depth = points[0].y - water;
        if (depth > m_disableLevel)
            m_body.AddForce(Vector3.down * (9.81f * fixedDeltaTime), ForceMode.VelocityChange);
        else
        {
            UpdateWaterForce(depth, fixedDeltaTime);
            Vector3 velocity = m_body.linearVelocity, forward = transform.forward, right = transform.right;
            float along = Vector3.Dot(velocity, forward);
            m_body.AddForce(Vector3.up * ((-depth * m_force - velocity.y * m_damping) * fixedDeltaTime), ForceMode.VelocityChange);
            m_body.AddForce(-right * (Vector3.Dot(velocity, right) * Mathf.Min(1f, m_dampingSideway * fixedDeltaTime)), ForceMode.VelocityChange);
            m_body.AddForce(-forward * (along * Mathf.Abs(along) * m_dampingForward * fixedDeltaTime), ForceMode.VelocityChange);
            float sailSize = m_speed == Speed.Full ? 1f : m_speed == Speed.Half ? 0.5f : 0f;
            m_body.AddForce(GetSailForce(sailSize, fixedDeltaTime) * fixedDeltaTime, ForceMode.VelocityChange);
            if (m_speed == Speed.Back || m_speed == Speed.Slow)
                m_body.AddForce(forward * (m_backwardForce * (m_speed == Speed.Back ? -1f : 1f) * fixedDeltaTime), ForceMode.VelocityChange);
        }
        // No physics engine: the body moves and turns by its own velocities.
        transform.position += m_body.linearVelocity * fixedDeltaTime;
        Vector3 spin = m_body.angularVelocity;
        if (spin.sqrMagnitude > 0f)
            transform.rotation = Quaternion.AngleAxis(spin.magnitude * Mathf.Rad2Deg * fixedDeltaTime, spin.normalized) * transform.rotation;
    }

    // Wind on the sail along the heading, by sail size, eased toward its target over about a second.
    public Vector3 GetSailForce(float sailSize, float dt)
    {
        m_windChangeVelocity = transform.forward * (m_sailForceFactor * sailSize) - m_sailForce;
        m_sailForce += m_windChangeVelocity * Mathf.Min(1f, dt);
        return m_sailForce;
    }

    // A fast drop of the hull into the water damages the hull (its health lives in the ZDO).
    private void UpdateWaterForce(float depth, float dt)
    {
        float speed = (depth - m_lastDepth) / dt;
        m_lastDepth = depth;
        if (speed > -m_minWaterImpactForce || m_sinceWaterImpact < m_minWaterImpactInterval)
            return;
        m_sinceWaterImpact = 0f;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(s_health, zdo.GetFloat(s_health, m_health) - m_waterImpactDamage);
    }
}

public partial class ShipControlls : MonoBehaviour
{
    private static readonly int s_user = "user".GetStableHashCode();
    public Ship m_ship;

    private ZNetView View => m_ship.GetComponent<ZNetView>();

    // The steering player's id, kept in the ship's ZDO (0: nobody at the helm).
    public long GetUser() => View.IsValid() ? View.GetZDO().GetLong(s_user, 0L) : 0L;

    public void RPC_RequestControl(long sender, long playerID)
    {
        if (View.IsOwner() && GetUser() == 0L)
            View.GetZDO().Set(s_user, playerID);
    }

    public void RPC_ReleaseControl(long sender, long playerID)
    {
        if (View.IsOwner() && GetUser() == playerID)
            View.GetZDO().Set(s_user, 0L);
    }
}
