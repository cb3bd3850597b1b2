// Stand-in for the game's Hud: the ship throttle indicators shown while the local player steers a ship.
using UnityEngine;

public partial class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject, m_shipHudRoot, m_rudderFastForward, m_rudderBackward;

    private void Awake() => instance = this;

    private void Update()
    {
        if (Player.m_localPlayer != null)
            UpdateShipHud(Player.m_localPlayer, Time.deltaTime);
    }

    public bool IsVisible() => m_rootObject.activeSelf;

    // Full speed shows the fast-forward arrows, Back the backward arrow; no steered ship hides the ship HUD.
    public void UpdateShipHud(Player player, float dt)
    {
        Ship ship = player.GetControlledShip();
        m_shipHudRoot.SetActive(ship != null);
        if (ship == null)
            return;
        m_rudderFastForward.SetActive(ship.GetSpeedSetting() == Ship.Speed.Full);
        m_rudderBackward.SetActive(ship.GetSpeedSetting() == Ship.Speed.Back);
    }
}
