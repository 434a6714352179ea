using BepInEx.Configuration;
using UnityEngine;

namespace NorsaVel.Features;

// ===== Liquidate Items (host-only) =====
// Level-spawned shop items (upgrades, drones, health packs) can be sold as loot: the tracker turns
// them into a ValuableObject worth their shop value, scaled by their condition, and extraction
// leaves them to the haul instead of recording a purchase.
internal static class LiquidateItems
{
    public static ConfigEntry<bool> LiquidateShopItems;

    public static void Bind(ConfigFile cfg)
    {
        // Off by default, so an extracted spawned item keeps counting as purchased.
        LiquidateShopItems = HostGate.BindHostOnly(cfg,
            "Shop Items - Liquidation", "LiquidateShopItems", false,
            "Level-spawned upgrade, drone and health-pack items become loot worth their shop price (less wear: used packs are worth $0, drones by battery charge) instead of being added to your purchased items when extracted.");
    }

    internal static bool IsLiquidatableType(ItemAttributes attributes) => attributes != null && IsLiquidatableType(attributes.item);

    internal static bool IsLiquidatableType(Item item)
    {
        if (item == null) return false;
        return item.itemType == SemiFunc.itemType.item_upgrade
            || item.itemType == SemiFunc.itemType.drone
            || item.itemType == SemiFunc.itemType.healthPack;
    }

    internal static int DollarValue(ItemAttributes attributes) => attributes != null ? DollarValue(attributes.item) : 0;

    // The middle of the item's shop price range, as a whole number of dollars.
    internal static int DollarValue(Item item)
    {
        if (item == null || item.value == null) return 0;
        return Mathf.RoundToInt((item.value.valueMin + item.value.valueMax) * 0.5f);
    }

    // 0..1 wear factor: a used health pack is worth nothing, a battery item by its charge.
    internal static float ConditionFactor(ItemHealthPack healthPack, ItemBattery battery)
    {
        if (healthPack != null && healthPack.used) return 0f;
        if (battery != null) return Mathf.Clamp01(battery.batteryLife / 100f);
        return 1f;
    }
}
