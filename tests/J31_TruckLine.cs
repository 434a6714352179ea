/*
 * Checks TruckLine, a child added under MapBacktrack when the level is generated. It holds one
 * point per backtrack amount, made from the backtrack's prefab, coloured blue, and parked at the
 * origin. While the map is active, the points are laid along the navmesh path from the player
 * toward the truck. Positions are scaled by the map scale and set at the overlay parent's height.
 * When the player is within 10 m of the truck, no pass runs. A line whose backtrack has no prefab
 * logs this and removes itself.
 */
using System.Linq;
using NorsaVel.Features;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace NorsaVel.Tests;

public class J31_TruckLineTests : HostTest
{
    public J31_TruckLineTests(HostFixture host) : base(host) { }

    private static MapBacktrack AddBacktrack()
    {
        MapBacktrack backtrack = new GameObject("Map Backtrack").AddComponent<MapBacktrack>();
        // Three points, 2 m apart, with 0.1 s between point moves.
        backtrack.amount = 3; backtrack.spacing = 2f; backtrack.pointWait = 0.1f;
        return backtrack;
    }

    [Fact]
    public void Blue_points_follow_the_navmesh_path_toward_the_truck_while_the_map_is_open()
    {
        MapBacktrack backtrack = AddBacktrack();
        backtrack.pointPrefab = EngineLoop.CreatePrefab("Point");
        backtrack.pointPrefab.AddComponent<MapBacktrackPoint>().spriteRenderer = backtrack.pointPrefab.AddComponent<SpriteRenderer>();
        PlayerAvatar me = GameStandIn.AddPlayer("1", "me");
        // This walkable strip spans x -5 to 25 around z 0, so the path to the truck at x 20 runs
        // straight along x.
        NavMesh.AddWalkableArea(new Bounds(new Vector3(10, 0, 0), new Vector3(30, 1, 4)));
        LevelGenerator level = GameStandIn.GenerateLevel();
        level.LevelPathTruck = new GameObject("Truck").AddComponent<LevelPoint>();
        level.LevelPathTruck.transform.position = new Vector3(20, 0, 0);
        level.GenerateDone();
        Map.Instance.Scale = 0.1f;
        Map.Instance.OverLayerParent.position = new Vector3(0, 5, 0);
        EngineLoop.Run(2f);
        TruckLine line = Assert.Single(backtrack.GetComponentsInChildren<TruckLine>());
        Assert.Equal("NorsaVelTruckLine", line.name);
        MapBacktrackPoint[] points = line.GetComponentsInChildren<MapBacktrackPoint>();
        Assert.Equal(new[] { "TruckPoint 0", "TruckPoint 1", "TruckPoint 2" }, points.Select(p => p.name));
        Assert.All(points, p => Assert.True(p.spriteRenderer.color == new Color(0.08f, 0.28f, 0.92f) && p.transform.position == Vector3.zero));

        Map.Instance.Active = true;
        EngineLoop.Run(2f);
        for (int k = 0; k < 3; k++)
            Assert.True(points[k].transform.position == new Vector3((k + 1) * 0.2f, 5, 0));
        // Within 10 m of the truck no pass runs.
        me.LastNavmeshPosition = new Vector3(12, 0, 0);
        EngineLoop.Run(2f);
        // The first point keeps its earlier spot at 0.2 instead of moving to the new start.
        Assert.True(points[0].transform.position == new Vector3(0.2f, 5, 0));
    }

    [Fact]
    public void A_line_without_a_point_prefab_removes_itself()
    {
        MapBacktrack backtrack = AddBacktrack();
        GameStandIn.GenerateLevel();
        // The line exists straight after generation. The prefab check happens only on the next
        // step.
        Assert.NotNull(backtrack.GetComponentInChildren<TruckLine>());
        EngineLoop.Step();
        Assert.True(Logged("TruckLine has no point prefab"));
        Assert.Null(backtrack.GetComponentInChildren<TruckLine>());
    }
}
