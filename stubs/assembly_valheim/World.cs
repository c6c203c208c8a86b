// Plain stand-in for the game's world classes (assembly_valheim, publicized): characters and the
// local player, building pieces, the console, terrain, zones, grass, camera helpers and item
// drops. Each method the plug-in patches is kept out of inlining and does a plain version of the
// game's work, so a test can see whether it ran. Not the game's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Character and Humanoid have no members in this stub, unlike the game's classes, which hold the
/// character's health, movement and equipment logic.
/// </summary>
public class Character : MonoBehaviour { }

public class Humanoid : Character { }

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public bool m_teleporting;
    public List<CraftingStation> m_knownStations = new List<CraftingStation>();
    public Heightmap.Biome m_currentBiome = Heightmap.Biome.Meadows;

    public bool IsTeleporting() => m_teleporting;
    public Heightmap.Biome GetCurrentBiome() => m_currentBiome;
    public void AddKnownStation(CraftingStation station) { if (!m_knownStations.Contains(station)) m_knownStations.Add(station); }
}

public class Piece : MonoBehaviour
{
    public static List<Piece> s_allPieces = new List<Piece>();
    public static HashSet<Piece> s_allComfortPieces = new HashSet<Piece>();
    public int m_comfort;
    /// <summary>Times a radius query ran the game's own body.</summary>
    public static int s_radiusQueries;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        s_allPieces.Add(this);
        if (m_comfort > 0) s_allComfortPieces.Add(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        s_allPieces.Remove(this);
        s_allComfortPieces.Remove(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces) => AddInRadius(s_allPieces, p, radius, pieces);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void GetAllComfortPiecesInRadius(Vector3 p, float radius, List<Piece> pieces) => AddInRadius(s_allComfortPieces, p, radius, pieces);

    private static void AddInRadius(IEnumerable<Piece> candidates, Vector3 p, float radius, List<Piece> pieces)
    {
        s_radiusQueries++;
        int ghost = LayerMask.NameToLayer("ghost");
        foreach (var piece in candidates)
            if (piece.gameObject.layer != ghost && Vector3.Distance(p, piece.transform.position) < radius) pieces.Add(piece);
    }
}

public class Door : MonoBehaviour
{
    public bool m_open;

    /// <summary>
    /// Flips a local flag in this stub and ignores the character and alt arguments, whereas the
    /// game's Door keeps its open state in the object's ZDO and checks for a required key before
    /// opening.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        m_open = !m_open;
        return true;
    }
}

/// <summary>The game's environment manager: its UpdateSkyAlpha fades the sky under roofs.</summary>
public class EnvMan : MonoBehaviour
{
    public float m_skyAlpha = 1f;
    public int m_skyAlphaUpdates;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSkyAlpha()
    {
        m_skyAlphaUpdates++;
        var player = Player.m_localPlayer;
        bool roofed = false;
        if (player != null)
            foreach (var piece in Piece.s_allPieces)
            {
                var d = piece.transform.position - player.transform.position;
                if (d.x * d.x + d.z * d.z < 4f && d.y > 0f) { roofed = true; break; }
            }
        m_skyAlpha = roofed ? 0f : 1f;
    }
}

/// <summary>The in-game console; a command registers itself by name when it is created.</summary>
public class Terminal : MonoBehaviour
{
    public static bool m_terminalInitialized;
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public readonly List<string> m_output = new List<string>();

    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    public class ConsoleEventArgs
    {
        public readonly string[] Args;
        public readonly string FullLine;
        public readonly Terminal Context;
        public ConsoleEventArgs(string line, Terminal context) { FullLine = line; Args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries); Context = context; }
        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        public readonly string Command;
        public readonly string Description;
        private readonly ConsoleEvent action;

