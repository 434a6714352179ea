/*
 * Checks the HUD compass drawn through IMGUI, read back from EngineLoop.GuiRecords. Letters and
 * 8-pixel dots are placed by bearing relative to the player's facing on a 600-pixel strip. A
 * teammate's dot is white while alive and takes the death-head colour when dead. The extraction
 * dot is red and appears only once the point is active, and the truck dot is blue. Each setting
 * removes its own part, and ShowCompass off draws nothing at all.
 */
using System.Linq;
using NorsaVel.Features;
using UnityEngine;
using Xunit;

namespace NorsaVel.Tests;

public class J33_HudCompassTests : HostTest
{
    public J33_HudCompassTests(HostFixture host) : base(host) { }

    // The 600-wide strip on a 1920 screen: x 660..1260 spans 90 degrees each side.
    private const float Left = 660f, Centre = 960f, Right = 1260f;
    private static readonly Color Blue = new Color(0.08f, 0.28f, 0.92f);

    /// <summary>
    /// Dots are DrawTexture records exactly 8 wide, which tells them apart from letters and the
    /// strip.
    /// </summary>
    private static GuiRecord[] Dots() => EngineLoop.GuiRecords.Where(r => r.Kind == "DrawTexture" && r.Position.width == 8f).ToArray();
    /// <summary>
    /// Exactly one dot may have the colour, and its centre must match to two decimals.
    /// </summary>
    private static void Dot(float x, Color c) => Assert.Equal(x, Assert.Single(Dots(), r => r.Color == c).Position.center.x, 2);
    private static void Letter(float x, string text) => Assert.Equal(x, Assert.Single(EngineLoop.GuiRecords, r => r.Text == text).Position.center.x, 2);

    [Fact]
    public void The_strip_turns_with_the_player_and_a_teammate_dot_is_white_alive_and_the_head_colour_dead()
    {
        Set("Death Head Map Color", "ColorMode", DeathHeadMapColor.HeadColorMode.Orange);
        PlayerAvatar me = GameStandIn.AddPlayer("1", "me");
        PlayerAvatar mate = GameStandIn.AddPlayer("2", "mate", false, new Vector3(10, 0, 0));
        EngineLoop.Step();
        Letter(Centre, "N");
        Letter(Right, "E");
        // The mate at +x is due east, 90° to the right, so its dot is at the strip's right end.
        Dot(Right, Color.white);
        mate.PlayerDeath(0);
        // Facing east puts E at the centre, N at the left end, and the mate dead ahead.
        me.transform.rotation = Quaternion.Euler(0, 90, 0);
        EngineLoop.Step();
        Letter(Centre, "E");
        Letter(Left, "N");
        // The dead mate's dot takes the Orange head colour at full alpha.
        Dot(Centre, new Color(1f, 0.502f, 0f));
    }

    [Fact]
    public void Extraction_and_truck_dots_and_each_setting_turning_its_part_off()
    {
        GameStandIn.AddPlayer("1", "me");
        GameStandIn.AddPlayer("2", "mate", false, new Vector3(10, 0, 10));
        ExtractionPoint point = new GameObject("Extraction Point").AddComponent<ExtractionPoint>();
        point.transform.position = new Vector3(-1, 0, -10);
        point.haulGoal = 100;
        LevelGenerator level = GameStandIn.GenerateLevel();
        level.LevelPathTruck = new GameObject("Truck").AddComponent<LevelPoint>();
        level.LevelPathTruck.transform.position = new Vector3(-10, 0, 10);
        EngineLoop.Step();
        // The extraction point is not active yet, so it gets no red dot.
        Assert.DoesNotContain(Dots(), r => r.Color == Color.red);
        point.StateSet(ExtractionPoint.State.Active);
        EngineLoop.Step();
        // The point at (-1, 0, -10) is about 174° to the left, beyond the strip, yet it is drawn
        // at the left end.
        Dot(Left, Color.red);
        // The truck at (-10, 0, 10) is 45° left: 960 - 45 × 300/90 = 810. The mate at (10, 0, 10)
        // is 45° right, at 1110.
        Dot(Centre - 150f, Blue);
        Dot(Centre + 150f, Color.white);

        foreach ((string key, Color dot) in new[] { ("ShowPlayerDots", Color.white), ("ShowExtractionDot", Color.red), ("ShowTruckDot", Blue) })
        {
            Set("Compass", key, false);
            EngineLoop.Step();
            // With one kind switched off, the other two dots still draw.
            Assert.Equal(2, Dots().Length);
            Assert.DoesNotContain(Dots(), r => r.Color == dot);
            Set("Compass", key, true);
        }
        Set("Compass", "ShowCompass", false);
        EngineLoop.Step();
        Assert.Empty(EngineLoop.GuiRecords);
    }
}
