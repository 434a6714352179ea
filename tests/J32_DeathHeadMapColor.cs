/*
 * Checks that map icons under a dead player's head are recoloured every frame by ColorMode, with
 * each icon's own alpha kept. Icons elsewhere keep their colour. The constructor creates a death
 * head for the local player with an icon. Icon steps once, because MapCustom only has a sprite
 * renderer after a frame.
 */
using NorsaVel.Features;
using UnityEngine;
using Xunit;

namespace NorsaVel.Tests;

public class J32_DeathHeadMapColorTests : HostTest
{
    private const string Section = "Death Head Map Color";
    /// <summary>
    /// Ff8000 is 255, 128, 0 at alpha 0.5, the value the custom hex strings below should produce.
    /// </summary>
    private static readonly Color HalfWhite = new Color(1, 1, 1, 0.5f), Ff8000 = new Color(1f, 128 / 255f, 0f, 0.5f);
    private readonly PlayerAvatar _me;
    private readonly SpriteRenderer _head;

    // A dead player's head with its map icon (alpha 0.5).
    public J32_DeathHeadMapColorTests(HostFixture host) : base(host)
    {
        _me = GameStandIn.AddPlayer("1", "me");
        _me.color = new Color(0.2f, 0.6f, 1f);
        GameStandIn.GenerateLevel();
        PlayerDeathHead head = new GameObject("Death Head").AddComponent<PlayerDeathHead>();
        head.playerAvatar = _me;
        _head = Icon(head.transform);
    }

    private static SpriteRenderer Icon(Transform parent)
    {
        MapCustom icon = new GameObject("Map Icon").AddComponent<MapCustom>();
        icon.transform.SetParent(parent, false);
        icon.color = HalfWhite;
        // This step is what creates mapCustomEntity. It also applies the current mode to any icon
        // already under the head.
        EngineLoop.Step();
        return icon.mapCustomEntity.spriteRenderer;
    }

    private static void Check(Color expected, SpriteRenderer sr) => Assert.True(sr.color == expected);

    [Fact]
    public void A_death_head_icon_takes_the_set_colour_each_frame_with_its_alpha_kept()
    {
        Set(Section, "ColorMode", DeathHeadMapColor.HeadColorMode.Orange);
        // This icon has no parent and so is under no death head; it must keep its half-white
        // colour.
        SpriteRenderer other = Icon(null);
        Check(new Color(1f, 0.502f, 0f, 0.5f), _head);
        Check(HalfWhite, other);
        Set(Section, "ColorMode", DeathHeadMapColor.HeadColorMode.Player);
        EngineLoop.Step();
        Check(new Color(0.2f, 0.6f, 1f, 0.5f), _head);
        Set(Section, "ColorMode", DeathHeadMapColor.HeadColorMode.Custom);
        // The custom colour is accepted with or without '#'. An unparsable value leaves the icon's
        // own half white.
        foreach ((string hex, Color expected) in new[] { ("#FF8000", Ff8000), ("ff8000", Ff8000), ("zzz", HalfWhite) })
        {
            Set(Section, "CustomColor", hex);
            EngineLoop.Step();
            Check(expected, _head);
        }
    }

    [Fact]
    public void Rainbow_comes_round_once_per_RainbowSecondsPerLoop()
    {
        Set(Section, "ColorMode", DeathHeadMapColor.HeadColorMode.Rainbow);
        Set(Section, "RainbowSecondsPerLoop", 4);
        EngineLoop.Step(1f);
        Color start = _head.color;
        EngineLoop.Step(2f);
        // Half a loop on, the opposite hue: each channel of a full-saturation colour flipped.
        Check(new Color(1f - start.r, 1f - start.g, 1f - start.b, 0.5f), _head);
        // Another 2 s completes the 4 s loop, so the colour returns to the start.
        EngineLoop.Step(2f);
        Check(start, _head);
    }
}
