// Plain stand-in for the game's objects whose methods the plug-in patches (assembly_valheim,
// publicized). Every patched method is kept out of inlining and does a plain version of the
// game's work, counting its runs, so a test can see whether the game's body ran. Not the game's code.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ArmorStand : MonoBehaviour
{
    public ZNetView m_nview;
    public Cloth[] m_cloths = new Cloth[0];
    public float m_clothSimLodDistance = 10f;
    public bool m_clothLodded;
    public int m_visualUpdates;
    public int m_clothChecks;

    public void Awake() => m_nview = GetComponent<ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateVisual() => m_visualUpdates++;

    /// <summary>Turns the cloth simulation off beyond the LOD distance, every frame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        m_clothChecks++;
        if (Player.m_localPlayer == null) return;
        float distance = m_clothSimLodDistance * QualitySettings.lodBias;
        bool lodded = Vector3.Distance(Player.m_localPlayer.transform.position, transform.position) > distance;
        if (lodded == m_clothLodded) return;
        m_clothLodded = lodded;
        foreach (var cloth in m_cloths) cloth.enabled = !lodded;
    }
}

public class ItemStand : MonoBehaviour
{
    public ZNetView m_nview;
    public int m_visualUpdates;

    public void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>
    /// Only counts its runs in this stub, whereas the game's ItemStand reads the held item from the
    /// object's ZDO here and shows or removes its visual.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateVisual() => m_visualUpdates++;
}

public class PrivateArea : MonoBehaviour
{
    public ZNetView m_nview;
    public bool m_flashAvailable;
    public bool m_emissionOn;
    public int m_statusUpdates;

    public void Awake() => m_nview = GetComponent<ZNetView>();

    public bool IsEnabled() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_enabled);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateStatus()
    {
        m_statusUpdates++;
        m_emissionOn = IsEnabled();
        m_flashAvailable = true;
    }
}

public class TeleportWorld : MonoBehaviour
{
    public ZNetView m_nview;
    public bool m_hadTarget;
    public float m_colorAlpha;
    public int m_updates;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        StartCoroutine("UpdatePortal");
    }

    /// <summary>Every half second, apart from Update, notes whether the portal's ZDO names a target.</summary>
    public IEnumerator UpdatePortal()
    {
        while (true)
        {
            if (m_nview != null && m_nview.IsValid()) m_hadTarget = m_nview.GetZDO().GetString(ZDOVars.s_target) != "";
            for (float next = Time.time + 0.5f; Time.time < next;) yield return null;
        }
    }

    /// <summary>Fades the portal emission toward 1 while it has a target, toward 0 without.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        m_updates++;
        m_colorAlpha = Mathf.MoveTowards(m_colorAlpha, m_hadTarget ? 1f : 0f, Time.deltaTime);
    }
}

public class VisEquipment : MonoBehaviour
{
    public ZNetView m_nview;
    public bool m_isPlayer;
    public bool m_isArmorStand;
    public int m_modelIndex;
    public int m_shoulderItemVariant, m_leftItemVariant, m_leftBackItemVariant;
    public int m_rightItemQuality, m_rightBackItemQuality, m_shoulderItemQuality, m_leftItemQuality, m_leftBackItemQuality;
    public GameObject m_beardItemInstance, m_hairItemInstance;
    public int m_visualsUpdates, m_equipmentUpdates, m_colorUpdates;

    public void Awake() => m_nview = GetComponent<ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateVisuals()
    {
        m_visualsUpdates++;
        UpdateEquipmentVisuals();
        UpdateColors();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateEquipmentVisuals() => m_equipmentUpdates++;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateColors() => m_colorUpdates++;
}

public class Smelter : MonoBehaviour
{
    public ZNetView m_nview;
    public float m_addOreAnimationDuration;
    public float m_addedOreTime = -1000f;
    public bool m_haveRoof = true, m_blockedSmoke, m_requiresRoof;
    public int m_maxFuel = 10, m_maxOre = 10;
    public bool m_active;
    public int m_stateUpdates;

    public void Awake() => m_nview = GetComponent<ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateState()
    {
        m_stateUpdates++;
        var zdo = m_nview.GetZDO();
        bool hasFuel = zdo.GetFloat(ZDOVars.s_fuel) > 0f, hasOre = zdo.GetInt(ZDOVars.s_queued) > 0;
        m_active = (m_maxFuel == 0 || hasFuel) && (m_maxOre == 0 || hasOre) && (!m_requiresRoof || m_haveRoof) && !m_blockedSmoke;
    }
}

public class Fireplace : MonoBehaviour
{
    public ZNetView m_nview;
    public bool m_canTurnOff;
    public bool m_wet;
    public float m_halfThreshold = 0.5f;
    public float m_maxFuel = 1f;
    public int m_stateUpdates;
    public bool m_fireVisible;

