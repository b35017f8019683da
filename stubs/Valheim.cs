// Stand-in for the game Valheim (assembly_valheim.dll): its types in the global namespace, as the
// game has them, with only the members that FlatHoe and its example call. One local player, no
// network: every ZNetView is valid and owned here. Terrain is a set of 64 x 64 m zones whose
// ground is a base height per vertex plus the deltas of the zone's TerrainComp.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZDO
{
}

public class ZNetView : MonoBehaviour
{
    /// <summary>Set while prefabs and ghosts are made, so they do not join the scene.</summary>
    public static bool m_forceDisableInit;
    public bool m_syncInitialScale;
    ZDO m_zdo;

    void Awake()
    {
        if (m_forceDisableInit) return;
        m_zdo = new ZDO();
        ZNetScene.instance.m_instances[m_zdo] = this;
    }

    public bool IsValid() => m_zdo != null && this != null;
    public ZDO GetZDO() => m_zdo;
    public void ClaimOwnership() { }
    public void SetLocalScale(Vector3 scale) => transform.localScale = scale;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    internal readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    void Awake() => instance = this;

    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p.name == name);

    public void Destroy(GameObject go)
    {
        var nview = go.GetComponent<ZNetView>();
        if (nview != null && nview.GetZDO() != null) m_instances.Remove(nview.GetZDO());
        UnityEngine.Object.Destroy(go);
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    void Awake() => instance = this;

    /// <summary>Height of the ground at a point, read between the four vertices around it; 0 outside every zone.</summary>
    public float GetGroundHeight(Vector3 p)
    {
        var zones = new List<Heightmap>();
        Heightmap.FindHeightmap(p, 0f, zones);
        return zones.Count > 0 ? zones[0].GetHeightAt(p) : 0f;
    }
}

public class Heightmap : MonoBehaviour
{
    static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public int m_width = 64;
    public float m_scale = 1f;
    /// <summary>The ground before any terrain change, one value a vertex, (m_width + 1)^2 of them.</summary>
    public float[] m_baseHeights;
    TerrainComp m_terrainComp;

    void Awake() => s_heightmaps.Add(this);

    /// <summary>The live zones that the square of half side radius around point reaches.</summary>
    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        s_heightmaps.RemoveAll(h => h == null);
        foreach (var h in s_heightmaps)
        {
            float half = h.m_width * h.m_scale / 2f + radius;
            var c = h.transform.position;
            if (Mathf.Abs(point.x - c.x) <= half && Mathf.Abs(point.z - c.z) <= half) heightmaps.Add(h);
        }
    }

    public Vector3 VertexMaskToWorld(int x, int y) =>
        transform.position + new Vector3(x - m_width / 2f, 0f, y - m_width / 2f) * m_scale;

    public float GetHeight(int x, int y)
    {
        int i = y * (m_width + 1) + x;
        var comp = m_terrainComp;
        return m_baseHeights[i] + (comp != null ? comp.m_levelDelta[i] + comp.m_smoothDelta[i] : 0f);
    }

    internal float GetHeightAt(Vector3 p)
    {
        float fx = Mathf.Clamp((p.x - transform.position.x) / m_scale + m_width / 2f, 0f, m_width);
        float fy = Mathf.Clamp((p.z - transform.position.z) / m_scale + m_width / 2f, 0f, m_width);
        int x = (int)Mathf.Min(Mathf.Floor(fx), m_width - 1), y = (int)Mathf.Min(Mathf.Floor(fy), m_width - 1);
        float tx = fx - x, ty = fy - y;
        float bottom = GetHeight(x, y) * (1f - tx) + GetHeight(x + 1, y) * tx;
        float top = GetHeight(x, y + 1) * (1f - tx) + GetHeight(x + 1, y + 1) * tx;
        return bottom * (1f - ty) + top * ty;
    }

    /// <summary>Made once, on a child of the zone with its own ZNetView, as the game keeps it.</summary>
    public TerrainComp GetAndCreateTerrainCompiler()
    {
        if (m_terrainComp != null) return m_terrainComp;
        var go = new GameObject("_TerrainCompiler");
        go.transform.SetParent(transform, false);
        go.AddComponent<ZNetView>();
        m_terrainComp = go.AddComponent<TerrainComp>();
        m_terrainComp.Init(this);
        return m_terrainComp;
    }

    /// <summary>The stand-in reads the deltas live, so there is no mesh to rebuild.</summary>
    public void Poke(bool delayed)
    {
    }
}

