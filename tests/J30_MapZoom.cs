/*
 * Checks zoom on the map camera. While the local avatar's map tool is active, scrolling shrinks
 * the camera's orthographic size and slides the camera toward the player graphic. The constructor
 * builds a Map and a top-down camera under one root. AddAvatar mimics a prefab so the zoom
 * behaviour is added during the avatar's Awake. Scroll sets the wheel axis for exactly one frame.
 */
using NorsaVel.Features;
using UnityEngine;
using Xunit;

namespace NorsaVel.Tests;

public class J30_MapZoomTests : HostTest
{
    private readonly Camera _cam;

    // The map camera (size 4.5 = zoom 2) looks down from (0,10,0); the player's map graphic is at (3,0,6).
    public J30_MapZoomTests(HostFixture host) : base(host)
    {
        Transform root = new GameObject("Map Root").transform;
        Map map = new GameObject("Map").AddComponent<Map>();
        map.transform.SetParent(root, false);
        _cam = new GameObject("Map Camera").AddComponent<Camera>();
        _cam.transform.SetParent(root, false);
        _cam.transform.localPosition = new Vector3(0, 10, 0);
        _cam.transform.localRotation = Quaternion.Euler(90, 0, 0);
        _cam.orthographicSize = 4.5f;
        map.PlayerGraphicTransform = new GameObject("Player Graphic").transform;
        map.PlayerGraphicTransform.position = new Vector3(3, 0, 6);
    }

    // As from a player prefab: the map tool is assigned before the avatar's Awake.
    private static MapToolController AddAvatar()
    {
        GameObject go = new GameObject("Player");
        // The object stays inactive until the tool is assigned, so the field is already set when
        // SetActive(true) runs Awake.
        go.SetActive(false);
        PlayerAvatar avatar = go.AddComponent<PlayerAvatar>();
        avatar.mapToolController = new GameObject("Map Tool").AddComponent<MapToolController>();
        avatar.mapToolController.transform.SetParent(go.transform, false);
        go.SetActive(true);
        return avatar.mapToolController;
    }

    private static void Scroll(float amount)
    {
        Input.SetAxis("Mouse ScrollWheel", amount);
        EngineLoop.Step();
        // Clearing the axis after the step keeps later frames from scrolling again.
        Input.SetAxis("Mouse ScrollWheel", 0f);
    }

    [Fact]
    public void Scrolling_the_open_map_zooms_its_camera_and_pulls_toward_the_player()
    {
        Set("Map Enhancements", "MapZoomSpeed", 1f);
        MapToolController tool = AddAvatar();
        Assert.NotNull(tool.GetComponent<MapEnhancementsBehaviour>());
        EngineLoop.Step();
        tool.Active = true;
        Scroll(0.5f);
        // Size 4.5 is zoom 2, or 2.25 per zoom unit. A scroll of 0.5 at speed 1 takes zoom from 2
        // to 1.5, giving a size of 1.5 × 2.25 = 3.375.
        Assert.Equal(1.5f * 2.25f, _cam.orthographicSize, 4);
        // InverseLerp(2, 0.5, 1.5): a third of the way toward the player, across the view.
        Assert.True(_cam.transform.position == new Vector3(1, 10, 2));
    }

    [Fact]
    public void Speed_0_or_a_closed_map_leaves_the_camera_and_other_avatars_drop_the_zoom()
    {
        MapToolController tool = AddAvatar(), other = AddAvatar();
        EngineLoop.Step();
        // The second avatar gets no behaviour, so only the first avatar's tool drives the camera.
        Assert.Null(other.GetComponent<MapEnhancementsBehaviour>());
        Set("Map Enhancements", "MapZoomSpeed", 0f);
        tool.Active = true;
        // Speed 0 with the map open must leave the size at 4.5. The later scroll at speed 1 with
        // the map closed must too.
        Scroll(0.5f);
        Set("Map Enhancements", "MapZoomSpeed", 1f);
        tool.Active = false;
        Scroll(0.5f);
        Assert.Equal(4.5f, _cam.orthographicSize);
    }
}
