// Stand-in for the Unity engine's UI and event system (UnityEngine.UI, UnityEngine.EventSystems):
// the components as plain data, and the event system's keyboard focus. Unity is not served by any
// registry and does not run here.
using UnityEngine.EventSystems;

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; private set; }

        public GameObject currentSelectedGameObject { get; private set; }

        public void SetSelectedGameObject(GameObject selected) { currentSelectedGameObject = selected; }

        private void OnEnable() { current = this; }
        private void OnDisable() { if (current == this) current = null; }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public class Image : Graphic { }

    public class Text : Graphic
    {
        public string text { get; set; } = "";
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint }

        public bool interactable { get; set; } = true;
        public Transition transition { get; set; } = Transition.ColorTint;
    }

    public class InputField : Selectable
    {
        public Text textComponent { get; set; }
        public bool isFocused { get; private set; }

        public void ActivateInputField() { isFocused = true; }
    }
}
