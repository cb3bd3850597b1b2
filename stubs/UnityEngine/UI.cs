// Stand-in for UnityEngine.UI and UnityEngine.EventSystems: graphics keep their settings (nothing is drawn),
// and the event system tracks the selected object, telling selectables when they gain or lose the selection.
using UnityEngine.EventSystems;

namespace UnityEngine.EventSystems
{
    // The current event system is the last one enabled (the host adds one to a GameObject).
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }

        public void SetSelectedGameObject(GameObject selected)
        {
            if (selected == currentSelectedGameObject) return;
            GameObject previous = currentSelectedGameObject;
            currentSelectedGameObject = selected;
            if (previous != null) foreach (UI.Selectable selectable in previous.GetComponents<UI.Selectable>()) selectable.OnDeselect();
            if (selected != null) foreach (UI.Selectable selectable in selected.GetComponents<UI.Selectable>()) selectable.OnSelect();
        }

        private void OnEnable() => current = this;

        private void OnDisable()
        {
            if (current == this) current = null;
        }
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
    }

    public class RectMask2D : MonoBehaviour { }

    public class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public virtual bool IsInteractable() => interactable;

        public virtual void Select()
        {
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject);
        }

        internal virtual void OnSelect() { }
        internal virtual void OnDeselect() { }
    }

    public class InputField : Selectable
    {
        public string text { get; set; } = "";
    }

    public class Scrollbar : Selectable { }
}
