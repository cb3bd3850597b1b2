// Stand-in for the crafting side of the game's Player: known recipes (by item name) and materials, and the station in use.
using System.Collections.Generic;

public partial class Player
{
    public HashSet<string> m_knownRecipes = new HashSet<string>();
    public HashSet<string> m_knownMaterial = new HashSet<string>();
    public CraftingStation m_currentStation;

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    public bool IsKnownMaterial(string name) => m_knownMaterial.Contains(name);
}
