/*
 * Defines every optimizer setting as a BepInEx ConfigEntry and registers each one with the
 * ServerSync ConfigSync passed in. The constructor binds entries through the Bind helpers, which
 * add each entry to the sync and count it in _registered; the lock entry is added separately
 * through AddLockingConfigEntry and counted by hand. A reflection pass then checks that every
 * ConfigEntry field was assigned and that the number of such fields equals the number of
 * registrations. Only after that is the count reported to ServerConfigBridge, and construction
 * throws instead of returning a partly registered object.
 */
using System;
using BepInEx.Configuration;
using ServerSync;
using RalsaLia.Networking;
using UnityEngine;

namespace RalsaLia.Config
{
    internal sealed class OptimizerConfig
    {
        /// <summary>
        /// Assigned first in the constructor, because both Bind helpers use it and must not run
        /// before it is set.
        /// </summary>
        private readonly ConfigSync _sync;
        /// <summary>
        /// Number of entries handed to ServerSync, compared at the end of the constructor with the
        /// number of ConfigEntry fields found by reflection.
        /// </summary>
        private int _registered;

        /// <summary>
        /// Each ConfigEntry field declared here must be assigned exactly once in the constructor.
        /// With these declarations there are 62 such fields and 62 registrations, so adding a field
        /// without a matching Bind, or a Bind without a field, makes the constructor throw.
        /// </summary>
        internal ConfigEntry<bool> ServerConfigurationLocked, SkyAlphaCache, GroundLootNonAlloc;
        internal ConfigEntry<float> SkyAlphaMaxAge, SkyAlphaMovementTolerance, SkyAlphaInvalidationRadius;
        internal ConfigEntry<bool> GpuInstancing;
        internal ConfigEntry<string> GpuInstancingPrefabs, GpuInstancingMaterials;
        internal ConfigEntry<int> GpuInstancingPrefabsPerTick;
        /// <summary>
        /// This class only binds and registers these switches and never reads their values, so any
        /// effect depends on code that reads them.
        /// </summary>
        internal ConfigEntry<bool> Enabled, ConservativeMode, DisableOnForeignHarmonyPatches;
        internal ConfigEntry<float> CompatibilityRecheckSeconds, VisualSafetyRefreshSeconds, StaticVisualSafetyRefreshSeconds;
        internal ConfigEntry<bool> ArmorStandVisualRevision, ArmorStandCloth, ItemStandVisualRevision, PrivateAreaStatusVisual, PortalStableEmission;
        internal ConfigEntry<float> ArmorStandClothRate;
        internal ConfigEntry<bool> VisEquipmentWholeUpdate, VisEquipmentEquipment, VisEquipmentColors, SmelterVisualState, FireplaceVisualState, CookingStationVisual, CraftingStationIdleDormancy;
        internal ConfigEntry<bool> LightFlicker, LightLodCentralScheduler, SmokeRenderer, SmokeNoAllocChunkTransfers, SmokeAdaptiveChunkBuffers, WindmillAudio, VagonAudio, VagonIdleTether;
        internal ConfigEntry<bool> EffectFadeDormancy, MaterialFaderDormancy, ZsfxDormancy, LineConnectStableNoConnection;
        internal ConfigEntry<bool> PieceSquaredDistanceQueries, CraftingStationSquaredDistanceQueries, StationExtensionSquaredDistanceQuery;
        internal ConfigEntry<bool> LightLodFractionalBudget;
        internal ConfigEntry<bool> Diagnostics, DiagnosticsPerformanceSamples;
        /// <summary>
        /// Each distance threshold is range-checked on its own, so nothing here keeps near below
        /// mid below far; near 90 with mid 50 is accepted.
        /// </summary>
        internal ConfigEntry<float> LightFlickerNearDistance, LightFlickerMidDistance, LightFlickerFarDistance, LightFlickerMidRate, LightFlickerFarRate, LightFlickerDistantRate, LightFlickerDistanceCheckRate, LightLodDistanceCheckRate;
        internal ConfigEntry<int> LightLodChecksPerFrame, SmokeInitialChunkParticleCapacity, DiagnosticsSampleEveryFrames;
        internal ConfigEntry<float> SmokeRendererRate, WindmillAudioRate, VagonAudioRate, DiagnosticsIntervalSeconds;

