// Stand-in for UnityEngine.UI, CanvasGroup and TextMeshPro components (not Unity's code): written from NorsaVel's calls.
using UnityEngine;

namespace UnityEngine
{
    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class Graphic : MonoBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
    }
    public class Image : Graphic { }
    public class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
    }
    /// <summary>
    /// Slider and Toggle carry no value, isOn or events here, unlike Unity's.
    /// </summary>
    public class Slider : Selectable { }
    public class Toggle : Selectable { }
}

namespace TMPro
{
    using UnityEngine.UI;


    public class TMP_Text : Graphic
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public bool richText { get; set; } = true;
        public float alpha { get => color.a; set { Color c = color; c.a = value; color = c; } }
    }
    public class TextMeshProUGUI : TMP_Text { }
}
