/*
 * Checks the MapCustom markers added to enemies and players. Enemies get red markers whose sprite
 * shape depends on difficulty, and the marker goes on the enemy's rigidbody object when it has
 * one. Players get markers in their own colour. Markers and their map entities go away on despawn
 * or death, and a revive brings the player's marker back. A second test turns the marker settings
 * off and checks that ExploreAllRooms marks rooms explored only when a level is generated inside a
 * level.
 */
using UnityEngine;
using Xunit;

namespace NorsaVel.Tests;

public class J29_BetterMapTests : HostTest
{
    public J29_BetterMapTests(HostFixture host) : base(host) { }

    [Fact]
    public void Enemies_get_red_shaped_markers_and_players_markers_in_their_colour()
    {
        PlayerAvatar me = GameStandIn.AddPlayer("1", "me");
        me.color = new Color(0.2f, 0.6f, 1f);
        GameStandIn.GenerateLevel();
        EnemyParent e1 = GameStandIn.AddEnemy(Vector3.zero, EnemyParent.Difficulty.Difficulty1);
        EnemyParent e2 = GameStandIn.AddEnemy(Vector3.zero, EnemyParent.Difficulty.Difficulty2);
        EnemyParent e3 = GameStandIn.AddEnemy(Vector3.zero, EnemyParent.Difficulty.Difficulty3);
        // e3 has a rigidbody, so its marker is expected on that rigidbody object rather than on
        // the enemy.
        e3.Enemy.Rigidbody = new GameObject("Rigidbody").AddComponent<EnemyRigidbody>();
        e3.Enemy.HasRigidbody = true;
        // e2 is spawned twice; the Single assertion below shows that a repeated spawn adds no
        // second marker.
        e1.SpawnRPC(); e2.SpawnRPC(); e2.SpawnRPC(); e3.SpawnRPC();
        EngineLoop.Step();
        // The marker texture for Difficulty1 is 5 pixels wide.
        Assert.Equal(5, Assert.Single(e1.Enemy.GetComponents<MapCustom>()).sprite.texture.width);
        MapCustom circle = Assert.Single(e2.Enemy.GetComponents<MapCustom>());
        Texture2D triangle = Assert.Single(e3.Enemy.Rigidbody.GetComponents<MapCustom>()).sprite.texture;
        // Pixel (9,5) is white on the circle and clear on the triangle, which tells the two shapes
        // apart.
        Assert.True(circle.sprite.texture.GetPixel(9, 5) == Color.white && triangle.GetPixel(9, 5) == Color.clear);
        Assert.True(circle.mapCustomEntity.spriteRenderer.color == Color.red);
        e2.DespawnRPC();
        EngineLoop.Step();
        // Despawning removes both the component and the map entity it had created.
        Assert.True(e2.Enemy.GetComponent<MapCustom>() == null && circle.mapCustomEntity == null);

        MapCustom mine = me.GetComponent<MapCustom>();
        Assert.True(mine.mapCustomEntity.spriteRenderer.color == me.color);
        // Death drops the player's marker. After ReviveRPC a new marker appears, again in the
        // player's colour.
        me.PlayerDeath(0);
        EngineLoop.Step();
        Assert.True(me.GetComponent<MapCustom>() == null && mine.mapCustomEntity == null);
        me.ReviveRPC(false);
        EngineLoop.Step();
        Assert.True(me.GetComponent<MapCustom>().mapCustomEntity.spriteRenderer.color == me.color);
    }

    [Fact]
    public void Settings_off_add_no_markers_and_ExploreAllRooms_explores_rooms_only_in_a_level()
    {
        Set("Better Map - Display", "ShowEnemies", false);
        Set("Better Map - Display", "ShowTeammates", false);
        Set("Better Map - Gameplay", "ExploreAllRooms", true);
        PlayerAvatar me = GameStandIn.AddPlayer("1", "me");
        RoomVolume room = new GameObject("Room").AddComponent<RoomVolume>();
        LevelGenerator level = GameStandIn.GenerateLevel();
        EnemyParent enemy = GameStandIn.AddEnemy(Vector3.zero);
        enemy.SpawnRPC();
        Assert.True(room.Explored);
        Assert.True(me.GetComponent<MapCustom>() == null && enemy.Enemy.GetComponent<MapCustom>() == null);
        // After ChangeLevel(true, false), the test name ties this case to not being in a level, so
        // GenerateDone must leave the reset room unexplored.
        RunManager.instance.ChangeLevel(true, false);
        room.Explored = false;
        level.GenerateDone();
        Assert.False(room.Explored);
    }
}
