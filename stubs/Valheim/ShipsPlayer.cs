// Stand-in for the game's Player members that ships and weather read: the intro flag, interiors
// (the game places them above 3000 m) and the ship this player steers.
public partial class Player
{
    private bool m_intro;

    public void SetIntro(bool intro) => m_intro = intro;
    public bool InIntro() => m_intro;
    public bool InInterior() => transform.position.y > 3000f;

    public Ship GetControlledShip()
    {
        long id = GetPlayerID();
        foreach (IMonoUpdater updater in Ship.Instances)
            if (updater is Ship ship && ship.m_shipControlls != null && id != 0L && ship.m_shipControlls.GetUser() == id)
                return ship;
        return null;
    }
}
