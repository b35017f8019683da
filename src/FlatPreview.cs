using UnityEngine;

namespace FlatHoe
{
    /// <summary>
    /// Live preview of the area the flattening will cover. Three parts: a translucent plane over the area,
    /// an outline at the terrain edge, and a ring on the slope ground around it. The ring follows the slope
    /// outward, so the slope is visible before flattening, not only by its result. Built once and reused.
    /// </summary>
    internal class FlatPreview : MonoBehaviour
    {
        /// <summary>
        /// Alpha is the fourth component: the fill is faint, the outlines are almost opaque and the
        /// slope wall is in between.
        /// </summary>
        static readonly Color FillColor = new Color(0.15f, 1f, 0.28f, 0.22f);
        static readonly Color LineColor = new Color(0.25f, 1f, 0.35f, 0.95f);
        static readonly Color DepthColor = new Color(0.2f, 0.95f, 0.3f, 0.4f);

        /// <summary>
        /// The circle outline is a polygon with this many corners.
        /// </summary>
        const int CircleSegments = 48;
        /// <summary>
        /// This is kept divisible by 4 so each side gets the same number of points and every corner
        /// is itself a sample point. With 40, indices 0, 10, 20 and 30 land exactly on the corners.
        /// </summary>
        const int SquareSegments = 40;

        /// <summary>Small lift above the ground so the fill is not drawn under the grass.</summary>
        const float PlaneLift = 0.06f;

        static Material _fillMat;
        static Material _lineMat;
        static Material _depthMat;
        static bool _loggedShader;

        MeshFilter _fillFilter;
        MeshRenderer _fillRenderer;
        Mesh _fillMesh;

        MeshFilter _depthFilter;
        MeshRenderer _depthRenderer;
        Mesh _depthMesh;

        LineRenderer _border;
        LineRenderer _groundBorder;

        /// <summary>Largest height difference between the centre and the ground along the outline in the last refresh.</summary>
        public static float LastDepth { get; private set; }

        /// <summary>
        /// A null ghost is ignored. A preview already on the ghost is reused rather than added a
        /// second time.
        /// </summary>
        public static void Attach(GameObject ghost)
        {
            if (ghost == null) return;
            var c = ghost.GetComponent<FlatPreview>() ?? ghost.AddComponent<FlatPreview>();
            c.Ensure();
            c.Refresh();
        }

        /// <summary>The current mark width is the size of the preview outline.</summary>
        public static float Width => Plugin.CurrentRadius * 2f;

        // ------------------------------------------------------------------
        //  Construction
        // ------------------------------------------------------------------

        void Ensure()
        {
            EnsureMaterials();

            if (_fillFilter == null)
            {
                var t = Child("FlatPreviewFill");
                _fillFilter = t.gameObject.AddComponent<MeshFilter>();
                _fillRenderer = t.gameObject.AddComponent<MeshRenderer>();
                _fillMesh = new Mesh { name = "FlatPreviewFill" };
                _fillFilter.sharedMesh = _fillMesh;
                SetupRenderer(_fillRenderer, _fillMat);
            }

            if (_depthFilter == null)
            {
                var t = Child("FlatPreviewDepth");
                _depthFilter = t.gameObject.AddComponent<MeshFilter>();
                _depthRenderer = t.gameObject.AddComponent<MeshRenderer>();
                _depthMesh = new Mesh { name = "FlatPreviewDepth" };
                _depthFilter.sharedMesh = _depthMesh;
                SetupRenderer(_depthRenderer, _depthMat);
            }

            if (_border == null)
                _border = MakeLine("FlatPreviewBorder", LineColor, 0.08f);

            if (_groundBorder == null)
                _groundBorder = MakeLine("FlatPreviewGround", LineColor, 0.05f);
        }

        // ------------------------------------------------------------------
        //  Overlay: rebuilds the meshes and the outline from Plugin.CurrentRadius
        // ------------------------------------------------------------------

