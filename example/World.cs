using System;
using System.Collections.Generic;
using UnityEngine;

namespace FlatHoe.Example
{
    /// <summary>
    /// Four zones around the origin with the ground at 10 + 0.5 x; a tree, a log, a stone rock, a
    /// copper-ore rock, a wall, a creature and a chest within 3 m of the origin, and a tree far off.
    /// The player holds the hoe with the level ground selected.
    /// </summary>
    public static class World
    {
        static readonly List<GameObject> _zones = new List<GameObject>();

        public static float BaseGround(float x) => 10f + 0.5f * x;

        /// <summary>A new world replaces the last one: its zones go, and the rest goes with its scene.</summary>
        public static void Build()
        {
            _zones.ForEach(UnityEngine.Object.Destroy);
            _zones.Clear();
            var main = new GameObject("_GameMain");
            var scene = main.AddComponent<ZNetScene>();
            main.AddComponent<ZoneSystem>();
            main.AddComponent<Game>();

            foreach (var (x, z) in new[] { (-32f, -32f), (32f, -32f), (-32f, 32f), (32f, 32f) })
            {
                var zone = new GameObject($"Zone {x} {z}");
                _zones.Add(zone);
                zone.transform.position = new Vector3(x, 0f, z);
                var hmap = zone.AddComponent<Heightmap>();
                int pitch = hmap.m_width + 1;
                hmap.m_baseHeights = new float[pitch * pitch];
                for (int i = 0; i < hmap.m_baseHeights.Length; i++)
                    hmap.m_baseHeights[i] = BaseGround(hmap.VertexMaskToWorld(i % pitch, i / pitch).x);
            }

            // Prefabs stay out of the scene, as the game's do.
            ZNetView.m_forceDisableInit = true;
            var tree = Prefab("Beech1", typeof(TreeBase));
            tree.GetComponent<TreeBase>().m_dropWhenDestroyed = Drops("Wood");
            var stone = Prefab("rock1", typeof(Destructible), typeof(DropOnDestroyed));
            stone.GetComponent<DropOnDestroyed>().m_dropWhenDestroyed = Drops("Stone");
            var copper = Prefab("rock_copper", typeof(MineRock5));
            copper.GetComponent<MineRock5>().m_dropItems = Drops("CopperOre");
            scene.m_prefabs.AddRange(new[]
            {
                tree, stone, copper, Prefab("Beech_log", typeof(TreeLog)), Prefab("wood_wall", typeof(Piece), typeof(WearNTear)),
                Prefab("Boar", typeof(Character)), Prefab("piece_chest_wood", typeof(Piece), typeof(Container))
            });
            var level = Prefab("levelground", typeof(Piece), typeof(TerrainOp));
            level.GetComponent<TerrainOp>().m_settings.m_level = true;
            var ring = new GameObject("_Circle");
            ring.transform.SetParent(level.transform);
            ring.AddComponent<CircleProjector>();
            ZNetView.m_forceDisableInit = false;

            Spawn("Beech1", 1f, 1f);
            Spawn("Beech_log", -1.5f, 0.5f);
            Spawn("rock1", 0.5f, -2f);
            Spawn("rock_copper", -2f, -1f);
            Spawn("wood_wall", 2f, -1.5f);
            Spawn("Boar", -0.5f, 2.5f);
            Spawn("piece_chest_wood", 2.5f, 0.5f);
            Spawn("Beech1", 20f, 20f);

            new GameObject("Player").AddComponent<Player>().SetSelectedPiece(level.GetComponent<Piece>());
        }

        /// <summary>An object of the scene made from its prefab, on the ground at x, z.</summary>
        public static GameObject Spawn(string prefab, float x, float z) =>
            UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), new Vector3(x, BaseGround(x), z), Quaternion.identity);

        static GameObject Prefab(string name, params Type[] parts)
        {
            var go = new GameObject(name);
            go.AddComponent<ZNetView>();
            foreach (var part in parts) go.AddComponent(part);
            return go;
        }

        static DropTable Drops(string item) =>
            new DropTable { m_drops = { new DropTable.DropData { m_item = new GameObject(item) } } };
    }
}
