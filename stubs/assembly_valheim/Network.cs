// Plain stand-in for the game's network objects (assembly_valheim, publicized): the session
// (ZNet), the prefab scene, object views and their ZDO data. It keeps values in memory and has no
// transport. Not the game's code.
using System.Collections.Generic;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash of the text that does not change between runs (the game keys ZDO values by it).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int a = 5381, b = a;
            for (int i = 0; i < str.Length; i += 2)
            {
                a = ((a << 5) + a) ^ str[i];
                if (i == str.Length - 1) break;
                b = ((b << 5) + b) ^ str[i + 1];
            }
            return a + b * 1566083941;
        }
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer = true;
    public bool m_isDedicated;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name)
    {
        foreach (var prefab in m_prefabs) if (prefab != null && prefab.name == name) return prefab;
        return null;
    }
}

public class ZDO
{
    private readonly Dictionary<int, object> values = new Dictionary<int, object>();

    /// <summary>Rises on every write, as the game's data revision does.</summary>
    public uint DataRevision;

    private void Write(int hash, object value) { values[hash] = value; DataRevision++; }
    public void Set(int hash, int value) => Write(hash, value);
    public void Set(int hash, float value) => Write(hash, value);
    public void Set(int hash, string value) => Write(hash, value);
    public void Set(int hash, bool value) => Write(hash, value);
    public void Set(int hash, Vector3 value) => Write(hash, value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);

    private T Get<T>(int hash, T defaultValue) => values.TryGetValue(hash, out var v) && v is T t ? t : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo = new ZDO();
    public bool m_isOwner = true;

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_isOwner;
}

public static class ZDOVars
{
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_queued = "queued".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode();
    public static readonly int s_target = "target".GetStableHashCode();
    public static readonly int s_modelIndex = "ModelIndex".GetStableHashCode();
    public static readonly int s_skinColor = "SkinColor".GetStableHashCode();
    public static readonly int s_hairColor = "HairColor".GetStableHashCode();
    public static readonly int s_leftItem = "LeftItem".GetStableHashCode();
    public static readonly int s_rightItem = "RightItem".GetStableHashCode();
    public static readonly int s_chestItem = "ChestItem".GetStableHashCode();
    public static readonly int s_legItem = "LegItem".GetStableHashCode();
    public static readonly int s_helmetItem = "HelmetItem".GetStableHashCode();
    public static readonly int s_shoulderItem = "ShoulderItem".GetStableHashCode();
    public static readonly int s_utilityItem = "UtilityItem".GetStableHashCode();
    public static readonly int s_trinketItem = "TrinketItem".GetStableHashCode();
    public static readonly int s_beardItem = "BeardItem".GetStableHashCode();
    public static readonly int s_hairItem = "HairItem".GetStableHashCode();
    public static readonly int s_leftBackItem = "LeftBackItem".GetStableHashCode();
    public static readonly int s_rightBackItem = "RightBackItem".GetStableHashCode();
    public static readonly int s_shoulderItemVariant = "ShoulderItemVariant".GetStableHashCode();
    public static readonly int s_leftItemVariant = "LeftItemVariant".GetStableHashCode();
    public static readonly int s_leftBackItemVariant = "LeftBackItemVariant".GetStableHashCode();
    public static readonly int s_rightItemQuality = "RightItemQuality".GetStableHashCode();
    public static readonly int s_rightBackItemQuality = "RightBackItemQuality".GetStableHashCode();
    public static readonly int s_shoulderItemQuality = "ShoulderItemQuality".GetStableHashCode();
    public static readonly int s_leftItemQuality = "LeftItemQuality".GetStableHashCode();
    public static readonly int s_leftBackItemQuality = "LeftBackItemQuality".GetStableHashCode();
}