        internal OptimizerConfig(ConfigFile config, ConfigSync sync)
        {
            // A null sync throws before any entry is bound, so no setting is created for an object
            // that could not be registered.
            _sync = sync ?? throw new ArgumentNullException(nameof(sync));

            // The lock entry is bound directly rather than through a helper because it must go to
            // AddLockingConfigEntry instead of AddConfigEntry. The manual increment keeps the
            // final count check in step.
            ServerConfigurationLocked = config.Bind("0 General", "Server Configuration Locked", true,
                "Server locks all BVO settings while connected. Requires BVO on clients; versions older than the server minimum are rejected.");
            _sync.AddLockingConfigEntry(ServerConfigurationLocked); _registered++;
            // Section and key strings identify the stored value, so renaming either one leaves any
            // saved value under the old name unused, and the entry starts from its default.
            Enabled = Bind(config,"0 General","Enabled",true,"Master switch for all optimizer patches. Runtime changes are reconciled without requiring a restart.");
            ConservativeMode = Bind(config, "0 General", "Conservative Mode", true,
                "Correctness-first mode. Disables optimizations that change update cadence, replace complex renderer loops, or remove objects from updater/coroutine scheduling. Cache/no-op gates and equivalent query micro-optimizations remain available.");
            DisableOnForeignHarmonyPatches = Bind(config, "0 General", "Disable On Foreign Harmony Patches", true,
                "Recommended. Disable an optimization when another Harmony owner patches the exact same target method.");
            // The ranged helper wraps the description in a ConfigDescription, and BepInEx clamps
            // the value into that range; for example, a configured 1 here becomes 2.
            CompatibilityRecheckSeconds = Bind(config, "0 General", "Compatibility Recheck Seconds", 60f,
                "Background interval for late Harmony-conflict checks. Config changes request an immediate reconciliation.", new AcceptableValueRange<float>(2f,120f));
            // The two refresh intervals have different lower bounds, so a value of 7 is kept here
            // but becomes 10 for the static interval below.
            VisualSafetyRefreshSeconds = Bind(config, "0 General", "Visual Safety Refresh Seconds", 30f,
                "Fallback reconciliation interval for dynamic cached presentation state.", new AcceptableValueRange<float>(5f,120f));
            StaticVisualSafetyRefreshSeconds = Bind(config, "0 General", "Static Visual Safety Refresh Seconds", 30f,
                "Fallback reconciliation interval for static network-backed visuals such as ItemStand and ArmorStand.", new AcceptableValueRange<float>(10f,180f));

            ArmorStandVisualRevision = Bind(config,"1 Static Visuals","ArmorStand Revision Gate",true,"Skip ArmorStand.UpdateVisual while its network-backed data revision is unchanged.");
            ArmorStandCloth = Bind(config, "1 Static Visuals", "ArmorStand Cloth Throttling", true,
                "Reduce how often armor stands check distance to enable or disable Cloth simulation.");
            ArmorStandClothRate = Bind(config,"1 Static Visuals","ArmorStand Cloth Checks Per Second",10f,"Frequency of the armor-stand cloth distance check.",new AcceptableValueRange<float>(1f,30f));
            ItemStandVisualRevision = Bind(config, "1 Static Visuals", "ItemStand Revision Gate", true, "Skip ItemStand.UpdateVisual while its network-backed data revision is unchanged.");
            PrivateAreaStatusVisual = Bind(config,"1 Static Visuals","PrivateArea Status Visual Gate",true,"Avoid repeated Ward SetActive/material emission writes while the enabled state is unchanged.");
            PortalStableEmission = Bind(config,"1 Static Visuals","Portal Stable Emission Gate",true,"Skip TeleportWorld emission-color writes after the connected/unconnected fade reaches its endpoint.");
            VisEquipmentWholeUpdate = Bind(config,"2 Character Visuals","VisEquipment Whole Player Revision Gate",true,"Skip the entire player UpdateVisuals pass while its ZDO revision is unchanged, avoiding UpdateBaseModel plus nested equipment/color patch dispatch.");
            VisEquipmentEquipment = Bind(config,"2 Character Visuals","VisEquipment Equipment Signature Gate",true,"Skip repeated equipment reconstruction checks while all relevant equipped-item values remain unchanged.");
            VisEquipmentColors = Bind(config,"2 Character Visuals","VisEquipment Color Signature Gate",true,"Skip repeated skin/hair material color writes while colors, model and visual instances remain unchanged.");

            SmelterVisualState = Bind(config,"3 Production Visuals","Smelter Visual State Gate",true,"Cache only Smelter.UpdateState visual/animation state. Fuel, ore, roof, smoke and production simulation remain vanilla.");
            FireplaceVisualState = Bind(config,"3 Production Visuals","Fireplace Visual State Gate",true,"Cache only Fireplace.UpdateState visual tiers. Fuel consumption, environment checks, smoke blockage and toggle gameplay remain vanilla.");
            CookingStationVisual = Bind(config,"3 Production Visuals","CookingStation Visual Signature Gate",true,"Skip UpdateVisual while slot item/status, fire state and fuel-visible state are unchanged. Cooking timers remain vanilla.");
            CraftingStationIdleDormancy = Bind(config,"3 Production Visuals","CraftingStation Idle Dormancy",true,"Remove completely idle crafting stations from Valheim's per-frame CraftingStation updater list and wake them on use/extension refresh.");

            // Each toggle and its numeric tuning entries are separate keys, and the tuning entries
            // are bound and synced even while the toggle is off.
            LightFlicker = Bind(config,"4 Continuous Presentation","Light Flicker Distance Throttling",true,"Reduce update rate of persistent light flicker by distance. Temporary/fading TTL lights remain vanilla.");
            LightFlickerNearDistance = Bind(config,"4 Continuous Presentation","Light Flicker Near Distance",40f,"Within this distance vanilla flicker frequency is preserved.",new AcceptableValueRange<float>(5f,100f));
            LightFlickerMidDistance = Bind(config,"4 Continuous Presentation","Light Flicker Mid Distance",60f,"Mid distance threshold.",new AcceptableValueRange<float>(10f,150f));
            LightFlickerFarDistance = Bind(config,"4 Continuous Presentation","Light Flicker Far Distance",100f,"Far distance threshold.",new AcceptableValueRange<float>(20f,250f));
            LightFlickerMidRate = Bind(config,"4 Continuous Presentation","Light Flicker Mid Updates Per Second",10f,"Persistent-light update rate between near and mid distance.",new AcceptableValueRange<float>(2f,60f));
            LightFlickerFarRate = Bind(config,"4 Continuous Presentation","Light Flicker Far Updates Per Second",5f,"Persistent-light update rate between mid and far distance.",new AcceptableValueRange<float>(1f,30f));
            LightFlickerDistantRate = Bind(config,"4 Continuous Presentation","Light Flicker Distant Updates Per Second",2f,"Persistent-light update rate beyond the far distance threshold.",new AcceptableValueRange<float>(0.5f,10f));
            LightFlickerDistanceCheckRate = Bind(config,"4 Continuous Presentation","Light Flicker Distance Checks Per Second",2f,"How often a persistent light recomputes its player-distance tier.",new AcceptableValueRange<float>(0.5f,10f));
            LightLodCentralScheduler = Bind(config,"4 Continuous Presentation","LightLod Central Scheduler",true,"Replace one coroutine per LightLod with one time-sliced client scheduler while preserving vanilla distance/priority/fade behavior.");
            LightLodDistanceCheckRate = Bind(config,"4 Continuous Presentation","LightLod Distance Checks Per Second",1f,"Target cadence for LightLod distance decisions.",new AcceptableValueRange<float>(0.25f,4f));
            // Integer entries take AcceptableValueRange<int> so the range type matches T, as in
            // every ranged call here.
            LightLodChecksPerFrame = Bind(config,"4 Continuous Presentation","LightLod Checks Per Frame",512,"Maximum LightLod objects whose distance target is refreshed in one frame.",new AcceptableValueRange<int>(32,4096));
            LightLodFractionalBudget = Bind(config,"4 Continuous Presentation","LightLod Fractional Check Budget",true,"Carry fractional light-distance checks across frames instead of forcing a check every frame. Only affects the optional central visual LightLod scheduler; does not alter light fade/gameplay.");
            SmokeRenderer = Bind(config,"4 Continuous Presentation","Smoke Renderer Throttling",true,"Reduce only SmokeRenderer visual refresh frequency. Smoke spawning/blockage simulation is untouched.");
            SmokeRendererRate = Bind(config,"4 Continuous Presentation","Smoke Renderer Updates Per Second",10f,"Visual SmokeRenderer refresh frequency.",new AcceptableValueRange<float>(5f,60f));
            // The section comes from the string and not from the position of the call, so these
            // entries land in section 6 although they are bound among section 4 entries.
            SmokeNoAllocChunkTransfers = Bind(config,"6 Memory and GC","Smoke No-Allocation Chunk Transfers",true,"Replace per-move Tuple allocations in SmokeRenderer chunk migration with a reusable struct buffer.");
            SmokeAdaptiveChunkBuffers = Bind(config,"6 Memory and GC","Smoke Adaptive Chunk Particle Buffers",true,"Start sparse smoke chunks with a small particle scratch array and grow only when required instead of reserving 100 entries per chunk.");
            // Clamped to 1 through 100, so a configured 0 becomes 1 and 200 becomes 100.
            SmokeInitialChunkParticleCapacity = Bind(config,"6 Memory and GC","Smoke Initial Chunk Particle Capacity",8,"Initial scratch-particle capacity for a new smoke chunk; it grows automatically as needed.",new AcceptableValueRange<int>(1,100));
            WindmillAudio = Bind(config,"4 Continuous Presentation","Windmill Audio Throttling",true,"Reduce only Windmill.UpdateAudio frequency. Windmill movement and smelter power remain vanilla.");
            WindmillAudioRate = Bind(config,"4 Continuous Presentation","Windmill Audio Updates Per Second",10f,"Frequency of Windmill.UpdateAudio.",new AcceptableValueRange<float>(2f,30f));
            // Both vagon entries are bound and synced like the rest; the exclusion described in
            // their text is not applied in this class.
            VagonAudio = Bind(config,"4 Continuous Presentation","Vagon Audio Throttling",true,"Aggressive: reduce Vagon.UpdateAudio frequency for ordinary carts. Catapult/SiegeMachine instances always bypass this optimization and remain vanilla.");
            VagonAudioRate = Bind(config,"4 Continuous Presentation","Vagon Audio Updates Per Second",10f,"Frequency of Vagon.UpdateAudio.",new AcceptableValueRange<float>(2f,30f));
            VagonIdleTether = Bind(config,"4 Continuous Presentation","Vagon Idle Tether Visual Gate",true,"Aggressive: skip Vagon.LateUpdate only for ordinary detached carts with an already hidden tether. Catapult/SiegeMachine instances always remain vanilla.");
            EffectFadeDormancy = Bind(config,"4 Continuous Presentation","EffectFade Endpoint Dormancy",true,"Legacy key name. 0.1.8 keeps the component enabled and only skips stable endpoint Update work with periodic vanilla reconciliation.");
            MaterialFaderDormancy = Bind(config,"4 Continuous Presentation","MaterialFader Endpoint Dormancy",true,"Legacy key name. 0.1.8 keeps the component enabled and skips only terminal no-work Update frames with periodic vanilla reconciliation.");
            ZsfxDormancy = Bind(config,"4 Continuous Presentation","ZSFX Idle Dormancy",true,"Legacy key name. 0.1.8 leaves ZSFX registered and uses a terminal idle fast gate, observing direct audio/fade/delay changes every frame.");
            LineConnectStableNoConnection = Bind(config,"4 Continuous Presentation","LineConnect Stable No-Connection Gate",true,"Short-cache LineConnect no-connection results using ZDO revision, avoiding repeated ZNetScene lookups while safely reconciling every second.");

            PieceSquaredDistanceQueries = Bind(config,"5 Safe Query Micro-Optimizations","Piece Squared Distance Queries",true,"Replace two Piece radius scans with equivalent squared-distance comparisons.");
            CraftingStationSquaredDistanceQueries = Bind(config,"5 Safe Query Micro-Optimizations","CraftingStation Squared Distance Queries",true,"Use squared-distance comparisons in selected CraftingStation global-list range queries.");
            StationExtensionSquaredDistanceQuery = Bind(config,"5 Safe Query Micro-Optimizations","StationExtension Squared Distance Query",true,"Use squared-distance comparisons in StationExtension.OtherExtensionInRange.");
            SkyAlphaCache = Bind(config,"7 Safe Advanced Optimizations","SkyAlpha Short Cache",true,"Aggressive-only: cache the presentation roof mask between nearby stationary player samples; does not bypass wetness/roof gameplay checks.");
            // Float ranges clamp here too: a maximum age of 10 is stored as 5, and a tolerance of
            // 0 as 0.01.
            SkyAlphaMaxAge = Bind(config,"7 Safe Advanced Optimizations","SkyAlpha Maximum Age Seconds",2.5f,"Hard maximum age for a cached SkyAlpha mask. Even if invalidation is missed, vanilla gets another update after this time.",new AcceptableValueRange<float>(1f,5f));
            SkyAlphaMovementTolerance = Bind(config,"7 Safe Advanced Optimizations","SkyAlpha Movement Tolerance",0.2f,"A change in player position by this much forces full vanilla mask refresh.",new AcceptableValueRange<float>(0.01f,1f));
            SkyAlphaInvalidationRadius = Bind(config,"7 Safe Advanced Optimizations","SkyAlpha Piece Invalidation Radius",48f,"Piece creation/destruction inside this horizontal distance invalidates the cached sky mask.",new AcceptableValueRange<float>(16f,96f));
            // Defaults to false, unlike most toggles above, so it stays off until a user or the
            // synced server turns it on.
            GroundLootNonAlloc = Bind(config,"6 Memory and GC","Ground Loot NonAlloc Physics",false,
                "Experimental, opt-in only. Never active alongside BAO or MonsterMayhem: their network-loot/ownership paths stay vanilla. Enabled only in otherwise compatible sessions; disabling this cannot repair an already orphaned ZDO.");
            GpuInstancing = Bind(config,"7 Safe Advanced Optimizations","GPU Instancing Allowlist",false,
                "Opt-in, aggressive-only: enable GPU instancing only on opaque, instancing-capable shared materials of specifically whitelisted prefabs.");
            // String entries use the same plain helper with T = string; this class does not split
            // or parse the list described in the text.
            GpuInstancingPrefabs = Bind(config,"7 Safe Advanced Optimizations","GPU Instancing Prefab IDs","",
                "Semicolon-separated exact prefab IDs. Empty = no change; no wildcard or prefix scan.");
            GpuInstancingMaterials = Bind(config,"7 Safe Advanced Optimizations","GPU Instancing Material Names","",
                "Semicolon-separated exact material names. Both prefab AND material must match; empty = no change.");
            // Clamped to 1 through 8, so 0 becomes 1 and 20 becomes 8.
            GpuInstancingPrefabsPerTick = Bind(config,"7 Safe Advanced Optimizations","GPU Instancing Prefabs Per Tick",2,
                "Maximum explicitly whitelisted prefabs examined per service tick.",new AcceptableValueRange<int>(1,8));
            Diagnostics = Bind(config,"9 Diagnostics","Runtime Statistics",false,"Collect and periodically log optimizer counters. Keep disabled for normal gameplay.");
            DiagnosticsPerformanceSamples = Bind(config,"9 Diagnostics","Performance Samples",false,"Optional sampled main-thread frame time and managed heap telemetry. Does not modify gameplay, rendering, garbage collection or scheduling.");
            // Clamped to 30 through 1800, so for example 10 becomes 30.
            DiagnosticsSampleEveryFrames = Bind(config,"9 Diagnostics","Performance Sample Every N Frames",120,"Sample every N frames; prevents per-frame telemetry overhead.",new AcceptableValueRange<int>(30,1800));
            DiagnosticsIntervalSeconds = Bind(config,"9 Diagnostics","Statistics Interval Seconds",30f,"Statistics log interval while Runtime Statistics is enabled.",new AcceptableValueRange<float>(10f,300f));

            // Counts ConfigEntry-typed fields found by reflection, independently of _registered.
            int seen=0;
            // Instance fields with Public and NonPublic include the internal entry fields; the
            // class is sealed, so no derived fields exist to miss.
            System.Reflection.FieldInfo[] fields = typeof(OptimizerConfig).GetFields(System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic);
            for (int i=0;i<fields.Length;i++)
            {
                // The declared field type is checked rather than the value, so an unassigned field
                // still counts and is caught below.
                Type t=fields[i].FieldType;
                // Only closed ConfigEntry<T> types count, so _sync, _registered and any
                // non-generic field are skipped.
                if(!t.IsGenericType || t.GetGenericTypeDefinition()!=typeof(ConfigEntry<>)) continue;
                seen++;
                // A declared entry that was never bound is still null here and stops construction,
                // naming the field.
                if(fields[i].GetValue(this)==null) throw new InvalidOperationException("BVO setting has no ConfigEntry: "+fields[i].Name);
            }
            // Catches a field bound twice or a Bind result that is never stored in a field; for
            // example, 62 fields with one of them bound twice gives 63/62 and throws.
            if(seen!=_registered) throw new InvalidOperationException("ServerSync registration mismatch: "+_registered+"/"+seen);
            // Reached only when both checks pass, so the reported number equals the number of
            // entries handed to ServerSync.
            ServerConfigBridge.ReportRegistered(_registered);
        }

        /// <summary>
        /// Binds with a plain description and no value range, then registers and counts the entry.
        /// Every boolean and string entry uses this overload, and every numeric entry uses the
        /// ranged one below.
        /// </summary>
        private ConfigEntry<T> Bind<T>(ConfigFile config, string section, string key, T value, string description)
        {
            ConfigEntry<T> entry = config.Bind(section,key,value,description);
            // The count rises only after AddConfigEntry returns, so an exception there leaves the
            // entry uncounted and aborts the constructor.
            _sync.AddConfigEntry(entry); _registered++;
            return entry;
        }

        /// <summary>
        /// Same as the plain overload, but it passes the range inside a ConfigDescription so
        /// BepInEx keeps values within it.
        /// </summary>
        private ConfigEntry<T> Bind<T>(ConfigFile config, string section, string key, T value, string description, AcceptableValueBase acceptable)
        {
            ConfigEntry<T> entry = config.Bind(section,key,value,new ConfigDescription(description,acceptable));
            _sync.AddConfigEntry(entry); _registered++;
            return entry;
        }

    }
}
