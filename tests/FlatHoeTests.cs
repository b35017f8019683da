/*
 * Tests the plug-in through the same text commands the host reads. Run swaps Console.Out for a
 * StringWriter, so each test can assert on the plug-in's log and messages. xUnit constructs the
 * class once per test: the static constructor runs once, and the instance constructor resets all
 * shared static state before each test. That state includes the config entries on the single
 * plug-in, Plugin's radius and shape, FlatUndo and the language. The helpers reach the ghost, the
 * scene's instances and the heightmaps through Traverse, reading non-public fields by name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FlatHoe.Example;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace FlatHoe.Tests
{
    /// <summary>
    /// Each job as the host drives it: the example's world, its input lines, the game's PlacePiece
    /// and Logout. The plug-in is loaded once; every test gets a new world and the default settings.
    /// </summary>
    public class FlatHoeTests
    {
        /// <summary>
        /// The order matches the expected default values asserted in
        /// Start_BindsTheConfigAndPatchesTheGame.
        /// </summary>
        static readonly string[] Keys = { "StartRadius", "EdgeWidth", "EdgeSlope", "ClearObjects", "KeepOreDeposits", "UndoHistory", "UndoKey", "ShapeKey" };
        static readonly string StartLog;
        static readonly Dictionary<string, object> Defaults;

        static FlatHoeTests()
        {
            // The load log appears only on the first Start, because later calls return before
            // loading, so it is captured here once.
            StartLog = Run(Host.Start);
            // Read before any test changes a setting, so these are the bound defaults.
            Defaults = Keys.ToDictionary(k => k, k => Host.Plugin.Config[k].BoxedValue);
        }

        public FlatHoeTests()
        {
            Host.Start();
            // Config entries live on the one plug-in and would otherwise carry one test's "set"
            // lines into the next test.
            foreach (var (key, value) in Defaults) Host.Plugin.Config[key].BoxedValue = value;
            // The radius and the shape are static and are not reset by the config, so they are set
            // back by hand.
            Plugin.CurrentRadius = (float)Defaults["StartRadius"];
            Plugin.UseSquare = false;
            FlatUndo.Clear();
            Localization.instance.SetLanguage("English");
        }

        [Fact]
        public void Start_BindsTheConfigAndPatchesTheGame()
        {
            Assert.Contains("[Info   :FlatHoe] FlatHoe 1.0.0 loaded.", StartLog);
            Assert.Equal(new object[] { 4f, 3f, 1f, true, true, 10, KeyCode.Z, KeyCode.Q }, Keys.Select(k => Defaults[k]));
            Assert.Contains("flathoe", Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), "PlacePiece")).Prefixes.Select(p => p.owner));
            Assert.Contains("flathoe", Harmony.GetPatchInfo(AccessTools.Method(typeof(Game), "Logout")).Postfixes.Select(p => p.owner));
        }

        [Fact]
        public void Preview_OnTheGhostFollowsTheAimAndTheFacing()
        {
            Run("aim 2 0");
            Assert.All(Ghost().GetComponentsInChildren<CircleProjector>(true), ring => Assert.False(ring.enabled));
            var border = Outline("FlatPreviewBorder");
            Assert.Equal(48, border.Length);
            // All 48 border points lie 4 from the aim point (2, 0) in the horizontal plane, which
            // is the default StartRadius. They all share one height.
            Assert.All(border, p => { Assert.Equal(4f, (p - new Vector3(2f, p.y, 0f)).magnitude, 3); Assert.Equal(11.06f, p.y, 3); });
            Assert.Equal(2f, FlatPreview.LastDepth, 3);
            // Ground rising 0.5 a metre never comes within slope 1 of the centre, so the ring stops at
            // the edge width; with slope 3 it stops 1 m out.
            Near(new Vector3(9f, 14.5f, 0f), Outline("FlatPreviewGround")[12]);
            Run("set EdgeSlope 3", "aim 2 0");
            Near(new Vector3(7f, 13.5f, 0f), Outline("FlatPreviewGround")[12]);

            // Q switches to the square. After turning 45 degrees, a corner of the square with
            // half-side 4 lies on the x axis at 4√2, about 5.66, and the border has 40 points.
            Run("key Q", "face 45", "aim 0 0");
            Assert.Equal(40, Outline("FlatPreviewBorder").Length);
            Near(new Vector3(-4f * Mathf.Sqrt(2f), 10.06f, 0f), Outline("FlatPreviewBorder")[0]);
            Assert.Equal(2f * Mathf.Sqrt(2f), FlatPreview.LastDepth, 3);
        }

        [Fact]
        public void WheelAndShapeKey_ChangeTheMarkAndTellIt()
        {
            // Two notches raise the radius from 4 to 5, and the message gives the width as twice
            // that, 10 m.
            Assert.Contains("Message: Width 10 m, depth 2.5 m", Run("aim 0 0", "wheel 2"));
            Assert.Equal(5f, Plugin.CurrentRadius);
            // Twenty notches back would go below zero, but the radius stops at 0.5, so the width
            // reads 1 m below.
            Run("wheel -20");
            Assert.Equal(0.5f, Plugin.CurrentRadius);
            Assert.Contains("Message: Ширина 1 м", Run("lang Russian", "key Q"));
            Assert.True(Plugin.UseSquare);

            // With a piece other than the hoe selected, the wheel and Q change nothing, no message
            // is shown and the ghost has no preview.
            Player.m_localPlayer.SetSelectedPiece(ZNetScene.instance.GetPrefab("wood_wall").GetComponent<Piece>());
            Assert.DoesNotContain("Message", Run("wheel 2", "key Q"));
            Assert.Equal(0.5f, Plugin.CurrentRadius);
            Assert.True(Plugin.UseSquare);
            Assert.Null(Ghost().GetComponent<FlatPreview>());
        }

        [Fact]
        public void Placing_FlattensTheMarkAndSlopesItsEdge()
        {
            Run("aim 0 0", "place");
            Assert.Equal(new[] { 10f, 10f, 10f, 11f, 9f, 13f, 14f },
                new[] { Ground(0f, 0f), Ground(4f, 0f), Ground(0f, -4f), Ground(5f, 0f), Ground(-5f, 0f), Ground(7f, 0f), Ground(8f, 0f) });

            // A square turned 30 degrees, across the border of the zones at x = 0.
            Run("key Q", "face 30", "aim 0 20", "place");
            Assert.Equal(10f, Ground(5f, 21f), 3);
            Assert.Equal(10f, Ground(-4f, 18f), 3);
            // 8 + 2√3 is about 11.46.
            Assert.Equal(8f + 2f * Mathf.Sqrt(3f), Ground(4f, 24f), 3);

            // Any other piece is placed as the game places it.
            Player.m_localPlayer.SetSelectedPiece(ZNetScene.instance.GetPrefab("wood_wall").GetComponent<Piece>());
            Assert.Contains("wood_wall(Clone) (20, 20, -20)", Run("aim 20 -20", "place", "objects"));
            Assert.Equal(20f, Ground(20f, -20f));
        }

        [Fact]
        public void Placing_ClearsTreesLogsAndRocksOnly()
        {
            UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Beech1"), new Vector3(0.5f, 41f, 0.5f), Quaternion.identity);
            // With ClearObjects off, the world's tree at (1, 10.5, 1) is still there after
            // placing.
            Assert.Contains("Beech1(Clone) (1, 10.5, 1)", Run("set ClearObjects false", "aim 0 0", "place", "objects"));

            var left = Run("set ClearObjects true", "place", "objects");
            foreach (var gone in new[] { "Beech1(Clone) (1, 10.5, 1)", "Beech_log", "rock1" })
                Assert.DoesNotContain(gone, left);
            // The tree placed at height 41 is expected to stay while the one at ground level goes.
            foreach (var kept in new[] { "rock_copper", "wood_wall", "Boar", "piece_chest_wood", "Beech1(Clone) (20, 20, 20)", "Beech1(Clone) (0.5, 41, 0.5)" })
                Assert.Contains(kept, left);

            Assert.DoesNotContain("rock_copper", Run("set KeepOreDeposits false", "place", "objects"));
        }

        [Fact]
        public void UndoKey_BringsBackTheTerrainAndObjectsStepByStep()
        {
            // Turning and scaling the tree first makes undo restore rotation and scale as well,
            // which Objects compares.
            var tree = Scene().First(n => n.name == "Beech1(Clone)" && n.transform.position.x == 1f).transform;
            tree.rotation = Quaternion.Euler(0f, 30f, 0f);
            tree.localScale = new Vector3(1.2f, 1.2f, 1.2f);
            // Both parts are strings, so the tuples compare by value.
            var start = (Heights(), Objects());
            Run("aim 0 0", "place");
            var first = (Heights(), Objects());
            Run("aim 6 0", "place");

            Assert.Contains("Message: Undone (1 left)", Run("key Z"));
            Assert.Equal(first, (Heights(), Objects()));
            Assert.Contains("Message: Undone (0 left)", Run("key Z"));
            Assert.Equal(start, (Heights(), Objects()));
            Assert.Contains("Message: Nothing to undo", Run("key Z"));
            Assert.Contains("Message: Нечего отменять", Run("lang Russian", "key Z"));
        }

        [Fact]
        public void UndoHistory_DropsTheOldestAndKeepsAtLeastOne()
        {
            // With a history of one, the second placement pushes out the first. Undo then restores
            // only the second, and the first flattening stays.
            Run("set UndoHistory 1", "aim 0 0", "place", "aim 6 0", "place");
            Assert.Equal(1, FlatUndo.Count);
            Run("key Z");
            Assert.Equal(10f, Ground(3f, 0f));
            Assert.Contains("Nothing to undo", Run("key Z"));

            // A history of 0 still keeps one step.
            Run("set UndoHistory 0", "place", "place");
            Assert.Equal(1, FlatUndo.Count);
        }

        [Fact]
        public void Undo_SkipsAZoneThatIsGone()
        {
            Run("aim 0 0", "place");
            var zones = new List<Heightmap>();
            Heightmap.FindHeightmap(new Vector3(10f, 0f, 10f), 0f, zones);
            // Destroys the zone that contains (10, 10), so undo finds that zone gone and has to
            // skip it.
            UnityEngine.Object.Destroy(zones.Single().gameObject);

            Assert.Contains("[Warning:FlatHoe] Undo: terrain zone is no longer loaded, skipped.", Run("key Z"));
            Assert.Equal(7.5f, Ground(-5f, -5f));
        }

        [Fact]
        public void Logout_ForgetsTheUndoHistory()
        {
            Assert.Contains("Nothing to undo", Run("aim 0 0", "place", "logout", "key Z"));
        }

        /// <summary>
        /// Each line is one frame, in order, and their outputs are joined into one string.
        /// </summary>
        static string Run(params string[] lines) => Run(() => Array.ForEach(lines, Host.Frame));

        static string Run(Action frames)
        {
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try { frames(); }
            finally { Console.SetOut(console); }
            return output.ToString();
        }

        static float Ground(float x, float z) => ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z));

        static GameObject Ghost() => Traverse.Create(Player.m_localPlayer).Field<GameObject>("m_placementGhost").Value;

        static Vector3[] Outline(string part)
        {
            var line = Ghost().transform.Find(part).GetComponent<LineRenderer>();
            return Enumerable.Range(0, line.positionCount).Select(i => line.transform.TransformPoint(line.GetPosition(i))).ToArray();
        }

        /// <summary>
        /// Compares points within 0.001, since rotated positions carry float rounding.
        /// </summary>
        static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 1e-3f, $"{expected} != {actual}");

        static IEnumerable<ZNetView> Scene() =>
            Traverse.Create(ZNetScene.instance).Field<Dictionary<ZDO, ZNetView>>("m_instances").Value.Values.Where(n => n.transform.parent == null);

        static string Objects() => string.Join("\n", Scene().Select(n =>
            $"{n.name} {n.transform.position} {n.transform.rotation.y:0.###} {n.transform.rotation.w:0.###} {n.transform.localScale}").OrderBy(s => s));

        static string Heights()
        {
            var zones = new List<Heightmap>();
            Heightmap.FindHeightmap(Vector3.zero, 0f, zones);
            // Each zone yields 65 × 65 heights. The "R" format round-trips each float, so restored
            // heights must match exactly.
            return string.Join(" ", zones.SelectMany(h => Enumerable.Range(0, 65 * 65).Select(i => h.GetHeight(i % 65, i / 65).ToString("R"))));
        }
    }
}
