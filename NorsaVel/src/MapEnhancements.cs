using BepInEx.Configuration;

namespace NorsaVel.Features;

// ===== Map Enhancements (local) =====
// Settings for MapEnhancementsBehaviour, which zooms the map tool's camera with the scroll wheel.
internal static class MapEnhancements
{
    public static ConfigEntry<float> MapZoomSpeed;

    public static void Bind(ConfigFile cfg)
    {
        // A local setting: zoom only changes this player's own view of the map.
        MapZoomSpeed = cfg.Bind("Map Enhancements", "MapZoomSpeed", 2f,
            new ConfigDescription("How fast the mouse wheel zooms the map while it is open (scroll up zooms in toward you). 0 = zoom off.",
                new AcceptableValueRange<float>(0f, 10f)));
    }
}
