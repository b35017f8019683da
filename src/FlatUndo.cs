/*
 * Records the state of an area before each flattening and puts it back on undo. BeforePlace takes
 * a snapshot of the terrain deltas of each heightmap within a square around the centre. If
 * clearing is on, it also destroys matching trees and rocks, recording each one's prefab name and
 * transform. The step goes onto a history capped by UndoHistory, which drops the oldest entries
 * first. Undo removes the newest step, writes the saved terrain values back by index, resets grass
 * over the same square and recreates the recorded objects. BeforePlace has to run before the
 * terrain changes, or the snapshot would hold the flattened values.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace FlatHoe
{
    /// <summary>
    /// Undo for flattening. Terrain: a snapshot of m_levelDelta etc. taken before placing is restored in full.
    /// Trees and rocks destroyed by clearing are recreated from their prefab, as they were.
    /// </summary>
    internal static class FlatUndo
    {
        /// <summary>
        /// One undo entry; Center and Extent give the square used both to pick terrain vertices and
        /// to reset grass on undo.
        /// </summary>
        class Step
        {
            public Vector3 Center;
            public float Extent;
            public readonly List<TerrainPatch> Terrain = new List<TerrainPatch>();
            public readonly List<RemovedObject> Removed = new List<RemovedObject>();
        }

        /// <summary>
        /// Parallel arrays: entry p of Level, Smooth, ModifiedHeight, Paint and ModifiedPaint
        /// belongs to index Indices[p] of the compiler's own arrays, and only those indices are
        /// written back.
        /// </summary>
        class TerrainPatch
        {
            public TerrainComp Comp;
            public int[] Indices;
            public float[] Level, Smooth;
            public bool[] ModifiedHeight;
            public Color[] Paint;
            public bool[] ModifiedPaint;
        }

        struct RemovedObject
        {
            public string Prefab;
            public Vector3 Position;
            public Quaternion Rotation;
            public Vector3 Scale;
        }

        /// <summary>
        /// Ordered oldest first; Undo always takes the last element.
        /// </summary>
        static readonly List<Step> _history = new List<Step>();

        /// <summary>The square covers the circumradius, plus EdgeMargin so the whole slope is snapshot before it is flattened.</summary>
        const float EdgeMargin = 3f;
        /// <summary>
        /// Objects whose height differs from the centre by more than this are not cleared, even if
        /// they lie inside the mark horizontally.
        /// </summary>
        const float MaxHeightDiff = 30f;

        public static int Count => _history.Count;

        public static void Clear()
        {
            _history.Clear();
        }

        /// <summary>Snapshot before flattening: without it there is nothing to undo.</summary>
        public static void BeforePlace(Vector3 center, Quaternion rot)
        {
            float radius = Plugin.CurrentRadius;
            bool square = Plugin.UseSquare;
            var forward = rot * Vector3.forward;

            // Half-size of the snapshot square: 1.42 is just above the square root of two, so a
            // rotated square mark's corners stay inside. Example: radius 4, EdgeWidth 2 gives 5.68
            // + 2 + 3 = 10.68.
            var step = new Step
            {
                Center = center,
                Extent = radius * 1.42f + Plugin.EdgeWidth + EdgeMargin
            };

            SnapshotTerrain(step);

            if (Plugin.ClearObjects.Value)
                ClearObjects(step, center, forward, radius, square);

            _history.Add(step);

            // At least one step is kept even if the setting is zero or negative; extra steps are
            // dropped from the front, so the oldest go first.
            int max = Mathf.Max(1, Plugin.UndoHistory.Value);
            while (_history.Count > max)
                _history.RemoveAt(0);
        }

        public static void Undo()
        {
            var player = Player.m_localPlayer;

            if (_history.Count == 0)
            {
                player?.Message(MessageHud.MessageType.Center, Loc.IsRussian ? "Нечего отменять" : "Nothing to undo");
                return;
            }

            // Last in, first out: the most recent flattening is reverted first.
            var step = _history[_history.Count - 1];
            _history.RemoveAt(_history.Count - 1);

            foreach (var t in step.Terrain)
                RestoreTerrain(t);

            // Uses the step's own centre and extent so grass is regenerated over exactly the area
            // whose heights were restored.
            if (ClutterSystem.instance != null)
                ClutterSystem.instance.ResetGrass(step.Center, step.Extent);

            // Counts only objects whose prefab could still be found and instantiated.
            int restored = 0;
            foreach (var r in step.Removed)
                if (RestoreObject(r)) restored++;

            player?.Message(MessageHud.MessageType.Center,
                Loc.IsRussian ? $"Отменено (осталось {_history.Count})" : $"Undone ({_history.Count} left)");

            Plugin.LogInfo($"Undo: terrain zones {step.Terrain.Count}, objects restored {restored}/{step.Removed.Count}.");
        }

        static void SnapshotTerrain(Step step)
        {
            var comps = new List<Heightmap>();
            // Gathers every heightmap overlapping the square; the compiler's delta arrays are
            // private, so Traverse reads them by reflection.
            Heightmap.FindHeightmap(step.Center, step.Extent, comps);

            foreach (var hmap in comps)
            {
                var comp = hmap.GetAndCreateTerrainCompiler();
                if (comp == null) continue;

                var fields = Traverse.Create(comp);
                var levelDelta = fields.Field<float[]>("m_levelDelta").Value;
                var smoothDelta = fields.Field<float[]>("m_smoothDelta").Value;
                var modifiedHeight = fields.Field<bool[]>("m_modifiedHeight").Value;
                var paint = fields.Field<Color[]>("m_paintMask").Value;
                var modifiedPaint = fields.Field<bool[]>("m_modifiedPaint").Value;
                int pitch = fields.Field<int>("m_pitch").Value;

                // Compilers without level or paint data, or with no valid pitch, have nothing to
                // save.
                if (levelDelta == null || paint == null || pitch <= 0) continue;

                int count = Mathf.Min(levelDelta.Length, paint.Length);
                var picked = new List<int>();

                for (int i = 0; i < count; i++)
                {
                    // Converts the flat index back to grid coordinates, index = y * pitch + x.
                    // Example: pitch 65, i 130 gives x 0, y 2.
                    int x = i % pitch;
                    int y = i / pitch;
                    var w = hmap.VertexMaskToWorld(x, y);

                    // Axis-aligned world test, not rotated with the mark; the 1.42 factor in
                    // Extent makes this cover a rotated square.
                    if (Mathf.Abs(w.x - step.Center.x) > step.Extent || Mathf.Abs(w.z - step.Center.z) > step.Extent)
                        continue;

                    picked.Add(i);
                }

                // A heightmap that overlaps only by bounds may have no vertex inside the square,
                // so it gets no patch.
                if (picked.Count == 0) continue;

                var patch = new TerrainPatch
                {
                    Comp = comp,
                    Indices = picked.ToArray(),
                    Level = new float[picked.Count],
                    Smooth = new float[picked.Count],
                    ModifiedHeight = new bool[picked.Count],
                    Paint = new Color[picked.Count],
                    ModifiedPaint = new bool[picked.Count]
                };

                for (int p = 0; p < picked.Count; p++)
                {
                    int i = picked[p];
                    patch.Level[p] = levelDelta[i];
                    patch.Smooth[p] = smoothDelta[i];
                    patch.ModifiedHeight[p] = modifiedHeight[i];
                    patch.Paint[p] = paint[i];
                    patch.ModifiedPaint[p] = modifiedPaint[i];
                }

                step.Terrain.Add(patch);
            }
        }

        static void RestoreTerrain(TerrainPatch patch)
        {
            // The compiler compares equal to null once Unity has destroyed it, as happens when its
            // zone unloads.
            if (patch.Comp == null)
            {
                Plugin.LogWarning("Undo: terrain zone is no longer loaded, skipped.");
                return;
            }

            var fields = Traverse.Create(patch.Comp);
            var nview = fields.Field<ZNetView>("m_nview").Value;
            var hmap = fields.Field<Heightmap>("m_hmap").Value;

            if (nview == null || !nview.IsValid() || hmap == null) return;

            // Takes ownership of the zone's network object before the restored data is saved to
            // it.
            nview.ClaimOwnership();

            var levelDelta = fields.Field<float[]>("m_levelDelta").Value;
            var smoothDelta = fields.Field<float[]>("m_smoothDelta").Value;
            var modifiedHeight = fields.Field<bool[]>("m_modifiedHeight").Value;
            var paint = fields.Field<Color[]>("m_paintMask").Value;
            var modifiedPaint = fields.Field<bool[]>("m_modifiedPaint").Value;

            // Writes back only the saved indices, so terrain outside the snapshot square keeps any
            // later edits.
            for (int p = 0; p < patch.Indices.Length; p++)
            {
                int i = patch.Indices[p];
                levelDelta[i] = patch.Level[p];
                smoothDelta[i] = patch.Smooth[p];
                modifiedHeight[i] = patch.ModifiedHeight[p];
                paint[i] = patch.Paint[p];
                modifiedPaint[i] = patch.ModifiedPaint[p];
            }

            // saves the deltas to the zone and refreshes the heightmap
            fields.Method("Save", new object[] { false }).GetValue();
            // Save runs first so the heightmap rebuilds from the restored deltas.
            hmap.Poke(false);
        }

        /// <summary>
        /// Destroys the trees and rocks inside the mark and records them so undo can recreate them.
        /// Living creatures, buildings, items on the ground and containers are left alone.
        /// </summary>
        static void ClearObjects(Step step, Vector3 center, Vector3 forward, float radius, bool square)
        {
            var scene = ZNetScene.instance;
            if (scene == null) return;

            // All networked objects the scene currently has loaded, read from a private field.
            var instances = Traverse.Create(scene).Field<Dictionary<ZDO, ZNetView>>("m_instances").Value;
            if (instances == null) return;

            // Targets are collected first and destroyed in a second loop, so the dictionary is not
            // changed while it is being enumerated.
            var targets = new List<ZNetView>();

            foreach (var entry in instances.Values)
            {
                if (entry == null || !entry.IsValid()) continue;

                var p = entry.transform.position;
                if (Mathf.Abs(p.y - center.y) > MaxHeightDiff) continue;
                if (!InArea(p, center, forward, radius, square)) continue;
                if (!IsClearable(entry.gameObject)) continue;

                targets.Add(entry);
            }

            foreach (var netView in targets)
            {
                var go = netView.gameObject;

                // The prefab name and transform are recorded before destruction, while the object
                // is still valid.
                step.Removed.Add(new RemovedObject
                {
                    Prefab = Utils.GetPrefabName(go),
                    Position = go.transform.position,
                    Rotation = go.transform.rotation,
                    Scale = go.transform.localScale
                });

                // Ownership is claimed before destroying so the removal is made by this client as
                // owner.
                netView.ClaimOwnership();
                scene.Destroy(go);
            }

            if (targets.Count > 0)
                Plugin.LogInfo($"Cleared {targets.Count} trees / rocks.");
        }

        static bool RestoreObject(RemovedObject removed)
        {
            var scene = ZNetScene.instance;
            // A prefab name that no longer resolves returns false, which Undo counts as not
            // restored.
            var prefab = scene != null ? scene.GetPrefab(removed.Prefab) : null;
            if (prefab == null) return false;

            var go = Object.Instantiate(prefab, removed.Position, removed.Rotation);

            // a synced scale is set through ZNetView
            var nview = go.GetComponent<ZNetView>();
            // When the prefab syncs its initial scale, the scale goes through ZNetView so other
            // clients receive it; otherwise only the local transform is set.
            if (nview != null && nview.m_syncInitialScale)
                nview.SetLocalScale(removed.Scale);
            else
                go.transform.localScale = removed.Scale;

            return true;
        }

        /// <summary>A point is inside a square mark in its own coordinates, not in world coordinates.</summary>
        static bool InArea(Vector3 pos, Vector3 center, Vector3 forward, float radius, bool square)
        {
            // Height is ignored here; vertical distance is limited separately by MaxHeightDiff.
            var d = pos - center;
            d.y = 0f;

            if (!square)
                return d.sqrMagnitude <= radius * radius;

            forward.y = 0f;
            // A rotation facing straight up or down leaves no horizontal forward, so world forward
            // is used.
            if (forward.sqrMagnitude < 1e-4f) forward = Vector3.forward;
            forward.Normalize();
            // Right is forward turned 90 degrees clockwise about Y. Example: forward (0,0,1) gives
            // right (1,0,0), so along = d.x and across = d.z, and the mark is a square of
            // half-side radius.
            var right = new Vector3(forward.z, 0f, -forward.x);

            float along = d.x * right.x + d.z * right.z;
            float across = d.x * forward.x + d.z * forward.z;
            return Mathf.Abs(along) <= radius && Mathf.Abs(across) <= radius;
        }

        /// <summary>Only trees, logs and rocks are cleared. Constructions, creatures, items and containers stay; ore deposits stay if configured.</summary>
        static bool IsClearable(GameObject go)
        {
            // The exclusions are checked first, so a tree or rock that also carries one of these
            // components is kept.
            if (go.GetComponent<Piece>() != null) return false;
            if (go.GetComponent<WearNTear>() != null) return false;
            if (go.GetComponent<Character>() != null) return false;
            if (go.GetComponent<ItemDrop>() != null) return false;
            if (go.GetComponent<Container>() != null) return false;
            if (go.GetComponent<SpawnArea>() != null) return false;

            bool keepOres = Plugin.KeepOreDeposits.Value;

            var tree = go.GetComponent<TreeBase>();
            // With keepOres off every tree clears; with it on, only trees whose drops contain no
            // ore-like item clear.
            if (tree != null)
                return !keepOres || !HasOre(tree.m_dropWhenDestroyed);

            if (go.GetComponent<TreeLog>() != null)
                return true;

            var rock5 = go.GetComponent<MineRock5>();
            if (rock5 != null)
                return !keepOres || !HasOre(rock5.m_dropItems);

            var rock = go.GetComponent<MineRock>();
            if (rock != null)
                return !keepOres || !HasOre(rock.m_dropItems);

            // A Destructible without DropOnDestroyed has no drop table to inspect, so it is always
            // cleared.
            if (go.GetComponent<Destructible>() != null)
            {
                var drop = go.GetComponent<DropOnDestroyed>();
                return !keepOres || drop == null || !HasOre(drop.m_dropWhenDestroyed);
            }

            // Anything not matched above stays in place.
            return false;
        }

        /// <summary>Ore, scrap, crystal and obsidian drops mark an ore deposit. Everything else that falls out of a tree or a rock counts as scenery.</summary>
        static bool HasOre(DropTable table)
        {
            // A missing table or drop list counts as no ore.
            if (table?.m_drops == null) return false;

            foreach (var d in table.m_drops)
            {
                if (d.m_item == null) continue;
                var name = d.m_item.name;
                // Case-sensitive substring match on the dropped item's object name.
                if (name.Contains("Ore") || name.Contains("Scrap") || name.Contains("Obsidian") || name.Contains("Crystal"))
                    return true;
            }

            return false;
        }
    }
}
