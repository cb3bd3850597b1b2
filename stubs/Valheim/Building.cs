// Stand-in for the game's build bar (search over piece buttons, favourites dropdown) and the building components of a placed piece.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public partial class BuildUi : MonoBehaviour
{
    public static BuildUi instance;
    public TMP_InputField m_searchField;
    private BuildUiFavoritesDropdown m_favoritesDropdown;

    private void Awake()
    {
        instance = this;
        m_favoritesDropdown = GetComponentInChildren<BuildUiFavoritesDropdown>(true);
    }

    public void Start() => m_searchField.onValueChanged.AddListener(_ => UpdateSearch());

    // The game's own search: spaces dropped, a blank query shows all, else any search term containing the query.
    public void UpdateSearch()
    {
        var query = m_searchField.text.ToLowerInvariant().Replace(" ", "");
        foreach (var button in GetComponentsInChildren<BuildUiPieceButton>(true))
        {
            var visible = string.IsNullOrEmpty(query);
            foreach (var term in button.LocalizedSearchTerms)
                if (term.Contains(query)) visible = true;
            button.gameObject.SetActive(visible);
        }
    }
}

public partial class BuildUiPieceButton : MonoBehaviour
{
    public Piece Piece { get; set; }
    public List<string> LocalizedSearchTerms { get; } = new List<string>();

    public void RefreshSearchTerm()
    {
        LocalizedSearchTerms.Clear();
        LocalizedSearchTerms.Add(Localization.instance.Localize(Piece.m_name).ToLowerInvariant());
    }
}

public partial class BuildUiFavoritesDropdown : MonoBehaviour
{
    public GameObject m_list;

    public bool IsOpen() => m_list.activeSelf;
}

public partial class WearNTear : MonoBehaviour
{
    public GameObject m_new, m_worn, m_broken, m_wet, m_snow, m_snowWorn, m_snowBroken;
    public Renderer[] m_nonSolidRenderers = new Renderer[0];
    public GameObject[] m_fragmentRoots = new GameObject[0];
}

public partial class PrivateArea : MonoBehaviour
{
}