public class TerrainComp : MonoBehaviour
{
    internal float[] m_levelDelta, m_smoothDelta;
    internal bool[] m_modifiedHeight, m_modifiedPaint;
    internal Color[] m_paintMask;
    internal int m_pitch;
    internal ZNetView m_nview;
    internal Heightmap m_hmap;

    internal void Init(Heightmap hmap)
    {
        m_hmap = hmap;
        m_nview = GetComponent<ZNetView>();
        m_pitch = hmap.m_width + 1;
        int n = m_pitch * m_pitch;
        m_levelDelta = new float[n];
        m_smoothDelta = new float[n];
        m_modifiedHeight = new bool[n];
        m_modifiedPaint = new bool[n];
        m_paintMask = new Color[n];
    }

    /// <summary>The game writes the deltas to the zone's ZDO; the stand-in keeps them in memory.</summary>
    void Save(bool force)
    {
    }
}

public class ClutterSystem : MonoBehaviour
{
    /// <summary>The stand-in has no grass, so there is never a clutter system.</summary>
    public static ClutterSystem instance;
    public void ResetGrass(Vector3 center, float radius) { }
}

public class Localization
{
    public static Localization instance { get; } = new Localization();
    string m_language = "English";
    public string GetSelectedLanguage() => m_language;
    public void SetLanguage(string language) => m_language = language;
}

public class MessageHud
{
    public enum MessageType { TopLeft, Center }
}

public static class Utils
{
    public static string GetPrefabName(GameObject go) => go.name.Replace("(Clone)", "");
}

public class Game : MonoBehaviour
{
    public static Game instance;

    void Awake() => instance = this;

    /// <summary>The stand-in keeps the world; FlatHoe patches this call.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Logout()
    {
        Console.WriteLine("Game: logout");
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    Piece m_selectedPiece;
    GameObject m_placementGhost;

    void Awake() => m_localPlayer = this;

    public Piece GetSelectedPiece() => m_selectedPiece;

    /// <summary>Selects a piece and makes its placement ghost, as the build menu does.</summary>
    public void SetSelectedPiece(Piece piece)
    {
        if (m_placementGhost != null) Destroy(m_placementGhost);
        m_selectedPiece = piece;
        ZNetView.m_forceDisableInit = true;
        m_placementGhost = Instantiate(piece.gameObject, transform.position, Quaternion.identity);
        ZNetView.m_forceDisableInit = false;
    }

    /// <summary>Puts the ghost on the ground at x, z, where the player aims.</summary>
    public void Aim(float x, float z)
    {
        var point = new Vector3(x, 0f, z);
        point.y = ZoneSystem.instance.GetGroundHeight(point);
        m_placementGhost.transform.position = point;
    }

    /// <summary>Places the piece where its ghost stands; FlatHoe patches this call.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    bool PlacePiece(Piece piece)
    {
        var t = m_placementGhost.transform;
        Instantiate(piece.gameObject, t.position, t.rotation);
        return true;
    }

    public void Message(MessageHud.MessageType type, string msg)
    {
        Console.WriteLine($"Message: {msg}");
    }
}

public class Piece : MonoBehaviour
{
}

public class TerrainOp : MonoBehaviour
{
    public class Settings
    {
        public bool m_level;
    }

    public Settings m_settings = new Settings();
}

public class CircleProjector : MonoBehaviour
{
}

public class WearNTear : MonoBehaviour
{
}

public class Character : MonoBehaviour
{
}

public class ItemDrop : MonoBehaviour
{
}

public class Container : MonoBehaviour
{
}

public class SpawnArea : MonoBehaviour
{
}

public class DropTable
{
    public struct DropData
    {
        public GameObject m_item;
    }

    public List<DropData> m_drops = new List<DropData>();
}

public class TreeBase : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
}

public class TreeLog : MonoBehaviour
{
}

public class MineRock : MonoBehaviour
{
    public DropTable m_dropItems = new DropTable();
}

public class MineRock5 : MonoBehaviour
{
    public DropTable m_dropItems = new DropTable();
}

public class Destructible : MonoBehaviour
{
}

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
}
