// Stand-in for the game's MenuManager, MenuPage and MenuPageIndex (not the game's code): written from NorsaVel's calls.
using System.Runtime.CompilerServices;
using UnityEngine;

public enum MenuPageIndex { Main, Escape, Popup }

public partial class MenuPage : MonoBehaviour
{
    public enum PageState { Opening, Active, Closing }
    public MenuPageIndex menuPageIndex;
    public PageState currentPageState;
}

public partial class MenuManager : MonoBehaviour
{
    public static MenuManager instance;
    public MenuPage currentMenuPage;
    public void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }
}