        /// <summary>
        /// Recomputes both outlines and the fill from the current radius and shape. Only this is called
        /// while adjusting, so dragging the scroll wheel does not rebuild the whole ghost model.
        /// </summary>
        public void Refresh()
        {
            // Refresh is public and can run before Attach, so the parts are built here if they are
            // still missing.
            if (_fillMesh == null) Ensure();

            // flat rings of the smoothing system - distracting while marking an area
            foreach (var ring in GetComponentsInChildren<CircleProjector>(true))
                ring.enabled = false;

            // A square follows the player's facing, a circle needs none
            var facing = Plugin.UseSquare ? Plugin.PlayerFlatRotation() : Quaternion.identity;

            // The parts sit on an object that is moved with the ghost, so set their rotation in world space
            AlignFacing(_fillFilter.transform, facing);
            AlignFacing(_depthFilter.transform, facing);
            AlignFacing(_border.transform, facing);
            AlignFacing(_groundBorder.transform, facing);

            // All points below are in the footprint's own frame, before the facing is applied. The
            // children carry the facing as their rotation, so only the ground sampling needs the
            // rotated world point.
            float radius = Plugin.CurrentRadius;
            bool square = Plugin.UseSquare;
            int n = square ? SquareSegments : CircleSegments;

            var center = transform.position;
            var ground = new Vector3[n];      // on the terrain edge
            var bottom = new Vector3[n];      // further out, on the ground at that point
            float deepest = 0f;

            // The ring follows the slope outward until the ground is within the edge slope of the
            // centre height, or until the edge width is reached.
            float slope = Plugin.EdgeSlope.Value;
            float outMax = Plugin.EdgeWidth;
            // The step is at least 0.5 so a narrow edge does not cause dense sampling, and the
            // search uses about 12 steps at most. An edge width of 3 gives a step of 0.5 (6
            // steps), and 24 gives a step of 2 (12 steps).
            float dr = Mathf.Max(0.5f, outMax / 12f);

            for (int i = 0; i < n; i++)
            {
                Vector3 p = PerimeterPoint(square, radius, i, n);
                // Ground is sampled where the rotated child will actually draw this point.
                float gBase = GroundY(center + facing * p);

                // Outline points stay at centre height plus the lift, which is the level the area
                // is flattened to, not the current ground.
                ground[i] = new Vector3(p.x, PlaneLift, p.z);
                // Only the edge points count towards the depth. The ring further out does not.
                deepest = Mathf.Max(deepest, Mathf.Abs(gBase - center.y));

                Vector3 dir = Outward(square, p);
                Vector3 bp = p;
                float gPrev = gBase;
                // The allowed difference grows by the edge slope per unit of distance after the
                // first step, plus 0.05. The first step therefore needs the ground within 0.05 of
                // the centre height to stop. With an edge width of 0 the loop never runs, and the
                // ring stays on the edge point at its own ground height.
                for (float r = dr; outMax > 0f && Mathf.Abs(gPrev - center.y) > slope * (r - dr) + 0.05f && r <= outMax; r += dr)
                {
                    bp = p + dir * r;
                    gPrev = GroundY(center + facing * bp);
                }
                // The height is relative to the centre because the lines and mesh use local
                // coordinates under the ghost.
                bottom[i] = new Vector3(bp.x, gPrev - center.y, bp.z);
            }

            LastDepth = deepest;

            BuildFill(ground);
            BuildSkirt(ground, bottom);
            SetLoop(_border, ground);
            SetLoop(_groundBorder, bottom);
            RestoreColors();
        }

        void BuildFill(Vector3[] ring)
        {
            int n = ring.Length;
            var verts = new Vector3[n + 1];
            verts[0] = new Vector3(0f, PlaneLift, 0f);
            for (int i = 0; i < n; i++)
                verts[i + 1] = ring[i];

            var tris = new int[n * 3];
            for (int i = 0; i < n; i++)
            {
                int t = i * 3;
                tris[t]     = 0;
                tris[t + 1] = i + 1;
                // The last triangle wraps back to vertex 1 to close the fan. With 48 segments, i =
                // 47 would need vertex 49, so it uses 1.
                tris[t + 2] = (i + 2 <= n) ? i + 2 : 1;
            }

            _fillMesh.Clear();
            _fillMesh.vertices = verts;
            _fillMesh.triangles = tris;
            _fillMesh.RecalculateNormals();
            _fillMesh.RecalculateBounds();
        }

