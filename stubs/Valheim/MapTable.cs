// Stand-in for the game's MapTable (cartography table): writing stores the writer's explored map on the table,
// reading reveals what the table holds on the reader's map.
using UnityEngine;

public partial class MapTable : MonoBehaviour
{
    public bool[] m_explored;

    // The game's Start joins the table's read and write switches; the stand-in's are called directly.
    private void Start()
    {
    }

    public bool OnRead(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        if (item != null || m_explored == null) return false;
        var fog = Minimap.instance.m_fogTexture;
        for (var i = 0; i < m_explored.Length; i++)
            if (m_explored[i]) fog.SetPixel(i % fog.width, i / fog.width, Color.clear);
        fog.Apply();
        return true;
    }

    public bool OnWrite(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        if (item != null) return false;
        var fog = Minimap.instance.m_fogTexture.GetPixels32();
        m_explored ??= new bool[fog.Length];
        for (var i = 0; i < fog.Length; i++) m_explored[i] |= fog[i].a == 0;
        return true;
    }
}
