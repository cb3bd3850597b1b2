// Stand-in for the game's chat, console, menu, text prompt, popup and text viewer (each visible while its panel is active), localization and the interaction interfaces.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

public partial class Chat : MonoBehaviour
{
    public static Chat instance;
    public GameObject m_chatWindow;
    public TMP_InputField m_input;

    private void Awake() => instance = this;

    public bool HasFocus() => m_chatWindow.activeInHierarchy && m_input.isFocused;
}

public partial class Console : MonoBehaviour
{
    public static Console instance;
    public GameObject m_chatWindow;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_chatWindow.activeInHierarchy;
}

public partial class Menu : MonoBehaviour
{
    public static Menu instance;
    public GameObject m_root;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_root.activeInHierarchy;
}

public partial class UnifiedPopup : MonoBehaviour
{
    public static UnifiedPopup instance;
    public GameObject popupUIParent;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.popupUIParent.activeInHierarchy;
}

public partial class TextViewer : MonoBehaviour
{
    public static TextViewer instance;
    public GameObject m_root;

    private void Awake() => instance = this;

    public bool IsVisible() => m_root.activeInHierarchy;
}

// The host answers a prompt by setting m_inputField.text and calling OnEnter.
public partial class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public GameObject m_panel;
    public TMP_InputField m_inputField;
    public string m_topic;
    private TextReceiver m_queuedSign;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_panel.activeInHierarchy;

    public void RequestText(TextReceiver sender, string topic, int charLimit)
    {
        m_queuedSign = sender;
        m_topic = Localization.instance.Localize(topic);
        m_inputField.characterLimit = charLimit;
        m_inputField.text = sender.GetText();
        m_panel.SetActive(true);
    }

    public void OnEnter()
    {
        var receiver = m_queuedSign;
        m_queuedSign = null;
        m_panel.SetActive(false);
        receiver?.SetText(m_inputField.text);
    }
}

// Replaces $tokens by the words the host added; unknown tokens stay as they are.
public partial class Localization
{
    public static Localization instance { get; } = new Localization();
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public void AddWord(string key, string text) => m_translations[key] = text;

    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", match => m_translations.TryGetValue(match.Groups[1].Value, out var word) ? word : match.Value);
}
