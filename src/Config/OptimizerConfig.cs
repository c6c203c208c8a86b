/*
 * Binds every optimizer setting to a BepInEx ConfigFile under numbered section names and hands
 * each entry to ServerSync so a connected server can push and lock the values. All entries are
 * created in the constructor, in one fixed sequence. The lock entry is registered directly as the
 * locking entry. Every other entry goes through one of the two Bind helpers, which bind the key,
 * add it to ConfigSync and bump a shared counter. After binding, reflection confirms that every
 * ConfigEntry<> field holds an entry and that the counter matches the number of such fields. Only
 * then is the count reported to ServerConfigBridge.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using ServerSync;

namespace RalsaLia.Config;

/// <summary>
/// Holds one ConfigEntry per setting, plus the sync object and a registration counter. Construction
/// either finishes with every field bound and registered, or throws.
/// </summary>
internal sealed class OptimizerConfig
{
    /// <summary>
    /// The ServerSync instance that receives every entry. It is checked for null before the first
    /// Bind, because both helpers call it without further checks.
    /// </summary>
    private readonly ServerSync.ConfigSync _sync;
    /// <summary>
    /// Counts the entries handed to ServerSync, including the locking entry. The constructor
    /// compares it against the number of ConfigEntry&lt;&gt; fields found by reflection, so every
    /// registration path must increment it exactly once per entry.
    /// </summary>
    private int _registered;

    /// <summary>
    /// Bound with ConfigFile.Bind directly rather than through a helper, because it has to be
    /// registered as the locking entry instead of an ordinary synced one.
    /// </summary>
    internal ConfigEntry<bool> ServerConfigurationLocked;
    internal ConfigEntry<bool> SkyAlphaCache;
    internal ConfigEntry<float> SkyAlphaMaxAge;
    internal ConfigEntry<float> SkyAlphaMovementTolerance;
    internal ConfigEntry<float> SkyAlphaInvalidationRadius;
    internal ConfigEntry<bool> ChebyshevNoAlloc;
    internal ConfigEntry<bool> CameraDecorationCull;
    internal ConfigEntry<string> CameraDecorationLayer;
    internal ConfigEntry<float> CameraDecorationCullMetres;
    internal ConfigEntry<bool> GrassDistanceCeiling;
    internal ConfigEntry<float> GrassMaximumDistance;
    internal ConfigEntry<bool> DedicatedSkipRenderMesh;
    internal ConfigEntry<bool> TerrainMeshCache;
    internal ConfigEntry<int> TerrainCacheMemoryMB;
    internal ConfigEntry<bool> TerrainFarPreview;
    internal ConfigEntry<float> TerrainFarMinDistance;
    internal ConfigEntry<float> TerrainFarMaxDistance;
    internal ConfigEntry<int> TerrainFarMaxMeshes;
    internal ConfigEntry<bool> GroundLootNonAlloc;
    internal ConfigEntry<bool> GpuInstancing;
    internal ConfigEntry<string> GpuInstancingPrefabs;
    internal ConfigEntry<string> GpuInstancingMaterials;
    internal ConfigEntry<int> GpuInstancingPrefabsPerTick;
    /// <summary>
    /// The master switch. Like all fields below, it is filled by a helper, so it is already
    /// registered and counted by the time it is assigned.
    /// </summary>
    internal ConfigEntry<bool> Enabled;
    /// <summary>
    /// Default true. Its description states which other optimizations it disables, but no such
    /// gating happens in this class; the settings here only store values.
    /// </summary>
    internal ConfigEntry<bool> ConservativeMode;
    internal ConfigEntry<bool> DisableOnForeignHarmonyPatches;
    internal ConfigEntry<float> CompatibilityRecheckSeconds;
    internal ConfigEntry<float> VisualSafetyRefreshSeconds;
    internal ConfigEntry<float> StaticVisualSafetyRefreshSeconds;
    internal ConfigEntry<bool> ArmorStandVisualRevision;
    internal ConfigEntry<bool> ArmorStandCloth;
    internal ConfigEntry<float> ArmorStandClothRate;
    internal ConfigEntry<bool> ItemStandVisualRevision;
    internal ConfigEntry<bool> PrivateAreaStatusVisual;
    internal ConfigEntry<bool> PortalStableEmission;
    internal ConfigEntry<bool> VisEquipmentWholeUpdate;
    internal ConfigEntry<bool> VisEquipmentEquipment;
    internal ConfigEntry<bool> VisEquipmentColors;
    internal ConfigEntry<bool> SmelterVisualState;
    internal ConfigEntry<bool> FireplaceVisualState;
    internal ConfigEntry<bool> CookingStationVisual;
    internal ConfigEntry<bool> CraftingStationIdleDormancy;
    internal ConfigEntry<bool> LightFlicker;
    internal ConfigEntry<float> LightFlickerNearDistance;
    internal ConfigEntry<float> LightFlickerMidDistance;
    internal ConfigEntry<float> LightFlickerFarDistance;
    internal ConfigEntry<float> LightFlickerMidRate;
    internal ConfigEntry<float> LightFlickerFarRate;
    internal ConfigEntry<float> LightFlickerDistantRate;
    internal ConfigEntry<float> LightFlickerDistanceCheckRate;
    internal ConfigEntry<bool> LightLodCentralScheduler;
    internal ConfigEntry<float> LightLodDistanceCheckRate;
    internal ConfigEntry<int> LightLodChecksPerFrame;
    internal ConfigEntry<bool> LightLodFractionalBudget;
    internal ConfigEntry<bool> SmokeRenderer;
    internal ConfigEntry<float> SmokeRendererRate;
    internal ConfigEntry<bool> SmokeNoAllocChunkTransfers;
    internal ConfigEntry<bool> SmokeAdaptiveChunkBuffers;
    internal ConfigEntry<int> SmokeInitialChunkParticleCapacity;
    internal ConfigEntry<bool> WindmillAudio;
    internal ConfigEntry<float> WindmillAudioRate;
    internal ConfigEntry<bool> VagonAudio;
    internal ConfigEntry<float> VagonAudioRate;
    internal ConfigEntry<bool> VagonIdleTether;
    internal ConfigEntry<bool> EffectFadeDormancy;
    internal ConfigEntry<bool> MaterialFaderDormancy;
    internal ConfigEntry<bool> ZsfxDormancy;
    internal ConfigEntry<bool> LineConnectStableNoConnection;
    internal ConfigEntry<bool> PieceSquaredDistanceQueries;
    internal ConfigEntry<bool> CraftingStationSquaredDistanceQueries;
    internal ConfigEntry<bool> StationExtensionSquaredDistanceQuery;
    internal ConfigEntry<bool> Diagnostics;
    internal ConfigEntry<bool> DiagnosticsPerformanceSamples;
    internal ConfigEntry<int> DiagnosticsSampleEveryFrames;
    internal ConfigEntry<float> DiagnosticsIntervalSeconds;

    /// <summary>
    /// The config argument is not null-checked; a null one fails at the first Bind call. A null
    /// sync throws ArgumentNullException before anything is bound or registered.
    /// </summary>
    internal OptimizerConfig(ConfigFile config, ConfigSync sync)
    {
        // This must run before any Bind, since both helpers and the locking registration
        // dereference _sync.
        _sync = sync ?? throw new ArgumentNullException(nameof(sync));

        // Uses a plain description string with no acceptable-value constraint, so any bool read
        // from the file is accepted.
        ServerConfigurationLocked = config.Bind(
            "0 General",
            "Server Configuration Locked",
            true,
            "Server locks all BVO settings while connected. Requires BVO on clients; versions older than the server minimum are rejected.");
        // AddLockingConfigEntry makes this entry the one ServerSync consults to decide whether the
        // other synced entries are locked while connected.
        _sync.AddLockingConfigEntry(ServerConfigurationLocked);
        // Manual increment matching what the helpers do. Without it, the count check at the end of
        // the constructor would be off by one: with N ConfigEntry fields, _registered would reach
        // only N-1 and the constructor would throw with "N-1/N".
        _registered++;

        // The helper returns the bound entry, already added to ServerSync and counted, so a single
        // assignment both stores and registers the setting.
        Enabled = Bind(
            config,
            "0 General",
            "Enabled",
            true,
            "Master switch for all optimizer patches. Runtime changes are reconciled without requiring a restart.");
        ConservativeMode = Bind(
            config,
            "0 General",
            "Conservative Mode",
            true,
            "Correctness-first mode. Disables optimizations that change update cadence, replace complex renderer loops, or remove objects from updater/coroutine scheduling. Cache/no-op gates and equivalent query micro-optimizations remain available.");
        DisableOnForeignHarmonyPatches = Bind(
            config,
            "0 General",
            "Disable On Foreign Harmony Patches",
            true,
            "Recommended. Disable an optimization when another Harmony owner patches the exact same target method.");
        // Takes the ranged overload. BepInEx clamps a value outside 2-120 into that range, so a
        // file value of 300 is read as 120.
        CompatibilityRecheckSeconds = Bind(
            config,
            "0 General",
            "Compatibility Recheck Seconds",
            60f,
            "Background interval for late Harmony-conflict checks. Config changes request an immediate reconciliation.",
            new AcceptableValueRange<float>(2f, 120f));
        // Range 5-120 seconds with a default of 30. It is a separate entry from the static-visual
        // interval below, so each can be tuned on its own.
        VisualSafetyRefreshSeconds = Bind(
            config,
            "0 General",
            "Visual Safety Refresh Seconds",
            30f,
            "Fallback reconciliation interval for dynamic cached presentation state.",
            new AcceptableValueRange<float>(5f, 120f));
        StaticVisualSafetyRefreshSeconds = Bind(
            config,
            "0 General",
            "Static Visual Safety Refresh Seconds",
            30f,
            "Fallback reconciliation interval for static network-backed visuals such as ItemStand and ArmorStand.",
            new AcceptableValueRange<float>(10f, 180f));

        // A bool toggle with no range, bound through the short overload. Its section name begins
        // the "1 Static Visuals" group.
        ArmorStandVisualRevision = Bind(
            config,
            "1 Static Visuals",
            "ArmorStand Revision Gate",
            true,
            "Skip ArmorStand.UpdateVisual while its network-backed data revision is unchanged.");
        ArmorStandCloth = Bind(
            config,
            "1 Static Visuals",
            "ArmorStand Cloth Throttling",
            true,
            "Reduce how often armor stands check distance to enable or disable Cloth simulation.");
        // Checks per second, clamped to 1-30. At the default of 10, one check happens roughly
        // every 0.1 seconds of frame time.
        ArmorStandClothRate = Bind(
            config,
            "1 Static Visuals",
            "ArmorStand Cloth Checks Per Second",
            10f,
            "Frequency of the armor-stand cloth distance check.",
            new AcceptableValueRange<float>(1f, 30f));
        ItemStandVisualRevision = Bind(
            config,
            "1 Static Visuals",
            "ItemStand Revision Gate",
            true,
            "Skip ItemStand.UpdateVisual while its network-backed data revision is unchanged.");
        PrivateAreaStatusVisual = Bind(
            config,
            "1 Static Visuals",
            "PrivateArea Status Visual Gate",
            true,
            "Avoid repeated Ward SetActive/material emission writes while the enabled state is unchanged.");
        PortalStableEmission = Bind(
            config,
            "1 Static Visuals",
            "Portal Stable Emission Gate",
            true,
            "Skip TeleportWorld emission-color writes after the connected/unconnected fade reaches its endpoint.");

        // The section string, not the position in this constructor, decides which config group a
        // key belongs to.
        VisEquipmentWholeUpdate = Bind(
            config,
            "2 Character Visuals",
            "VisEquipment Whole Player Revision Gate",
            true,
            "Skip the entire player UpdateVisuals pass while its ZDO revision is unchanged, avoiding UpdateBaseModel plus nested equipment/color patch dispatch.");
        VisEquipmentEquipment = Bind(
            config,
            "2 Character Visuals",
            "VisEquipment Equipment Signature Gate",
            true,
            "Skip repeated equipment reconstruction checks while all relevant equipped-item values remain unchanged.");
        VisEquipmentColors = Bind(
            config,
            "2 Character Visuals",
            "VisEquipment Color Signature Gate",
            true,
            "Skip repeated skin/hair material color writes while colors, model and visual instances remain unchanged.");

        SmelterVisualState = Bind(
            config,
            "3 Production Visuals",
            "Smelter Visual State Gate",
            true,
            "Cache only Smelter.UpdateState visual/animation state. Fuel, ore, roof, smoke and production simulation remain vanilla.");
        FireplaceVisualState = Bind(
            config,
            "3 Production Visuals",
            "Fireplace Visual State Gate",
            true,
            "Cache only Fireplace.UpdateState visual tiers. Fuel consumption, environment checks, smoke blockage and toggle gameplay remain vanilla.");
        CookingStationVisual = Bind(
            config,
            "3 Production Visuals",
            "CookingStation Visual Signature Gate",
            true,
            "Skip UpdateVisual while slot item/status, fire state and fuel-visible state are unchanged. Cooking timers remain vanilla.");
        CraftingStationIdleDormancy = Bind(
            config,
            "3 Production Visuals",
            "CraftingStation Idle Dormancy",
            true,
            "Remove completely idle crafting stations from Valheim's per-frame CraftingStation updater list and wake them on use/extension refresh.");

        // The toggle for the distance tiers configured by the three distance entries and three
        // rate entries that follow.
        LightFlicker = Bind(
            config,
            "4 Continuous Presentation",
            "Light Flicker Distance Throttling",
            true,
            "Reduce update rate of persistent light flicker by distance. Temporary/fading TTL lights remain vanilla.");
        // Each distance has its own independent range (near 5-100, mid 10-150, far 20-250).
        // Nothing here enforces near < mid < far, so a near of 100 with a mid of 10 is accepted as
        // bound.
        LightFlickerNearDistance = Bind(
            config,
            "4 Continuous Presentation",
            "Light Flicker Near Distance",
            40f,
            "Within this distance vanilla flicker frequency is preserved.",
            new AcceptableValueRange<float>(5f, 100f));
        LightFlickerMidDistance = Bind(
            config,
            "4 Continuous Presentation",
            "Light Flicker Mid Distance",
            60f,
            "Mid distance threshold.",
            new AcceptableValueRange<float>(10f, 150f));
        LightFlickerFarDistance = Bind(
            config,
            "4 Continuous Presentation",
            "Light Flicker Far Distance",
            100f,
            "Far distance threshold.",
            new AcceptableValueRange<float>(20f, 250f));
        // Updates per second for the middle tier, clamped to 2-60. The far rate (1-30) and the
        // distant rate (0.5-10) have separate ranges, and no ordering between them is enforced
        // here.
        LightFlickerMidRate = Bind(
            config,
            "4 Continuous Presentation",
            "Light Flicker Mid Updates Per Second",
            10f,
            "Persistent-light update rate between near and mid distance.",
            new AcceptableValueRange<float>(2f, 60f));
        LightFlickerFarRate = Bind(
            config,
            "4 Continuous Presentation",
            "Light Flicker Far Updates Per Second",
            5f,
            "Persistent-light update rate between mid and far distance.",
            new AcceptableValueRange<float>(1f, 30f));
        LightFlickerDistantRate = Bind(
            config,
            "4 Continuous Presentation",
            "Light Flicker Distant Updates Per Second",
            2f,
            "Persistent-light update rate beyond the far distance threshold.",
            new AcceptableValueRange<float>(0.5f, 10f));
        LightFlickerDistanceCheckRate = Bind(
            config,
            "4 Continuous Presentation",
            "Light Flicker Distance Checks Per Second",
            2f,
            "How often a persistent light recomputes its player-distance tier.",
            new AcceptableValueRange<float>(0.5f, 10f));
        // A bool switch. The rate and per-frame budget entries bound next only bound values and
        // carry no dependency on this toggle in this class.
        LightLodCentralScheduler = Bind(
            config,
            "4 Continuous Presentation",
            "LightLod Central Scheduler",
            true,
            "Replace one coroutine per LightLod with one time-sliced client scheduler while preserving vanilla distance/priority/fade behavior.");
        LightLodDistanceCheckRate = Bind(
            config,
            "4 Continuous Presentation",
            "LightLod Distance Checks Per Second",
            1f,
            "Target cadence for LightLod distance decisions.",
            new AcceptableValueRange<float>(0.25f, 4f));
        // Integer range overload. For example, a file value of 10 is clamped up to 32, and 10000
        // is clamped down to 4096.
        LightLodChecksPerFrame = Bind(
            config,
            "4 Continuous Presentation",
            "LightLod Checks Per Frame",
            512,
            "Maximum LightLod objects whose distance target is refreshed in one frame.",
            new AcceptableValueRange<int>(32, 4096));
        LightLodFractionalBudget = Bind(
            config,
            "4 Continuous Presentation",
            "LightLod Fractional Check Budget",
            true,
            "Carry fractional light-distance checks across frames instead of forcing a check every frame. Only affects the optional central visual LightLod scheduler; does not alter light fade/gameplay.");
        // The SmokeRenderer throttle toggle. Its refresh rate below is limited to 5-60 updates per
        // second.
        SmokeRenderer = Bind(
            config,
            "4 Continuous Presentation",
            "Smoke Renderer Throttling",
            true,
            "Reduce only SmokeRenderer visual refresh frequency. Smoke spawning/blockage simulation is untouched.");
        SmokeRendererRate = Bind(
            config,
            "4 Continuous Presentation",
            "Smoke Renderer Updates Per Second",
            10f,
            "Visual SmokeRenderer refresh frequency.",
            new AcceptableValueRange<float>(5f, 60f));
        // Registered in the middle of the section 4 entries, but it belongs to section "6 Memory
        // and GC" because grouping follows the section string.
        SmokeNoAllocChunkTransfers = Bind(
            config,
            "6 Memory and GC",
            "Smoke No-Allocation Chunk Transfers",
            true,
            "Replace per-move Tuple allocations in SmokeRenderer chunk migration with a reusable struct buffer.");
        SmokeAdaptiveChunkBuffers = Bind(
            config,
            "6 Memory and GC",
            "Smoke Adaptive Chunk Particle Buffers",
            true,
            "Start sparse smoke chunks with a small particle scratch array and grow only when required instead of reserving 100 entries per chunk.");
        // Clamped to 1-100. The default of 8 is well below the upper bound of 100.
        SmokeInitialChunkParticleCapacity = Bind(
            config,
            "6 Memory and GC",
            "Smoke Initial Chunk Particle Capacity",
            8,
            "Initial scratch-particle capacity for a new smoke chunk; it grows automatically as needed.",
            new AcceptableValueRange<int>(1, 100));

        // Returns to section "4 Continuous Presentation" after the section 6 smoke entries. Order
        // here has no effect on grouping.
        WindmillAudio = Bind(
            config,
            "4 Continuous Presentation",
            "Windmill Audio Throttling",
            true,
            "Reduce only Windmill.UpdateAudio frequency. Windmill movement and smelter power remain vanilla.");
        WindmillAudioRate = Bind(
            config,
            "4 Continuous Presentation",
            "Windmill Audio Updates Per Second",
            10f,
            "Frequency of Windmill.UpdateAudio.",
            new AcceptableValueRange<float>(2f, 30f));
        // The Vagon audio toggle. Its rate entry uses the same 2-30 range as the windmill audio
        // rate.
        VagonAudio = Bind(
            config,
            "4 Continuous Presentation",
            "Vagon Audio Throttling",
            true,
            "Aggressive: reduce Vagon.UpdateAudio frequency for ordinary carts. Catapult/SiegeMachine instances always bypass this optimization and remain vanilla.");
        VagonAudioRate = Bind(
            config,
            "4 Continuous Presentation",
            "Vagon Audio Updates Per Second",
            10f,
            "Frequency of Vagon.UpdateAudio.",
            new AcceptableValueRange<float>(2f, 30f));
        VagonIdleTether = Bind(
            config,
            "4 Continuous Presentation",
            "Vagon Idle Tether Visual Gate",
            true,
            "Aggressive: skip Vagon.LateUpdate only for ordinary detached carts with an already hidden tether. Catapult/SiegeMachine instances always remain vanilla.");
        // The three dormancy toggles that follow are plain bools in section 4, each registered and
        // counted like every other entry.
        EffectFadeDormancy = Bind(
            config,
            "4 Continuous Presentation",
            "EffectFade Endpoint Dormancy",
            true,
            "Legacy key name. 0.1.8 keeps the component enabled and only skips stable endpoint Update work with periodic vanilla reconciliation.");
        MaterialFaderDormancy = Bind(
            config,
            "4 Continuous Presentation",
            "MaterialFader Endpoint Dormancy",
            true,
            "Legacy key name. 0.1.8 keeps the component enabled and skips only terminal no-work Update frames with periodic vanilla reconciliation.");
        ZsfxDormancy = Bind(
            config,
            "4 Continuous Presentation",
            "ZSFX Idle Dormancy",
            true,
            "Legacy key name. 0.1.8 leaves ZSFX registered and uses a terminal idle fast gate, observing direct audio/fade/delay changes every frame.");
        LineConnectStableNoConnection = Bind(
            config,
            "4 Continuous Presentation",
            "LineConnect Stable No-Connection Gate",
            true,
            "Short-cache LineConnect no-connection results using ZDO revision, avoiding repeated ZNetScene lookups while safely reconciling every second.");

        // Starts section "5 Safe Query Micro-Optimizations". One more section 5 key, for Chebyshev
        // distance, is bound further down among section 7 entries.
        PieceSquaredDistanceQueries = Bind(
            config,
            "5 Safe Query Micro-Optimizations",
            "Piece Squared Distance Queries",
            true,
            "Replace two Piece radius scans with equivalent squared-distance comparisons.");
        CraftingStationSquaredDistanceQueries = Bind(
            config,
            "5 Safe Query Micro-Optimizations",
            "CraftingStation Squared Distance Queries",
            true,
            "Use squared-distance comparisons in selected CraftingStation global-list range queries.");
        StationExtensionSquaredDistanceQuery = Bind(
            config,
            "5 Safe Query Micro-Optimizations",
            "StationExtension Squared Distance Query",
            true,
            "Use squared-distance comparisons in StationExtension.OtherExtensionInRange.");

        // The cache toggle, followed by its three tuning entries: maximum age (1-5 s), movement
        // tolerance (0.01-1) and invalidation radius (16-96).
        SkyAlphaCache = Bind(
            config,
            "7 Safe Advanced Optimizations",
            "SkyAlpha Short Cache",
            true,
            "Aggressive-only: cache the presentation roof mask between nearby stationary player samples; does not bypass wetness/roof gameplay checks.");
        SkyAlphaMaxAge = Bind(
            config,
            "7 Safe Advanced Optimizations",
            "SkyAlpha Maximum Age Seconds",
            2.5f,
            "Hard maximum age for a cached SkyAlpha mask. Even if invalidation is missed, vanilla gets another update after this time.",
            new AcceptableValueRange<float>(1f, 5f));
        SkyAlphaMovementTolerance = Bind(
            config,
            "7 Safe Advanced Optimizations",
            "SkyAlpha Movement Tolerance",
            0.2f,
            "A change in player position by this much forces full vanilla mask refresh.",
            new AcceptableValueRange<float>(0.01f, 1f));
        SkyAlphaInvalidationRadius = Bind(
            config,
            "7 Safe Advanced Optimizations",
            "SkyAlpha Piece Invalidation Radius",
            48f,
            "Piece creation/destruction inside this horizontal distance invalidates the cached sky mask.",
            new AcceptableValueRange<float>(16f, 96f));
        // Belongs to section 5 despite being bound between section 7 entries, because its section
        // string is "5 Safe Query Micro-Optimizations".
        ChebyshevNoAlloc = Bind(
            config,
            "5 Safe Query Micro-Optimizations",
            "Chebyshev Distance No-Allocation",
            true,
            "Use an equivalent scalar max only when the current game's original Utils.ChebyshevDistance IL allocates a float array. Foreign Harmony owners retain control.");
        // One of several section 7 toggles that default to false, so the feature stays off until
        // the file or the server enables it.
        CameraDecorationCull = Bind(
            config,
            "7 Safe Advanced Optimizations",
            "Camera Decoration Layer Cull",
            false,
            "Client-only opt-in, aggressive mode: limit visibility of one named decorative camera layer. Foreign camera/VFP provider retains ownership.");
        // A string entry with no acceptable-value list, so any text is stored as given. Validating
        // that the layer exists is left to whatever reads the value.
        CameraDecorationLayer = Bind(
            config,
            "7 Safe Advanced Optimizations",
            "Camera Decoration Layer Name",
            "Default_small",
            "Exact Unity layer name, not a list. Missing layer = inactive; do not use gameplay or character layers.");
        // Clamped to 40-200 metres, with a default of 120.
        CameraDecorationCullMetres = Bind(
            config,
            "7 Safe Advanced Optimizations",
            "Camera Decoration Maximum Metres",
            120f,
            "Never increase the current layer distance. Changes only local camera rendering, not collisions or ZDO.",
            new AcceptableValueRange<float>(40f, 200f));
        GrassDistanceCeiling = Bind(
            config,
            "7 Safe Advanced Optimizations",
            "Grass Distance Ceiling",
            false,
            "Client-only opt-in, aggressive mode: only REDUCE ClutterSystem draw distance. If another provider edits the value, stand down until the next world.");
        // Clamped to 16-40 metres, the same range its description states.
        GrassMaximumDistance = Bind(
            config,
            "7 Safe Advanced Optimizations",
            "Grass Maximum Distance Metres",
            32f,
            "Upper limit on client grass draw radius; range 16-40 m, never increases the existing radius.",
            new AcceptableValueRange<float>(16f, 40f));
        DedicatedSkipRenderMesh = Bind(
            config,
            "7 Safe Advanced Optimizations",
            "Dedicated Skip Heightmap Render Mesh",
            false,
            "Server-only opt-in: avoid creating invisible terrain RENDER mesh on a headless dedicated server; collider/terrain data unchanged. Delegates to ValheimTune.");
        TerrainMeshCache = Bind(
            config,
            "7 Safe Advanced Optimizations",
            "Terrain Mesh Cache (Experimental)",
            false,
            "Client-only experimental cache of completed render meshes on revisited unedited Heightmap zones. No collider, terrain-generation, ZDO or RPC changes. Requires Conservative Mode off.");
        // Integer MiB budget clamped to 4-128. No memory accounting happens in this class; the
        // entry only holds the number.
        TerrainCacheMemoryMB = Bind(
            config,
            "7 Safe Advanced Optimizations",
            "Terrain Cache Maximum MiB",
            32,
            "Approximate geometry-only in-memory budget; excludes GPU-side and material overhead; oldest entries evicted first.",
            new AcceptableValueRange<int>(4, 128));
        TerrainFarPreview = Bind(
            config,
            "7 Safe Advanced Optimizations",
            "Far Terrain Preview (Visited Zones Only)",
            false,
            "EXPERIMENTAL: show cached geometry of previously visited unloaded zones. Does not draw unseen terrain, trees, grass, rocks or objects; requires Terrain Mesh Cache. Additional GPU memory/work.");
        // The start and maximum distances have overlapping ranges (128-512 and 192-1024). A start
        // of 512 with a maximum of 192 is accepted as bound; no cross-check is made here.
        TerrainFarMinDistance = Bind(
            config,
            "7 Safe Advanced Optimizations",
            "Far Preview Start Metres",
            160f,
            "Start range for visual proxies; never changes multiplayer simulation or physics.",
            new AcceptableValueRange<float>(128f, 512f));
        TerrainFarMaxDistance = Bind(
            config,
            "7 Safe Advanced Optimizations",
            "Far Preview Maximum Metres",
            384f,
            "Maximum display range for cached visited terrain previews. More distance can increase GPU load.",
            new AcceptableValueRange<float>(192f, 1024f));
        // Clamped to 4-64. The per-250ms creation limit mentioned in its description is not
        // applied in this class.
        TerrainFarMaxMeshes = Bind(
            config,
            "7 Safe Advanced Optimizations",
            "Far Preview Maximum Meshes",
            16,
            "Maximum concurrently visible terrain preview GameObjects, creation limited to one per 250ms.",
            new AcceptableValueRange<int>(4, 64));

        // Defaults to false. It sits in section 6 alongside the smoke memory entries.
        GroundLootNonAlloc = Bind(
            config,
            "6 Memory and GC",
            "Ground Loot NonAlloc Physics",
            false,
            "Experimental, opt-in only. Never active alongside BAO or MonsterMayhem: their network-loot/ownership paths stay vanilla. Enabled only in otherwise compatible sessions; disabling this cannot repair an already orphaned ZDO.");

        GpuInstancing = Bind(
            config,
            "7 Safe Advanced Optimizations",
            "GPU Instancing Allowlist",
            false,
            "Opt-in, aggressive-only: enable GPU instancing only on opaque, instancing-capable shared materials of specifically whitelisted prefabs.");
        // Defaults to an empty string, and no separator parsing happens here. The
        // semicolon-separated list is stored verbatim for a consumer to split.
        GpuInstancingPrefabs = Bind(
            config,
            "7 Safe Advanced Optimizations",
            "GPU Instancing Prefab IDs",
            "",
            "Semicolon-separated exact prefab IDs. Empty = no change; no wildcard or prefix scan.");
        GpuInstancingMaterials = Bind(
            config,
            "7 Safe Advanced Optimizations",
            "GPU Instancing Material Names",
            "",
            "Semicolon-separated exact material names. Both prefab AND material must match; empty = no change.");
        // Clamped to 1-8 prefabs per tick, with a default of 2.
        GpuInstancingPrefabsPerTick = Bind(
            config,
            "7 Safe Advanced Optimizations",
            "GPU Instancing Prefabs Per Tick",
            2,
            "Maximum explicitly whitelisted prefabs examined per service tick.",
            new AcceptableValueRange<int>(1, 8));

        // Diagnostics entries are registered with ServerSync like every other setting, so while
        // connected they are subject to the same server values and lock.
        Diagnostics = Bind(
            config,
            "9 Diagnostics",
            "Runtime Statistics",
            false,
            "Collect and periodically log optimizer counters. Keep disabled for normal gameplay.");
        DiagnosticsPerformanceSamples = Bind(
            config,
            "9 Diagnostics",
            "Performance Samples",
            false,
            "Optional sampled main-thread frame time and managed heap telemetry. Does not modify gameplay, rendering, garbage collection or scheduling.");
        // Clamped to 30-1800 frames. The default of 120 means one sample every 120th frame.
        DiagnosticsSampleEveryFrames = Bind(
            config,
            "9 Diagnostics",
            "Performance Sample Every N Frames",
            120,
            "Sample every N frames; prevents per-frame telemetry overhead.",
            new AcceptableValueRange<int>(30, 1800));
        // Clamped to 10-300 seconds, with a default of 30.
        DiagnosticsIntervalSeconds = Bind(
            config,
            "9 Diagnostics",
            "Statistics Interval Seconds",
            30f,
            "Statistics log interval while Runtime Statistics is enabled.",
            new AcceptableValueRange<float>(10f, 300f));

        // Fail closed at startup: every ConfigEntry field must be bound and
        // registered with ServerSync.
        int boundConfigEntryFields = 0;
        // Reflection is used so that adding a ConfigEntry field without binding it is caught here,
        // rather than surfacing as a null at some later use. It also picks up _sync and
        // _registered, which the generic-type filter skips.
        FieldInfo[] configFields = typeof(OptimizerConfig).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        for (int index = 0; index < configFields.Length; index++)
        {
            Type fieldType = configFields[index].FieldType;
            // IsGenericType is tested first because GetGenericTypeDefinition throws on non-generic
            // types such as int or ConfigSync. Only closed ConfigEntry<T> fields pass the filter.
            if (!fieldType.IsGenericType ||
                fieldType.GetGenericTypeDefinition() != typeof(ConfigEntry<>))
            {
                continue;
            }

            // Counted before the null check, so the total reflects declared ConfigEntry fields,
            // not only the assigned ones.
            boundConfigEntryFields++;
            // A null value means a field was declared but never assigned a Bind result. The
            // exception names the field and propagates out of the constructor.
            if (configFields[index].GetValue(this) == null)
            {
                throw new InvalidOperationException("BVO setting has no ConfigEntry: " + configFields[index].Name);
            }
        }

        // Catches entries that are bound but registered a different number of times than there are
        // fields. For example, one field bound with config.Bind and no AddConfigEntry gives
        // "N-1/N". A helper call whose result is never stored in a field gives "N+1/N".
        if (boundConfigEntryFields != _registered)
        {
            throw new InvalidOperationException(
                "ServerSync registration mismatch: " + _registered + "/" + boundConfigEntryFields);
        }

        // Reached only after every field is non-null and the counts agree, so the reported number
        // equals both the registrations and the ConfigEntry field count.
        RalsaLia.Networking.ServerConfigBridge.ReportRegistered(_registered);
    }

    /// <summary>
    /// Overload for settings without a value range. It binds, then registers the entry with
    /// ServerSync as a normal synced entry, then increments the counter. Every field assigned
    /// through it therefore contributes exactly one to _registered.
    /// </summary>
    private ConfigEntry<T> Bind<T>(ConfigFile config, string section, string key, T value, string description)
    {
        // Passing a string description means BepInEx applies no acceptable-value constraint to
        // this entry.
        ConfigEntry<T> entry = config.Bind(section, key, value, description);
        _sync.AddConfigEntry(entry);
        _registered++;
        return entry;
    }

    /// <summary>
    /// Overload for ranged settings. It performs the same three steps as the other Bind, but wraps
    /// the description and the acceptable values in a ConfigDescription so BepInEx enforces the
    /// range.
    /// </summary>
    private ConfigEntry<T> Bind<T>(
        ConfigFile config,
        string section,
        string key,
        T value,
        string description,
        AcceptableValueBase acceptable)
    {
        // The AcceptableValueBase carried by the ConfigDescription is what BepInEx uses to clamp
        // values, for example an AcceptableValueRange<float>(2f, 120f).
        ConfigEntry<T> entry = config.Bind(
            section,
            key,
            value,
            new ConfigDescription(description, acceptable));
        // Registration happens only after the entry exists, and the counter increment follows it,
        // mirroring the order in the other overload.
        _sync.AddConfigEntry(entry);
        _registered++;
        return entry;
    }
}