        /// <summary>
        /// Side wall between the terrain edge and the ground further out: this shows how far the slope
        /// reaches, which can be far below the edge on a steep slope, before flattening.
        /// </summary>
        void BuildSkirt(Vector3[] top, Vector3[] bottom)
        {
            int n = top.Length;
            var verts = new Vector3[n * 2];
            var tris = new int[n * 6];

            for (int i = 0; i < n; i++)
            {
                verts[i] = top[i];
                verts[n + i] = bottom[i];
            }

            for (int i = 0; i < n; i++)
            {
                // The wrap to 0 joins the last wall quad to the first.
                int j = (i + 1) % n;
                int t = i * 6;

                tris[t]     = i;
                // Each quad is split into two triangles between edge points i and j and their
                // outer ring points at n + i and n + j.
                tris[t + 1] = j;
                tris[t + 2] = n + i;

                tris[t + 3] = j;
                tris[t + 4] = n + j;
                tris[t + 5] = n + i;
            }

            _depthMesh.Clear();
            _depthMesh.vertices = verts;
            _depthMesh.triangles = tris;
            _depthMesh.RecalculateNormals();
            _depthMesh.RecalculateBounds();
        }

        static void SetLoop(LineRenderer line, Vector3[] points)
        {
            line.loop = true;
            line.positionCount = points.Length;
            line.SetPositions(points);
        }

        /// <summary>
        /// Perimeter point on the footprint coordinates: for a circle it is a circle, for a square it is
        /// the border of the square with its corners in directions (±1, ±1)*radius.
        /// </summary>
        static Vector3 PerimeterPoint(bool square, float radius, int i, int count)
        {
            if (!square)
            {
                // Angle 0 is on +z and angle π/2 on +x, because sin and cos are swapped.
                float a = Mathf.PI * 2f * i / count;
                return new Vector3(Mathf.Sin(a) * radius, 0f, Mathf.Cos(a) * radius);
            }

            float side = radius * 2f;
            // s is the distance along the perimeter, which has a length of 4 × side. Sides are
            // walked in the order −z, +x, +z, −x. With radius 2 and 40 segments, side is 4 and the
            // points are 0.4 apart.
            float s = side * 4f * i / count;

            if (s < side)        return new Vector3(-radius + s, 0f, -radius);
            s -= side;
            if (s < side)        return new Vector3(radius, 0f, -radius + s);
            s -= side;
            if (s < side)        return new Vector3(radius - s, 0f, radius);
            s -= side;
            return new Vector3(-radius, 0f, radius - s);
        }

        static Vector3 Outward(bool square, Vector3 local)
        {
            if (!square)
                return local.sqrMagnitude > 1e-4f ? local.normalized : Vector3.forward;

            float ax = Mathf.Abs(local.x);
            float az = Mathf.Abs(local.z);
            // Corner points push out diagonally, so the ring bends around the corner instead of
            // jumping between two side directions.
            if (Mathf.Abs(ax - az) < 0.01f)
                return new Vector3(Mathf.Sign(local.x), 0f, Mathf.Sign(local.z)).normalized;

            return ax > az ? new Vector3(Mathf.Sign(local.x), 0f, 0f)
                           : new Vector3(0f, 0f, Mathf.Sign(local.z));
        }

        static float GroundY(Vector3 world)
        {
            if (ZoneSystem.instance != null)
                return ZoneSystem.instance.GetGroundHeight(world);

            // The ray starts 80 above and reaches 200, so it finds ground from 80 above down to
            // 120 below the point.
            if (Physics.Raycast(world + Vector3.up * 80f, Vector3.down, out var hit, 200f))
                return hit.point.y;

            // With no hit, the point's own height is used, which is the centre height. That point
            // then adds no depth.
            return world.y;
        }

