using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace FlatHoe
{
    /// <summary>
    /// The flattening itself: the mark goes to the centre height, and the ground around it, up to the
    /// edge width away, is pulled to within the edge slope of it. The mark is a circle, or a square
    /// turned to the facing as FlatPreview draws it and FlatUndo tests it.
    /// </summary>
    internal static class FlatTerrain
    {
        public static void Flatten(Vector3 center, Quaternion rot)
        {
            float radius = Plugin.CurrentRadius;
            bool square = Plugin.UseSquare;
            float edge = Plugin.EdgeWidth;
            float slope = Plugin.EdgeSlope.Value;
            var toMark = Quaternion.Inverse(rot);

            var comps = new List<Heightmap>();
            // The square's corner is radius × √2 from the centre.
            Heightmap.FindHeightmap(center, radius * 1.42f + edge, comps);

            foreach (var hmap in comps)
            {
                var comp = hmap.GetAndCreateTerrainCompiler();
                if (comp == null) continue;

                var fields = Traverse.Create(comp);
                var nview = fields.Field<ZNetView>("m_nview").Value;
                if (nview == null || !nview.IsValid()) continue;

                // Ownership is claimed before the write so the save that follows happens as owner.
                nview.ClaimOwnership();

                var levelDelta = fields.Field<float[]>("m_levelDelta").Value;
                var modifiedHeight = fields.Field<bool[]>("m_modifiedHeight").Value;
                int pitch = fields.Field<int>("m_pitch").Value;

                for (int i = 0; i < levelDelta.Length; i++)
                {
                    int x = i % pitch;
                    int y = i / pitch;
                    // The vertex in the mark's own frame, where the square's sides run along x and z.
                    var local = toMark * (hmap.VertexMaskToWorld(x, y) - center);
                    float outside = OutsideDistance(local, radius, square);
                    if (outside > edge) continue;

                    // Inside the mark the allowed difference is 0; on the edge it grows with the distance.
                    float height = hmap.GetHeight(x, y);
                    float allowed = slope * outside;
                    float target = Mathf.Clamp(height, center.y - allowed, center.y + allowed);
                    if (target == height) continue;

                    levelDelta[i] += target - height;
                    modifiedHeight[i] = true;
                }

                // saves the deltas to the zone and refreshes the heightmap
                fields.Method("Save", new object[] { false }).GetValue();
                hmap.Poke(false);
            }
        }

        /// <summary>How far a point, in the mark's frame, lies outside the mark; 0 inside or on its border.</summary>
        static float OutsideDistance(Vector3 local, float radius, bool square)
        {
            local.y = 0f;
            if (!square)
                return Mathf.Max(0f, local.magnitude - radius);

            float dx = Mathf.Max(0f, Mathf.Abs(local.x) - radius);
            float dz = Mathf.Max(0f, Mathf.Abs(local.z) - radius);
            return Mathf.Sqrt(dx * dx + dz * dz);
        }
    }
}
