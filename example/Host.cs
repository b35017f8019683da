/*
 * Reads commands from standard input, one line per frame, and runs them against a small world with
 * the plug-in loaded. Start builds a fresh world and loads the plug-in only once, through
 * reflection. Frame applies a line's input or action, then sends Update to the plug-in's object.
 * It then clears the one-frame input, so a wheel turn or key press counts for exactly one Update.
 * Query commands print only after that Update, so they show the state the plug-in left.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace FlatHoe.Example
{
    /// <summary>
    /// The host's part: loads the plug-in as BepInEx does, builds a small world and plays the
    /// player's input, one line a frame, calling the plug-in's Update as Unity would.
    /// </summary>
    public static class Host
    {
        /// <summary>
        /// Set only by Start and kept across later worlds, so every frame and test reaches the same
        /// plug-in instance and its config.
        /// </summary>
        public static BaseUnityPlugin Plugin { get; private set; }

        static void Main()
        {
            Start();
            string line;
            // A null line means the input has ended and stops the loop. Blank lines are skipped,
            // so Frame always gets at least one word for a[0].
            while ((line = Console.ReadLine()) != null)
                if (line.Trim().Length > 0) Frame(line);
        }

        /// <summary>A new world each call; the plug-in is loaded once, on the first.</summary>
        public static void Start()
        {
            World.Build();
            // The plug-in object survives world rebuilds. Adding the component again would run a
            // second Awake on a second instance.
            if (Plugin != null) return;
            // BepInEx adds every [BepInPlugin] class of a plug-in assembly to its manager object.
            var type = Assembly.Load("FlatHoe").GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
            Plugin = (BaseUnityPlugin)new GameObject("BepInEx_Manager").AddComponent(type);
        }

        public static void Frame(string line)
        {
            var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Invariant culture makes "0.5" parse the same on every system locale. A missing
            // argument throws an index error.
            float F(int i) => float.Parse(a[i], CultureInfo.InvariantCulture);
            var player = Player.m_localPlayer;

            // Commands that are not listed here, such as the queries below, still cause an Update
            // frame.
            switch (a[0])
            {
                case "aim": player.Aim(F(1), F(2)); break;
                case "face": player.transform.rotation = Quaternion.Euler(0f, F(1), 0f); break;
                case "wheel": Input.mouseScrollDelta = new Vector2(0f, F(1)); break;
                case "key": Input.KeysDown.Add(Enum.Parse<KeyCode>(a[1])); break;
                // Calls the player's non-public PlacePiece with the selected piece, as the game
                // would, so Harmony patches on it run too.
                case "place": Traverse.Create(player).Method("PlacePiece", player.GetSelectedPiece()).GetValue(); break;
                // Parses the text as the entry's own type; for example, "set UndoHistory 1" gives
                // the integer 1.
                case "set": Plugin.Config[a[1]].SetSerializedValue(a[2]); break;
                case "lang": Localization.instance.SetLanguage(a[1]); break;
                case "logout": Game.instance.Logout(); break;
            }

            // Update runs after the input is set, and the reset follows it, so GetKeyDown is true
            // for one frame only.
            Plugin.gameObject.SendMessage("Update");
            Input.mouseScrollDelta = new Vector2(0f, 0f);
            Input.KeysDown.Clear();

            switch (a[0])
            {
                case "ground":
                    // Reads x and z in pairs. "ground 4 0 5" prints only the point (4, 0), and the
                    // unpaired 5 is ignored.
                    for (int i = 1; i + 1 < a.Length; i += 2)
                        Console.WriteLine($"ground {a[i]} {a[i + 1]}: {ZoneSystem.instance.GetGroundHeight(new Vector3(F(i), 0f, F(i + 1))):0.##}");
                    break;
                case "objects":
                    foreach (var nview in Traverse.Create(ZNetScene.instance).Field<Dictionary<ZDO, ZNetView>>("m_instances").Value.Values)
                        if (nview.transform.parent == null) Console.WriteLine($"{nview.name} {nview.transform.position}");
                    break;
                case "preview":
                    var border = Traverse.Create(player).Field<GameObject>("m_placementGhost").Value.transform.Find("FlatPreviewBorder");
                    var outline = border.GetComponent<LineRenderer>();
                    Console.WriteLine($"{(FlatHoe.Plugin.UseSquare ? "square" : "circle")} width {FlatPreview.Width:0.##} depth {FlatPreview.LastDepth:0.##}");
                    // Outline points are local to the border, so TransformPoint turns them into
                    // world points for printing.
                    Console.WriteLine(string.Join(" ", Enumerable.Range(0, outline.positionCount).Select(i => border.TransformPoint(outline.GetPosition(i)).ToString())));
                    break;
            }
        }
    }
}