    public void Awake() => m_nview = GetComponent<ZNetView>();

    public bool IsBurning() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) > 0f && (!m_canTurnOff || m_nview.GetZDO().GetInt(ZDOVars.s_state, 1) == 1);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateState()
    {
        m_stateUpdates++;
        // A fire that can be turned off goes out when it gets wet.
        if (IsBurning() && m_wet && m_canTurnOff && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_state, 0);
        m_fireVisible = IsBurning();
    }
}

public class CookingStation : MonoBehaviour
{
    public class ItemSlot { public GameObject m_stackedItem; }

    public void Awake() => m_nview = GetComponent<ZNetView>();

    public ZNetView m_nview;
    public ItemSlot[] m_slots = { new ItemSlot(), new ItemSlot() };
    public bool m_useFuel;
    public bool m_fireVisible;
    public int m_visualUpdates;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateVisual(bool fireLit)
    {
        m_visualUpdates++;
        m_fireVisible = fireLit;
    }
}

public class CraftingStation : MonoBehaviour
{
    public static List<CraftingStation> m_allStations = new List<CraftingStation>();
    /// <summary>The stations the game's per-frame updater calls CustomUpdate on.</summary>
    public static List<CraftingStation> Instances = new List<CraftingStation>();
    public string m_name = "";
    public float m_discoverRange = 4f;
    public float m_rangeBuild = 10f;
    public ZNetView m_nview;
    public float m_useTimer = 10f;
    public float m_updateExtensionTimer;
    public GameObject m_inUseObject;
    public int m_customUpdates;
    public static int s_rangeQueries;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_allStations.Add(this);
    }
    public void OnEnable() => Instances.Add(this);
    public void OnDisable() => Instances.Remove(this);
    public void OnDestroy() => m_allStations.Remove(this);

    public float GetStationBuildRange() => m_rangeBuild;

    /// <summary>Called each frame by the game's updater for every station in Instances.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomUpdate(float deltaTime, float time)
    {
        m_customUpdates++;
        m_useTimer += deltaTime;
        m_updateExtensionTimer += deltaTime;
        if (m_inUseObject != null) m_inUseObject.SetActive(m_useTimer < 1f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PokeInUse() => m_useTimer = 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<StationExtension> GetExtensions()
    {
        m_updateExtensionTimer = 0f;
        var list = new List<StationExtension>();
        foreach (var e in StationExtension.m_allExtensions)
            if (e.m_craftingStation == this) list.Add(e);
        return list;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void UpdateKnownStationsInRange(Player player)
    {
        s_rangeQueries++;
        foreach (var station in m_allStations)
            if (Vector3.Distance(station.transform.position, player.transform.position) < station.m_discoverRange) player.AddKnownStation(station);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        s_rangeQueries++;
        foreach (var station in m_allStations)
        {
            if (station.m_name != name) continue;
            var d = station.transform.position - point;
            d.y = 0f;
            if (d.magnitude < station.GetStationBuildRange()) return station;
        }
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void FindStationsInRange(string name, Vector3 point, float range, List<CraftingStation> stations)
    {
        s_rangeQueries++;
        foreach (var station in m_allStations)
            if (station.m_name == name && Vector3.Distance(station.transform.position, point) < range) stations.Add(station);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static CraftingStation FindClosestStationInRange(string name, Vector3 point, float range)
    {
        s_rangeQueries++;
        CraftingStation best = null;
        float bestDistance = float.MaxValue;
        foreach (var station in m_allStations)
        {
            if (station.m_name != name) continue;
            float d = Vector3.Distance(station.transform.position, point);
            if (d < range && d < bestDistance) { best = station; bestDistance = d; }
        }
        return best;
    }
}

public class StationExtension : MonoBehaviour
{
    public static List<StationExtension> m_allExtensions = new List<StationExtension>();
    public CraftingStation m_craftingStation;
    public int m_rangeQueries;

    public void Awake() => m_allExtensions.Add(this);
    public void OnDestroy() => m_allExtensions.Remove(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OtherExtensionInRange(float radius)
    {
        m_rangeQueries++;
        foreach (var other in m_allExtensions)
            if (other != this && Vector3.Distance(transform.position, other.transform.position) < radius) return true;
        return false;
    }
}

public class LightLod : MonoBehaviour
{
    public static HashSet<LightLod> m_lights = new HashSet<LightLod>();
    public static int m_lightLimit = -1;
    public static int m_shadowLimit = -1;
    public Light m_light;
    public bool m_lightLod = true;
    public bool m_shadowLod;
    public float m_lightDistance = 40f;
    public float m_shadowDistance = 20f;
    public int m_lightPrio;
    public float m_baseRange;
    public float m_baseShadowStrength;
    public int m_enables;

    public void Awake()
    {
        m_light = GetComponent<Light>();
        if (m_light != null) { m_baseRange = m_light.range; m_baseShadowStrength = m_light.shadowStrength; }
        m_lights.Add(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEnable()
    {
        m_enables++;
        StartCoroutine("UpdateLoop");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDisable() => StopCoroutine("UpdateLoop");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy() => m_lights.Remove(this);

    /// <summary>
    /// The game's per-light loop: fades the light's range (and its shadow strength) toward its
    /// base value inside its distance from the player, toward 0 beyond it, and switches it off at 0.
    /// </summary>
    public IEnumerator UpdateLoop()
    {
        while (true)
        {
            var player = Player.m_localPlayer;
            if (player != null && m_light != null)
            {
                float distance = Vector3.Distance(player.transform.position, transform.position);
                float step = Time.deltaTime;
                if (m_lightLod)
                {
                    bool near = distance < m_lightDistance && (m_lightLimit < 0 || m_lightPrio < m_lightLimit);
                    m_light.range = near ? Mathf.Min(m_baseRange, m_light.range + step * m_baseRange) : Mathf.Max(0f, m_light.range - step * m_baseRange);
                    m_light.enabled = m_light.range > 0f;
                }
                if (m_shadowLod)
                {
                    bool near = distance < m_shadowDistance && (m_shadowLimit < 0 || m_lightPrio < m_shadowLimit);
                    m_light.shadowStrength = near ? Mathf.Min(m_baseShadowStrength, m_light.shadowStrength + step * m_baseShadowStrength) : Mathf.Max(0f, m_light.shadowStrength - step * m_baseShadowStrength);
                    m_light.shadows = m_light.shadowStrength > 0f ? LightShadows.Soft : LightShadows.None;
                }
            }
            yield return null;
        }
    }
}

public class LightFlicker : MonoBehaviour
{
    public Light m_light;
    public float m_time;
    public float m_ttl;
    public float m_fadeInDuration;
    public int m_updates;
    public float m_lastDeltaTime;

    /// <summary>
    /// Gives the range a fixed sawtooth between 10 and 11 in this stub and ignores m_ttl and
    /// m_fadeInDuration, whereas the game's LightFlicker varies the light with noise and fades it
    /// in. For example, m_time 0 gives |0 - 1| = 1, so range 11, and m_time 1/7 gives |1 - 1| = 0,
    /// so range 10.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomUpdate(float deltaTime, float time)
    {
        m_updates++;
        m_lastDeltaTime = deltaTime;
        m_time += deltaTime;
        if (m_light != null) m_light.range = 10f + Mathf.Abs((m_time * 7f) % 2f - 1f);
    }
}

public class Smoke : MonoBehaviour
{
    public Vector3Int RenderChunk;
    public float m_alpha = 1f;

    public ParticleSystem.Particle GetParticleValues() => new ParticleSystem.Particle { position = transform.position, remainingLifetime = 1f, startSize = 1f };
    public float GetAlpha() => m_alpha;
}

public class SmokeRenderer : MonoBehaviour
{
    public ParticleSystem _particleSystemPrefab;
    public Color m_smokeColor = new Color(0.5f, 0.5f, 0.5f, 1f);
    public float m_smokeBallSize = 2f;
    public float m_chunkSize = 32f;
    public Dictionary<Vector3Int, List<Smoke>> m_chunkedSmoke = new Dictionary<Vector3Int, List<Smoke>>();
    public Dictionary<Vector3Int, ParticleSystem> m_chunkedParticleSystems = new Dictionary<Vector3Int, ParticleSystem>();
    public Dictionary<Vector3Int, ParticleSystem.Particle[]> m_chunkedParticles = new Dictionary<Vector3Int, ParticleSystem.Particle[]>();
    public int m_lateUpdates;

    public Vector3 ChunkToWorld(Vector3Int chunk) => new Vector3(chunk.x * m_chunkSize, chunk.y * m_chunkSize, chunk.z * m_chunkSize);
    public Vector3Int PositionToChunk(Vector3 p) => new Vector3Int(Mathf.FloorToInt(p.x / m_chunkSize), Mathf.FloorToInt(p.y / m_chunkSize), Mathf.FloorToInt(p.z / m_chunkSize));

    public void RemoveSmokeFromChunk(Vector3Int chunk, Smoke smoke)
    {
        if (m_chunkedSmoke.TryGetValue(chunk, out var list)) list.Remove(smoke);
    }

    /// <summary>Lists the smoke in its chunk, creating the chunk's particle system and a 100-slot buffer.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddSmokeToChunk(Vector3Int chunk, Smoke smoke)
    {
        if (!m_chunkedSmoke.ContainsKey(chunk))
        {
            m_chunkedSmoke.Add(chunk, new List<Smoke>());
            m_chunkedParticleSystems.Add(chunk, Instantiate(_particleSystemPrefab, ChunkToWorld(chunk), Quaternion.identity));
            m_chunkedParticles.Add(chunk, new ParticleSystem.Particle[100]);
        }
        m_chunkedSmoke[chunk].Add(smoke);
        smoke.RenderChunk = chunk;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TransferSmokeBetweenChunks()
    {
        var moves = new List<KeyValuePair<Vector3Int, Smoke>>();
        foreach (var pair in m_chunkedSmoke)
            foreach (var smoke in pair.Value)
                if (PositionToChunk(smoke.transform.position) != pair.Key) moves.Add(new KeyValuePair<Vector3Int, Smoke>(pair.Key, smoke));
        foreach (var move in moves)
        {
            RemoveSmokeFromChunk(move.Key, move.Value);
            AddSmokeToChunk(PositionToChunk(move.Value.transform.position), move.Value);
        }
    }

    /// <summary>Writes one particle per smoke into each chunk's fixed buffer.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        m_lateUpdates++;
        TransferSmokeBetweenChunks();
        foreach (var chunk in m_chunkedParticleSystems.Keys)
        {
            var system = m_chunkedParticleSystems[chunk];
            var list = m_chunkedSmoke[chunk];
            var particles = m_chunkedParticles[chunk];
            if (list.Count > system.particleCount) system.Emit(list.Count - system.particleCount);
            for (int i = 0; i < list.Count; i++)
            {
                particles[i] = list[i].GetParticleValues();
                particles[i].startColor = m_smokeColor * new Color(1f, 1f, 1f, list[i].GetAlpha());
                particles[i].startSize = m_smokeBallSize;
            }
            for (int i = list.Count; i < system.particleCount; i++) particles[i].remainingLifetime = -1f;
            system.SetParticles(particles, system.particleCount);
        }
    }
}

public class Windmill : MonoBehaviour
{
    public int m_audioUpdates;
    public float m_lastDt;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAudio(float dt) { m_audioUpdates++; m_lastDt = dt; }
}

public class Vagon : MonoBehaviour
{
    public Component m_attachJoin;
    public LineRenderer m_lineRenderer;
    public int m_audioUpdates, m_lateUpdates;
    public float m_lastDt;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAudio(float dt) { m_audioUpdates++; m_lastDt = dt; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        m_lateUpdates++;
        if (m_lineRenderer != null) m_lineRenderer.enabled = m_attachJoin != null;
    }
}

public class EffectFade : MonoBehaviour
{
    public bool m_active = true;
    public float m_intensity;
    public float m_fadeDuration = 1f;
    public int m_updates;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        m_updates++;
        m_intensity = Mathf.MoveTowards(m_intensity, m_active ? 1f : 0f, Time.deltaTime / m_fadeDuration);
    }
}

public class MaterialFader : MonoBehaviour
{
    public class FadeProperty { public bool m_finished; public float m_value; }

    public bool m_started;
    public List<FadeProperty> m_fadeProperties = new List<FadeProperty>();
    public int m_updates;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        m_updates++;
        if (!m_started) return;
        foreach (var p in m_fadeProperties)
        {
            if (p.m_finished) continue;
            p.m_value = Mathf.MoveTowards(p.m_value, 1f, Time.deltaTime);
            p.m_finished = p.m_value >= 1f;
        }
    }
}

public class ZSFX : MonoBehaviour
{
    public AudioSource m_audioSource;
    public bool m_playOnAwake = true;
    public float m_delay;
    public float m_fadeOutTimer = -1f;
    public float m_fadeInTimer = -1f;
    public int m_updates;

    /// <summary>
    /// Only advances the timers that are running (0 or more) in this stub, and m_audioSource is
    /// never touched, whereas the game's ZSFX fades the source's volume with these timers.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomUpdate(float dt, float time)
    {
        m_updates++;
        if (m_fadeInTimer >= 0f) m_fadeInTimer += dt;
        if (m_fadeOutTimer >= 0f) m_fadeOutTimer += dt;
    }
}

public class LineConnect : MonoBehaviour
{
    public ZNetView m_nview;
    public LineRenderer m_lineRenderer;
    public bool m_hideIfNoConnection = true;
    public int m_lateUpdates;

    public void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>Shows the line only while the object has a connection target.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        m_lateUpdates++;
        bool connected = m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetString(ZDOVars.s_target) != "";
        if (m_lineRenderer != null) m_lineRenderer.enabled = connected || !m_hideIfNoConnection;
    }
}
