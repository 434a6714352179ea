using BepInEx.Configuration;

namespace NorsaVel.Features;

// ===== Scanner (local) =====
// The proximity range shared by monster labels and teammate name tags (MultiplayerPlayerHealth).
internal static class SuperScanner
{
    public static ConfigEntry<int> EnemyProximityAutoShowDistance;

    public static void Bind(ConfigFile cfg)
    {
        EnemyProximityAutoShowDistance = cfg.Bind("Scanner - Enemies", "EnemyProximityAutoShowDistance", 30,
            new ConfigDescription("Metres within which labels and teammate name tags are kept shown without scanning (through walls).",
                new AcceptableValueRange<int>(1, 100)));
    }
}