        /// <summary>
        /// Every flag and the options fetcher are ignored in this stub, so any registered command
        /// runs from TryRunCommand. In the game, cheat commands run only when cheats are enabled,
        /// and server-only commands run only on the server.
        /// </summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false, bool onlyServer = false,
            bool isSecret = false, bool allowInDevBuild = false, bool remoteCommand = false, ConsoleOptionsFetcher optionsFetcher = null,
            bool alwaysRefreshTabOptions = false, bool onlyAdmin = false, bool isHidden = false)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            this.action = action;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => action(args);
    }

    public virtual void AddString(string text)
    {
        m_output.Add(text);
        Console.WriteLine(text);
    }

    /// <summary>Runs a typed line: the first word names the command.</summary>
    public void TryRunCommand(string text)
    {
        var args = new ConsoleEventArgs(text.Trim(), this);
        if (args.Length == 0) return;
        if (commands.TryGetValue(args[0].ToLowerInvariant(), out var command)) command.RunAction(args);
        else AddString("Unknown command: " + args[0]);
    }
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }

    public List<float> m_heights = new List<float>();
    public int m_width = 32;
    public float m_scale = 1f;
    public bool m_isDistantLod;
    public Biome[] m_cornerBiomes = { Biome.Meadows, Biome.Meadows, Biome.Meadows, Biome.Meadows };
    public Mesh m_renderMesh;
    public Bounds m_bounds;
    public BoundingSphere m_boundingSphere;
    public MeshFilter m_meshFilter;
    /// <summary>Times the game's own mesh rebuild ran.</summary>
    public int m_renderMeshBuilds;
    public static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    private static Material s_material;

    public void Awake()
    {
        m_meshFilter = gameObject.GetComponent<MeshFilter>() ?? gameObject.AddComponent<MeshFilter>();
        var renderer = gameObject.GetComponent<MeshRenderer>() ?? gameObject.AddComponent<MeshRenderer>();
        if (s_material == null) s_material = new Material(new Shader("Custom/Heightmap")) { name = "Heightmap" };
        renderer.sharedMaterials = new[] { s_material };
        m_renderMesh = new Mesh { name = "Heightmap render mesh" };
        m_meshFilter.sharedMesh = m_renderMesh;
        m_heights.Clear();
        for (int i = 0; i < (m_width + 1) * (m_width + 1); i++) m_heights.Add(0f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEnable() => s_heightmaps.Add(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        s_heightmaps.Remove(this);
        if (m_renderMesh != null) Destroy(m_renderMesh);
    }

    public void SetHeight(int x, int y, float h) => m_heights[y * (m_width + 1) + x] = h;

    /// <summary>Builds a grid mesh from the heights and hands it to the mesh filter.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RebuildRenderMesh()
    {
        m_renderMeshBuilds++;
        int n = m_width + 1;
        var vertices = new Vector3[n * n];
        float top = 0f;
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                float h = m_heights[y * n + x];
                if (h > top) top = h;
                vertices[y * n + x] = new Vector3(x * m_scale, h, y * m_scale);
            }
        var indices = new int[m_width * m_width * 6];
        for (int y = 0, k = 0; y < m_width; y++)
            for (int x = 0; x < m_width; x++)
            {
                int i = y * n + x;
                indices[k++] = i; indices[k++] = i + n; indices[k++] = i + 1;
                indices[k++] = i + 1; indices[k++] = i + n; indices[k++] = i + n + 1;
            }
        m_renderMesh.vertices = vertices;
        m_renderMesh.SetIndices(indices, 0);
        m_meshFilter.sharedMesh = m_renderMesh;
        float size = m_width * m_scale;
        m_bounds = new Bounds(transform.position + new Vector3(size / 2f, top / 2f, size / 2f), new Vector3(size, top, size));
        m_boundingSphere = new BoundingSphere(m_bounds.center, size);
    }
}

/// <summary>Terrain modifications of one zone; the game finds it by position.</summary>
public class TerrainComp : MonoBehaviour
{
    public static readonly List<TerrainComp> s_instances = new List<TerrainComp>();
    public float m_size = 64f;

    public void Awake() => s_instances.Add(this);
    public void OnDestroy() => s_instances.Remove(this);

    public static TerrainComp FindTerrainCompiler(Vector3 pos)
    {
        foreach (var comp in s_instances)
        {
            var d = pos - comp.transform.position;
            if (Mathf.Abs(d.x) <= comp.m_size / 2f && Mathf.Abs(d.z) <= comp.m_size / 2f) return comp;
        }
        return null;
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public void Awake() => instance = this;
    public void OnDestroy() { if (instance == this) instance = null; }
}

public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;
    public float m_distance = 40f;
    public void Awake() => instance = this;
    public void OnDestroy() { if (instance == this) instance = null; }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public bool m_freeFly;
    public void Awake() => instance = this;
    public void OnDestroy() { if (instance == this) instance = null; }
    public static bool InFreeFly() => instance != null && instance.m_freeFly;
}

public class WaterVolume : MonoBehaviour { }

public class Catapult : MonoBehaviour { }

public class SiegeMachine : MonoBehaviour { }

public static class Utils
{
    public static Camera GetMainCamera() => Camera.main;
    /// <summary>Times the game's own ChebyshevDistance body ran.</summary>
    public static int s_chebyshevRuns;

    /// <summary>The largest of the axis distances, picked from an array as the game does.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float ChebyshevDistance(Vector3 a, Vector3 b)
    {
        s_chebyshevRuns++;
        float[] distances = new float[] { Mathf.Abs(a.x - b.x), Mathf.Abs(a.y - b.y), Mathf.Abs(a.z - b.z) };
        float max = distances[0];
        for (int i = 1; i < distances.Length; i++) if (distances[i] > max) max = distances[i];
        return max;
    }
}

public class ItemDrop : MonoBehaviour
{
    public string m_itemName = "";
    public int m_stack = 1;
    public int m_maxStack = 50;
    public float m_autoStackRange = 4f;
    public static int s_itemMask = 1 << 12;
    /// <summary>What the last neighbour query returned.</summary>
    public Collider[] m_lastQuery;

    /// <summary>Merges nearby drops of the same item into this one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AutoStackItems()
    {
        Collider[] hits = Physics.OverlapSphere(transform.position, m_autoStackRange, s_itemMask);
        m_lastQuery = hits;
        foreach (var hit in hits)
        {
            var other = hit == null ? null : hit.GetComponentInParent<ItemDrop>();
            if (other == null || other == this || other.m_itemName != m_itemName) continue;
            int moved = Math.Min(other.m_stack, m_maxStack - m_stack);
            if (moved <= 0) break;
            m_stack += moved;
            other.m_stack -= moved;
            if (other.m_stack == 0) Destroy(other.gameObject);
        }
    }
}
