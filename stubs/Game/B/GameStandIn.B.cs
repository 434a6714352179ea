// Stand-in-only control surface for the level side of the game stand-in (not the game's code): written for the host and the tests.
using UnityEngine;

public static partial class GameStandIn
{
    // The level-side managers of an empty level (round director, menu, map, truck point, generator); then GenerateDone.
    public static LevelGenerator GenerateLevel()
    {
        GameObject go = Make("Level");
        go.AddComponent<RoundDirector>();
        go.AddComponent<MenuManager>();
        go.AddComponent<Map>();
        Make("Truck Safety Spawn Point").AddComponent<TruckSafetySpawnPoint>();
        LevelGenerator lg = go.AddComponent<LevelGenerator>();
        lg.GenerateDone();
        return lg;
    }
}
