using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace FlatHoe
{
    /// <summary>
    /// Turns the hoe's level ground into a flatten tool: a preview of the mark, its size on the mouse
    /// wheel, its shape on a key, a sloped edge, clearing of trees and rocks, and undo on a key.
    /// </summary>
    [BepInPlugin(Guid, "FlatHoe", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>The plug-in's id, which also owns its Harmony patches.</summary>
        const string Guid = "flathoe";
        /// <summary>Each wheel notch changes the radius by this much, and the radius never goes below it.</summary>
        const float RadiusStep = 0.5f;

        static ManualLogSource _log;
        static ConfigEntry<float> _edgeWidth;
        static ConfigEntry<KeyCode> _undoKey;
        static ConfigEntry<KeyCode> _shapeKey;

        public static float CurrentRadius;
        public static bool UseSquare;
        public static float EdgeWidth => _edgeWidth.Value;
        public static ConfigEntry<float> EdgeSlope;
        public static ConfigEntry<bool> ClearObjects;
        public static ConfigEntry<bool> KeepOreDeposits;
        public static ConfigEntry<int> UndoHistory;

        void Awake()
        {
            _log = Logger;
            CurrentRadius = Config.Bind("Mark", "StartRadius", 4f, "Radius of the mark when the game starts, in metres").Value;
            _edgeWidth = Config.Bind("Mark", "EdgeWidth", 3f, "How far beyond the mark the ground is sloped, in metres");
            EdgeSlope = Config.Bind("Mark", "EdgeSlope", 1f, "Height change allowed per metre of the sloped edge");
            ClearObjects = Config.Bind("Clearing", "ClearObjects", true, "Remove trees, logs and rocks inside the mark");
            KeepOreDeposits = Config.Bind("Clearing", "KeepOreDeposits", true, "Leave ore deposits standing");
            UndoHistory = Config.Bind("Undo", "UndoHistory", 10, "How many flattenings can be undone");
            _undoKey = Config.Bind("Keys", "UndoKey", KeyCode.Z, "Undoes the last flattening");
            _shapeKey = Config.Bind("Keys", "ShapeKey", KeyCode.Q, "Switches between a circle and a square");

            new Harmony(Guid).PatchAll();
            LogInfo("FlatHoe 1.0.0 loaded.");
        }

        /// <summary>Only while the level ground is selected: the preview, the wheel and the keys.</summary>
        void Update()
        {
            var player = Player.m_localPlayer;
            if (player == null || !IsLevelGround(player.GetSelectedPiece())) return;

            bool changed = false;
            if (Input.mouseScrollDelta.y != 0f)
            {
                CurrentRadius = Mathf.Max(RadiusStep, CurrentRadius + Input.mouseScrollDelta.y * RadiusStep);
                changed = true;
            }
            if (Input.GetKeyDown(_shapeKey.Value))
            {
                UseSquare = !UseSquare;
                changed = true;
            }
            if (Input.GetKeyDown(_undoKey.Value))
                FlatUndo.Undo();

            FlatPreview.Attach(Traverse.Create(player).Field<GameObject>("m_placementGhost").Value);

            if (changed)
                player.Message(MessageHud.MessageType.TopLeft, Loc.IsRussian
                    ? $"Ширина {FlatPreview.Width:0.#} м, перепад {FlatPreview.LastDepth:0.#} м"
                    : $"Width {FlatPreview.Width:0.#} m, depth {FlatPreview.LastDepth:0.#} m");
        }

        /// <summary>The hoe's level ground is the piece whose terrain op levels.</summary>
        internal static bool IsLevelGround(Piece piece)
        {
            var op = piece != null ? piece.GetComponent<TerrainOp>() : null;
            return op != null && op.m_settings.m_level;
        }

        /// <summary>The local player's facing turned about the vertical only; identity with no player.</summary>
        public static Quaternion PlayerFlatRotation()
        {
            var player = Player.m_localPlayer;
            if (player == null) return Quaternion.identity;
            var forward = player.transform.forward;
            forward.y = 0f;
            return forward.sqrMagnitude < 1e-4f ? Quaternion.identity : Quaternion.LookRotation(forward);
        }

        public static void LogInfo(string message) => _log?.LogInfo(message);
        public static void LogWarning(string message) => _log?.LogWarning(message);
    }

    /// <summary>Placing the level ground flattens the mark instead of the game's own levelling.</summary>
    [HarmonyPatch(typeof(Player), "PlacePiece")]
    internal static class PlacePiecePatch
    {
        static bool Prefix(Player __instance, Piece piece, ref bool __result)
        {
            if (!Plugin.IsLevelGround(piece)) return true;
            var ghost = Traverse.Create(__instance).Field<GameObject>("m_placementGhost").Value;
            var center = ghost.transform.position;
            var rot = Plugin.PlayerFlatRotation();
            FlatUndo.BeforePlace(center, rot);
            FlatTerrain.Flatten(center, rot);
            __result = true;
            return false;
        }
    }

    /// <summary>Undo steps belong to the world they were made in.</summary>
    [HarmonyPatch(typeof(Game), "Logout")]
    internal static class LogoutPatch
    {
        static void Postfix() => FlatUndo.Clear();
    }
}
