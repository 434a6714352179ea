/*
 * Holds the shared enemy and pack builders for the enemy-drop tests and checks which pack an orb
 * drop brings. EnemyDrops.Pack registers a pack item in the stats item dictionary under its name.
 * EnemyDrops.Kill adds an enemy and hurts it for 1000. The test expects the pack to match the
 * enemy's difficulty and to carry the spawned-item tracker. While KeepEnemyDropsInWorld is on, the
 * pack is expected on the walkable area rather than by the kill point.
 */
using System.Linq;
using NorsaVel.Features;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace NorsaVel.Tests
{
    // Enemies and health-pack items for the enemy-drop tests (J15-J20).
    internal static class EnemyDrops
    {
        /// <summary>
        /// A gnome never spawns a valuable, whatever valuable says; 1000 damage is far above the
        /// default 100 health seen in J26.
        /// </summary>
        public static EnemyHealth Kill(Vector3 at, EnemyParent.Difficulty d = 0, bool valuable = true, bool gnome = false)
        {
            EnemyHealth h = GameStandIn.AddEnemy(at, d).Enemy.Health;
            if (gnome) h.gameObject.AddComponent<EnemyGnome>();
            h.spawnValuable = valuable && !gnome;
            h.Hurt(1000, Vector3.zero);
            return h;
        }

        // A healthPack item: body and green-plus materials, a prop light, an icon maker.
        public static Item Pack(string name, int heal)
        {
            // The mesh, light and icon prefabs are parented under the item root below, so they
            // travel with each spawned pack.
            GameObject p = EngineLoop.CreatePrefab(name), mesh = EngineLoop.CreatePrefab("M"), light = EngineLoop.CreatePrefab("L"), icon = EngineLoop.CreatePrefab("I");
            foreach (GameObject c in new[] { mesh, light, icon }) c.transform.SetParent(p.transform);
            p.AddComponent<Rigidbody>(); p.AddComponent<PhysGrabObject>(); p.AddComponent<PhysGrabObjectImpactDetector>();
            p.AddComponent<ItemAttributes>(); icon.AddComponent<SemiIconMaker>(); light.AddComponent<Light>(); light.AddComponent<PropLight>();
            p.AddComponent<ItemHealthPack>().healAmount = heal;
            Color green = new Color(0.1f, 0.8f, 0.2f);
            var plus = new Material(Shader.Find("Standard"));
            plus.SetColor("_EmissionColor", green);
            plus.EnableKeyword("_EMISSION");
            var map = new Texture2D(1, 1);
            map.SetPixel(0, 0, green);
            plus.SetTexture("_EmissionMap", map);
            // Material 0 is a plain body on the same shader; material 1 carries the green emission
            // and a 1x1 emission map of the same green, which J18 expects to be replaced.
            mesh.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material(plus.shader), plus };
            Item item = ScriptableObject.CreateInstance<Item>();
            item.name = name; item.itemType = SemiFunc.itemType.healthPack; item.prefab = new Item.PrefabRef { Prefab = p };
            // Stores the item under its name, replacing any earlier entry of that name, and
            // returns it.
            return StatsManager.instance.itemDictionary[name] = item;
        }
    }

    public class J20_HealthPackFromEnemyTests : HostTest
    {
        public J20_HealthPackFromEnemyTests(HostFixture host) : base(host) { }

        [Fact]
        public void An_orb_drop_brings_the_pack_of_its_difficulty_tracked_and_inside_the_world()
        {
            // Registered as L, S, M, so the expected S, M, L for difficulties 0, 1, 2 does not
            // simply follow registration order.
            EnemyDrops.Pack("L", 100); EnemyDrops.Pack("S", 25); EnemyDrops.Pack("M", 50);
            NavMesh.AddWalkableArea(new Bounds(Vector3.zero, new Vector3(10f, 0f, 10f)));
            ItemHealthPack Drop(int d)
            {
                // Kills happen 20 units above the walkable area, so a drop kept in the world has
                // to be moved down.
                EnemyDrops.Kill(new Vector3(0f, 20f, 0f), (EnemyParent.Difficulty)d);
                return Object.FindObjectsOfType<ItemHealthPack>().Last();
            }
            Assert.Equal(new[] { "S(Clone)", "M(Clone)", "L(Clone)" }, new[] { 0, 1, 2 }.Select(d => Drop(d).name));
            ItemHealthPack pack = Drop(0);
            // With KeepEnemyDropsInWorld on, the pack ends at (0, 1.6, 0) on the walkable plane
            // instead of near height 20.
            Assert.True(pack.transform.position == new Vector3(0f, 1.6f, 0f));
            Assert.NotNull(pack.GetComponent<SISL_SpawnedItemTracker>());

            Set("Shop Items - Spawning", "KeepEnemyDropsInWorld", false);
            // With it off, the pack sits one unit above the kill point, so (0, 20, 0) becomes (0,
            // 21, 0).
            Assert.True(Drop(0).transform.position == new Vector3(0f, 21f, 0f));
            EnemyDrops.Kill(Vector3.zero, valuable: false);
            // The five packs all come from Drop calls: three, then one, then one more; the
            // orb-less kill adds none here.
            Assert.Equal(5, Object.FindObjectsOfType<ItemHealthPack>().Length);
        }
    }
}
