/*
 * Declares the host-only settings for carrying held items along with a fast-moving carrier.
 * HostGate.BindHostOnly binds them under "Held Item Follow", with speed limited to 0–20, strength
 * to 0–1 and acceleration to 1–40.
 */
using BepInEx.Configuration;
namespace NorsaVel.Features;
internal static class HeldItemFollow
{
    public static ConfigEntry<bool> Enabled;
    public static ConfigEntry<float> MinSprintSpeed;
    public static ConfigEntry<float> FollowStrength;
    public static ConfigEntry<float> FollowAccel;
    /// <summary>
    /// Must run before any code reads these entries, because until then they stay null.
    /// </summary>
    public static void Bind(ConfigFile cfg)
    {
        Enabled = HostGate.BindHostOnly(cfg, "Held Item Follow", "Enabled", false,
            "Carry held items along with the carrier when sprinting fast, so they don't lag behind. " +
            "Host-only — grabbed-object physics is simulated by the host.");
        MinSprintSpeed = HostGate.BindHostOnly(cfg, "Held Item Follow", "MinSprintSpeed", 3f,
            "Only kick in once the carrier's horizontal speed exceeds this.",
            new AcceptableValueRange<float>(0f, 20f));
        FollowStrength = HostGate.BindHostOnly(cfg, "Held Item Follow", "FollowStrength", 1.0f,
            "Target fraction of the carrier's speed the item eases toward (1 = full match). " +
            "The item is only ever pushed while it's slower than this, so it never overshoots the carrier.",
            new AcceptableValueRange<float>(0f, 1f));
        FollowAccel = HostGate.BindHostOnly(cfg, "Held Item Follow", "FollowAccel", 12f,
            "How briskly the item eases up to the carrier's speed (higher = snappier catch-up). " +
            "Tune this if the follow feels too weak or too aggressive.",
            new AcceptableValueRange<float>(1f, 40f));
    }
}