        static void AlignFacing(Transform t, Quaternion facing)
        {
            if (t == null) return;
            // Rotation is set in world space, so turning the ghost does not turn the square away
            // from the player's facing.
            t.rotation = facing;
            // The part is pinned to the ghost's position on every refresh.
            t.position = t.parent != null ? t.parent.position : t.position;
            t.localScale = Vector3.one;
        }

        // ------------------------------------------------------------------
        //  Setup helpers
        // ------------------------------------------------------------------

        Transform Child(string name)
        {
            var existing = transform.Find(name);
            if (existing != null) return existing;

            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            // Parts share the ghost's layer so that cameras and raycasts treat them the same as
            // the ghost.
            go.layer = gameObject.layer;
            return go.transform;
        }

        LineRenderer MakeLine(string name, Color color, float width)
        {
            var line = Child(name).gameObject.AddComponent<LineRenderer>();

            line.sharedMaterial = _lineMat;
            // Local space means the points follow the child's position and facing rotation.
            line.useWorldSpace = false;
            line.loop = true;
            line.widthMultiplier = width;
            line.numCapVertices = 2;
            line.numCornerVertices = 2;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;

            // colours are usually taken from the gradient instead of the material
            line.startColor = color;
            line.endColor = color;
            line.textureMode = LineTextureMode.Stretch;
            return line;
        }

        static void SetupRenderer(MeshRenderer renderer, Material material)
        {
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        }

        /// <summary>
        /// Materials and line colours are reassigned on every refresh, so anything that changed
        /// them on the ghost is overwritten.
        /// </summary>
        void RestoreColors()
        {
            if (_fillRenderer != null) _fillRenderer.sharedMaterial = _fillMat;
            if (_depthRenderer != null) _depthRenderer.sharedMaterial = _depthMat;
            if (_border != null)
            {
                _border.sharedMaterial = _lineMat;
                _border.startColor = LineColor;
                _border.endColor = LineColor;
            }
            if (_groundBorder != null)
            {
                _groundBorder.sharedMaterial = _lineMat;
                _groundBorder.startColor = LineColor;
                _groundBorder.endColor = LineColor;
            }
        }

        static void EnsureMaterials()
        {
            // Materials are static and shared by every preview, and they are created only once.
            if (_fillMat != null) return;

            var shader = FindShader();

            _fillMat = new Material(shader) { color = FillColor };
            _depthMat = new Material(shader) { color = DepthColor };
            _lineMat = new Material(shader) { color = LineColor };

            foreach (var m in new[] { _fillMat, _depthMat, _lineMat })
            {
                // No depth write and the transparent queue (3000) keep the translucent parts from
                // hiding what lies behind them.
                m.SetInt("_ZWrite", 0);
                m.renderQueue = 3000;

                // The colour is copied to every common colour property because the shader found
                // can be any of several.
                if (m.HasProperty("_Color")) m.SetColor("_Color", m.color);
                if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", m.color);
                if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", m.color);
            }
        }

        /// <summary>
        /// Finds the first available shader from a fixed list of common transparent and unlit shaders.
        /// </summary>
        static Shader FindShader()
        {
            var names = new[]
            {
                "Sprites/Default",
                "Legacy Shaders/Particles/Alpha Blended",
                "Particles/Standard Unlit",
                "Unlit/Color",
                "Legacy Shaders/Transparent/Diffuse",
                "UI/Default",
                "Universal Render Pipeline/Unlit",
                "Hidden/Internal-Colored"
            };

            foreach (var name in names)
            {
                var shader = Shader.Find(name);
                if (shader != null)
                {
                    // The chosen shader is logged once per session, not on every preview.
                    if (!_loggedShader)
                    {
                        _loggedShader = true;
                        Plugin.LogInfo("Preview shader: " + name);
                    }
                    return shader;
                }
            }

            // This fallback is used only when none of the listed shaders exist.
            return Shader.Find("Standard") ?? Shader.Find("Diffuse");
        }
    }
}
