// Stand-in-only control surface for the game's world-space HUD (not the game's code): written for the tests.
using TMPro;
using UnityEngine;

public static partial class GameStandIn
{
    // The HUD's WorldSpaceUIParent with its TTS and value-lost prefabs, each a text on a RectTransform.
    public static WorldSpaceUIParent AddWorldSpaceUI()
    {
        GameObject tts = EngineLoop.CreatePrefab("TTS");
        tts.AddComponent<RectTransform>(); tts.AddComponent<TextMeshProUGUI>(); tts.AddComponent<WorldSpaceUITTS>();
        GameObject lost = EngineLoop.CreatePrefab("Value Lost");
        lost.AddComponent<RectTransform>();
        lost.AddComponent<WorldSpaceUIValueLost>().text = lost.AddComponent<TextMeshProUGUI>();
        WorldSpaceUIParent p = Make("World Space UI").AddComponent<WorldSpaceUIParent>();
        p.TTSPrefab = tts; p.valueLostPrefab = lost;
        return p;
    }
}
