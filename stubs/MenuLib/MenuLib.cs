// Stand-in for MenuLib (not the real library): written from NorsaVel's calls (HostGate patches the factories and reads the widgets).
using System.Runtime.CompilerServices;
using BepInEx;
using MenuLib.MonoBehaviors;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MenuLib
{
    [BepInPlugin("nickklmao.menulib", "MenuLib", "2.5.4")]
    public class MenuLibPlugin : BaseUnityPlugin { }

    public static class MenuAPI
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static REPOSlider CreateREPOSlider(string text, Transform parent) => Create<REPOSlider, Slider>(text, parent);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static REPOInputField CreateREPOInputField(string text, Transform parent) => Create<REPOInputField, Selectable>(text, parent);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static REPOToggle CreateREPOToggle(string text, Transform parent) => Create<REPOToggle, Toggle>(text, parent);

        private static T Create<T, TWidget>(string text, Transform parent) where T : REPOElement where TWidget : Selectable
        {
            var go = new GameObject(text);
            go.transform.SetParent(parent, false);
            var label = new GameObject("Label");
            label.transform.SetParent(go.transform, false);
            go.AddComponent<TWidget>();
            var element = go.AddComponent<T>();
            element.labelTMP = label.AddComponent<TextMeshProUGUI>();
            element.labelTMP.text = text;
            return element;
        }
    }
}

namespace MenuLib.MonoBehaviors
{
    public class REPOElement : MonoBehaviour
    {
        public TextMeshProUGUI labelTMP;
    }

    public class REPOSlider : REPOElement { }
    public class REPOInputField : REPOElement { }
    public class REPOToggle : REPOElement { }
}
