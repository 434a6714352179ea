// Stand-in for the game's world-space UI classes (not the game's code): written from NorsaVel's calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public partial class WorldSpaceUIParent : MonoBehaviour
{
    public static WorldSpaceUIParent instance;
    public GameObject TTSPrefab, valueLostPrefab;
    public List<WorldSpaceUIValueLost> valueLostList = new List<WorldSpaceUIValueLost>();
    void Awake() => instance = this;
}

public partial class WorldSpaceUIChild : MonoBehaviour
{
    public Vector3 worldPosition, positionOffset;
    public virtual void Update() => transform.position = worldPosition + positionOffset;
}

public partial class WorldSpaceUITTS : MonoBehaviour { }

public partial class WorldSpaceUIValueLost : WorldSpaceUIChild { public int value; public TextMeshProUGUI text; public Color textColor; }

public partial class WorldSpaceUIPlayerName : WorldSpaceUIChild
{
    public PlayerAvatar playerAvatar;
    public TextMeshProUGUI text;
    public float showTimer;

    public void Show() => showTimer = 1f;

    // Follows its player; a shown tag stays up for showTimer seconds.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update()
    {
        if (playerAvatar != null) worldPosition = playerAvatar.transform.position;
        if (showTimer > 0f) showTimer -= Time.deltaTime;
        base.Update();
    }
}
