// Stand-in for the game's Minimap: map modes, the fog of war texture, the large map's view (pan, zoom, centre),
// pins, the player marker and the roots, panels and hints of the map UI. The host has no mouse: clicks act at the view's centre.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public partial class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }

    public class PinData
    {
        public Vector3 m_pos;
        public bool m_checked;
    }

    public static Minimap instance;
    public MapMode m_mode;
    public GameObject m_smallRoot, m_largeRoot;
    public RectTransform m_pinRootLarge, m_pinNameRootLarge, m_largeMarker, m_largeShipMarker;
    public TMP_Text m_biomeNameLarge;
    public List<GameObject> m_hints = new();
    public int m_textureSize = 256;
    public float m_pixelSize = 64f, m_exploreRadius = 100f, m_removeRadius = 128f, m_minZoom = 0.01f, m_maxZoom = 1f;
    public bool m_hasGenerated;
    public Texture2D m_fogTexture;
    public Vector3 m_mapOffset, m_viewCenter;
    public List<PinData> m_pins = new();
    public PinData m_namePin;
    public Vector3? m_ping;
    private float m_largeZoom = 0.1f;

    public float LargeZoom
    {
        get => m_largeZoom;
        set => m_largeZoom = Mathf.Clamp(value, m_minZoom, m_maxZoom);
    }

    private void Awake()
    {
        instance = this;
        m_fogTexture = new Texture2D(m_textureSize, m_textureSize);
        Reset();
    }

    // The world map is generated once the game runs; then the saved exploration is loaded.
    private void Start()
    {
        m_hasGenerated = true;
        LoadMapData();
        SetMapMode(MapMode.Small);
    }

    public void OnDestroy() => instance = null;

    // The host's profile keeps no map: loading starts from an unexplored map without pins.
    public void LoadMapData()
    {
        Reset();
        m_pins.Clear();
    }

    public void Update()
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        Explore(player.transform.position, m_exploreRadius);
        m_fogTexture.Apply();
        UpdateMap(player, Time.deltaTime, !InTextInput());
    }

    public void SetMapMode(MapMode mode)
    {
        if (Game.m_noMap && mode == MapMode.Large) return;
        // Opening the large map centres it on the player.
        if (mode == MapMode.Large && m_mode != MapMode.Large) m_mapOffset = Vector3.zero;
        if (mode != MapMode.Large) m_namePin = null;
        m_mode = mode;
        m_smallRoot.SetActive(mode == MapMode.Small);
        m_largeRoot.SetActive(mode == MapMode.Large);
    }

    // Fog pixels: white is unexplored, clear is explored; pixel (x, y) covers m_pixelSize metres around the world's centre.
    public void Explore(Vector3 p, float radius)
    {
        int half = m_textureSize / 2, cx = Mathf.FloorToInt(p.x / m_pixelSize) + half, cy = Mathf.FloorToInt(p.z / m_pixelSize) + half;
        int r = Mathf.CeilToInt(radius / m_pixelSize);
        for (var y = Mathf.Max(cy - r, 0); y <= Mathf.Min(cy + r, m_textureSize - 1); y++)
            for (var x = Mathf.Max(cx - r, 0); x <= Mathf.Min(cx + r, m_textureSize - 1); x++)
            {
                float dx = (x - half + 0.5f) * m_pixelSize - p.x, dz = (y - half + 0.5f) * m_pixelSize - p.z;
                if (dx * dx + dz * dz <= radius * radius) m_fogTexture.SetPixel(x, y, Color.clear);
            }
    }

    public void Reset()
    {
        for (var i = 0; i < m_textureSize * m_textureSize; i++) m_fogTexture.SetPixel(i % m_textureSize, i / m_textureSize, Color.white);
        m_fogTexture.Apply();
    }

    public void CenterMap(Vector3 centerPoint) => m_viewCenter = centerPoint;

    // In the large map the zoom buttons zoom and the movement buttons pan (one view width per second).
    public void UpdateMap(Player player, float dt, bool takeInput)
    {
        if (m_mode == MapMode.Large && takeInput)
        {
            LargeZoom *= 1f + (Held("MapZoomOut") - Held("MapZoomIn")) * dt;
            var pan = new Vector3(Held("Right") - Held("Left"), 0f, Held("Forward") - Held("Backward"));
            m_mapOffset += pan * (m_largeZoom * m_textureSize * m_pixelSize * dt);
        }
        CenterMap(player.transform.position + m_mapOffset);
        UpdatePlayerMarker(player, player.transform.rotation);
    }

    private static float Held(string button) => ZInput.GetButton(button) ? 1f : 0f;

    public void UpdatePlayerMarker(Player player, Quaternion playerRot)
    {
        m_largeMarker.position = player.transform.position;
        m_largeMarker.rotation = playerRot;
        var ship = player.GetControlledShip();
        m_largeShipMarker.gameObject.SetActive(ship != null);
        if (ship != null) m_largeShipMarker.position = ship.transform.position;
    }

    public void OnMapDblClick() => ShowPinNameInput(m_viewCenter);

    public void OnMapLeftClick()
    {
        var pin = m_pins.Find(p => Vector3.Distance(p.m_pos, m_viewCenter) < m_removeRadius);
        if (pin != null) pin.m_checked = !pin.m_checked;
    }

    public void OnMapMiddleClick() => m_ping = m_viewCenter;

    // Adds a pin and opens its name input.
    public void ShowPinNameInput(Vector3 pos)
    {
        m_namePin = new PinData { m_pos = pos };
        m_pins.Add(m_namePin);
    }

    public void ShowPointOnMap(Vector3 point)
    {
        SetMapMode(MapMode.Large);
        m_mapOffset = point - Player.m_localPlayer.transform.position;
    }

    public static bool InTextInput() => instance != null && instance.m_mode == MapMode.Large && instance.m_namePin != null;
}
